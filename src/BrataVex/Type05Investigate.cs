/*
 * Runs a robot's investigation as a state machine over a caller-owned Type05InvestigateState.
 * Noises and glimpses offer clues, and starting an investigation sets a one-second hold. Step is
 * called each tick: it returns Hold until StopUntil, then Walk, then Search once the route ends or
 * the clue is within 1 unit, which also deactivates the state. While active, only noises at least
 * as loud as the current one are taken, but glimpses always replace the clue and extend the hold.
 */
using System;

namespace BrataVex;

internal static class Type05Investigate
{
	public static Type05ClueOffer OfferNoise(ref Type05InvestigateState state, Type05Point clue, float loudness, double now)
	{
		// A noise of equal loudness still replaces the clue.
		if (state.Active && loudness < state.Loudness)
		{
			return Type05ClueOffer.Ignored;
		}
		state.Loudness = loudness;
		state.Clue = clue;
		if (state.Active)
		{
			return Type05ClueOffer.Replaced;
		}
		Begin(ref state, now);
		return Type05ClueOffer.Started;
	}

	public static Type05ClueOffer OfferGlimpse(ref Type05InvestigateState state, Type05Point clue, double now)
	{
		bool active = state.Active;
		state.Clue = clue;
		if (!active)
		{
			Begin(ref state, now);
		}
		// The hold is only ever extended here, to at least 1.2 seconds from now.
		state.StopUntil = Math.Max(state.StopUntil, now + 1.2);
		state.HasTurnTarget = true;
		state.TurnTarget = clue;
		if (!active)
		{
			return Type05ClueOffer.Started;
		}
		return Type05ClueOffer.Replaced;
	}

	public static Type05InvestigateAction Step(ref Type05InvestigateState state, Type05Point robotFeet, float forwardX, float forwardZ, double now, bool routeEnded, out bool turnBody)
	{
		turnBody = false;
		if (now < state.StopUntil)
		{
			// The body turns only toward a target more than Metres(30) away in the plane and more
			// than 15 degrees off the facing direction.
			turnBody = state.HasTurnTarget && Type05Point.PlanarDistance(robotFeet, state.TurnTarget) > Type05BodyTuning.Metres(30f) && Type05Point.PlanarAngle(forwardX, forwardZ, state.TurnTarget.X - robotFeet.X, state.TurnTarget.Z - robotFeet.Z) > 15f;
			return Type05InvestigateAction.Hold;
		}
		state.HasTurnTarget = false;
		if (routeEnded || Type05Point.Distance(robotFeet, state.Clue) <= 1f)
		{
			// Clearing Active means the next offer starts a new investigation with a fresh hold.
			state.Active = false;
			return Type05InvestigateAction.Search;
		}
		return Type05InvestigateAction.Walk;
	}

	public static void End(ref Type05InvestigateState state)
	{
		state.Active = false;
		state.HasTurnTarget = false;
	}

	private static void Begin(ref Type05InvestigateState state, double now)
	{
		state.Active = true;
		state.StopUntil = now + 1.0;
	}
}
