using System;
using System.Collections.Generic;

namespace BrataVex;

internal static class Type05ClipAudio
{
	/// <summary>Whether the clip shown in this phase loops, so its events repeat every cycle.</summary>
	public static bool Loops(Type05Phase phase)
	{
		throw new NotImplementedException();
	}
}

/// <summary>A sound authored at a moment of a clip.</summary>
internal struct Type05ClipSoundEvent
{
	public float Time;
	public int Cue;
	public float Volume;
	public float Pitch;
	public Type05FootSide Side;
}

/// <summary>An event the cursor passed: which event, in which cycle, at what progress.</summary>
internal struct Type05ClipCrossing
{
	public int Event;
	public int Cycle;
	public double Progress;
}

/// <summary>
/// Walks a clip's sound events as its progress advances and reports the ones crossed.
/// </summary>
internal sealed class Type05ClipAudioCursor
{
	public bool Active { get; private set; }

	public Type05ClipKey Key { get; private set; }

	/// <summary>Seconds into the clip since Begin, counting every cycle of a loop.</summary>
	public double Progress { get; private set; }

	public void Begin(Type05ClipKey key, Type05ClipSoundEvent[] events, float length, bool loops, double start)
	{
		throw new NotImplementedException();
	}

	/// <summary>Moves to the given progress and appends the events crossed on the way.</summary>
	public void Advance(double to, List<Type05ClipCrossing> crossings)
	{
		throw new NotImplementedException();
	}

	public Type05ClipSoundEvent Event(int index)
	{
		throw new NotImplementedException();
	}

	public void Clear()
	{
		throw new NotImplementedException();
	}
}
