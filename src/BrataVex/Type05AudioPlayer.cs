using System.Collections.Generic;
using UnityEngine;

namespace BrataVex;

/// <summary>Plays the cues this peer accepts, from the given transform.</summary>
internal sealed class Type05AudioPlayer
{
	private static AudioListener _listener;

	private readonly Transform _parent;
	private readonly Type05CueCatalogue _catalogue;
	private readonly IReadOnlyList<AudioClip> _clips;
	// One slot per leaf that may sound at once; slot i plays on source i.
	private readonly Type05LeafRecord[] _leaves;
	private readonly AudioSource[] _sources;

	public Type05AudioPlayer(Transform parent, Type05CueCatalogue catalogue, IReadOnlyList<AudioClip> clips, int maxLeaves, float maxDistance)
	{
		_parent = parent;
		_catalogue = catalogue;
		_clips = clips;
		_leaves = new Type05LeafRecord[maxLeaves];
		_sources = new AudioSource[maxLeaves];
		GameObject holder = new GameObject("Type05Cues");
		holder.transform.SetParent(parent, false);
		for (int i = 0; i < maxLeaves; i++)
		{
			AudioSource source = holder.AddComponent<AudioSource>();
			source.playOnAwake = false;
			source.spatialBlend = 1f;
			source.maxDistance = maxDistance;
			_sources[i] = source;
		}
		Idle = true;
	}

	public bool Routed { get; private set; }

	/// <summary>Either source may be null.</summary>
	public void Route(AudioSource sfx, AudioSource voice)
	{
		// The leaves sound like the creature's own sources: the same blend and near rolloff. With
		// neither given, they keep their fully 3D defaults.
		AudioSource template = sfx != null ? sfx : voice;
		if (template != null)
		{
			foreach (AudioSource source in _sources)
			{
				source.spatialBlend = template.spatialBlend;
				source.minDistance = template.minDistance;
			}
		}
		Routed = true;
	}

	/// <summary>Schedules the first count leaves of a cue; false with the reason when refused.</summary>
	public bool Accept(ulong eventId, int cue, double startedAt, float volume, float pitch, Type05CueGroup group, Type05CueLeafChoice[] leaves, int count, out string denial)
	{
		int free = 0;
		foreach (Type05LeafRecord leaf in _leaves)
		{
			if (leaf.State == Type05LeafState.Free) free++;
		}
		if (count == 0 || count > free)
		{
			denial = count == 0 ? "no leaves" : $"{count} leaves, {free} of {_leaves.Length} slots free";
			return false;
		}
		for (int i = 0, slot = 0; i < count; i++, slot++)
		{
			while (_leaves[slot].State != Type05LeafState.Free) slot++;
			Type05CueLeafChoice leaf = leaves[i];
			_leaves[slot] = new Type05LeafRecord
			{
				EventId = eventId,
				Cue = cue,
				Group = group,
				Path = leaf.Path,
				File = leaf.File,
				CueStart = startedAt,
				Due = startedAt + leaf.Delay,
				Volume = leaf.Volume,
				Pitch = leaf.Pitch,
				CallerVolume = volume,
				CallerPitch = pitch,
				State = Type05LeafState.Pending,
				Source = slot
			};
		}
		Idle = false;
		denial = null;
		return true;
	}

	/// <summary>True when nothing is playing or scheduled.</summary>
	public bool Idle { get; private set; }

	public void Tick(double now, Vector3 listener)
	{
		bool idle = true;
		for (int i = 0; i < _leaves.Length; i++)
		{
			ref Type05LeafRecord leaf = ref _leaves[i];
			if (leaf.State == Type05LeafState.Pending && now >= leaf.Due)
			{
				Start(ref leaf, now, listener);
			}
			else if (leaf.State == Type05LeafState.Playing && !_sources[leaf.Source].isPlaying)
			{
				leaf.State = Type05LeafState.Free;
			}
			idle &= leaf.State == Type05LeafState.Free;
		}
		Idle = idle;
	}

	/// <summary>Starts a due leaf, joining it late by the time missed; a leaf out of the listener's reach, without a clip or already over is dropped.</summary>
	private void Start(ref Type05LeafRecord leaf, double now, Vector3 listener)
	{
		leaf.State = Type05LeafState.Free;
		AudioClip clip = leaf.File < _clips.Count ? _clips[leaf.File] : null;
		float pitch = leaf.Pitch * leaf.CallerPitch;
		float late = (float)(now - leaf.Due) * pitch;
		if (clip == null || late >= clip.length || Vector3.Distance(listener, _parent.position) > _catalogue.MaxDistance(leaf.Cue))
		{
			return;
		}
		AudioSource source = _sources[leaf.Source];
		source.clip = clip;
		source.volume = leaf.Volume * leaf.CallerVolume;
		source.pitch = pitch;
		source.time = late;
		source.Play();
		leaf.State = Type05LeafState.Playing;
	}

	/// <summary>Stops the group's leaves sent before the stop.</summary>
	public void StopGroup(ulong eventId, Type05CueGroup group)
	{
		for (int i = 0; i < _leaves.Length; i++)
		{
			if (_leaves[i].Group == group && _leaves[i].EventId < eventId)
			{
				Stop(i);
			}
		}
	}

	public void StopAll(out int stopped, out int cancelled)
	{
		stopped = cancelled = 0;
		for (int i = 0; i < _leaves.Length; i++)
		{
			if (_leaves[i].State == Type05LeafState.Playing) stopped++;
			else if (_leaves[i].State == Type05LeafState.Pending) cancelled++;
			Stop(i);
		}
		Idle = true;
	}

	private void Stop(int slot)
	{
		if (_leaves[slot].State == Type05LeafState.Playing)
		{
			_sources[_leaves[slot].Source].Stop();
		}
		_leaves[slot].State = Type05LeafState.Free;
	}

	/// <summary>Where the active listener is; nowhere near anything when there is none.</summary>
	public static Vector3 ListenerPosition()
	{
		if (_listener == null || !_listener.isActiveAndEnabled)
		{
			_listener = UnityEngine.Object.FindObjectOfType<AudioListener>();
		}
		return _listener != null ? _listener.transform.position : new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
	}
}
