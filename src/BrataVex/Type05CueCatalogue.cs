using System;
using System.Collections.Generic;

namespace BrataVex;

/// <summary>
/// The cue table: cues by name, their node trees and the clip files their leaves play.
/// </summary>
internal sealed class Type05CueCatalogue
{
	/// <summary>The cue of a footstep; a crossing of this cue also raises game noise.</summary>
	public int FootstepCue { get; private set; }

	public bool TryFindCue(string name, out int cue)
	{
		throw new NotImplementedException();
	}

	public string CueName(int cue)
	{
		throw new NotImplementedException();
	}

	public string FileName(ushort file)
	{
		throw new NotImplementedException();
	}

	/// <summary>The most leaves one play of the cue can resolve to.</summary>
	public int MaxLeaves(int cue)
	{
		throw new NotImplementedException();
	}

	public float MaxDistance(int cue)
	{
		throw new NotImplementedException();
	}

	/// <summary>The sound events authored on a clip, in clip time.</summary>
	public Type05ClipSoundEvent[] EventsFor(Type05Clip clip)
	{
		throw new NotImplementedException();
	}

	/// <summary>How many random containers the cue holds.</summary>
	public int RandomCount(int cue)
	{
		throw new NotImplementedException();
	}

	public int RandomChildCount(int cue, int container)
	{
		throw new NotImplementedException();
	}

	public float RandomWeight(int cue, int container, int child)
	{
		throw new NotImplementedException();
	}

	/// <summary>Resolves the cue into leaves with the given pick per random container (-1 for none).</summary>
	public void Decode(int cue, int[] picks, ushort seed, List<Type05CueLeafChoice> leaves)
	{
		throw new NotImplementedException();
	}
}
