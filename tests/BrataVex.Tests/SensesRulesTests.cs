/*
 * Tests the robot's sense rules as plain calculations, with no scene. They cover whether a reading
 * is visible, the view geometry, how the sense gauge rises and drains tick by tick, and which slot
 * wins a verdict. They also cover slot tracking, the verify decisions and phases, the voice gate,
 * the personality memory and the investigation clues. Mind builds a sense mind from the shared
 * Settings with a 0.25 s cadence. Tick shows the call order a mind needs on each tick: BeginTick
 * must succeed first, then TrySpeed and Observe run for each slot seen, and EndTick returns the
 * cue.
 */
using BrataVex;
using Xunit;

namespace BrataVex.Tests;

public class SensesRulesTests
{
	/// <summary>
	/// A SightRange of 20 m is the scale that the Visible cases and the gauge comment measure
	/// against. Every mind that Mind builds uses these settings.
	/// </summary>
	private static readonly Type05SensesSettings Settings = new Type05SensesSettings { SightRange = 20f, SightLight = true, LampRange = 8f, LampBeamWidth = 60f };

	private static Type05SightSample Seen(float distance, float lit = 1f, bool crouching = false, bool eyeLine = true)
	{
		return new Type05SightSample { Distance = distance, EyeLineClear = eyeLine, Lit = lit, Crouching = crouching };
	}

	/// <summary>
	/// A reading 21 m away lies beyond the 20 m range and fails even in full light. A crouched
	/// player at 13 m in darkness is still seen. At 2 m, a blocked eye line alone is enough to hide
	/// the player.
	/// </summary>
	[Theory]
	[InlineData(21f, 1f, false, true, false)]
	[InlineData(13f, 0f, true, true, true)]
	[InlineData(2f, 1f, false, false, false)]
	public void Visible_NeedsALineWithinSightRangeWhateverTheLight(float distance, float lit, bool crouching, bool eyeLine, bool expected)
	{
		Assert.Equal(expected, Type05Sight.Visible(Seen(distance, lit, crouching, eyeLine), Settings));
	}

	[Fact]
	public void TryView_RefusesANonFiniteReadingAndOutOfViewAllButTheChased()
	{
		var eye = new Type05Point(0f, 2f, 0f);
		var behind = new Type05Point(0f, 2f, -5f);
		// The eye faces +z and the target is at (1, 2, 5), so the distance is the square root of 1
		// + 25, about 5.099, which matches 5.1 to two places.
		Assert.True(Type05SightObservation.TryView(eye, 0f, 0f, 1f, 0f, 0f, 1f, new Type05Point(1f, 2f, 5f), false, out var ahead));
		Assert.Equal(5.1f, ahead.Distance, 2);
		Assert.False(Type05SightObservation.TryView(eye, 0f, 0f, 1f, 0f, 0f, 1f, behind, false, out _));
		// A target straight behind is refused unless that player is being chased. When chased, the
		// reading is kept with both angles at 180 degrees.
		Assert.True(Type05SightObservation.TryView(eye, 0f, 0f, 1f, 0f, 0f, 1f, behind, true, out var back));
		Assert.Equal((180f, 180f), (back.GazeAngle, back.BodyAngle));
		// An all-zero first direction gives no usable angle, so the reading is refused even for
		// the chased player.
		Assert.False(Type05SightObservation.TryView(eye, 0f, 0f, 0f, 0f, 0f, 1f, behind, true, out _));

		var mind = Mind();
		back.EyeLineClear = true;
		foreach (int chased in new[] { -1, 0 })
		{
			mind.ChasedSlot = chased;
			// The tick times 0 and 1 are a full second apart, more than the 0.25 s cadence, so
			// both ticks begin. Only the run where slot 0 is the chased slot rates the gauge from
			// the reading behind the robot.
			Assert.True(mind.BeginTick(chased + 1));
			mind.Observe(0, back, new Type05Point(0f, 0f, -5f), 5f);
			mind.EndTick(out _, out _);
			Assert.Equal(chased == 0, mind.Gauge(0).Rated);
		}
	}

	/// <summary>
	/// Tracks every slot as present from the start, with client id 10 plus the slot number.
	/// </summary>
	private static Type05SenseMind Mind(int slots = 1)
	{
		var mind = new Type05SenseMind(slots) { Settings = Settings, CadenceSeconds = 0.25f };
		for (int i = 0; i < slots; i++)
		{
			mind.TrackPlayer(i, true, false, (ulong)(10 + i));
		}
		return mind;
	}

	/// <summary>
	/// A null distance leaves that slot unobserved for the tick. Any other value places the player
	/// on the x axis at that distance and records it both as a speed sample and as a sighting.
	/// </summary>
	private static Type05SenseCue Tick(Type05SenseMind mind, double now, float?[] distances, out int slot)
	{
		Assert.True(mind.BeginTick(now));
		for (int i = 0; i < distances.Length; i++)
		{
			if (distances[i] is float d)
			{
				mind.TrySpeed(i, new Type05Point(d, 0f, 0f), out _);
				Assert.True(mind.Observe(i, Seen(d), new Type05Point(d, 0f, 0f), d));
			}
		}
		return mind.EndTick(out slot, out _);
	}

	[Fact]
	public void Gauge_RisesThroughAGlimpseToAScanThenDrains()
	{
		var mind = Mind();
		var seen = new float?[] { 5f };
		Assert.Equal(Type05SenseCue.None, Tick(mind, 0.0, seen, out _));
		// 1.1875 for 5 of 20 m, times 1.5 central: 0.4453 a 0.25 s tick.
		Assert.Equal(Type05SenseCue.Glimpse, Tick(mind, 0.25, seen, out int slot));
		Assert.Equal(0, slot);
		// A second glimpse straight after the first is refused, yet the mind still reports that
		// the robot may glimpse.
		Assert.Equal(Type05SenseCue.GlimpseRefused, Tick(mind, 0.5, seen, out _));
		Assert.True(mind.RobotMayGlimpse);
		Assert.Equal(Type05SenseCue.Scan, Tick(mind, 0.75, seen, out _));
		Assert.Equal(1f, mind.Gauge(0).Value);
		// One unseen tick drains the full gauge from 1 to 0.9125, a drop of 0.0875, and the slot
		// is no longer rated.
		Assert.Equal(Type05SenseCue.None, Tick(mind, 1.0, new float?[] { null }, out _));
		Assert.Equal((0.9125f, false), mind.Gauge(0));
		// The time 1.2 is only 0.2 s after the tick at 1.0, which is under the cadence, so the
		// tick is refused.
		Assert.False(mind.BeginTick(1.2));
	}

	[Fact]
	public void Verdict_GoesToTheNearestWeightedSlotAndAnOutcomeGuardsIt()
	{
		var mind = Mind(2);
		// The weighted distances are 5 × 1 = 5 for slot 0 and 8 × 0.5 = 4 for slot 1, so slot 1
		// counts as the nearer and wins the first scan.
		mind.DistanceFactors = new[] { 1f, 0.5f };
		var both = new float?[] { 5f, 8f };
		for (int i = 0; i < 3; i++)
		{
			Tick(mind, i * 0.25, both, out _);
		}
		Assert.Equal(Type05SenseCue.Scan, Tick(mind, 0.75, both, out int slot));
		Assert.Equal(1, slot);
		// An outcome puts slot 1 under guard, so the next scan passes to slot 0.
		mind.Outcome(1, true, true);
		Assert.True(mind.Guarded(1));
		Assert.Equal(Type05SenseCue.Scan, Tick(mind, 1.0, both, out slot));
		Assert.Equal(0, slot);
		// The outcome identified slot 1, so once the guard is over it is hunted unscanned.
		Assert.Equal(Type05SenseCue.Hunt, Tick(mind, 3.0, new float?[] { null, 8f }, out slot));
		Assert.Equal(1, slot);
	}

	[Fact]
	public void TrackPlayer_ReportsChangesAndForgetsIdentityAndTheVerifyTarget()
	{
		var mind = new Type05SenseMind(1);
		// The same client id again reports no change. A new id in the slot reports Replaced, which
		// drops both the identification and the verify target. Setting the third flag reports
		// Left.
		Assert.Equal(Type05SlotChange.Arrived, mind.TrackPlayer(0, true, false, 7));
		Assert.Equal(Type05SlotChange.None, mind.TrackPlayer(0, true, false, 7));
		mind.Outcome(0, true, true);
		mind.BeginVerify(0, 100.0);
		Assert.Equal(7ul, mind.VerifyClientId);
		Assert.True(mind.IsIdentified(0));
		Assert.Equal(Type05SlotChange.Replaced, mind.TrackPlayer(0, true, false, 8));
		Assert.False(mind.IsIdentified(0));
		Assert.False(mind.HoldsVerifyTarget);
		Assert.Equal(Type05SlotChange.Left, mind.TrackPlayer(0, true, true, 8));
	}

	/// <summary>
	/// When the player is not visible, the result is a search. A visible player is hunted if
	/// already identified or recently hunted. At 2 m a visible player is hunted and identified at
	/// once. Otherwise, at 10 m, the robot verifies.
	/// </summary>
	[Theory]
	[InlineData(10f, false, false, false, (int)Type05SightReaction.Search, false)]
	[InlineData(10f, true, false, true, (int)Type05SightReaction.Hunt, false)]
	[InlineData(10f, false, true, true, (int)Type05SightReaction.Hunt, false)]
	[InlineData(2f, false, false, true, (int)Type05SightReaction.Hunt, true)]
	[InlineData(10f, false, false, true, (int)Type05SightReaction.Verify, false)]
	public void Decide_SearchesHuntsOrVerifies(float distance, bool identified, bool recentHunt, bool visible, int expected, bool identifies)
	{
		Assert.Equal((Type05SightReaction)expected, Type05Verify.Decide(distance, identified, recentHunt, visible, out bool identify));
		Assert.Equal(identifies, identify);
	}

	/// <summary>
	/// Verify starts at 50 s. At 2.9 s after that it is still waiting, and at 3.2 s it is in grace.
	/// At 3.6 s it hunts and identifies only when the target is both visible and held; losing
	/// either one locks the verify instead.
	/// </summary>
	[Theory]
	[InlineData(2.9, true, true, (int)Type05VerifyPhase.Wait, false)]
	[InlineData(3.2, true, true, (int)Type05VerifyPhase.Grace, false)]
	[InlineData(3.6, true, true, (int)Type05VerifyPhase.Hunt, true)]
	[InlineData(3.6, true, false, (int)Type05VerifyPhase.Locked, false)]
	[InlineData(3.6, false, true, (int)Type05VerifyPhase.Locked, false)]
	public void VerifyPhase_WaitsOutTheScanAndGraceThenHuntsOnlyAHeldVisibleTarget(double elapsed, bool visible, bool held, int expected, bool identifies)
	{
		var mind = Mind();
		mind.BeginVerify(0, 50.0);
		Assert.Equal((Type05VerifyPhase)expected, mind.VerifyPhase(50.0 + elapsed, visible, held, out bool identify));
		Assert.Equal(identifies, identify);
	}

	[Fact]
	public void VoiceGate_RefusesInCheckOrderAndSpacesOneSpeaker()
	{
		// Each call fails at the first check that does not pass, in this order: authority, player,
		// slot range, control, death, then ownership. The seventh argument is what the spacing
		// goes by. A second request for value 1 after 0.5 s is too soon, while value 2 at the same
		// time is delivered.
		var gate = new Type05VoiceGate(4);
		Assert.Equal(Type05VoiceVerdict.NoAuthority, gate.Decide(false, false, 9, false, true, false, 1, 0.0));
		Assert.Equal(Type05VoiceVerdict.NoPlayer, gate.Decide(true, false, 9, false, true, false, 1, 0.0));
		Assert.Equal(Type05VoiceVerdict.BadSlot, gate.Decide(true, true, -1, false, true, false, 1, 0.0));
		Assert.Equal(Type05VoiceVerdict.NotControlled, gate.Decide(true, true, 1, false, true, false, 1, 0.0));
		Assert.Equal(Type05VoiceVerdict.Dead, gate.Decide(true, true, 1, true, true, false, 1, 0.0));
		Assert.Equal(Type05VoiceVerdict.NotOwner, gate.Decide(true, true, 1, true, false, false, 1, 0.0));
		Assert.Equal(Type05VoiceVerdict.Deliver, gate.Decide(true, true, 1, true, false, true, 1, 0.0));
		Assert.Equal(Type05VoiceVerdict.TooSoon, gate.Decide(true, true, 1, true, false, true, 1, 0.5));
		Assert.Equal(Type05VoiceVerdict.Deliver, gate.Decide(true, true, 1, true, false, true, 2, 0.5));
		gate.Forget(1);
		// After Forget(1), this request is delivered although only 0.1 s has passed since the last
		// delivery.
		Assert.Equal(Type05VoiceVerdict.Deliver, gate.Decide(true, true, 1, true, false, true, 2, 0.6));
	}

	[Fact]
	public void Personality_RecognizesAPlayerMetBeforeOrAnAttacker()
	{
		// Sightings at 10 s and 25 s do not count, but the one at 50 s does and is fresh. Player 5
		// is recognized at 57.9 s while player 6 is not. Recognition gives a selection factor of
		// 0.8, and ClearAction drops it. An Impact makes player 9 count as sighted, though not as
		// fresh, until Forget clears slot 1.
		var personality = new Type05Personality();
		Assert.False(personality.Sighted(0, 5, 10.0, out _));
		Assert.False(personality.Sighted(0, 5, 25.0, out _));
		Assert.True(personality.Sighted(0, 5, 50.0, out bool fresh));
		Assert.True(fresh);
		Assert.True(personality.Recognized(0, 5, 57.9));
		Assert.False(personality.Recognized(0, 6, 57.9));
		Assert.True(personality.Sighted(0, 5, 51.0, out fresh));
		Assert.False(fresh);
		Assert.Equal(0.8f, personality.SelectionFactor(0, 5, 52.0));
		personality.ClearAction();
		Assert.False(personality.Recognized(0, 5, 52.0));
		Assert.Equal(1, personality.Impact(1, 9, 60.0));
		Assert.True(personality.Sighted(1, 9, 61.0, out fresh));
		Assert.False(fresh);
		personality.Forget(1);
		Assert.False(personality.Sighted(1, 9, 62.0, out _));
	}

	[Fact]
	public void Investigation_GlimpseHoldsTurnsWalksThenSearchesAndNoisesRankByLoudness()
	{
		// A glimpse starts an investigation. The first step holds and turns, and the next one
		// walks. A noise of loudness 1 then replaces the clue and takes slot -1. Arriving at 11.5,
		// which is 0.5 m from the noise at 12, switches to a search and ends the investigation.
		// While a verify runs, even a noise of 2 is outranked; the outcome of slot -1 ends that.
		var mind = Mind();
		var clue = new Type05Point(0f, 0f, 10f);
		Assert.Equal(Type05ClueOffer.Started, mind.OfferGlimpse(0, clue, 1.0));
		Assert.True(mind.Investigating);
		Assert.Equal(Type05InvestigateAction.Hold, mind.InvestigateStep(default, 1f, 0f, 2.0, false, out bool turn));
		Assert.True(turn);
		Assert.Equal(Type05InvestigateAction.Walk, mind.InvestigateStep(default, 0f, 1f, 2.3, false, out _));
		// A glimpse has no loudness, so any noise may move its clue.
		Assert.False(mind.NoiseOutranked(0.1f));
		Assert.Equal(Type05ClueOffer.Replaced, mind.OfferNoise(-1, new Type05Point(0f, 0f, 12f), 1f, 2.4));
		Assert.Equal(-1, mind.ClueSlot);
		Assert.True(mind.NoiseOutranked(0.9f));
		Assert.Equal(Type05InvestigateAction.Search, mind.InvestigateStep(new Type05Point(0f, 0f, 11.5f), 0f, 1f, 3.0, false, out _));
		Assert.False(mind.Investigating);
		mind.BeginVerify(0, 4.0);
		Assert.True(mind.NoiseOutranked(2f));
		mind.Outcome(-1, false, false);
		Assert.False(mind.NoiseOutranked(0.1f));
	}
}
