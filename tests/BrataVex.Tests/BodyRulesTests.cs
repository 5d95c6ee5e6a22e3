/*
 * Checks the wake rules for dormant bodies as plain functions. The tests cover a moon's risk grade
 * to band, the body count per band, the wake delay, the spawn outcome from a spawn's source and
 * state, and how a body shows on the scanner. Each case expects one exact result.
 */
using Xunit;

namespace BrataVex.Tests;

public class BodyRulesTests
{
    /// <summary>
    /// Grades are trimmed before reading, so " S+ " still maps to High.
    /// </summary>
    [Theory]
    [InlineData("D", (int)Type05RiskBand.Low)]
    [InlineData("Safe", (int)Type05RiskBand.Low)]
    [InlineData("B", (int)Type05RiskBand.Medium)]
    [InlineData("A", (int)Type05RiskBand.High)]
    [InlineData(" S+ ", (int)Type05RiskBand.High)]
    public void RiskBand_FollowsTheMoonsGrade(string risk, int band)
    {
        Assert.Equal((Type05RiskBand)band, Type05WakeRules.Band(risk));
    }

    [Fact]
    public void BodiesFor_TakesTheBandsCountHeldToOneToEight()
    {
        // The low, medium and high counts follow the band; a count of 0 is raised to MinBodies and
        // 20 is lowered to MaxBodies.
        Assert.Equal(2, Type05WakeRules.BodiesFor(Type05RiskBand.Low, 2, 3, 4));
        Assert.Equal(4, Type05WakeRules.BodiesFor(Type05RiskBand.High, 2, 3, 4));
        Assert.Equal(Type05DormantTuning.MinBodies, Type05WakeRules.BodiesFor(Type05RiskBand.Medium, 2, 0, 4));
        Assert.Equal(Type05DormantTuning.MaxBodies, Type05WakeRules.BodiesFor(Type05RiskBand.High, 2, 3, 20));
    }

    /// <summary>
    /// Bounds are in minutes: 2 to 4 at roll 0.5 gives 3 minutes, or 180 seconds. −3 to 30 at roll
    /// 1 gives 600, so the top is held to ten minutes.
    /// </summary>
    [Theory]
    [InlineData(2f, 4f, 0.5, 180.0)]
    [InlineData(-3f, 30f, 1.0, 600.0)]
    // A maximum below the minimum waits the minimum.
    [InlineData(5f, 1f, 0.9, 300.0)]
    public void WakeDelay_RollsBetweenTheBoundsHeldToTheAllowedMinutes(float min, float max, double roll, double seconds)
    {
        Assert.Equal(seconds, Type05WakeRules.WakeDelaySeconds(min, max, roll), 3);
    }

    /// <summary>
    /// A closed spawn or an existing mind declines, a roll before the delay holds, and a forced
    /// spawn wakes at once. An unannounced spawn with no body (−1) declines.
    /// </summary>
    [Theory]
    [InlineData((int)Type05SpawnSource.Roll, false, false, 0, true, (int)Type05SpawnOutcome.Decline)]
    [InlineData((int)Type05SpawnSource.Forced, true, true, 0, true, (int)Type05SpawnOutcome.Decline)]
    [InlineData((int)Type05SpawnSource.Roll, true, false, 0, false, (int)Type05SpawnOutcome.Hold)]
    [InlineData((int)Type05SpawnSource.Roll, true, false, 0, true, (int)Type05SpawnOutcome.WakeNow)]
    [InlineData((int)Type05SpawnSource.Forced, true, false, 0, false, (int)Type05SpawnOutcome.WakeNow)]
    [InlineData((int)Type05SpawnSource.Unannounced, true, false, -1, true, (int)Type05SpawnOutcome.Decline)]
    public void Outcome_OneMindRisesFromABodyOnceTheDelayIsOver(int source, bool open, bool hasMind,
        int body, bool delayOver, int outcome)
    {
        Assert.Equal((Type05SpawnOutcome)outcome, Type05WakeRules.Outcome((Type05SpawnSource)source, open, hasMind, body,
            delayOver, Type05NoBodyRoll.KeepOutOfRoll));
    }

    [Fact]
    public void Outcome_WithoutABodyTheConfigMayRaiseTheRobotWhereItSpawned()
    {
        // With no body (−1), RiseWhereSpawned turns the outcome into RiseInPlace instead.
        Assert.Equal(Type05SpawnOutcome.RiseInPlace,
            Type05WakeRules.Outcome(Type05SpawnSource.Roll, true, false, -1, false, Type05NoBodyRoll.RiseWhereSpawned));
    }

    [Fact]
    public void ForBody_ShowsOnlyAVisibleBodyAndAWreckAsAPlainPoint()
    {
        // An active body that is not visible has its scan node off.
        Type05ScanNodeStatus hidden = Type05ScanNodeRules.ForBody(Type05BodyMode.Active, false);
        Type05ScanNodeStatus resting = Type05ScanNodeRules.ForBody(Type05BodyMode.Resting, true);
        Type05ScanNodeStatus wreck = Type05ScanNodeRules.ForBody(Type05BodyMode.Destroyed, true);

        Assert.False(hidden.Scannable);
        Assert.Equal(("Dormant", 1, true), (resting.SubText, resting.NodeType, resting.Scannable));
        Assert.Equal(("Destroyed", 0, true), (wreck.SubText, wreck.NodeType, wreck.Scannable));
    }
}
