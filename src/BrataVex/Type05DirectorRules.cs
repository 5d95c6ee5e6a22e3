using System;

namespace BrataVex;

internal static class Type05DirectorRules
{
	/// <summary>A hint point never lands closer than this to the player.</summary>
	private const float HintPlayerGap = 3.048f;
	/// <summary>A hint point stays within this height of the player's feet, on their floor.</summary>
	private const float HintFloor = 2.54f;
	/// <summary>A withdrawal point lies at least this much farther from the player than the robot.</summary>
	private const float WithdrawalGain = 7.62f;
	/// <summary>Time a director search spends around its point once there.</summary>
	private const float SearchAround = 10f;

	/// <summary>Pursuit pressure per second; distance is infinity when the target was not seen last.</summary>
	public static double PursuitRate(bool catching, bool seen, float distance)
	{
		return catching ? 3.0 : seen ? Math.Clamp(2.5 - distance / 10.0, 0.5, 2.5) : 0.5;
	}

	public static bool HintPointOk(Type05Point candidate, Type05Point anchor, float radius, Type05Point feet)
	{
		return Type05Point.PlanarDistance(candidate, anchor) <= radius
			&& Type05Point.PlanarDistance(candidate, feet) >= HintPlayerGap
			&& Math.Abs(candidate.Y - feet.Y) <= HintFloor;
	}

	/// <summary>The index among the first count entries of away to withdraw to, or -1 when none is far enough.</summary>
	public static int PickWithdrawal(float start, float[] away, int count)
	{
		// The farthest qualifying point wins; ties keep the earlier sample.
		int best = -1;
		for (int i = 0; i < count; i++)
		{
			if (away[i] >= start + WithdrawalGain && (best < 0 || away[i] > away[best]))
			{
				best = i;
			}
		}
		return best;
	}

	/// <summary>The first stretch of a director search: the walk there plus a look around.</summary>
	public static float ApproachSeconds(float path, float walkSpeed)
	{
		return path / Math.Max(walkSpeed, 0.1f) + SearchAround;
	}
}
