// Stand-in for UnityEngine's audio: AudioClip and AudioSource (records what it plays).
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class AudioClip : Object
	{
		public float length { get; internal set; }
	}

	public sealed class AudioSource : Behaviour
	{
		bool _playing;

		public AudioClip clip { get; set; }
		public float volume { get; set; } = 1f;
		public float pitch { get; set; } = 1f;
		public bool loop { get; set; }
		public bool playOnAwake { get; set; } = true;
		public float spatialBlend { get; set; }
		public float minDistance { get; set; } = 1f;
		public float maxDistance { get; set; } = 500f;
		public float time { get; set; }
		public bool isPlaying => _playing;

		/// <summary>Every clip started on this source, in order (PlayOneShot included), with the volume scale.</summary>
		public List<(AudioClip clip, float volumeScale)> Played { get; } = new List<(AudioClip, float)>();

		public void Play()
		{
			_playing = true;
			Played.Add((clip, 1f));
		}

		public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
		public void PlayOneShot(AudioClip clip, float volumeScale) => Played.Add((clip, volumeScale));
		public void Stop() => _playing = false;
	}
}
