using System;

namespace BrataVex;

/// <summary>The blood decisions: kill credits, the coat, the drip and where prints may land.</summary>
internal static class Type05BloodRules
{
	/// <summary>
	/// The level after crediting a kill, refused when the serial was already credited.
	/// </summary>
	public static bool TryCredit(byte current, int serial, int creditedSerial, out byte level)
	{
		// Catch serials only grow, so a serial at or below the credited one is a repeat.
		level = current;
		if (serial <= creditedSerial)
		{
			return false;
		}
		level = (byte)Math.Min(current + 1, Type05BloodTuning.MaxLevel);
		return true;
	}

	public static Type05State WithCredit(Type05State state, byte level, double now)
	{
		state.BloodLevel = level;
		state.BloodKillAt = now;
		return state;
	}

	/// <summary>A kill time written since the previous state; a kill at the top level is still new.</summary>
	public static bool IsNewCredit(in Type05State previous, in Type05State current, bool spawn)
	{
		return !spawn && current.BloodKillAt > 0d && current.BloodKillAt != previous.BloodKillAt;
	}

	/// <summary>True when the coat should fade up rather than snap.</summary>
	public static bool CoatRose(in Type05State previous, in Type05State current, bool spawn)
	{
		return !spawn && current.BloodLevel > previous.BloodLevel;
	}

	/// <summary>The coat's strength, 0 to 1, at a level.</summary>
	public static float LevelStrength(byte level)
	{
		return (float)level / Type05BloodTuning.MaxLevel;
	}

	/// <summary>The strength a fade from a strength toward a level has reached.</summary>
	public static float CoatStrength(float from, byte level, double start, double now)
	{
		float to = LevelStrength(level);
		double t = Math.Max(0d, Math.Min(1d, (now - start) / Type05BloodTuning.CoatFadeSeconds));
		return from + (to - from) * (float)t;
	}

	public static bool IsAwakePhase(Type05Phase phase)
	{
		return phase != Type05Phase.Dormant && phase != Type05Phase.Shutdown
			&& phase != Type05Phase.Dying && phase != Type05Phase.Dead;
	}

	public static bool DripLive(double killAt, double now, bool awake)
	{
		return awake && killAt > 0d && now - killAt < Type05BloodTuning.DripSeconds;
	}

	/// <summary>Seconds between drops, slowing from the start interval to the end one as the kill ages.</summary>
	public static float DripInterval(double killAt, double now)
	{
		float age = (float)Math.Max(0d, Math.Min(1d, (now - killAt) / Type05BloodTuning.DripSeconds));
		return Type05BloodTuning.DripIntervalStart + (Type05BloodTuning.DripIntervalEnd - Type05BloodTuning.DripIntervalStart) * age;
	}

	public static bool FloorAccepts(bool hit, float normalY, bool water)
	{
		return hit && normalY >= Type05BloodTuning.FloorMinNormalY && !water;
	}

	/// <summary>A foot's print too near its last one, unless that print has outlived its lifetime.</summary>
	public static bool TooClose(bool hasPrint, Type05Point last, float elapsed, Type05Point point)
	{
		return hasPrint && elapsed < Type05BloodTuning.PrintLifetime
			&& Type05Point.Distance(last, point) < Type05BloodTuning.PrintSpacing;
	}

	/// <summary>The print frame after the previous one (-1 for none), from a random input of 0 to 2.</summary>
	public static int NextFrame(int previous, int random)
	{
		// Steps 1 to 3 past the previous frame, so a frame never repeats.
		return (previous + 1 + random) % Type05BloodTuning.PrintFrames;
	}

	/// <summary>A print's strength: weaker as the feet run dry, scaled by the step's pressure.</summary>
	public static float PrintStrength(int budget, float pressure)
	{
		return (float)Math.Pow(Math.Min(1f, (float)budget / Type05BloodTuning.PrintsPerKill), Type05BloodTuning.PrintStrengthExponent) * pressure;
	}

	/// <summary>A print's opacity at an age: whole until its last fade seconds, then down to 0.</summary>
	public static float PrintFade(float age)
	{
		return Math.Max(0f, Math.Min(1f, (Type05BloodTuning.PrintLifetime - age) / Type05BloodTuning.PrintFadeSeconds));
	}
}
