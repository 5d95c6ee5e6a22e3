// Stand-in for UnityEngine.Video: VideoClip and VideoPlayer, whose playback follows the external reference time and raises its events.
using System;

namespace UnityEngine.Video
{
	public enum VideoSource
	{
		VideoClip = 0,
	}

	public enum VideoRenderMode
	{
		CameraFarPlane = 0,
		RenderTexture = 2,
	}

	public enum VideoAspectRatio
	{
		NoScaling = 0,
		FitHorizontally = 2,
		Stretch = 5,
	}

	public enum VideoAudioOutputMode
	{
		None = 0,
		Direct = 2,
	}

	public enum VideoTimeReference
	{
		Freerun = 0,
		ExternalTime = 2,
	}

	public sealed class VideoClip : Object
	{
		public double length { get; internal set; }
		public ulong frameCount { get; internal set; }
		public double frameRate { get; internal set; }
		public uint width { get; internal set; }
		public uint height { get; internal set; }
		public ushort audioTrackCount { get; internal set; }
	}

	public sealed class VideoPlayer : Behaviour
	{
		public delegate void EventHandler(VideoPlayer source);
		public delegate void ErrorEventHandler(VideoPlayer source, string message);
		public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);

		public event EventHandler prepareCompleted;
		public event EventHandler seekCompleted;
		public event FrameReadyEventHandler frameReady;
		public event ErrorEventHandler errorReceived;

		public VideoSource source { get; set; }
		public VideoClip clip { get; set; }
		public VideoRenderMode renderMode { get; set; }
		public RenderTexture targetTexture { get; set; }
		public VideoAspectRatio aspectRatio { get; set; } = VideoAspectRatio.FitHorizontally;
		public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
		public VideoTimeReference timeReference { get; set; }
		public bool isLooping { get; set; }
		public bool playOnAwake { get; set; } = true;
		public bool waitForFirstFrame { get; set; } = true;
		public bool skipOnDrop { get; set; } = true;
		public bool sendFrameReadyEvents { get; set; }
		// The clip's decoder seeks once prepared.
		public bool canSetTime => _prepared;

		bool _prepared, _playing;
		double _time, _external;
		long _frame = -1;

		// A seek: the decoder lands on the frame at that time and shows it.
		public double time
		{
			get => _time;
			set
			{
				_time = ClipTime(value);
				seekCompleted?.Invoke(this);
				ShowFrame();
			}
		}

		// While playing on external time, the player keeps to this clock.
		public double externalReferenceTime
		{
			get => _external;
			set
			{
				_external = value;
				if (_playing && timeReference == VideoTimeReference.ExternalTime)
				{
					_time = ClipTime(value);
					ShowFrame();
				}
			}
		}

		public void Prepare()
		{
			if (_prepared) return;
			_prepared = true;
			prepareCompleted?.Invoke(this);
		}

		// The stand-in has no clock of its own: only playback on external time is followed.
		public void Play()
		{
			if (timeReference != VideoTimeReference.ExternalTime) throw new NotImplementedException();
			Prepare();
			_playing = true;
			ShowFrame();
		}

		public void Stop()
		{
			_prepared = _playing = false;
			_time = 0;
			_frame = -1;
		}

		// A time past the end loops or holds the end.
		double ClipTime(double t)
		{
			double length = clip.length;
			return isLooping && length > 0 ? (t % length + length) % length : Math.Max(0, Math.Min(t, length));
		}

		// Frames skipped over are dropped: only the frame now due is reported, once.
		void ShowFrame()
		{
			long frame = Math.Min((long)clip.frameCount - 1, (long)Math.Floor(_time * clip.frameRate));
			if (frame == _frame) return;
			_frame = frame;
			if (sendFrameReadyEvents) frameReady?.Invoke(this, frame);
		}
	}
}
