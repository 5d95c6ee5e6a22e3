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
	private readonly Dictionary<string, int> _cues = new Dictionary<string, int>();
	// Per cue: the node index of each random container, in node order, and the container of each node (-1 for none).
	private readonly int[][] _randoms, _containerOf;
	private readonly int[] _maxLeaves;
	private readonly Type05ClipSoundEvent[][] _events;

	public Type05CueCatalogue(Data data)
	{
		_data = data;
		int count = data.Cues.Length;
		_randoms = new int[count][];
		_containerOf = new int[count][];
		_maxLeaves = new int[count];
		for (int cue = 0; cue < count; cue++)
		{
			Node[] nodes = data.Cues[cue].Nodes;
			_cues[data.Cues[cue].Name] = cue;
			var randoms = new List<int>();
			_containerOf[cue] = new int[nodes.Length];
			for (int node = 0; node < nodes.Length; node++)
			{
				_containerOf[cue][node] = nodes[node].Kind == Type05NodeKind.Random ? randoms.Count : -1;
				if (nodes[node].Kind == Type05NodeKind.Random) randoms.Add(node);
			}
			_randoms[cue] = randoms.ToArray();
			_maxLeaves[cue] = nodes.Length > 0 ? Leaves(nodes, 0) : 0;
		}
		FootstepCue = TryFindCue(data.Footstep ?? "", out int footstep) ? footstep : -1;
		var byClip = new List<Type05ClipSoundEvent>[Enum.GetValues(typeof(Type05Clip)).Length];
		foreach (ClipEvent e in data.ClipEvents ?? Array.Empty<ClipEvent>())
		{
			// An event naming a cue not in the table plays nothing.
			if (TryFindCue(e.Cue, out int cue))
			{
				(byClip[(int)e.Clip] ??= new List<Type05ClipSoundEvent>()).Add(new Type05ClipSoundEvent
					{ Time = e.Time, Cue = cue, Volume = e.Volume, Pitch = e.Pitch, Side = e.Side });
			}
		}
		_events = new Type05ClipSoundEvent[byClip.Length][];
		for (int clip = 0; clip < byClip.Length; clip++)
		{
			_events[clip] = byClip[clip]?.ToArray() ?? Array.Empty<Type05ClipSoundEvent>();
			Array.Sort(_events[clip], (a, b) => a.Time.CompareTo(b.Time));
		}
	}

	/// <summary>The cue of a footstep; a crossing of this cue also raises game noise.</summary>
	public int FootstepCue { get; private set; }

	public bool TryFindCue(string name, out int cue)
	{
		return _cues.TryGetValue(name, out cue);
	}

	public string CueName(int cue)
	{
		return _data.Cues[cue].Name;
	}

	public string FileName(ushort file)
	{
		return _data.Files[file];
	}

	/// <summary>The most leaves one play of the cue can resolve to.</summary>
	public int MaxLeaves(int cue)
	{
		return _maxLeaves[cue];
	}

	public float MaxDistance(int cue)
	{
		return _data.Cues[cue].MaxDistance;
	}

	/// <summary>The sound events authored on a clip, in clip time.</summary>
	public Type05ClipSoundEvent[] EventsFor(Type05Clip clip)
	{
		return _events[(int)clip];
	}

	/// <summary>How many random containers the cue holds.</summary>
	public int RandomCount(int cue)
	{
		return _randoms[cue].Length;
	}

	public int RandomChildCount(int cue, int container)
	{
		return _data.Cues[cue].Nodes[_randoms[cue][container]].Children.Length;
	}

	public float RandomWeight(int cue, int container, int child)
	{
		return _data.Cues[cue].Nodes[_randoms[cue][container]].Weights[child];
	}

	/// <summary>Resolves the cue into leaves with the given pick per random container (-1 for none).</summary>
	public void Decode(int cue, int[] picks, ushort seed, List<Type05CueLeafChoice> leaves)
	{
		// The seed draws each leaf's delay, volume and pitch, so every peer decoding the same seed
		// and picks gets the same leaves. The odd multiplier spreads small seeds over the state,
		// which xorshift needs other than 0.
		uint state = (seed == 0 ? 1u : seed) * 2654435761u;
		if (_data.Cues[cue].Nodes.Length > 0)
		{
			Decode(cue, 0, picks, ref state, leaves);
		}
	}

	private void Decode(int cue, int node, int[] picks, ref uint state, List<Type05CueLeafChoice> leaves)
	{
		Node n = _data.Cues[cue].Nodes[node];
		switch (n.Kind)
		{
			case Type05NodeKind.WavePlayer:
				leaves.Add(new Type05CueLeafChoice
				{
					Path = (ushort)node,
					File = (ushort)n.File,
					Delay = Draw(n.Delay, n.DelayRange, ref state),
					Volume = Draw(n.Volume, n.VolumeRange, ref state),
					Pitch = Draw(n.Pitch, n.PitchRange, ref state)
				});
				break;
			case Type05NodeKind.Random:
				int pick = picks[_containerOf[cue][node]];
				if (pick >= 0) Decode(cue, n.Children[pick], picks, ref state, leaves);
				break;
			default:
				foreach (int child in n.Children) Decode(cue, child, picks, ref state, leaves);
				break;
		}
	}

	private static float Draw(float value, float range, ref uint state)
	{
		state ^= state << 13;
		state ^= state >> 17;
		state ^= state << 5;
		return value + range * (state / 4294967296f);
	}

	private static int Leaves(Node[] nodes, int node)
	{
		Node n = nodes[node];
		if (n.Kind == Type05NodeKind.WavePlayer) return 1;
		int total = 0;
		foreach (int child in n.Children)
		{
			int leaves = Leaves(nodes, child);
			total = n.Kind == Type05NodeKind.Random ? Math.Max(total, leaves) : total + leaves;
		}
		return total;
	}
}
