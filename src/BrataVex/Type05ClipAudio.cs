using System;
using System.Collections.Generic;

namespace BrataVex;

internal static class Type05ClipAudio
{
	/// <summary>Whether the clip shown in this phase loops, so its events repeat every cycle.</summary>
	public static bool Loops(Type05Phase phase)
	{
		// As the pose: Sleep (dormant), Idle and Unweld (welding) loop; a walk cycles with its
		// phase, and a chase start's phase stops at its end, so its later cycles are never reached.
		return phase == Type05Phase.Dormant || phase == Type05Phase.Idle || phase == Type05Phase.Welding
			|| phase == Type05Phase.Walking;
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
	private Type05ClipSoundEvent[] _events = Array.Empty<Type05ClipSoundEvent>();
	private float _length;
	private bool _loops;

	public bool Active { get; private set; }

	public Type05ClipKey Key { get; private set; }

	/// <summary>Seconds into the clip since Begin, counting every cycle of a loop.</summary>
	public double Progress { get; private set; }

	public void Begin(Type05ClipKey key, Type05ClipSoundEvent[] events, float length, bool loops, double start)
	{
		Key = key;
		_events = events;
		_length = length;
		// A clip without length cannot cycle; its events play once.
		_loops = loops && length > 0f;
		Progress = start;
		Active = true;
	}

	/// <summary>Moves to the given progress and appends the events crossed on the way.</summary>
	public void Advance(double to, List<Type05ClipCrossing> crossings)
	{
		// An event at progress p is crossed by a move from `from` to `to` when from <= p < to, so
		// an event at the start is heard and one on a boundary only once. Going back moves nothing.
		double from = Progress;
		if (!Active || to <= from)
		{
			return;
		}
		int last = _loops ? (int)Math.Floor(to / _length) : 0;
		for (int cycle = _loops ? (int)Math.Floor(from / _length) : 0; cycle <= last; cycle++)
		{
			for (int i = 0; i < _events.Length; i++)
			{
				double at = cycle * (double)_length + _events[i].Time;
				if (at >= from && at < to)
				{
					crossings.Add(new Type05ClipCrossing { Event = i, Cycle = cycle, Progress = at });
				}
			}
		}
		Progress = to;
	}

	public Type05ClipSoundEvent Event(int index)
	{
		return _events[index];
	}

	public void Clear()
	{
		Active = false;
		Key = default;
		Progress = 0d;
		_events = Array.Empty<Type05ClipSoundEvent>();
	}
}
