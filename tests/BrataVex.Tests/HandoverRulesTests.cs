/*
 * Tests the handover rules directly, without the facility. A Type05BodyLedger records each body's
 * pose, mode, recovery time and reactor. Type05HandoverRules reads that ledger to pick eligible,
 * cooling, hearing or hunted-noise bodies, to order its vetoes, and to time windows and the next
 * wake action. Ledger() gives a shared start of three bodies: the mind is in body 0, body 1 stands
 * 10 m east, and body 2 has no pose until a test places it. Most expected values are worked out
 * from the positions and times passed in, so a changed threshold means working those numbers out
 * again.
 */
using BrataVex;
using Xunit;
using Kind = BrataVex.Type05HandoverKind;
using Veto = BrataVex.Type05HandoverVeto;

public class HandoverRulesTests
{
    /// <summary>
    /// Body 0's pose, and the point that most distances in these tests are measured from.
    /// </summary>
    private static readonly Type05Point Origin = new(0f, 0f, 0f);

    private static Type05BodyLedger Ledger()
    {
        var ledger = new Type05BodyLedger();
        // Three bodies with the mind in body 0; the shut-down test below expects body 0's reactor
        // to come back to this same 50.
        ledger.Begin(3, 0, 100f, 50f);
        ledger.SetPose(0, Origin, 0f);
        ledger.SetPose(1, new Type05Point(10f, 0f, 0f), 90f);
        return ledger;
    }

    [Fact]
    public void TheLedgerRefusesCountsAndBodiesOutsideItsRange()
    {
        var ledger = new Type05BodyLedger();
        // Nine bodies are refused, and so is current body 3 when only 0 to 2 exist; each Begin
        // replaces the last result, so the one-body call is Ready again.
        ledger.Begin(9, 0, 100f, 50f);
        Assert.False(ledger.Ready);
        ledger.Begin(3, 3, 100f, 50f);
        Assert.False(ledger.Ready);
        ledger.Begin(1, 0, 100f, 50f);
        Assert.True(ledger.Ready);
    }

    [Fact]
    public void ABodyIsEligibleWhenPlacedRestedAndNotTheMindsOwn()
    {
        var ledger = Ledger();
        // Body 0 holds the mind, so it is not its own target; body 1, placed and unused, is
        // eligible.
        Assert.False(Type05HandoverRules.Eligible(ledger, 0, 0));
        Assert.True(Type05HandoverRules.Eligible(ledger, 1, 0));
        // Body 2 has no pose yet.
        Assert.False(Type05HandoverRules.Eligible(ledger, 2, 0));
        ledger.SetPose(2, new Type05Point(3f, 0f, 0f), 0f);
        // Body 2 at 3 m beats body 1 at 10 m from the origin.
        Assert.Equal(2, Type05HandoverRules.NearestEligible(ledger, Origin, 0));

        // The body left cools until its recovery, then may take the mind again.
        Assert.Equal(1, ledger.Transfer(2, new Type05Point(1f, 0f, 1f), 45f, Type05BodyMode.Resting, 5, 8, 30f, 20f, 2));
        // The mind is now in body 2. Body 0 was left Resting at (1, 0, 1), with 5 and 8 passed as
        // times and 20 as reactor; the lines below read these back.
        Assert.Equal(2, ledger.Current);
        // At 6, between 5 and 8, body 0 is cooling and not eligible, so the nearest eligible body
        // is body 1 at 10 m, although body 0 is about 1.41 m away.
        Assert.True(Type05HandoverRules.Cooling(ledger, 0, 6));
        Assert.False(Type05HandoverRules.Eligible(ledger, 0, 6));
        Assert.Equal(0, Type05HandoverRules.NearestCooling(ledger, Origin, 6));
        Assert.Equal(1, Type05HandoverRules.NearestEligible(ledger, Origin, 6));
        // At 8 the recovery time is reached, so body 0 at about 1.41 m wins again; the recovery
        // bound is inclusive.
        Assert.Equal(0, Type05HandoverRules.NearestEligible(ledger, Origin, 8));
        Assert.Equal(1f, ledger.Position(0).X);
        Assert.Equal(20f, ledger[0].Reactor);

        // A removed or destroyed body no longer survives and never cools back.
        ledger.MarkRemoved(1);
        // Once MarkRemoved runs, body 1 is neither eligible nor surviving.
        Assert.False(Type05HandoverRules.Eligible(ledger, 1, 10));
        Assert.False(ledger.Survives(1));
        // The mind moves to body 0 and body 2 is left Destroyed with an infinite recovery; it
        // neither survives nor counts as cooling.
        ledger.Transfer(0, new Type05Point(3f, 0f, 0f), 0f, Type05BodyMode.Destroyed, 10, double.PositiveInfinity, 0f, 0f, 0);
        Assert.False(ledger.Survives(2));
        Assert.False(Type05HandoverRules.Cooling(ledger, 2, 10));
        // Body 0 holds the mind, 1 is removed and 2 destroyed, so no candidate is left and -1
        // comes back.
        Assert.Equal(-1, Type05HandoverRules.NearestEligible(ledger, Origin, 10));
    }

    [Fact]
    public void AShutDownBodyGetsItsReactorBackForItsNextUse()
    {
        var ledger = Ledger();
        // Body 0 is left Shutdown with 0 passed for its reactor, yet its reactor reads the 50 from
        // Begin, while its shown plate stays 0 and its shown mode stays Shutdown.
        ledger.Transfer(1, Origin, 0f, Type05BodyMode.Shutdown, 5, 35, 0f, 0f, 0);
        Assert.Equal(50f, ledger[0].Reactor);
        Assert.Equal(0f, ledger[0].Shown.Plate);
        Assert.Equal(Type05BodyMode.Shutdown, ledger[0].Shown.Mode);
    }

    /// <summary>
    /// Fixes every input the veto tests don't vary. clipNow defaults to 10, 0.2 after the 9.8
    /// passed beside it, and body and retire default to true.
    /// </summary>
    private static Type05HandoverInputs Inputs(Kind kind, Type05Phase phase, Type05SensePhase sense,
        bool firstWake = true, bool dead = false, double clipNow = 10, bool retire = true, bool body = true)
    {
        return new Type05HandoverInputs(kind, firstWake, true, dead, false, false, false, false, body,
            phase, sense, clipNow, 9.8, retire);
    }

    [Fact]
    public void VetoesComeInOrderAndFollowTheKind()
    {
        Assert.Equal(Veto.None, Type05HandoverRules.Veto(Inputs(Kind.Work, Type05Phase.Walking, Type05SensePhase.Quiet)));
        // firstWake false outranks dead true, so the FirstWake veto is checked first.
        Assert.Equal(Veto.FirstWake, Type05HandoverRules.Veto(Inputs(Kind.Work, Type05Phase.Walking, Type05SensePhase.Quiet, firstWake: false, dead: true)));
        // Hurt together with Searching reports Phase, not Sense, so the phase check comes before
        // the sense check.
        Assert.Equal(Veto.Phase, Type05HandoverRules.Veto(Inputs(Kind.Work, Type05Phase.Hurt, Type05SensePhase.Searching)));
        Assert.Equal(Veto.Sense, Type05HandoverRules.Veto(Inputs(Kind.Work, Type05Phase.Walking, Type05SensePhase.Searching)));
        // Work is refused with Searching and Chase is refused with Quiet; HuntedSound with
        // Verifying and SearchIntercept with Searching both pass.
        Assert.Equal(Veto.Sense, Type05HandoverRules.Veto(Inputs(Kind.Chase, Type05Phase.Walking, Type05SensePhase.Quiet)));
        Assert.Equal(Veto.None, Type05HandoverRules.Veto(Inputs(Kind.HuntedSound, Type05Phase.Idle, Type05SensePhase.Verifying)));
        Assert.Equal(Veto.None, Type05HandoverRules.Veto(Inputs(Kind.SearchIntercept, Type05Phase.Walking, Type05SensePhase.Searching)));
        // With retire and body both false, RetireSpot is reported ahead of CurrentGone.
        Assert.Equal(Veto.RetireSpot, Type05HandoverRules.Veto(Inputs(Kind.Work, Type05Phase.Walking, Type05SensePhase.Quiet, retire: false, body: false)));
        Assert.Equal(Veto.CurrentGone, Type05HandoverRules.Veto(Inputs(Kind.Work, Type05Phase.Walking, Type05SensePhase.Quiet, body: false)));

        // Depletion needs its own phase and the settle time, nothing else.
        Assert.Equal(Veto.Phase, Type05HandoverRules.Veto(Inputs(Kind.Depleted, Type05Phase.Dying, Type05SensePhase.Quiet)));
        // Depleted in Shutdown at clipNow 10 is still Settling. Destroyed in Dying at 10.3 passes
        // despite Searching, no retire spot and no current body.
        Assert.Equal(Veto.Settling, Type05HandoverRules.Veto(Inputs(Kind.Depleted, Type05Phase.Shutdown, Type05SensePhase.Quiet)));
        Assert.Equal(Veto.None, Type05HandoverRules.Veto(Inputs(Kind.Destroyed, Type05Phase.Dying, Type05SensePhase.Searching, clipNow: 10.3, retire: false, body: false)));
    }

    [Fact]
    public void WindowsOpenAfterTheGapAndALongEnoughChase()
    {
        // The gap after 10 ends between 11.2 and 11.25.
        Assert.False(Type05HandoverRules.GapOver(10, 11.2));
        Assert.True(Type05HandoverRules.GapOver(10, 11.25));
        // InWindow excludes the end: 4.9 is inside a window that ends at 5, and 5 itself is not.
        Assert.True(Type05HandoverRules.InWindow(4.9, 5));
        Assert.False(Type05HandoverRules.InWindow(5, 5));
        // The configured delay counts when it is longer than the minimum pursuit.
        Assert.False(Type05HandoverRules.PursuitLongEnough(10, 17.9, 8f));
        // With a delay of 8, a pursuit that began at 10 is long enough at 18 but not at 17.9.
        Assert.True(Type05HandoverRules.PursuitLongEnough(10, 18, 8f));
        // Begun at 10 with the flag set, 14 plus 3 s gives an early search until 17.
        Type05HandoverRules.EarlySearchUntil(10, true, 14, 3f, out double until);
        Assert.Equal(17, until);
        // With 12 instead of 14, or with the flag clear at 14, the until that comes back opens no
        // window at those times.
        Type05HandoverRules.EarlySearchUntil(10, true, 12, 3f, out until);
        Assert.False(Type05HandoverRules.InWindow(12, until));
        Type05HandoverRules.EarlySearchUntil(10, false, 14, 3f, out until);
        Assert.False(Type05HandoverRules.InWindow(14, until));
    }

    [Fact]
    public void WakeNextPrefersASeenTargetThenAmbushThenSearchThenNoise()
    {
        // With the other flags set, the second flag alone decides Hunt over Ambush. With the first
        // flag clear, the fourth still gives Search, and the third on its own gives Investigate.
        Assert.Equal(Type05WakeNext.Hunt, Type05HandoverRules.WakeNext(true, true, true, true, true));
        Assert.Equal(Type05WakeNext.Ambush, Type05HandoverRules.WakeNext(true, false, true, true, true));
        Assert.Equal(Type05WakeNext.Search, Type05HandoverRules.WakeNext(true, false, true, false, false));
        Assert.Equal(Type05WakeNext.Search, Type05HandoverRules.WakeNext(false, false, true, true, false));
        Assert.Equal(Type05WakeNext.Investigate, Type05HandoverRules.WakeNext(false, false, true, false, false));
        Assert.Equal(Type05WakeNext.Idle, Type05HandoverRules.WakeNext(false, false, false, false, false));
    }

    [Fact]
    public void TheNearestSleeperThatHearsTakesTheNoiseUnlessTheRobotIsNearer()
    {
        var ledger = Ledger();
        ledger.SetPose(2, new Type05Point(7f, 0f, 0f), 0f);
        var source = new Type05Point(10f, 0f, 0f);
        // Scratch buffers of eight, for PickHearer's candidate indices and squared distances,
        // shared by all three calls.
        var indices = new int[8];
        var squared = new float[8];
        // Body 1 stands on the source but is behind a wall; body 2 is 3 m off.
        Assert.Equal(2, Type05HandoverRules.PickHearer(ledger, source, Origin, 6f, 0, indices, squared, b => b != 1));
        // No body hears, so -1 comes back. With the robot at 8 m, 2 m from the source against body
        // 2's 3 m, the robot's own body 0 is returned instead.
        Assert.Equal(-1, Type05HandoverRules.PickHearer(ledger, source, Origin, 6f, 0, indices, squared, b => false));
        Assert.Equal(0, Type05HandoverRules.PickHearer(ledger, source, new Type05Point(8f, 0f, 0f), 6f, 0, indices, squared, b => b != 1));
    }

    [Fact]
    public void AHuntedNoiseGoesToAClearlyNearerBodyThatHearsAndReaches()
    {
        var ledger = Ledger();
        ledger.SetPose(2, new Type05Point(7f, 0f, 0f), 0f);
        var source = new Type05Point(10f, 0f, 0f);
        // When every body hears and reaches, body 1, standing on the source, is nearest.
        Assert.Equal(1, Type05HandoverRules.HuntedNoiseCandidate(ledger, source, 9f, 100f, 0, b => true, b => true));
        // Body 1 has no route; body 2 at 3 m is taken when the robot is 10 m off, but not when it
        // is 4 m off (not 1.4 times farther) nor with a 2 m proximity.
        Assert.Equal(2, Type05HandoverRules.HuntedNoiseCandidate(ledger, source, 9f, 100f, 0, b => true, b => b != 1));
        // As the comment above puts it, 100 stands for the robot 10 m off, which is more than 1.4
        // × 3 = 4.2 m, and 16 stands for 4 m, which is not.
        Assert.Equal(-1, Type05HandoverRules.HuntedNoiseCandidate(ledger, source, 9f, 16f, 0, b => true, b => b != 1));
        Assert.Equal(-1, Type05HandoverRules.HuntedNoiseCandidate(ledger, source, 2f, 100f, 0, b => true, b => b != 1));
    }
}
