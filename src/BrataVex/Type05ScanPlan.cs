/*
 * Times and identifies the scan-light movies a robot plays while verifying or searching. A scan is
 * identified by a Type05ScanKey of mode, start time and movie, and two scans are the same only
 * when all three match. Mode comes from the sense phase: Verify, or Search only while inspecting
 * with a positive start time. MovieTime, Proceeds and EndReason compare now against the key's
 * start and the mode's length, and Holds also requires a spawned robot, movie 1 or 2, positive
 * finite brightness and a finite look target. Frame and SamplesDue turn movie time into a frame
 * index and a sample count.
 */
using System;

namespace BrataVex;

internal readonly struct Type05ScanKey : IEquatable<Type05ScanKey>
{
	public readonly Type05ScanMode Mode;

	public readonly double Start;

	public readonly byte Movie;

	public Type05ScanKey(Type05ScanMode mode, double start, byte movie)
	{
		Mode = mode;
		Start = start;
		Movie = movie;
	}

	public bool Equals(Type05ScanKey other)
	{
		if (Mode == other.Mode && Start.Equals(other.Start))
		{
			return Movie == other.Movie;
		}
		return false;
	}

	public override bool Equals(object obj)
	{
		if (obj is Type05ScanKey other)
		{
			return Equals(other);
		}
		return false;
	}

	public override int GetHashCode()
	{
		// The hash mixes all three fields that Equals compares.
		return (((int)Mode * 397) ^ Movie) * 397 ^ Start.GetHashCode();
	}
}
internal static class Type05ScanPlan
{
	public const int MovieCount = 2;

	public const int MovieFrames = 90;

	public const double FramesPerSecond = 29.97002997002997;

	public const double FrameSeconds = 0.03336666666666667;

	public const double SearchScanSeconds = 3.003;

	public const float SpotAngle = 120f;

	public const float SearchSpotAngle = 90f;

	public const byte Red = byte.MaxValue;

	public const byte Green = 0;

	public const byte Blue = 91;

	public const byte SearchRed = byte.MaxValue;

	public const byte SearchGreen = 138;

	public const byte SearchBlue = 189;

	public const float LumensPerBrightness = 1000f;

	public const float VerifyVolumetricDimmer = 0.85f;

	public const float SearchVolumetricDimmer = 0.65f;

	public const float VerifySourceLumens = 350f;

	public const float SearchSourceLumens = 260f;

	public const float SourceLightRangeMetres = 2.2f;

	public const float VerifyFlareScale = 0.36f;

	public const float SearchFlareScale = 0.28f;

	public const float MinBeamLengthMetres = 0.45f;

	public const float BeamHalfSpanFactor = 0.72f;

	public const int SampleCount = 3;

	public const double SampleFirst = 0.5;

	public const double SampleStep = 1.0;

	public static readonly float RangeMetres = Type05BodyTuning.Metres(393.70078f);

	public static readonly float SearchRangeMetres = Type05BodyTuning.Metres(472.44095f);

	public static readonly float ShadowNearPlaneMetres = Type05BodyTuning.Metres(12f);

	private static readonly string[] CueNames = new string[2] { "T5_Scan_1", "T5_Scan_2" };

	private static readonly float[] SearchStarts = new float[3] { 0.5774399f, 0.338732f, 0.4921236f };

	public static float BeamHalfSpan(float lengthMetres, float spotAngleDegrees)
	{
		if (!float.IsFinite(lengthMetres) || !float.IsFinite(spotAngleDegrees) || lengthMetres <= 0f || spotAngleDegrees <= 0f)
		{
			return 0f;
		}
		// The angle is clamped to 1..160 degrees, halved and converted to radians; a 120-degree
		// spot with length 1 gives tan 60° ≈ 1.732 × 0.72 ≈ 1.247.
		float num = Math.Clamp(spotAngleDegrees, 1f, 160f) * 0.5f * (MathF.PI / 180f);
		return lengthMetres * MathF.Tan(num) * 0.72f;
	}

	public static byte PickMovie(Random random)
	{
		// Returns 1 or 2, which matches CueName's movie-1 indexing.
		return (byte)(1 + random.Next(2));
	}

	public static string CueName(byte movie)
	{
		return CueNames[movie - 1];
	}

	public static float SearchStartOffset(Type05Clip clip)
	{
		// Valid only for clip values 33 to 35.
		return SearchStarts[(int)clip - 33];
	}

	public static Type05ScanMode Mode(in Type05State state)
	{
		if (state.SensePhase == Type05SensePhase.Verifying)
		{
			return Type05ScanMode.Verify;
		}
		if (state.SensePhase == Type05SensePhase.Searching && state.Phase == Type05Phase.Inspecting && state.SearchScanStartTime > 0.0)
		{
			return Type05ScanMode.Search;
		}
		return Type05ScanMode.None;
	}

	public static Type05ScanKey Key(in Type05State state)
	{
		return Mode(in state) switch
		{
			Type05ScanMode.Verify => new Type05ScanKey(Type05ScanMode.Verify, state.VerifyStartTime, state.ScanMovie), 
			Type05ScanMode.Search => new Type05ScanKey(Type05ScanMode.Search, state.SearchScanStartTime, state.ScanMovie), 
			_ => default(Type05ScanKey), 
		};
	}

	public static double Seconds(Type05ScanMode mode)
	{
		if (mode != Type05ScanMode.Search)
		{
			// Verify and None both use 3.0 seconds.
			return 3.0;
		}
		return SearchScanSeconds;
	}

	public static string ModeName(Type05ScanMode mode)
	{
		return mode switch
		{
			Type05ScanMode.Search => "search", 
			Type05ScanMode.Verify => "verify", 
			_ => "none", 
		};
	}

	public static bool MovieTime(in Type05State state, bool spawned, double now, out double movieTime)
	{
		Type05ScanKey type05ScanKey = Key(in state);
		// movieTime is set even when false is returned.
		movieTime = now - type05ScanKey.Start;
		if (Holds(in state, spawned, type05ScanKey.Mode) && movieTime >= 0.0)
		{
			// The playback window is half-open: from 0 up to, but not including, the mode's
			// length.
			return movieTime < Seconds(type05ScanKey.Mode);
		}
		return false;
	}

	public static bool Ahead(in Type05State state, bool spawned, double now)
	{
		Type05ScanKey type05ScanKey = Key(in state);
		if (Holds(in state, spawned, type05ScanKey.Mode))
		{
			return now < type05ScanKey.Start;
		}
		return false;
	}

	public static bool SameScan(in Type05State state, in Type05ScanKey scan)
	{
		return Key(in state).Equals(scan);
	}

	public static bool Proceeds(in Type05State state, bool spawned, double now, in Type05ScanKey scan, out double movieTime)
	{
		if (MovieTime(in state, spawned, now, out movieTime))
		{
			return SameScan(in state, in scan);
		}
		return false;
	}

	public static string EndReason(in Type05State state, bool spawned, double now, in Type05ScanKey scan)
	{
		if (!SameScan(in state, in scan))
		{
			Type05ScanKey type05ScanKey = Key(in state);
			// Counts as replaced only if the scan now in the state is still live and inside its
			// window; otherwise the state ended.
			if (!Holds(in state, spawned, type05ScanKey.Mode) || !(now - type05ScanKey.Start < Seconds(type05ScanKey.Mode)))
			{
				return "state-ended";
			}
			return "replaced";
		}
		// The same scan stopping before its length elapsed means spawn was lost or the state
		// changed.
		if (!spawned || now - scan.Start < Seconds(scan.Mode))
		{
			return "state-ended";
		}
		if (scan.Mode != Type05ScanMode.Verify)
		{
			return "window";
		}
		return "grace";
	}

	public static long Frame(double movieTime)
	{
		// A movie time of 1.0 gives floor(29.97) = frame 29.
		return (long)Math.Floor(movieTime * FramesPerSecond);
	}

	public static bool InStep(long shownFrame, double movieTime)
	{
		if (shownFrame >= 0)
		{
			// A negative shown frame never counts as in step; otherwise a drift of one frame is
			// tolerated.
			return Math.Abs(shownFrame - Frame(movieTime)) <= 1;
		}
		return false;
	}

	public static int SamplesDue(double movieTime)
	{
		if (!(movieTime >= 0.5))
		{
			return 0;
		}
		// Samples fall due at 0.5, 1.5 and 2.5 seconds: at 1.6, floor(1.1)+1 = 2 samples, capped
		// at 3.
		return (int)Math.Min(3.0, Math.Floor((movieTime - 0.5) / 1.0) + 1.0);
	}

	private static bool Holds(in Type05State state, bool spawned, Type05ScanMode mode)
	{
		if (spawned && mode != Type05ScanMode.None && state.ScanMovie >= 1 && state.ScanMovie <= 2 && float.IsFinite(state.ScanBrightness) && state.ScanBrightness > 0f && state.HasLookTarget)
		{
			return Type05SightObservation.Finite(new Type05Point(state.LookX, state.LookY, state.LookZ));
		}
		return false;
	}
}
