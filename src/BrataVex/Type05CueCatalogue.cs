using System;
using System.Collections.Generic;

namespace BrataVex;

/// <summary>
/// The cue table: cues by name, their node trees and the clip files their leaves play.
/// </summary>
internal sealed class Type05CueCatalogue
{
	/// <summary>
	/// The bundle's cue data, a TextAsset read with JsonUtility. Files: the clip file names; a
	/// leaf's File indexes them, and Type05AudioAssets.Clips alike. Footstep: the footstep cue's
	/// name. Cues: Name, MaxDistance and Nodes, node 0 the root; Kind 0 is a leaf playing File
	/// after Delay at Volume and Pitch, 1 plays all Children, 2 is a random container playing one
	/// of Children by Weights. ClipEvents: Clip (a state name), Time, Cue (a name), Volume, Pitch,
	/// Side (a Type05FootSide).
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
		public int Kind;
		public int[] Children;
		public float[] Weights;
		public int File;
		public float Delay;
		public float Volume;
		public float Pitch;
	}

	[Serializable]
	internal sealed class ClipEvent
	{
		public string Clip;
		public float Time;
		public string Cue;
		public float Volume;
		public float Pitch;
		public int Side;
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
