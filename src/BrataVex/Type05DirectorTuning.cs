using System;

namespace BrataVex;

/// <summary>The director's pacing at one strength.</summary>
internal struct Type05DirectorProfile
{
	public float Release;
	public float PressureSeconds;
	public float RestMin;
	public float RestMax;
	public float Reach;
	public float Interval;
}

internal static class Type05DirectorTuning
{
	public static Type05DirectorProfile Profile(int strength)
	{
		throw new NotImplementedException();
	}

	public static double WithdrawalSeconds(Type05DirectorProfile profile)
	{
		throw new NotImplementedException();
	}
}
