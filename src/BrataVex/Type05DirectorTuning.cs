using System;

namespace BrataVex;

/// <summary>The director's pacing at one strength.</summary>
internal struct Type05DirectorProfile
{
	/// <summary>The pressure at which a player's encounter turns into release.</summary>
	public float Release;
	/// <summary>The longest a player stays under pressure before release.</summary>
	public float PressureSeconds;
	public float RestMin;
	public float RestMax;
	/// <summary>Scales the hint zone's radius.</summary>
	public float Reach;
	/// <summary>Scales the time between hints.</summary>
	public float Interval;
}

internal static class Type05DirectorTuning
{
	/// <summary>Strength runs from 1 (gentle) to 5 (relentless); values outside are clamped.</summary>
	public static Type05DirectorProfile Profile(int strength)
	{
		float t = (Math.Clamp(strength, 1, 5) - 1) / 4f;
		return new Type05DirectorProfile
		{
			Release = 60f + 60f * t,
			PressureSeconds = 20f + 25f * t,
			RestMin = 40f - 20f * t,
			RestMax = 80f - 40f * t,
			Reach = 1.25f - 0.5f * t,
			Interval = 1.5f - 0.9f * t,
		};
	}

	/// <summary>A withdrawal keeps the robot away for the shortest rest.</summary>
	public static double WithdrawalSeconds(Type05DirectorProfile profile) => profile.RestMin;
}
