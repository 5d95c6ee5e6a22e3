using System;
using System.Collections.Generic;

namespace BrataVex;

/// <summary>
/// The cue table: cues by name, their node trees and the clip files their leaves play.
/// </summary>
internal sealed class Type05CueCatalogue
{
	/// <summary>
	/// The bundle's cue data (a TextAsset read with JsonUtility). Files: the clip file names, which a
	/// leaf's File and Type05AudioAssets.Clips index alike. Footstep: the footstep cue's name. Each
	/// cue's Nodes form a tree from node 0: a WavePlayer is a leaf playing File after Delay at Volume
	/// and Pitch, each drawn from value to value + its Range; a Random plays one of its Children by
	/// Weights; any other kind plays all its Children. ClipEvents: the cue named, at Time into Clip.
	/// </summary>
	[Serializable]
	internal sealed class Data
	{
		public string[] Files;
		public string Footstep;
		public Cue[] Cues;
		public ClipEvent[] ClipEvents;
	}

	[Serializable]
	internal sealed class Cue
	{
		public string Name;
		public float MaxDistance;
		public Node[] Nodes;
	}

	[Serializable]
	internal sealed class Node
	{
		public Type05NodeKind Kind;
		public int[] Children;
		public float[] Weights;
		public int File;
		public float Delay, DelayRange, Volume, VolumeRange, Pitch, PitchRange;
	}

	[Serializable]
	internal sealed class ClipEvent
	{
		public Type05Clip Clip;
		public float Time;
		public string Cue;
		public float Volume;
		public float Pitch;
		public Type05FootSide Side;
	}

	private readonly Data _data;

	public Type05CueCatalogue(Data data)
	{
		_data = data;
		FootstepCue = Array.FindIndex(data.Cues, cue => cue.Name == data.Footstep);
	}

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
