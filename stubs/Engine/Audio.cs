// Stand-in for UnityEngine's audio: AudioClip, AudioListener and AudioSource (records what it plays).
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class AudioClip : Object
	{
		public float length { get; internal set; }
	}

	public sealed class AudioListener : Behaviour
	{
	}

	/// <summary>One start of a clip on a source: what, how loud and high, where, when, and from which clip time.</summary>
	public readonly struct AudioPlay
	{
		public readonly AudioClip Clip;
		public readonly float Volume, Pitch, Offset;
		public readonly Vector3 Position;
		public readonly double At;

		public AudioPlay(AudioClip clip, float volume, float pitch, Vector3 position, double at, float offset)
		{
			Clip = clip;
			Volume = volume;
			Pitch = pitch;
			Position = position;
			At = at;
			Offset = offset;
		}
	}

	public sealed class AudioSource : Behaviour
	{
		bool _playing;
		double _endsAt;

		public AudioClip clip { get; set; }
		public float volume { get; set; } = 1f;
		public float pitch { get; set; } = 1f;
		public bool loop { get; set; }
		public bool playOnAwake { get; set; } = true;
		public float spatialBlend { get; set; }
		public float minDistance { get; set; } = 1f;
		public float maxDistance { get; set; } = 500f;
		public float time { get; set; }

		/// <summary>Stopped, or the clip ran out at its pitch from the time it started at (never for a loop).</summary>
		public bool isPlaying => _playing && (loop || Time.timeAsDouble < _endsAt);

		/// <summary>Every clip started on this source, in order, PlayOneShot included (its volume scaled).</summary>
		public List<AudioPlay> Played { get; } = new List<AudioPlay>();

		public void Play()
		{
			_playing = clip != null;
			float length = clip != null ? clip.length : 0f;
			_endsAt = Time.timeAsDouble + (length - time) / Mathf.Abs(pitch);
			Played.Add(new AudioPlay(clip, volume, pitch, transform.position, Time.timeAsDouble, time));
		}
		public void Stop() => _playing = false;
	}
}
