using System;
using System.Collections.Generic;

namespace BrataVex;

/// <summary>
/// Host side of the cues: draws each cue's random choices and numbers the events sent.
/// </summary>
internal sealed class Type05CueHost
{
	private readonly Type05CueCatalogue _catalogue;
	private readonly Random _random;
	// When each cue last resolved, so one moment sends a cue once however many crossings ask.
	private readonly Dictionary<int, double> _resolvedAt = new Dictionary<int, double>();
	private int[] _picks = Array.Empty<int>();
	private ulong _eventId;

	public Type05CueHost(Type05CueCatalogue catalogue, Random random)
	{
		_catalogue = catalogue;
		_random = random;
	}

	/// <summary>False when the cue resolves to no leaves at this moment.</summary>
	public bool TryResolve(int cue, double now, List<Type05CueLeafChoice> leaves, out ushort seed)
	{
		leaves.Clear();
		seed = 0;
		if (_resolvedAt.TryGetValue(cue, out double at) && at == now)
		{
			return false;
		}
		int count = _catalogue.RandomCount(cue);
		if (_picks.Length < count)
		{
			_picks = new int[count];
		}
		for (int container = 0; container < count; container++)
		{
			_picks[container] = PickByWeight(cue, container);
		}
		// Seeds run 1 to 65535, as the bodies' do.
		seed = (ushort)_random.Next(1, 65536);
		_catalogue.Decode(cue, _picks, seed, leaves);
		if (leaves.Count == 0)
		{
			return false;
		}
		_resolvedAt[cue] = now;
		return true;
	}

	public ulong NextEventId()
	{
		return ++_eventId;
	}

	public void Reset()
	{
		_eventId = 0;
		_resolvedAt.Clear();
	}

	/// <summary>A child drawn in proportion to its weight; -1 when none is weighted.</summary>
	private int PickByWeight(int cue, int container)
	{
		int children = _catalogue.RandomChildCount(cue, container);
		float total = 0f;
		for (int child = 0; child < children; child++)
		{
			float weight = _catalogue.RandomWeight(cue, container, child);
			if (weight > 0f) total += weight;
		}
		if (total <= 0f)
		{
			return -1;
		}
		double roll = _random.NextDouble() * total;
		int last = -1;
		for (int child = 0; child < children; child++)
		{
			float weight = _catalogue.RandomWeight(cue, container, child);
			if (weight <= 0f) continue;
			last = child;
			if ((roll -= weight) < 0d) return child;
		}
		// Rounding can leave the roll just past the sum; the last weighted child takes it.
		return last;
	}
}
