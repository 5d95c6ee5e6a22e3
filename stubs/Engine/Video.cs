// Stand-in for UnityEngine.Video: VideoClip and VideoPlayer (settings stored; playback and its events not yet driven).
using System;

namespace UnityEngine.Video
{
	public enum VideoSource
	{
		VideoClip = 0,
		Url = 1,
	}

	public enum VideoRenderMode
	{
		CameraFarPlane = 0,
		CameraNearPlane = 1,
		RenderTexture = 2,
		MaterialOverride = 3,
		APIOnly = 4,
	}

	public enum VideoAspectRatio
	{
		NoScaling = 0,
		FitVertically = 1,
		FitHorizontally = 2,
		FitInside = 3,
		FitOutside = 4,
		Stretch = 5,
	}

	public enum VideoAudioOutputMode
	{
		None = 0,
		AudioSource = 1,
		Direct = 2,
		APIOnly = 3,
	}

	public enum VideoTimeReference
	{
		Freerun = 0,
		InternalTime = 1,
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
		public double externalReferenceTime { get; set; }
		public bool isLooping { get; set; }
		public bool playOnAwake { get; set; } = true;
		public bool waitForFirstFrame { get; set; } = true;
		public bool skipOnDrop { get; set; } = true;
		public bool sendFrameReadyEvents { get; set; }
		public bool canSetTime => true;

		public double time { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

		public void Prepare() => throw new NotImplementedException();
		public void Play() => throw new NotImplementedException();
		public void Stop() => throw new NotImplementedException();
	}
}
