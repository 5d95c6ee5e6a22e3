/*
 * Decides whether a robot hears a noise and where it then believes the noise came from, using
 * stateless helpers with settings and randomness passed in. CanHear gets a radius from Range and
 * shrinks it behind walls. RawHeardPosition scatters the true source by an amount that grows with
 * distance, and ChooseClue replaces that point with a navigation point only when a scatter was
 * applied and the heights stay close. The KeepsRunningSearch overloads decide whether a search
 * already under way should continue toward a clue.
 */
using System;

namespace BrataVex;

internal static class Type05Hearing
{
	public static float Range(float loudness, Type05RangeKind kind, in Type05SensesSettings settings)
	{
		// Voice and Gunfire use fixed ranges regardless of loudness, while every other kind scales
		// HearingRange, so a 0.55 footstep reaches 55% of it.
		return kind switch
		{
			Type05RangeKind.Voice => settings.VoiceHearingRange, 
			Type05RangeKind.Gunfire => settings.GunfireHearingRange, 
			_ => settings.HearingRange * loudness, 
		};
	}

	public static bool CanHear(float loudness, Type05RangeKind kind, bool extra, float distance, bool wallBlocked, in Type05SensesSettings settings)
	{
		if (loudness <= 0f || (extra && !settings.ExtraNoises) || (kind == Type05RangeKind.Voice && settings.VoiceHearingRange <= 0f))
		{
			return false;
		}
		float num = Range(loudness, kind, in settings);
		// Through a wall, gunfire keeps 70% of its range and all other kinds keep 45%; with a
		// range of 20, a blocked footstep is heard only under 9.
		float num2 = ((kind != Type05RangeKind.Gunfire) ? 0.45f : 0.7f);
		if (distance < num)
		{
			if (wallBlocked)
			{
				return distance < num * num2;
			}
			return true;
		}
		return false;
	}

	public static Type05HitEvidence HitEvidence(bool depletes, bool attackerVisible)
	{
		if (!depletes)
		{
			if (!attackerVisible)
			{
				return Type05HitEvidence.Heard;
			}
			return Type05HitEvidence.Seen;
		}
		return Type05HitEvidence.None;
	}

	public static Type05Point HitClue(Type05Point robotFeet, float aimX, float aimZ)
	{
		float num = MathF.Sqrt(aimX * aimX + aimZ * aimZ);
		if (num <= 0f || !float.IsFinite(num))
		{
			return robotFeet;
		}
		// Puts the clue a fixed 1.143 along the reverse of the normalised horizontal aim, behind
		// the robot, with its height unchanged.
		float num2 = 1.143f / num;
		return new Type05Point(robotFeet.X - aimX * num2, robotFeet.Y, robotFeet.Z - aimZ * num2);
	}

	public static Type05Point VoicePosition(Type05Point speakerFeet, Type05Point speakerCamera)
	{
		return speakerFeet;
	}

	public static Type05Point RawHeardPosition(Type05Point listenerFeet, Type05Point source, float range, in Type05SensesSettings settings, Random random, out bool offset)
	{
		offset = false;
		if (!settings.SoundClues)
		{
			return source;
		}
		float num = Type05Point.Distance(listenerFeet, source);
		// The offset radius is the distance/range fraction, clamped to 0..1 with range at least
		// Metres(1), times the smaller of Metres(120) and 15% of the distance.
		float num2 = Math.Clamp(num / Math.Max(Type05BodyTuning.Metres(1f), range), 0f, 1f) * Math.Min(Type05BodyTuning.Metres(120f), 0.15f * num);
		// Small offsets are dropped so that nearby sources are reported exactly.
		if (num2 < Type05BodyTuning.Metres(8f))
		{
			return source;
		}
		// A random horizontal angle is used, so the scatter never changes height.
		float num3 = (float)(random.NextDouble() * 2.0 * Math.PI);
		offset = true;
		return new Type05Point(source.X + MathF.Cos(num3) * num2, source.Y, source.Z + MathF.Sin(num3) * num2);
	}

	public static Type05Point ChooseClue(Type05Point truePosition, bool offset, bool navFound, Type05Point navPoint)
	{
		// The navigation point is used only when the position was scattered, a point was found,
		// and its height is within Metres(48) of the true position.
		if (!offset || !navFound || !(Math.Abs(navPoint.Y - truePosition.Y) < Type05BodyTuning.Metres(48f)))
		{
			return truePosition;
		}
		return navPoint;
	}

	public static bool KeepsRunningSearch(bool inspecting, bool routedWalk, IType05SearchWorld world, Type05Point robotFeet, Type05Point clue)
	{
		if (!inspecting && !routedWalk)
		{
			return false;
		}
		// Keeps running while inspecting close to the clue, or whenever the world reports no path;
		// it stops when a path exists.
		if (inspecting && Type05Point.Distance(robotFeet, clue) <= Type05BodyTuning.Metres(39.37008f))
		{
			return true;
		}
		if (!world.PathLength(robotFeet, clue, out var _))
		{
			return true;
		}
		return false;
	}

	public static bool KeepsRunningSearch(bool inspecting, bool routedWalk, IType05SearchWorld world, Type05Point robotFeet, Type05Point currentPoint, Type05Point clue)
	{
		if (!inspecting && !routedWalk)
		{
			return false;
		}
		float num = Type05BodyTuning.Metres(39.37008f);
		// Unlike the overload above, this one also keeps running when the current search point is
		// already near the clue.
		if (Type05Point.Distance(currentPoint, clue) <= num)
		{
			return true;
		}
		if (inspecting && Type05Point.Distance(robotFeet, clue) <= num)
		{
			return true;
		}
		if (!world.PathLength(robotFeet, clue, out var _))
		{
			return true;
		}
		return false;
	}
}
