/*
 * Checks the director on its own. A mind keeps one slot per tracked client, and Tick moves each
 * slot through build, pressure, release and rest from per-slot inputs, a strength level and a
 * random source. The same mind chooses which player to hint at and where the hint zone sits, and
 * it keeps a bounded list of search trails served by due time. Two static rules judge hint points
 * and withdrawal spots. The Mind helper starts the mind at time 0 before it tracks each client
 * into the slot of the same index.
 */
using System;
using BrataVex;
using Xunit;

public class DirectorRulesTests
{
    /// <summary>
    /// Engaged marks a valid encounter with the robot 2 m away; Absent is the default input with
    /// the robot infinitely far, standing for no encounter.
    /// </summary>
    private static readonly Type05DirectorInput Engaged = new() { Valid = true, Engaged = true, RobotDistance = 2f };
    private static readonly Type05DirectorInput Absent = new() { RobotDistance = float.PositiveInfinity };

    private static Type05DirectorMind Mind(int slots, params ulong[] clients)
    {
        var mind = new Type05DirectorMind(slots);
        mind.Start(0);
        for (int i = 0; i < clients.Length; i++)
        {
            mind.Track(i, true, clients[i], 0);
        }
        return mind;
    }

    [Fact]
    public void PressureBuildsToReleaseThenRestsUntilItsDrawnEnd()
    {
        // Strength 3: release at 90, rest 30-60 s. Engagement adds 10 a second.
        var mind = Mind(1, 7);
        var random = new Random(4);
        var inputs = new[] { Engaged };
        // One second of engagement is already enough to leave build for pressure.
        mind.Tick(1, 3, inputs, random);
        Assert.Equal(Type05DirectorPhase.Pressure, mind.Phase(0));
        // By t = 8 engagement has added 80, still under the release level of 90; the tick at t = 9
        // reaches it.
        for (int t = 2; t <= 8; t++)
        {
            mind.Tick(t, 3, inputs, random);
        }
        Assert.Equal(Type05DirectorPhase.Pressure, mind.Phase(0));
        mind.Tick(9, 3, inputs, random);
        Assert.Equal(Type05DirectorPhase.Release, mind.Phase(0));
        Assert.True(mind.EnteredRelease(0));

        // Release holds while the encounter lasts and turns to rest once it is over.
        mind.Tick(10, 3, inputs, random);
        // EnteredRelease is true only on the tick the slot entered release.
        Assert.False(mind.EnteredRelease(0));
        Assert.Equal(Type05DirectorPhase.Release, mind.Phase(0));
        inputs[0] = Absent;
        mind.Tick(11, 3, inputs, random);
        double until = mind.RestUntil(0);
        Assert.Equal(Type05DirectorPhase.Rest, mind.Phase(0));
        // Rest began at t = 11, with its end drawn between 30 and 60 s later.
        Assert.InRange(until, 11 + 30, 11 + 60);
        mind.Tick(until - 0.5, 3, inputs, random);
        Assert.Equal(Type05DirectorPhase.Rest, mind.Phase(0));
        mind.Tick(until, 3, inputs, random);
        // At exactly the drawn end the slot returns to build, and its pressure restarts at 0.
        Assert.Equal(Type05DirectorPhase.Build, mind.Phase(0));
        Assert.Equal(Type05DirectorPhase.Rest, mind.PhaseBefore(0));
        Assert.Equal(0f, mind.Pressure(0));
    }

    [Fact]
    public void ANearbyRobotReleasesOnlyWhenTheStrengthsPressureTimeRunsOut()
    {
        // Half of the near range presses at 2 a second, short of either release level in time.
        var near = new[] { new Type05DirectorInput { Valid = true, RobotDistance = 6.35f } };
        // Strength 1 releases after 20 s and strength 5 after 45 s; the last tick before that time
        // is still pressure.
        foreach ((int strength, int seconds) in new[] { (1, 20), (5, 45) })
        {
            var mind = Mind(1, 7);
            for (int t = 1; t < 1 + seconds; t++)
            {
                mind.Tick(t, strength, near, new Random(1));
            }
            Assert.Equal(Type05DirectorPhase.Pressure, mind.Phase(0));
            mind.Tick(1 + seconds, strength, near, new Random(1));
            Assert.True(mind.EnteredRelease(0));
        }
    }

    [Fact]
    public void HintPointsStayInTheZoneOnThePlayersFloorAndOffThePlayer()
    {
        var anchor = new Type05Point(0f, 0f, 0f);
        var feet = new Type05Point(4f, 0f, 0f);
        // A point 5 m from the anchor, 9 m from the feet and 1 m up is accepted. After it, a point
        // 11 m out leaves the 10 m zone, one 2 m from the feet is too close to the player, and one
        // 3 m up is off the player's floor.
        Assert.True(Type05DirectorRules.HintPointOk(new Type05Point(-5f, 1f, 0f), anchor, 10f, feet));
        Assert.False(Type05DirectorRules.HintPointOk(new Type05Point(-11f, 0f, 0f), anchor, 10f, feet));
        Assert.False(Type05DirectorRules.HintPointOk(new Type05Point(6f, 0f, 0f), anchor, 10f, feet));
        Assert.False(Type05DirectorRules.HintPointOk(new Type05Point(-5f, 3f, 0f), anchor, 10f, feet));
    }

    [Fact]
    public void TheZoneCentresOnAFreshNearbyNoiseElseOnTheGridCell()
    {
        // Strength 1 reaches x1.25, so radius 10 gives a 12.5 m zone.
        var mind = Mind(1, 7);
        var feet = new Type05Point(13f, 0f, -4f);
        // Client 7 makes a sound at time 0, and the zone query at time 0 centres on it.
        mind.Noise(0, 7, Type05RangeKind.Sound, 10f, new Type05Point(15f, 0f, -2f), 0);
        mind.Zone(0, feet, 0, 10f, 1, false, out Type05DirectorZone zone);
        Assert.True(zone.FromNoise);
        Assert.Equal(12.5f, zone.Radius);
        Assert.Equal(15f, zone.Anchor.X);

        // Another client's noise does not move the anchor, and the anchor goes stale.
        mind.Noise(0, 8, Type05RangeKind.Sound, 10f, new Type05Point(40f, 0f, 0f), 1);
        mind.Tick(21, 1, new[] { Absent }, new Random(1));
        // At t = 21 the noise is stale, so the anchor falls back to the grid cell point (12.5, 0)
        // for feet at (13, -4).
        mind.Zone(0, feet, 21, 10f, 1, false, out zone);
        Assert.False(zone.FromNoise);
        Assert.Equal(12.5f, zone.Anchor.X);
        Assert.Equal(0f, zone.Anchor.Z);
    }

    [Fact]
    public void HintsGoToTheQuietestPlayerLeftAloneAndSkipFailedZones()
    {
        var mind = Mind(3, 5, 6, 7);
        // Slot 1 is engaged at t = 1, and slot 2 is then marked as hinted at time 1.
        mind.Tick(1, 3, new[] { Absent, Engaged, Absent }, new Random(1));
        mind.Assigned(2, 1, 10f, 3);
        var selectable = new[] { true, true, true };
        var tried = new bool[3];
        // Slot 1 is under pressure; slot 2 was just hinted at, so slot 0 is quiet longest.
        Assert.Equal(0, mind.Select(5, false, selectable, tried));
        // A failed zone skips slot 0 at t = 5, but by t = 20 it is chosen again.
        mind.ZoneFailed(0, 5);
        Assert.Equal(2, mind.Select(5, false, selectable, tried));
        Assert.Equal(0, mind.Select(20, false, selectable, tried));
        tried[0] = true;
        tried[2] = true;
        // With slots 0 and 2 already tried and slot 1 under pressure, no slot is left and -1 comes
        // back.
        Assert.Equal(-1, mind.Select(20, false, selectable, tried));
    }

    [Fact]
    public void TrailsAreVisitedEarliestDueFirstWaitForABusyOwnerAndExpire()
    {
        var mind = Mind(1, 7);
        // Due at 90 and 55: the later trail is due first.
        Assert.True(mind.RecordTrail(new Type05Point(0f, 0f, 0f), ulong.MaxValue, 0, 1.0, out _));
        Assert.True(mind.RecordTrail(new Type05Point(20f, 0f, 0f), 7, 10, 0.0, out _));
        // A point 1.4 m from the first trail on the same floor is refused, while the same spot 3 m
        // up is kept.
        Assert.False(mind.RecordTrail(new Type05Point(1f, 0f, 1f), 9, 20, 0.5, out _));
        Assert.True(mind.RecordTrail(new Type05Point(1f, 3f, 1f), 9, 20, 0.5, out _));
        Assert.Equal(-1, mind.DueTrail(50, out _));
        Assert.Equal(1, mind.DueTrail(60, out int deferred));
        Assert.Equal(0, deferred);
        // At 100 the trail due at 55 still goes ahead of the one due at 90.
        Assert.Equal(1, mind.DueTrail(100, out _));

        // While its owner is under pressure the trail waits and the next due one goes.
        mind.Tick(100, 3, new[] { Engaged }, new Random(1));
        Assert.Equal(2, mind.DueTrail(100, out deferred));
        Assert.Equal(1, deferred);

        // One trail expires by 300, the one recorded at time 0, and the rest close up so client
        // 7's trail is now first.
        Assert.Equal(1, mind.ExpireTrails(300));
        Assert.Equal(2, mind.TrailCount);
        Assert.Equal(7UL, mind.TrailOwner(0));

        // The owner leaving orphans the trail, which then no longer waits.
        Assert.Equal(Type05DirectorTrack.Removed, mind.Track(0, false, 0, 301));
        Assert.Equal(1, mind.OrphanedTrails);
        Assert.Equal(0, mind.DueTrail(301, out deferred));
        Assert.Equal(0, deferred);
    }

    [Fact]
    public void AFullTrailListEvictsTheOldest()
    {
        var mind = Mind(1);
        for (int i = 0; i < 8; i++)
        {
            // Eight trails 10 m apart fill the list without eviction.
            Assert.True(mind.RecordTrail(new Type05Point(10f * i, 0f, 0f), ulong.MaxValue, i, 0, out bool evicted));
            Assert.False(evicted);
        }
        // The ninth evicts the oldest, at x = 0, so the count stays 8 and the newest sits last.
        Assert.True(mind.RecordTrail(new Type05Point(100f, 0f, 0f), ulong.MaxValue, 8, 0, out bool full));
        Assert.True(full);
        Assert.Equal(8, mind.TrailCount);
        Assert.Equal(10f, mind.TrailPoint(0).X);
        Assert.Equal(100f, mind.TrailPoint(7).X);
    }

    [Fact]
    public void WithdrawalTakesTheFarthestPointFarEnoughAmongTheSampled()
    {
        // Among the first three sampled distances, 25 is picked as the farthest; 40 lies outside
        // the sample.
        Assert.Equal(2, Type05DirectorRules.PickWithdrawal(10f, new[] { 12f, 20f, 25f, 40f }, 3));
        // With two sampled, neither 17 nor 17.5 is far enough from 10, so nothing is picked.
        Assert.Equal(-1, Type05DirectorRules.PickWithdrawal(10f, new[] { 17f, 17.5f, 40f }, 2));
    }
}
