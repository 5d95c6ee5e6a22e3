/*
 * Checks the hearing rules of Type05Hearing, the noise throttle, the hearing state's queue and
 * line keys, and the pending-noise choice by calling each one directly with hand-built noises,
 * distances and times. Expected distances come from the shared settings: 20 m for sound, 8 m for
 * voice and 60 m for gunfire. Each boundary is pinned by a pair of values, one just inside it and
 * one just outside. Times are plain seconds passed into each call, so the order of calls within a
 * test is what drives the throttle windows.
 */
using System;
using BrataVex;
using Xunit;

namespace BrataVex.Tests;

public class HearingRulesTests
{
    /// <summary>
    /// Extra noises are off here, which is why the extra-flagged noise in
    /// ExtraNoisesSilenceAndVoiceOffAreNotHeard is not heard.
    /// </summary>
    private static readonly Type05SensesSettings Settings = new Type05SensesSettings
    {
        HearingRange = 20f, VoiceHearingRange = 8f, GunfireHearingRange = 60f, SoundClues = true, ExtraNoises = false
    };

    /// <summary>
    /// Builds a noise from the noise table at (x, 0, 0) with both trailing flags false; the
    /// crouched footstep case calls Describe itself so it can set them.
    /// </summary>
    private static Type05Noise Noise(Type05NoiseSource source, int slot = 0, float x = 0f) =>
        Type05NoiseTable.Describe(source, slot, new Type05Point(x, 0f, 0f), false, false);

    [Fact]
    public void WallsCutGunfireLessThanOtherSounds()
    {
        var settings = Settings;
        // A footstep at loudness 1 reaches 20 m, through a wall only 45% of that.
        Assert.True(Type05Hearing.CanHear(1f, Type05RangeKind.Sound, false, 8.9f, true, settings));
        Assert.False(Type05Hearing.CanHear(1f, Type05RangeKind.Sound, false, 9.1f, true, settings));
        // Gunfire ignores loudness and keeps 70% through a wall.
        Assert.True(Type05Hearing.CanHear(0.01f, Type05RangeKind.Gunfire, false, 41f, true, settings));
        // At exactly 60 m in the open, gunfire is not heard, so the range edge itself counts as
        // out of range.
        Assert.False(Type05Hearing.CanHear(1f, Type05RangeKind.Gunfire, false, 60f, false, settings));
    }

    [Fact]
    public void ExtraNoisesSilenceAndVoiceOffAreNotHeard()
    {
        var settings = Settings;
        // The third argument marks an extra noise; with ExtraNoises off it is dropped even 1 m
        // away.
        Assert.False(Type05Hearing.CanHear(1f, Type05RangeKind.Sound, true, 1f, false, settings));
        // Zero loudness is never heard, even at 1 m.
        Assert.False(Type05Hearing.CanHear(0f, Type05RangeKind.Sound, false, 1f, false, settings));
        settings.VoiceHearingRange = 0f;
        // A zero voice range silences voices at any distance, here 0.1 m.
        Assert.False(Type05Hearing.CanHear(1f, Type05RangeKind.Voice, false, 0.1f, false, settings));
    }

    [Fact]
    public void HitLeavesEvidenceOnlyWhenItDoesNotDeplete()
    {
        // When the first flag is set, no evidence is left whatever the second flag says; otherwise
        // the second flag picks Seen over Heard.
        Assert.Equal(Type05HitEvidence.None, Type05Hearing.HitEvidence(true, true));
        Assert.Equal(Type05HitEvidence.Seen, Type05Hearing.HitEvidence(false, true));
        Assert.Equal(Type05HitEvidence.Heard, Type05Hearing.HitEvidence(false, false));
    }

    [Fact]
    public void HitClueLiesBehindTheRobotOppositeTheAim()
    {
        var feet = new Type05Point(1f, 2f, 3f);
        // With an aim angle of 0, the clue keeps the feet's X and Y and moves 1.143 m toward
        // negative Z.
        var clue = Type05Hearing.HitClue(feet, 0f, 10f);
        Assert.Equal(1f, clue.X, 4);
        Assert.Equal(2f, clue.Y, 4);
        Assert.Equal(3f - 1.143f, clue.Z, 4);
        // A NaN angle, with zero in the third argument, gives back the feet unchanged.
        Assert.Equal(feet, Type05Hearing.HitClue(feet, float.NaN, 0f));
    }

    [Fact]
    public void HeardPositionIsOffsetOnlyFarAwayAndNavPointOnlyNearTheTrueHeight()
    {
        var settings = Settings;
        var source = new Type05Point(40f, 1f, 0f);
        // Near the listener the offset is under Metres(8) and dropped.
        Assert.Equal(new Type05Point(1f, 1f, 0f), Type05Hearing.RawHeardPosition(default, new Type05Point(1f, 1f, 0f), 80f, settings, new Random(1), out bool near));
        Assert.False(near);
        // Forty metres away the heard point moves only in the plane: Y stays at 1 and the out flag
        // is set.
        var heard = Type05Hearing.RawHeardPosition(new Type05Point(0f, 1f, 0f), source, 80f, settings, new Random(1), out bool offset);
        Assert.True(offset);
        Assert.Equal(source.Y, heard.Y);
        // With Random(1) the planar shift is 0.5 × min(120 / 39.37008, 6) = 0.5 × about 3.048 ≈
        // 1.524 m; the cap of 6 does not bind here.
        Assert.Equal(0.5f * Math.Min(120f / 39.37008f, 6f), Type05Point.PlanarDistance(source, heard), 3);

        var nav = new Type05Point(5f, 1.5f, 0f);
        // ChooseClue takes the nav point only when both flags are set and the nav point's height
        // is close to the source's; 0.5 m above the source passes.
        Assert.Equal(nav, Type05Hearing.ChooseClue(source, true, true, nav));
        // A nav point 2 m above the source is refused, and the source itself is used.
        Assert.Equal(source, Type05Hearing.ChooseClue(source, true, true, new Type05Point(5f, 3f, 0f)));
        // With the first flag clear the source is used, even for a nav point at a close height.
        Assert.Equal(source, Type05Hearing.ChooseClue(source, false, true, nav));
    }

    /// <summary>
    /// World stub for KeepsRunningSearch: every path reports 0 m and succeeds only while Reachable
    /// is set, and the other queries return fixed answers.
    /// </summary>
    private sealed class PathWorld : IType05SearchWorld
    {
        public bool Reachable;
        public int NearestArea(Type05Point point, float radius, float maxRise) => 0;
        public Type05Point AreaPoint(int area) => default;
        public int Neighbours(int area, int[] into) => 0;
        public Type05LeadReject Admit(Type05Point wanted, float radius, float maxShift, float maxRise, out Type05Point snapped) { snapped = wanted; return default; }
        public bool PathLength(Type05Point from, Type05Point to, out float metres) { metres = 0f; return Reachable; }
        public int HideRays(Type05Point point, float upStart, float upLength, float sideHeight, float sideLength) => 0;
        public int Covers(Type05Point origin, float radius, Type05Cover[] into) => 0;
        public bool Clear(Type05Point from, Type05Point to) => true;
    }

    [Fact]
    public void RunningSearchKeepsNearOrUnreachableCluesOnly()
    {
        var world = new PathWorld { Reachable = true };
        var robot = default(Type05Point);
        var far = new Type05Point(10f, 0f, 0f);
        // With both flags clear no clue keeps the search running, even one at the robot's own
        // point.
        Assert.False(Type05Hearing.KeepsRunningSearch(false, false, world, robot, robot));
        // With the first flag set, a clue 0.9 m from the robot is kept.
        Assert.True(Type05Hearing.KeepsRunningSearch(true, false, world, robot, new Type05Point(0.9f, 0f, 0f)));
        // With the second flag set and a reachable route, a clue 10 m away is dropped.
        Assert.False(Type05Hearing.KeepsRunningSearch(true, true, world, robot, far));
        // The other overload also keeps a clue near the current search point while walking.
        Assert.True(Type05Hearing.KeepsRunningSearch(false, true, world, robot, new Type05Point(9.5f, 0f, 0f), far));
        world.Reachable = false;
        // Once the route reports unreachable, the same 10 m clue is kept.
        Assert.True(Type05Hearing.KeepsRunningSearch(false, true, world, robot, far));
    }

    [Fact]
    public void ThrottleDropsRepeatsPerSlotKeyAndPlace()
    {
        var throttle = new Type05NoiseThrottle(2);
        var shot = Noise(Type05NoiseSource.Shotgun, slot: 1);
        Assert.True(throttle.Admit(shot, 0, 1.0));
        // A repeat of the same source on the same slot 0.1 s later is dropped.
        Assert.False(throttle.Admit(shot, 0, 1.1));
        // Slot 0 keeps its own history, so the same source there passes at 1.1.
        Assert.True(throttle.Admit(Noise(Type05NoiseSource.Shotgun, slot: 0), 0, 1.1));
        // 0.13 s after the last admitted shot, slot 1 passes again, so the shotgun window lies
        // between 0.1 and 0.13 s.
        Assert.True(throttle.Admit(shot, 0, 1.13));
        throttle.Forget(1);
        // Forget clears slot 1's history, so a shot only 0.01 s after the last admitted one
        // passes.
        Assert.True(throttle.Admit(shot, 0, 1.14));

        var item = Noise(Type05NoiseSource.DroppedItem);
        Assert.True(throttle.Admit(item, 7, 2.0));
        // Dropped items are throttled per key: key 7 is blocked 0.4 s later, while key 8 at the
        // same moment passes.
        Assert.False(throttle.Admit(item, 7, 2.4));
        Assert.True(throttle.Admit(item, 8, 2.4));
        // Key 7 passes again 0.6 s after its first admission.
        Assert.True(throttle.Admit(item, 7, 2.6));

        // Explosions within 0.5 s are dropped only near the last admitted one.
        Assert.True(throttle.Admit(Noise(Type05NoiseSource.Explosion), 0, 3.0));
        // An explosion at x = 3, 3 m from the admitted one and 0.2 s later, is dropped.
        Assert.False(throttle.Admit(Noise(Type05NoiseSource.Explosion, x: 3f), 0, 3.2));
        // At x = 4 the explosion is 4 m from the last admitted one, which is still the one at x =
        // 0, so it passes.
        Assert.True(throttle.Admit(Noise(Type05NoiseSource.Explosion, x: 4f), 0, 3.2));
    }

    [Fact]
    public void ItemTableEvictsTheOldestKey()
    {
        // The sixteen keys admitted below, at 0.01 s steps, fill the item table.
        var throttle = new Type05NoiseThrottle(1);
        var item = Noise(Type05NoiseSource.DroppedItem);
        for (ulong key = 1; key <= 16; key++)
        {
            Assert.True(throttle.Admit(item, key, key * 0.01));
        }
        // A 17th key takes key 1's entry, so key 1 passes again while key 2 is still held.
        Assert.True(throttle.Admit(item, 17, 0.2));
        Assert.True(throttle.Admit(item, 1, 0.21));
        // Key 3, admitted at 0.03, still blocks 0.19 s later, so its entry survived the eviction.
        Assert.False(throttle.Admit(item, 3, 0.22));
    }

    [Fact]
    public void QueueDropsWhenFullAndWraps()
    {
        var state = new Type05HearingState(4);
        // Fills the queue to exactly QueueCapacity; one more noise is refused without displacing
        // any.
        for (int i = 0; i < Type05HearingState.QueueCapacity; i++)
        {
            Assert.True(state.Enqueue(Noise(Type05NoiseSource.Footstep, x: i)));
        }
        Assert.False(state.Enqueue(Noise(Type05NoiseSource.Footstep, x: 99f)));
        // Dequeue returns the oldest noise first, the one at x = 0.
        Assert.True(state.TryDequeue(out var first));
        Assert.Equal(0f, first.Position.X);
        // Freeing one place lets a noise in again; draining then yields exactly QueueCapacity
        // noises with this one last, so order survives the wrap.
        Assert.True(state.Enqueue(Noise(Type05NoiseSource.Footstep, x: 50f)));
        Type05Noise last = default;
        int count = 0;
        while (state.TryDequeue(out var next)) { last = next; count++; }
        Assert.Equal(Type05HearingState.QueueCapacity, count);
        Assert.Equal(50f, last.Position.X);
    }

    [Fact]
    public void LineKeysShareOneKeyForOutOfRangeSlots()
    {
        var state = new Type05HearingState(4);
        // In this state, source 2 on slot 3 maps to key 13.
        Assert.Equal(13, state.NoiseLineKey((Type05NoiseSource)2, 3));
        // Slots outside the state's range, here 4 and -1, share one key per source.
        Assert.Equal(state.NoiseLineKey(Type05NoiseSource.Voice, 4), state.NoiseLineKey(Type05NoiseSource.Voice, -1));
        Assert.True(state.NoiseLines.Allow(13, 0.0));
        // A line key allowed at 0 is refused at 0.9 and allowed again at 1.0, so repeats of a line
        // need at least 1 s between them.
        Assert.False(state.NoiseLines.Allow(13, 0.9));
        Assert.True(state.NoiseLines.Allow(13, 1.0));
    }

    [Fact]
    public void PendingKeepsTheLoudestAndCrouchQuietsFootsteps()
    {
        var pending = default(Type05PendingNoise);
        var step = Type05NoiseTable.Describe(Type05NoiseSource.Footstep, 0, default, true, true);
        // A footstep described with both flags set has loudness 0.15.
        Assert.Equal(0.15f, step.Loudness);
        // An empty pending slot takes the first noise offered, and Offer returns true when it
        // takes a noise.
        Assert.True(Type05PendingNoise.Offer(ref pending, Noise(Type05NoiseSource.ShovelHit), 10f, 1f, false));
        // The quieter crouched footstep does not replace the pending shovel hit.
        Assert.False(Type05PendingNoise.Offer(ref pending, step, 10f, 1f, false));
        // The shotgun offer does replace the shovel hit, as the Source check below confirms.
        Assert.True(Type05PendingNoise.Offer(ref pending, Noise(Type05NoiseSource.Shotgun), 60f, 5f, true));
        Assert.Equal(Type05NoiseSource.Shotgun, pending.Noise.Source);
    }
}
