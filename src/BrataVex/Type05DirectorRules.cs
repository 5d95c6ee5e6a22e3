using System;

namespace BrataVex;

internal static class Type05DirectorRules
{
	/// <summary>Pursuit pressure per second; distance is infinity when the target was not seen last.</summary>
	public static double PursuitRate(bool catching, bool seen, float distance)
	{
		throw new NotImplementedException();
	}

	public static bool HintPointOk(Type05Point candidate, Type05Point anchor, float radius, Type05Point feet)
	{
		throw new NotImplementedException();
	}

	/// <summary>The index among the first count entries of away to withdraw to, or -1 when none is far enough.</summary>
	public static int PickWithdrawal(float start, float[] away, int count)
	{
		throw new NotImplementedException();
	}

	public static float ApproachSeconds(float path, float walkSpeed)
	{
		throw new NotImplementedException();
	}
}
