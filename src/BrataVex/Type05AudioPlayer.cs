using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrataVex;

/// <summary>Plays the cues this peer accepts, from the given transform.</summary>
internal sealed class Type05AudioPlayer
{
	public Type05AudioPlayer(Transform parent, Type05CueCatalogue catalogue, IReadOnlyList<AudioClip> clips, int maxLeaves, float maxDistance)
	{
		throw new NotImplementedException();
	}

	public bool Routed { get; private set; }

	/// <summary>Either source may be null.</summary>
	public void Route(AudioSource sfx, AudioSource voice)
	{
		throw new NotImplementedException();
	}

	/// <summary>Schedules the first count leaves of a cue; false with the reason when refused.</summary>
	public bool Accept(ulong eventId, int cue, double startedAt, float volume, float pitch, Type05CueGroup group, Type05CueLeafChoice[] leaves, int count, out string denial)
	{
		throw new NotImplementedException();
	}

	/// <summary>True when nothing is playing or scheduled.</summary>
	public bool Idle { get; private set; }

	public void Tick(double now, Vector3 listener)
	{
		throw new NotImplementedException();
	}

	public void StopGroup(ulong eventId, Type05CueGroup group)
	{
		throw new NotImplementedException();
	}

	public void StopAll(out int stopped, out int cancelled)
	{
		throw new NotImplementedException();
	}

	public static Vector3 ListenerPosition()
	{
		throw new NotImplementedException();
	}
}
