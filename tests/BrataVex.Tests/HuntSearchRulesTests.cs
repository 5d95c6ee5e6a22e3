/*
 * Tests the hunt-and-search logic step by step: Type05HuntMind's hunt steps, end reasons, bursts
 * and search stages; the door-pause refund; Type05SearchPlan's lead ranking, rejections, fallback,
 * inspection and watch; Type05SearchMemory's motion, evidence and failures; and the low-grab
 * rules, goals and watch. Every time is a number of seconds passed into the call, so a test moves
 * a mind through its states by calling methods in order with rising times. FakeWorld answers the
 * world queries from delegates and arrays. Level() gives the plan a five-node layout in which
 * ground at Z ≤ -3 is not walkable, and the expected counts and orders follow from that layout.
 */
using System;
using BrataVex;
using Xunit;

namespace BrataVex.Tests;

public class HuntSearchRulesTests
{
    /// <summary>
    /// P takes X, then Z, with height last, so P(2, 0.5f) is 0.5 m along Z at height 0 and P(0, 0,
    /// 1.5f) is an eye 1.5 m up.
    /// </summary>
    private static Type05Point P(float x, float z, float y = 0f) => new Type05Point(x, y, z);

    /// <summary>A level answered from plain rules: walkable points, lines of sight, AI nodes and props.</summary>
    private sealed class FakeWorld : IType05SearchWorld
    {
        /// <summary>
        /// Decides both Admit and PathLength; every point is walkable unless a test replaces this.
        /// </summary>
        public Func<Type05Point, bool> Walkable = _ => true;
        /// <summary>
        /// Decides Clear, the line-of-sight query; every line is clear by default.
        /// </summary>
        public Func<Type05Point, Type05Point, bool> Sees = (_, _) => true;
        public Type05Point[] Nodes = Array.Empty<Type05Point>();
        /// <summary>
        /// Every area gets these same neighbours, whatever area is asked for.
        /// </summary>
        public int[] Links = Array.Empty<int>();
        public int Rays;

        /// <summary>
        /// Returns the first node within radius by plane distance, ignoring maxRise, or -1 when no
        /// node is that close.
        /// </summary>
        public int NearestArea(Type05Point point, float radius, float maxRise)
        {
            for (int i = 0; i < Nodes.Length; i++)
            {
                if (Type05Point.PlanarDistance(Nodes[i], point) <= radius)
                {
                    return i;
                }
            }
            return -1;
        }

        public Type05Point AreaPoint(int area) => Nodes[area];

        public int Neighbours(int area, int[] into)
        {
            // The caller's array must hold at least Links.Length entries, or CopyTo throws.
            Links.CopyTo(into, 0);
            return Links.Length;
        }

        /// <summary>
        /// Never moves the point; an unwalkable point is rejected with NoSnap.
        /// </summary>
        public Type05LeadReject Admit(Type05Point wanted, float radius, float maxShift, float maxRise, out Type05Point snapped)
        {
            snapped = wanted;
            return Walkable(wanted) ? Type05LeadReject.None : Type05LeadReject.NoSnap;
        }

        /// <summary>
        /// Path length is the straight-line distance, and the path succeeds only when the
        /// destination is walkable; the start is not checked.
        /// </summary>
        public bool PathLength(Type05Point from, Type05Point to, out float metres)
        {
            metres = Type05Point.Distance(from, to);
            return Walkable(to);
        }

        public int HideRays(Type05Point point, float upStart, float upLength, float sideHeight, float sideLength) => Rays;

        public int Covers(Type05Point origin, float radius, Type05Cover[] into) => 0;

        public bool Clear(Type05Point from, Type05Point to) => Sees(from, to);
    }

    [Fact]
    public void HuntMomentumGuardFollowPushThenEndsAndSightRestarts()
    {
        var hunt = new Type05HuntMind();
        // Begin at time 0 at the origin; the sighting at 1 s, 2 m along X, gives the flight that
        // the later pushes follow.
        hunt.Begin(0, 7, P(0, 0), 0);
        hunt.Sighted(P(2, 0), 1);
        Type05Point far = P(-5, 0);

        // Half a second after the sighting, inside the 0.8 s window, the mind keeps moving on
        // momentum and marks the target not visible.
        Assert.Equal(Type05HuntStep.Momentum, hunt.Unseen(1.5, 0.8f, true, far));
        Assert.False(hunt.Visible);
        // With the flag cleared the step is Guard instead.
        Assert.Equal(Type05HuntStep.Guard, hunt.Unseen(1.2, 0.8f, false, far));
        // At 2 s, a full second after the sighting and past the window, the robot follows the
        // trail toward the last known point.
        Assert.Equal(Type05HuntStep.Follow, hunt.Unseen(2, 0.8f, true, far));
        // At the last known point the flight (+x, 2 m/s) is pushed along, twice, then the trail ends.
        Assert.Equal(Type05HuntStep.Push, hunt.Unseen(2.1, 0.8f, true, P(2, 0.5f)));
        Assert.True(hunt.Push(true, P(5, 0)));
        // After a push, a robot still at (2, 0) is sent to follow again.
        Assert.Equal(Type05HuntStep.Follow, hunt.Unseen(2.2, 0.8f, true, P(2, 0)));
        Assert.Equal(Type05HuntStep.Push, hunt.Unseen(2.5, 0.8f, true, P(5, 0)));
        Assert.True(hunt.Push(true, P(7, 0)));
        // Reaching the second pushed point at 3 s ends the hunt with EndOfTrail.
        Assert.Equal(Type05HuntStep.Ended, hunt.Unseen(3, 0.8f, true, P(7, 0)));
        Assert.Equal(Type05HuntEnd.EndOfTrail, hunt.EndReason);

        // A new sighting clears the end reason and the push count, and momentum starts again from
        // it.
        hunt.Sighted(P(8, 0), 4);
        Assert.Equal(Type05HuntEnd.None, hunt.EndReason);
        Assert.Equal(0, hunt.Pushes);
        Assert.Equal(Type05HuntStep.Momentum, hunt.Unseen(4.5, 0.8f, true, far));
    }

    [Fact]
    public void HuntEndsColdTooLongUntargetableOrUnroutable()
    {
        var cold = new Type05HuntMind();
        cold.Begin(0, 7, P(0, 0), 0);
        // With no sighting after Begin at 0, the trail goes cold between 7.9 and 8.1 s.
        Assert.Equal(Type05HuntStep.Follow, cold.Unseen(7.9, 0.8f, true, P(-5, 0)));
        Assert.Equal(Type05HuntStep.Ended, cold.Unseen(8.1, 0.8f, true, P(-5, 0)));
        Assert.Equal(Type05HuntEnd.ColdTrail, cold.EndReason);

        var heard = new Type05HuntMind();
        heard.Begin(0, 7, P(0, 0), 0);
        for (int t = 5; t <= 25; t += 5)
        {
            // Each sound, 5 m further out and 5 s later than the last, is taken and keeps the
            // trail fresh.
            Assert.True(heard.Heard(P(t, 0), t));
        }
        // Just after the last sound the hunt ends as TrailTooLong rather than ColdTrail.
        Assert.Equal(Type05HuntStep.Ended, heard.Unseen(25.1, 0.8f, true, P(-5, 0)));
        Assert.Equal(Type05HuntEnd.TrailTooLong, heard.EndReason);

        var gone = new Type05HuntMind();
        gone.Begin(0, 7, P(0, 0), 0);
        // With the flag cleared and no sighting since Begin, the first Unseen ends the hunt as
        // TargetInvalid.
        Assert.Equal(Type05HuntStep.Ended, gone.Unseen(1, 0.8f, false, P(0, 0.5f)));
        Assert.Equal(Type05HuntEnd.TargetInvalid, gone.EndReason);

        // A failed route ends the hunt only once the momentum window has passed.
        var walled = new Type05HuntMind();
        walled.Begin(0, 7, P(0, 0), 0);
        // PathBuilt is called at 0.5 s, and a route failure reported at that same time returns
        // true.
        walled.PathBuilt(P(0, 0), 5f, 0.5);
        Assert.True(walled.RouteFailed(0.5, 0.8f));
        Assert.Equal(Type05HuntStep.Momentum, walled.Unseen(0.6, 0.8f, true, P(-5, 0)));
        // A second report at 1 s returns false, and the hunt still ends as NoRoute at 1.1.
        Assert.False(walled.RouteFailed(1, 0.8f));
        Assert.Equal(Type05HuntStep.Ended, walled.Unseen(1.1, 0.8f, true, P(-5, 0)));
        Assert.Equal(Type05HuntEnd.NoRoute, walled.EndReason);
    }

    [Fact]
    public void TrailTakesLateSoundsAndPushNeedsAFlight()
    {
        var hunt = new Type05HuntMind();
        hunt.Begin(0, 7, P(0, 0), 0);
        // A sound 0.2 s after Begin is refused, while one at 0.5 s is taken and moves LastKnown
        // and FreshAt.
        Assert.False(hunt.Heard(P(3, 0), 0.2));
        Assert.True(hunt.Heard(P(3, 0), 0.5));
        Assert.Equal(3f, hunt.LastKnown.X);
        Assert.Equal(0.5, hunt.FreshAt);
        // The target never moved in sight, so there is no flight to push along.
        Assert.False(hunt.TryFlight(out _, out _));
        // With a zero window and no flight, a robot standing at the last known point ends the hunt
        // at once.
        Assert.Equal(Type05HuntStep.Ended, hunt.Unseen(1, 0f, true, P(3, 0)));
        Assert.Equal(Type05HuntEnd.EndOfTrail, hunt.EndReason);

        for (int i = 0; i < 13; i++)
        {
            // Thirteen more sounds overflow the trail, which stays at TrailPoints entries.
            hunt.Heard(P(i, 1), 2 + i);
        }
        Assert.Equal(Type05HuntTuning.TrailPoints, hunt.TrailCount);

        // Only the last two seconds of sightings count toward the flight.
        var fled = new Type05HuntMind();
        fled.Begin(0, 7, P(0, 0), 0);
        fled.Sighted(P(0, 6), 1);
        // Six metres along Z in one second comes back as (0, 1), a unit direction.
        Assert.True(fled.TryFlight(out float x, out float z));
        Assert.Equal(0f, x, 3);
        Assert.Equal(1f, z, 3);
        fled.Sighted(P(0, 6), 3.5);
        fled.Sighted(P(0.1f, 6), 4);
        // The sightings at 3.5 and 4 s, only 0.1 m apart, leave no flight, because the one at 1 s
        // is outside the last two seconds.
        Assert.False(fled.TryFlight(out _, out _));
        // Pushing without a flight fails and records NoPoint as the end reason.
        Assert.False(fled.Push(false, default));
        Assert.Equal(Type05HuntEnd.NoPoint, fled.EndReason);
    }

    [Fact]
    public void BurstsSpeedAndCloseHold()
    {
        var hunt = new Type05HuntMind();
        // A spot burst from 0 lasting 3 s multiplies speed by 1.85 until just before 3 s.
        Assert.True(hunt.TryTriggerSpotBurst(0, 3, 1.85f, 18));
        Assert.Equal(1.85f, hunt.ActiveBurstFactor(2.9));
        Assert.Equal(1f, hunt.ActiveBurstFactor(3));
        // At 10 s another spot burst is refused; at 18 s, further down, it is allowed.
        Assert.False(hunt.TryTriggerSpotBurst(10, 3, 1.85f, 18));
        hunt.TriggerCatchBurst(12, 5, 2f);
        // The catch burst from 12 for 5 s gives factor 2 at 16 and does not block the spot burst
        // at 18.
        Assert.Equal(2f, hunt.ActiveBurstFactor(16));
        Assert.True(hunt.TryTriggerSpotBurst(18, 3, 1.85f, 18));

        // The first flag picks a 1.5 multiplier over 1.1, and the last argument multiplies on top:
        // 2.5 × 1.5 = 3.75 and 2.5 × 1.1 × 2 = 5.5.
        Assert.Equal(2.5f * 1.5f, Type05HuntMind.ChaseSpeed(2.5f, true, 1f, 1f), 4);
        Assert.Equal(2.5f * 1.1f * 2f, Type05HuntMind.ChaseSpeed(2.5f, false, 1f, 2f), 4);
        // At 1.12 the hold needs the third flag; at 1.16 even the flag is not enough.
        Assert.False(Type05HuntMind.HoldsAtTolerance(true, 1.12f, false));
        Assert.True(Type05HuntMind.HoldsAtTolerance(true, 1.12f, true));
        Assert.False(Type05HuntMind.HoldsAtTolerance(true, 1.16f, true));

        // Only the first chase-start request is queued. A later one at 5 returns false with a
        // different clip, and one with a nonzero second argument is refused too.
        Assert.True(hunt.QueueChaseStart(true, 0f, 0, out Type05Clip first));
        Assert.False(hunt.QueueChaseStart(true, 0f, 5, out Type05Clip second));
        Assert.NotEqual(first, second);
        Assert.False(hunt.QueueChaseStart(true, 1f, 7, out _));
    }

    [Fact]
    public void SearchListensTravelsInspectsThenClearsOrRanks()
    {
        var hunt = new Type05HuntMind();
        // Begins at 10 with a 35 s search and a 1.15 s listen, so the search runs until 10 + 35 +
        // 1.15 = 46.15 and listening ends at 11.15.
        hunt.BeginSearch(P(0, 0), 10, 35, 1.15f, true, false);
        Assert.Equal(Type05SearchStage.Listen, hunt.Stage);
        Assert.Equal(46.15, hunt.Until, 6);
        Assert.False(hunt.ListenDone(11));
        Assert.True(hunt.ListenDone(11.15));
        hunt.EndListen();

        // A clue at the point being walked to only renews the time; one elsewhere moves the search.
        Assert.False(hunt.SearchClue(P(0.5f, 0), 20, 35));
        // Until is renewed from the clue's time: 20 + 35 = 55.
        Assert.Equal(55, hunt.Until);
        // A clue 10 m away moves the search point there and restarts travel.
        Assert.True(hunt.SearchClue(P(10, 0), 21, 35));
        Assert.Equal(10f, hunt.SearchPoint.X);
        Assert.Equal(Type05SearchStage.Travel, hunt.Stage);

        hunt.SearchReached(true);
        // NextAction returns the number InspectDone must be given; an earlier number does not
        // finish the inspection.
        int action = hunt.NextAction();
        Assert.False(hunt.InspectDone(action - 1, 30, 0.5));
        Assert.True(hunt.InspectDone(action, 30, 0.5));
        Assert.Equal(Type05SearchStage.Clear, hunt.Stage);
        // The clear stage entered at 30 ends between 33.9 and 34 s.
        Assert.False(hunt.Cleared(33.9));
        Assert.True(hunt.Cleared(34));

        var tactics = new Type05HuntMind();
        // With a zero listen time and the last flag set, the search skips Listen and starts by
        // travelling.
        tactics.BeginSearch(P(0, 0), 0, 35, 0f, false, true);
        Assert.Equal(Type05SearchStage.Travel, tactics.Stage);
        tactics.SearchReached(false);
        // Finishing the inspection with 35 s of search left ranks leads for tactics.
        Assert.True(tactics.InspectDone(tactics.NextAction(), 5, 1));
        Assert.Equal(Type05SearchStage.Ranked, tactics.Stage);
        // Without time left for tactics the search clears, unless a clue is kept for later.
        tactics.BeginSearch(P(0, 0), 0, 8, 0f, false, true);
        tactics.SearchReached(true);
        Assert.True(tactics.InspectDone(tactics.NextAction(), 5, 1));
        Assert.Equal(Type05SearchStage.Clear, tactics.Stage);
        tactics.BeginSearch(P(0, 0), 0, 8, 0f, false, true);
        tactics.SearchReached(true);
        // A kept clue makes the short search rank leads instead of clearing, and the clue can be
        // taken back exactly once.
        Assert.True(tactics.KeepClue(P(1, 0), 4, 2));
        Assert.True(tactics.InspectDone(tactics.NextAction(), 5, 1));
        Assert.Equal(Type05SearchStage.Ranked, tactics.Stage);
        Assert.True(tactics.TakeKeptClue());
        Assert.Equal(1f, tactics.SearchPoint.X);
        Assert.False(tactics.TakeKeptClue());
    }

    [Fact]
    public void DoorPauseGivesBackLostTimeOnceAndCapped()
    {
        var pause = new Type05SearchPause();
        // Reset(10) sets the time given back to at most 10 plus SearchPauseExtra.
        pause.Reset(10f);
        pause.Capture(50, 20);
        // A capture while one is already held is ignored, so the lost time counts from 20.
        pause.Capture(50, 22);
        // Release returns the 6 s lost between 20 and 26, and a second release returns nothing.
        Assert.Equal(6, pause.Release(50, 26));
        Assert.Equal(0, pause.Release(50, 30));
        pause.Capture(50, 20);
        // A 25 s pause is capped at 10 + SearchPauseExtra.
        Assert.Equal(10 + Type05DoorTuning.SearchPauseExtra, pause.Release(50, 45));
    }

    /// <summary>
    /// Every area links to nodes 1 to 4, and any point at Z ≤ -3 fails both Admit and PathLength.
    /// </summary>
    private static FakeWorld Level()
    {
        // Node 0 holds the search point; 1 lies ahead, 2 behind, 3 on the point, 4 on the intercept.
        return new FakeWorld
        {
            Walkable = p => p.Z > -3f,
            Nodes = new[] { P(0, 0), P(8, 0), P(-8, 0), P(1, 0), P(6, 0.5f) },
            Links = new[] { 1, 2, 3, 4 }
        };
    }

    /// <summary>
    /// The robot stands 5 m behind the origin on X, facing +X, with a 30 s search window and no
    /// target client; memory is used only when asked for.
    /// </summary>
    private static Type05SearchInput Input(double now, bool memory = false) => new Type05SearchInput
    {
        Origin = P(0, 0),
        Robot = P(-5, 0),
        Eye = P(-5, 0, 1.5f),
        ForwardX = 1f,
        Now = now,
        SearchUntil = now + 30,
        TargetClientId = Type05SearchInput.NoClient,
        SearchMemory = memory
    };

    [Fact]
    public void PlanRanksLeadsAndRejectsWithReasons()
    {
        var world = Level();
        var plan = new Type05SearchPlan(world, new Type05SearchMemory(), null);
        plan.Plan(Input(100));

        // The layout yields 15 considered leads, 4 of them admitted; the others carry a reject
        // reason, such as the ones checked below.
        Assert.Equal(15, plan.ConsideredCount);
        Assert.Equal(4, plan.AdmittedCount);
        Assert.Equal(3, plan.KindCount(Type05LeadKind.Branch));
        Assert.Equal(Type05LeadReject.NoSnap, plan.GetConsidered(2).Reject);
        Assert.Equal(Type05LeadReject.Origin, plan.GetConsidered(5).Reject);
        Assert.Equal(Type05LeadReject.Duplicate, plan.GetConsidered(6).Reject);
        Assert.Equal(Type05LeadReject.NoFit, plan.GetConsidered(7).Reject);
        var order = new[] { Type05LeadKind.Intercept, Type05LeadKind.Flank, Type05LeadKind.Branch, Type05LeadKind.Adjacent };
        for (int rank = 1; rank <= 4; rank++)
        {
            // NextLead hands out the admitted leads best first, ranked 1 to 4 in this order of
            // kinds, then returns false.
            Assert.True(plan.NextLead(100, out Type05Lead lead));
            Assert.Equal(order[rank - 1], lead.Kind);
            Assert.Equal(rank, lead.Rank);
        }
        Assert.False(plan.NextLead(100, out _));
    }

    [Fact]
    public void MemoryEvidenceAndFailuresReorderThePlan()
    {
        var world = Level();
        var memory = new Type05SearchMemory();
        var plan = new Type05SearchPlan(world, memory, null);
        // Sight evidence at (0, 4) and a failure at (6, 0) are filed before planning.
        memory.Observe(world, P(0, 4), Type05Certainty.Sight, 0f, false, 99);
        memory.Failed(world, P(6, 0), 99);

        // Without SearchMemory in the input the plan ignores both, and Intercept still comes
        // first.
        plan.Plan(Input(100));
        Assert.True(plan.NextLead(100, out Type05Lead first));
        Assert.Equal(Type05LeadKind.Intercept, first.Kind);

        plan.Plan(Input(100, memory: true));
        // With memory on, the intercept near the failure at (6, 0) is rejected with Penalty, which
        // leaves Flank first.
        Assert.Equal(Type05LeadReject.Penalty, plan.GetConsidered(0).Reject);
        // The node beside the refused intercept is no duplicate of it, only near the failure.
        Assert.Equal(Type05LeadReject.Penalty, plan.GetConsidered(6).Reject);
        Assert.True(plan.NextLead(100, out first));
        Assert.Equal(Type05LeadKind.Flank, first.Kind);

        // A lead whose approach fails after planning is skipped when its turn comes.
        plan.Plan(Input(100));
        // Marking (-8, 0) as failed after planning removes only the Adjacent lead, so three of the
        // four leads are handed out.
        plan.ApproachFailed(P(-8, 0), false, false, 100);
        int handed = 0;
        while (plan.NextLead(100, out Type05Lead lead))
        {
            Assert.NotEqual(Type05LeadKind.Adjacent, lead.Kind);
            handed++;
        }
        Assert.Equal(3, handed);
    }

    [Fact]
    public void FallbackStaysOnTheMeshAwayFromFailuresOrGivesTheOrigin()
    {
        var world = Level();
        var plan = new Type05SearchPlan(world, new Type05SearchMemory(), null);
        // The failure at (0, 5) keeps fallback points more than 3 m away from it.
        plan.ApproachFailed(P(0, 5), true, false, 100);
        for (int seed = 0; seed < 20; seed++)
        {
            // For each seed the fallback is either the origin or a walkable point 2 to 8 m from
            // it.
            plan.Fallback(Input(100), P(0, 0), new Random(seed), out Type05Point point);
            float metres = Type05Point.Distance(point, P(0, 0));
            Assert.True(metres == 0f || metres >= 2f && metres <= 8f && point.Z > -3f && Type05Point.Distance(point, P(0, 5)) > 3f);
        }
        world.Walkable = _ => false;
        // With no walkable ground the fallback gives the origin itself.
        plan.Fallback(Input(100), P(0, 0), new Random(1), out Type05Point origin);
        Assert.Equal(0f, Type05Point.Distance(origin, P(0, 0)));
    }

    [Fact]
    public void InspectionDropsLeadsInViewAndRemembersSeenGround()
    {
        var world = Level();
        var memory = new Type05SearchMemory();
        var plan = new Type05SearchPlan(world, memory, null);
        plan.Plan(Input(100));
        // From here on, only points with Z below 2 are in view.
        world.Sees = (_, to) => to.Z < 2f;
        Type05SearchInput at = Input(101);
        at.Eye = P(0, 0, 1.5f);

        // Looking from the search point with a reach of 20, RecordInspection returns 8 and reports
        // 4 blocked; only one lead, the Flank, stays queued.
        Assert.Equal(8, plan.RecordInspection(at, P(0, 0), 20f, out int blocked));
        Assert.Equal(4, blocked);
        Assert.Equal(1, plan.QueueCount);
        Assert.True(plan.NextLead(101, out Type05Lead left));
        Assert.Equal(Type05LeadKind.Flank, left.Kind);
        // Ground seen at (4, 0) weighs below zero, while (0, 4), at Z = 4, was out of view and
        // stays at 0.
        Assert.True(memory.Weight(P(4, 0), -1, 101) < 0f);
        Assert.Equal(0f, memory.Weight(P(0, 4), -1, 101));
    }

    [Fact]
    public void WatchTurnsHoldsAndIsTakenOncePerPlan()
    {
        var world = Level();
        var plan = new Type05SearchPlan(world, new Type05SearchMemory(), null);
        // Before any plan there is nothing to watch.
        Assert.Equal(Type05WatchStep.None, plan.WatchStep(Input(100)));
        plan.Plan(Input(100));
        Type05SearchInput at = Input(100);
        at.Robot = P(8, 0);
        at.Eye = P(8, 0, 1.5f);

        // From (8, 0) the robot turns to watch the lead at X = 6.
        Assert.Equal(Type05WatchStep.Turn, plan.WatchStep(at));
        Assert.True(plan.Watching);
        Assert.Equal(6f, plan.WatchLook.X);
        at.ForwardX = -1f;
        // Once it faces -X, toward that lead, it holds.
        Assert.Equal(Type05WatchStep.Hold, plan.WatchStep(at));
        at.Now = plan.WatchUntil;
        // At WatchUntil the watch ends, and a second call still gives None, since one plan allows
        // one watch.
        Assert.Equal(Type05WatchStep.None, plan.WatchStep(at));
        Assert.Equal(Type05WatchStep.None, plan.WatchStep(at));

        // Without a view of the lead the watch is kept from the search point.
        world.Sees = (_, _) => false;
        plan.Plan(Input(100));
        // With no line of sight the robot walks to the search point to watch from there.
        Assert.Equal(Type05WatchStep.Walk, plan.WatchStep(at));
        Assert.Equal(0f, Type05Point.Distance(plan.WatchPoint, P(0, 0)));
    }

    [Fact]
    public void MemoryMotionEvidenceAndFailures()
    {
        var world = new FakeWorld { Nodes = new[] { P(20, 0) } };
        var memory = new Type05SearchMemory();
        // These two sightings, 0.5 m apart, give no motion yet.
        memory.Sighted(world, 0, 7, P(0, 0), false, true, 0);
        memory.Sighted(world, 0, 7, P(0.5f, 0), false, true, 0.5);
        Assert.False(memory.TryMotion(7, out _, out _));
        memory.Sighted(world, 0, 7, P(2, 0), false, true, 1);
        // The third sighting, 2 m from the first after 1 s, gives 2 m/s along X.
        Assert.True(memory.TryMotion(7, out float vx, out _));
        Assert.Equal(2f, vx, 4);
        Assert.False(memory.TryMotion(8, out _, out _));
        // A jump of 38 m in 1 s gives no motion.
        memory.Sighted(world, 0, 7, P(40, 0), false, true, 2);
        Assert.False(memory.TryMotion(7, out _, out _));
        // A new client on slot 1 becomes the observed slot and starts without motion.
        memory.Sighted(world, 1, 9, P(0, 0), false, true, 3);
        Assert.Equal(1, memory.ObservedSlot);
        Assert.False(memory.TryMotion(9, out _, out _));

        // A mark is left only when both flags are set.
        memory.Sighted(world, 1, 9, P(0, 0), true, false, 4);
        Assert.Empty(memory.Marks);
        memory.Sighted(world, 1, 9, P(0, 0), true, true, 4);
        Assert.Single(memory.Marks);

        // Sound counts its loudness, halved among extra noises, and fades; a repeat does not add up.
        memory.Observe(world, P(20, 0), Type05Certainty.Sound, 0.8f, true, 10);
        memory.Observe(world, P(20.5f, 0), Type05Certainty.Sound, 0.8f, true, 10);
        // Loudness 0.8, halved for an extra noise, gives 0.4 at 10 s; the repeat 0.5 m away adds
        // nothing.
        Assert.Equal(0.4f, memory.Weight(P(20, 1), -1, 10), 4);
        // The weight halves to 0.2 after 90 s and reaches 0 after 180 s.
        Assert.Equal(0.2f, memory.Weight(P(20, 1), -1, 100), 4);
        Assert.Equal(0f, memory.Weight(P(20, 1), -1, 190));
        // Evidence filed under an area weighs the whole area.
        Assert.Equal(0.4f, memory.Weight(P(0, 40), 0, 10), 4);

        memory.Failed(world, P(30, 0), 0);
        // The failure at (30, 0) makes a point 1 m away avoided until just before 60 s; a point 5
        // m away is not avoided.
        Assert.True(memory.Avoids(P(31, 0), 59));
        Assert.False(memory.Avoids(P(31, 0), 60));
        Assert.False(memory.Avoids(P(35, 0), 1));
    }

    [Fact]
    public void LowGrabSenseBasisAndReach()
    {
        // Sense order: visible first, then seen within the 0.8 s window, then within reach when
        // the last flag is set; otherwise None.
        Assert.Equal(Type05LowSense.Visible, Type05LowGrabRules.Sense(true, 5, 0.8f, 20f, false));
        Assert.Equal(Type05LowSense.Recent, Type05LowGrabRules.Sense(false, 0.5, 0.8f, 20f, false));
        Assert.Equal(Type05LowSense.Reach, Type05LowGrabRules.Sense(false, 5, 0.8f, 3f, true));
        Assert.Equal(Type05LowSense.None, Type05LowGrabRules.Sense(false, 5, 0.8f, 3f, false));

        // Reach counts as Live. With nothing sensed, evidence 2 s old against the time of 10 is
        // Remembered, while evidence 5 s old is not.
        Assert.Equal(Type05LowBasis.Live, Type05LowGrabRules.Basis(Type05LowSense.Reach, false, 10, double.NegativeInfinity));
        Assert.Equal(Type05LowBasis.Remembered, Type05LowGrabRules.Basis(Type05LowSense.None, true, 10, 8));
        Assert.Equal(Type05LowBasis.None, Type05LowGrabRules.Basis(Type05LowSense.None, false, 10, 8));
        Assert.Equal(Type05LowBasis.None, Type05LowGrabRules.Basis(Type05LowSense.None, true, 10, 5));

        // Exclusion needs the second pair of values to match: changing 9 to 8 lifts it.
        Assert.True(Type05LowGrabRules.Excluded(1, 9, 19.9, 1, 9, 20));
        Assert.False(Type05LowGrabRules.Excluded(1, 8, 19.9, 1, 9, 20));
        Assert.False(Type05LowGrabRules.Holds(false, 2f));
        // A low reach allows 1.5 m in the plane at a height of 0.7 m; 1.6 m is out.
        Assert.True(Type05LowGrabRules.LowReach(P(0, 0), P(1.5f, 0, 0.7f)));
        Assert.False(Type05LowGrabRules.LowReach(P(0, 0), P(1.6f, 0)));
        Assert.False(Type05LowGrabRules.Reaches(P(0, 0), P(1, 0), false));
    }

    [Fact]
    public void LowGrabGoalsApproachThenPostAndAvoidTheFailedPoint()
    {
        // Only from the east (x > 0.5) does a floor line reach the victim under its cover.
        var world = new FakeWorld { Sees = (from, _) => from.X > 0.5f };
        var goals = new Type05LowGrabGoals();
        Type05Point victim = P(0, 0);

        // From (5, 0) the approach goal is 1 m east of the victim, where the floor line reaches
        // it.
        Assert.Equal(Type05LowMode.Approach, goals.Find(world, 0, 7, P(5, 0), victim, 0));
        Assert.Equal(1f, goals.Goal.X, 3);
        // Failing at 1 s remembers that goal until at least 10.9 s, and the next goal moves off
        // the Z = 0 line.
        goals.Fail(1);
        Assert.True(goals.Remembers(10.9));
        Assert.Equal(Type05LowMode.Approach, goals.Find(world, 0, 7, P(5, 0), victim, 2));
        Assert.NotEqual(0f, goals.Goal.Z);

        world.Sees = (_, _) => false;
        // With no line from anywhere, the robot posts 2.5 m from the victim.
        Assert.Equal(Type05LowMode.Post, goals.Find(world, 0, 7, P(5, 0), victim, 3));
        Assert.Equal(2.5f, Type05Point.Distance(goals.Goal, victim), 3);
        world.Walkable = _ => false;
        // With nothing walkable, no goal is found.
        Assert.Equal(Type05LowMode.None, goals.Find(world, 1, 9, P(5, 0), victim, 4));
    }

    [Fact]
    public void LowGrabWatchFailsSlowWalksAndGivesUpAfterWaiting()
    {
        var watch = new Type05LowGrabWatch();
        watch.Aim(Type05LowMode.Approach, P(1, 0));
        // 3 m from the goal at the start, the watch walks; still 3 m away 6.1 s later, it fails.
        Assert.Equal(Type05LowStep.Walk, watch.Step(3f, 0, 4f));
        Assert.Equal(Type05LowStep.Failed, watch.Step(3f, 6.1, 4f));
        watch.Aim(Type05LowMode.Approach, P(0, 1));
        Assert.Equal(Type05LowStep.Walk, watch.Step(3f, 7, 4f));
        // At 0.2 m the robot has arrived and waits.
        Assert.Equal(Type05LowStep.Wait, watch.Step(0.2f, 8, 4f));
        // The wait counts from the first arrival, even when the robot has to step off again.
        Assert.Equal(Type05LowStep.Walk, watch.Step(1f, 10, 4f));
        // 4 s after the first arrival at 8 s the watch gives up, even though the robot walked away
        // in between.
        Assert.Equal(Type05LowStep.GaveUp, watch.Step(0.2f, 12, 4f));
        watch.Grabbed();
        // Grabbed restarts the wait, so at 13 s it waits again.
        Assert.Equal(Type05LowStep.Wait, watch.Step(0.2f, 13, 4f));
    }
}
