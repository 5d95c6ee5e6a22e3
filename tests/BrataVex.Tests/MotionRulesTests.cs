/*
 * Checks the robot's motion rules without a scene. Each test builds a Type05State from
 * Type05State.Initial by chaining Type05ClipPlan calls, each returning a new state, and then
 * compares fields. Pose and Sample turn a state, a time and a table of clip lengths into the clip
 * and seconds to show, or into a crossfade. The remaining tests cover walk-phase prediction and
 * stepping, gait speed on a route, turn steps and yaw, and the work loop's choice of stops.
 */
using System;
using System.Collections.Generic;
using BrataVex;
using Xunit;

namespace BrataVex.Tests
{
    public class MotionRulesTests
    {
        /// <summary>
        /// Clip lengths in seconds, indexed by clip number; only six slots are set and the rest
        /// stay 0.
        /// </summary>
        private static float[] Lengths()
        {
            float[] lengths = new float[39];
            lengths[(int)Type05Clip.Idle] = 2f;
            lengths[(int)Type05Clip.Walk] = 1.2f;
            lengths[(int)Type05Clip.Work1] = 3f;
            lengths[(int)Type05Clip.RotateLeft] = 1f;
            lengths[(int)Type05Clip.FallEnd] = 1.5f;
            lengths[(int)Type05Clip.Wake] = 4f;
            return lengths;
        }

        [Fact]
        public void BeginPlansSwapTheClipAndKeepSenseDoorAndCatch()
        {
            // Loads the state with a hunting sense, a look target, a held catch whose serial is 7
            // and a cut door operation, so the transitions below can be seen to keep or drop each
            // of them.
            Type05State state = Type05ClipPlan.WithSense(Type05State.Initial, Type05SensePhase.Hunting, 2, 0d);
            state = Type05ClipPlan.WithLook(state, true, 1f, 2f, 3f);
            state = Type05ClipPlan.WithCatch(state, 7, 2, 42ul, Type05CatchStage.Held);
            state = Type05ClipPlan.WithDoorOp(state, Type05DoorMode.Cut, 9ul, 3, 5d, 10f);

            // BeginWalking sets phase, clip, start, blend source and walk phase, anchor and rate
            // from its arguments, and leaves sense, look, catch and door state as they were.
            Type05State walking = Type05ClipPlan.BeginWalking(state, 20d, Type05Clip.Walk, Type05Clip.Idle, 0.5f, 0.25f, 1.5f);
            Assert.Equal((Type05Phase.Walking, (int)Type05Clip.Walk, 20d), (walking.Phase, walking.Clip, walking.ClipStartTime));
            Assert.Equal(((int)Type05Clip.Idle, 0.5f), (walking.BlendClip, walking.BlendTime));
            Assert.Equal((0.25f, 20d, 1.5f), (walking.WalkPhase, walking.WalkAnchorTime, walking.WalkRate));
            Assert.Equal((Type05SensePhase.Hunting, 2, true), (walking.SensePhase, walking.TargetSlot, walking.HasLookTarget));
            Assert.Equal((Type05CatchStage.Held, 9ul), (walking.CatchStage, walking.DoorOpDoor));

            // Ending a sense drops its look; ending a catch keeps its serial; a weld carries its door.
            Type05State ended = Type05ClipPlan.EndCatch(Type05ClipPlan.EndSense(walking));
            Assert.Equal((Type05SensePhase.None, -1, false), (ended.SensePhase, ended.TargetSlot, ended.HasLookTarget));
            Assert.Equal((Type05CatchStage.None, -1, 7), (ended.CatchStage, ended.CatchSlot, ended.CatchSerial));
            // The door operation is ended, then a seal begins: mode, door, epoch, start and
            // duration come from the arguments, and the clip is Unweld.
            Type05State welding = Type05ClipPlan.BeginWelding(Type05ClipPlan.EndDoorOp(ended), 30d, Type05DoorMode.Seal,
                4ul, 6, 8f, Type05Clip.Idle, 0f);
            Assert.Equal((Type05Clip.Unweld, Type05DoorMode.Seal, 4ul, 6, 30d, 8f),
                ((Type05Clip)welding.Clip, welding.DoorOpMode, welding.DoorOpDoor, welding.DoorOpEpoch,
                    welding.DoorOpStartTime, welding.DoorOpDuration));
        }

        [Fact]
        public void AHurtShutdownOrDeathEndsAVerifyScanButNoOtherSense()
        {
            // A Verifying sense that also has a look target and a scan set.
            Type05State verifying = Type05ClipPlan.WithScan(Type05ClipPlan.WithLook(
                Type05ClipPlan.WithSense(Type05State.Initial, Type05SensePhase.Verifying, 2, 5d), true, 1f, 2f, 3f), 1, 2f);
            // Hurt clears sense, target slot, look and scan movie, so the scan mode reads None.
            Type05State hurt = Type05ClipPlan.BeginHurt(verifying, 6d, Type05Clip.HitStumbleIdle, Type05Clip.Idle, 0f);
            Assert.Equal((Type05SensePhase.None, -1, false, (byte)0), (hurt.SensePhase, hurt.TargetSlot, hurt.HasLookTarget, hurt.ScanMovie));
            Assert.Equal(Type05ScanMode.None, Type05ScanPlan.Mode(in hurt));
            // Dying ends a verify sense as well.
            Assert.Equal(Type05SensePhase.None, Type05ClipPlan.BeginDying(verifying, 6d, Type05Clip.FallStart, Type05Clip.Idle, 0f).SensePhase);

            Type05State hunting = Type05ClipPlan.WithSense(verifying, Type05SensePhase.Hunting, 2, 0d);
            // With a Hunting sense, shutdown keeps both the sense and its look.
            Type05State shutdown = Type05ClipPlan.BeginShutdown(hunting, 6d, Type05Clip.Idle, 0f);
            Assert.Equal((Type05SensePhase.Hunting, true), (shutdown.SensePhase, shutdown.HasLookTarget));
        }

        [Fact]
        public void OnlyAWakingStateFinishesItsWake()
        {
            // A dormant state never finishes a wake, even 100 s later.
            Type05State dormant = Type05ClipPlan.Dormant(Type05State.Initial, 0d, 3);
            Assert.False(Type05ClipPlan.WakeDone(in dormant, 100d, 4f));
            // Waking begins at 10 with a 4 s wake: at 13.9 it is not done, at exactly 14 it is.
            Type05State waking = Type05ClipPlan.BeginWaking(dormant, 10d, 3);
            Assert.False(Type05ClipPlan.WakeDone(in waking, 13.9d, 4f));
            Assert.True(Type05ClipPlan.WakeDone(in waking, 14d, 4f));
        }

        [Fact]
        public void PoseLoopsIdleHoldsOneShotsAndWalksByPhase()
        {
            float[] lengths = Lengths();
            // Idle begun at 10 loops on the 2 s Idle clip: at 15 the 5 s elapsed wraps to 1, and a
            // time before the start gives 0.
            Type05State idle = Type05ClipPlan.BeginIdle(Type05State.Initial, 10d, Type05Clip.Sleep, 0f);
            Type05ClipPlan.Pose(in idle, 15d, 0f, lengths, out Type05Clip clip, out float time);
            Assert.Equal((Type05Clip.Idle, 1f), (clip, time));
            Type05ClipPlan.Pose(in idle, 9d, 0f, lengths, out _, out time);
            Assert.Equal(0f, time);

            // A work clip plays once: 5 s into the 3 s Work1 clip it holds at 3.
            Type05State work = Type05ClipPlan.BeginWorking(idle, 10d, Type05Clip.Work1, Type05Clip.Idle, 0f);
            Type05ClipPlan.Pose(in work, 15d, 0f, lengths, out _, out time);
            Assert.Equal(3f, time);

            // A walk ignores wall time and uses the phase argument: phase 0.5 of the 1.2 s Walk is
            // 0.6 s, even at time 99.
            Type05State walk = Type05ClipPlan.BeginWalking(idle, 10d, Type05Clip.Walk, Type05Clip.Idle, 0f, 0f, 0f);
            Type05ClipPlan.Pose(in walk, 99d, 0.5f, lengths, out _, out time);
            Assert.Equal(0.6f, time, 4);

            // The dead body keeps the fall's clip and start, so it lies at the fall's last frame.
            Type05State dead = Type05ClipPlan.Dead(Type05ClipPlan.BeginDying(idle, 10d, Type05Clip.FallEnd, (Type05Clip)(-1), 0f));
            // 40 s after the fall began, the body still shows FallEnd at its full 1.5 s length.
            Type05ClipPlan.Pose(in dead, 50d, 0f, lengths, out clip, out time);
            Assert.Equal((Type05Clip.FallEnd, 1.5f), (clip, time));
        }

        [Fact]
        public void SampleCrossfadesFromTheShownClipUntilTheBlendEnds()
        {
            float[] lengths = Lengths();
            // A -90 degree left turn begun at 10, leaving Work1 at 2.95 s.
            Type05State turn = Type05ClipPlan.BeginTurning(Type05State.Initial, 10d, Type05Clip.RotateLeft, 0f, -90f,
                Type05Clip.Work1, 2.95f);
            // At 0.1 s in, the Work1 time of 2.95 + 0.1 is held at its 3 s length, and progress is
            // 0.1 / BlendSeconds. At exactly BlendSeconds the blend is over.
            Type05ClipSample mid = Type05ClipPlan.Sample(in turn, 10.1d, 0f, lengths, default);
            Assert.True(mid.Blending);
            // The work clip it left is held at its end, not run past it.
            Assert.Equal((Type05Clip.Work1, 3f, Type05Clip.RotateLeft), (mid.From, mid.FromTime, mid.To));
            Assert.Equal(0.1f / Type05ClipPlan.BlendSeconds, mid.BlendProgress, 4);
            Assert.False(Type05ClipPlan.Sample(in turn, 10d + Type05ClipPlan.BlendSeconds, 0f, lengths, default).Blending);

            // A walk this peer left blends out from the phase it showed, not the host's time.
            Type05State idle = Type05ClipPlan.BeginIdle(turn, 20d, Type05Clip.Walk, 0.1f);
            // A walk exit recorded at 20 with phase 0.5 gives a from-time of 0.6 after 0.1 s;
            // without it, the state's own 0.1 gives 0.2.
            Type05ClipSample fromWalk = Type05ClipPlan.Sample(in idle, 20.1d, 0f, lengths,
                new Type05WalkExit(20d, (int)Type05Clip.Walk, 0.5f));
            Assert.Equal(0.6f, fromWalk.FromTime, 4);
            Assert.Equal(0.2f, Type05ClipPlan.Sample(in idle, 20.1d, 0f, lengths, default).FromTime, 4);

            Type05State fall = Type05ClipPlan.BeginDying(idle, 30d, Type05Clip.FallEnd, (Type05Clip)(-1), 0f);
            // A dying state whose blend clip is -1 does not blend, even at its first instant.
            Assert.False(Type05ClipPlan.Sample(in fall, 30d, 0f, lengths, default).Blending);
        }

        [Fact]
        public void WalkPhasePredictsWrapsOrClampsAndStepsByStride()
        {
            // Anchored at phase 0.8 at time 10 with rate 1 and asked at 10.5: looping wraps 1.3 to
            // 0.3, not looping clamps to 1, and a time before the anchor returns 0.8.
            Assert.Equal(0.3f, Type05WalkPhase.Predict(0.8f, 10d, 1f, 10.5d, true), 4);
            Assert.Equal(1f, Type05WalkPhase.Predict(0.8f, 10d, 1f, 10.5d, false));
            Assert.Equal(0.8f, Type05WalkPhase.Predict(0.8f, 10d, 1f, 9d, true));

            // Drift is measured round the cycle: 0.95 and 0.02 are close.
            Assert.False(Type05WalkPhase.AnchorStale(0.95f, 0.02f));
            // 0.3 and 0.5 are 0.2 apart either way round the cycle, which counts as stale.
            Assert.True(Type05WalkPhase.AnchorStale(0.3f, 0.5f));

            // 0.05 m on a 1 m stride plus 9 degrees of turning; a jump is capped at MaxPlayback.
            Assert.Equal(0.1f, Type05WalkPhase.Step(0.05f, 1f, -9f, 0.05f, 1.2f), 4);
            // 10 m in one 0.02 s step is treated as a jump, so the step is MaxPlayback times 0.02
            // over the 1.2 s clip.
            Assert.Equal(Type05WalkPhase.MaxPlayback * 0.02f / 1.2f, Type05WalkPhase.Step(10f, 1f, 0f, 0.02f, 1.2f), 4);
        }

        [Fact]
        public void GaitSlowsForCornersHeadingAndArrivalButNotBelowTheFloor()
        {
            // An L-shaped route, 2 m along z then 3 m along x. Three metres along lands at (1, 2),
            // and 50 m, past the end, returns the last point.
            var route = new List<Type05Point> { new Type05Point(0f, 0f, 0f), new Type05Point(0f, 0f, 2f), new Type05Point(3f, 0f, 2f) };
            Type05Point along = Type05Gait.PointAlong(route, 3f);
            Assert.Equal((1f, 2f), (along.X, along.Z));
            Assert.Equal(3f, Type05Gait.PointAlong(route, 50f).X);

            // The bend at 2 m measures 90 degrees.
            float corner = Type05Gait.CornerAngle(route[0], Type05Gait.PointAlong(route, 2f), Type05Gait.PointAlong(route, 3f));
            Assert.Equal(90f, corner, 2);
            // With no corner, a 10 degree heading and 10 as the last argument, full speed 2 is
            // kept; the corner alone brings it to between 1 and 1.2.
            float straight = Type05Gait.TargetSpeed(2f, Type05Gait.CornerFactor(0f), Type05Gait.HeadingFactor(10f), 10f);
            float atCorner = Type05Gait.TargetSpeed(2f, Type05Gait.CornerFactor(corner), 1f, 10f);
            Assert.Equal(2f, straight);
            Assert.InRange(atCorner, 1f, 1.2f);
            Assert.True(Type05Gait.TargetSpeed(2f, 1f, Type05Gait.HeadingFactor(90f), 10f) < atCorner);
            // With the last argument at 1 the speed drops to 1, and with every slowing factor at
            // its lowest it stops at 2 times MinShare.
            Assert.Equal(1f, Type05Gait.TargetSpeed(2f, 1f, 1f, 1f));
            Assert.Equal(2f * Type05Gait.MinShare, Type05Gait.TargetSpeed(2f, Type05Gait.CornerSlow, Type05Gait.HeadingSlow, 0.5f));
        }

        [Fact]
        public void TurnPlanChainsClipsForWideTurnsAndEndsOnTheStep()
        {
            // -170 needs a glance; 170 is taken as a 90 degree RotateRight step, -40 as one
            // RotateLeft step, and 20 needs no clip.
            Assert.True(Type05TurnPlan.NeedsGlance(-170f));
            Assert.Equal((90f, Type05Clip.RotateRight), (Type05TurnPlan.Step(170f), Type05TurnPlan.ClipFor(Type05TurnPlan.Step(170f))));
            Assert.Equal((-40f, Type05Clip.RotateLeft), (Type05TurnPlan.Step(-40f), Type05TurnPlan.ClipFor(-40f)));
            Assert.False(Type05TurnPlan.NeedsClip(20f));
            // Yaw from 10 turning -90 over 1 s: 10 at the start, -35 halfway, and held at -80
            // after the end.
            Assert.Equal(10f, Type05TurnPlan.YawAt(10f, -90f, 0f, 1f));
            Assert.Equal(-35f, Type05TurnPlan.YawAt(10f, -90f, 0.5f, 1f), 3);
            Assert.Equal(-80f, Type05TurnPlan.YawAt(10f, -90f, 3f, 1f));
        }

        [Fact]
        public void WorkLoopChoosesAheadAndLeavesOutUnreachableNearVisitedAndSkippedStops()
        {
            var loop = new Type05WorkLoop();
            // The seeded Random makes the loop's stop count repeatable.
            loop.Begin(new Type05Point(0f, 0f, 0f), new Random(1));
            Type05Point here = new Type05Point(0f, 0f, 1f);
            // From (0, 0, 1) facing 0: the first candidate has a NaN distance, the second is about
            // 1.4 m away, the third is behind at path 11 and the fourth ahead at path 9. Only the
            // one ahead, index 3, is chosen.
            var candidates = new List<Type05StopCandidate>
            {
                new Type05StopCandidate(new Type05Point(0f, 0f, 20f), float.NaN),
                new Type05StopCandidate(new Type05Point(1f, 0f, 2f), 2f),
                new Type05StopCandidate(new Type05Point(0f, 0f, -10f), 11f),
                new Type05StopCandidate(new Type05Point(0f, 0f, 10f), 9f),
            };
            Assert.Equal(3, loop.Choose(candidates, here, 0f, 1f, 0d));
            // Nothing ahead: the stop behind is taken.
            Assert.Equal(2, loop.Choose(candidates.GetRange(0, 3), here, 0f, 1f, 0d));

            // Skipping a point near the stop ahead hides it: at time 10 the stop behind is taken,
            // and at SkipSeconds the stop ahead is chosen again.
            loop.Skip(new Type05Point(0.5f, 0f, 10f), 0d);
            Assert.Equal(2, loop.Choose(candidates, here, 0f, 1f, 10d));
            Assert.Equal(3, loop.Choose(candidates, here, 0f, 1f, Type05WorkLoop.SkipSeconds));

            loop.Reached(new Type05Point(0f, 0f, 10f));
            loop.Reached(new Type05Point(0f, 0f, -10f));
            // With both far stops reached none is left: -1 is returned and NoStopDelay stays 0,
            // unlike the freshly begun loop below.
            Assert.Equal(-1, loop.Choose(candidates, here, 0f, 1f, 100d));
            Assert.Equal(0f, loop.NoStopDelay);
            // Reaching stops until Complete leaves Done between MinStops and MaxStops.
            while (!loop.Complete)
            {
                loop.Reached(here);
            }
            Assert.InRange(loop.Done, Type05WorkLoop.MinStops, Type05WorkLoop.MaxStops);

            // A loop just begun with no stop idles before retrying rather than ending at once.
            loop.Begin(here, new Random(1));
            Assert.Equal(-1, loop.Choose(candidates.GetRange(0, 2), here, 0f, 1f, 100d));
            Assert.True(loop.NoStopDelay > 0f);
        }

        [Fact]
        public void SampleOrderTakesAtMostTwelveDistinctNodes()
        {
            var order = new List<int>();
            // From 30 nodes it takes 12 distinct indices in 0..29. From 5 it takes all five, and
            // the second call replaces the list's earlier contents.
            Type05WorkLoop.SampleOrder(30, new Random(5), order);
            Assert.Equal(12, order.Count);
            Assert.Equal(12, new HashSet<int>(order).Count);
            Assert.All(order, i => Assert.InRange(i, 0, 29));
            Type05WorkLoop.SampleOrder(5, new Random(5), order);
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, new SortedSet<int>(order));
        }
    }
}
