/*
 * Checks the catch rules. The tests cover which action a victim's yaw and stance pick, when an
 * execution is allowed, why an admit or pickup is refused, and yaw arithmetic. They also cover
 * which statuses fit each stage, recovery timing, spares, the head-crush permission check, the
 * per-action effect timelines and their cursor, and the throw plan that searches headings for a
 * lane. A second class binds a victim hold to a minimal player on temporary StartOfRound and
 * GameNetworkManager instances and checks the hold and its release.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrataVex;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;
using Random = System.Random;

namespace BrataVex.Tests;

public class CatchRulesTests
{
    /// <summary>
    /// A fixed Random(1) seed makes any drawn slap side repeat from run to run.
    /// </summary>
    private static Type05CatchAction Pick(float yaw, bool crouching = false, bool cover = false,
        bool execution = false, bool contextual = true, bool congested = false)
    {
        return Type05CatchRules.Select(yaw, crouching, cover, execution, contextual, congested, new Random(1));
    }

    [Fact]
    public void FacingPicksThrowOrTheSlapOfTheSideShown()
    {
        // Yaws near 0 or ±180 give a throw; a positive side yaw gives the right slap and a
        // negative one the left.
        Assert.Equal(Type05CatchAction.Throw, Pick(10f));
        Assert.Equal(Type05CatchAction.Throw, Pick(-170f));
        Assert.Equal(Type05CatchAction.SlapRight, Pick(90f));
        Assert.Equal(Type05CatchAction.SlapLeft, Pick(-60f));
        // No room to throw: a slap even head-on, its side drawn.
        Assert.Contains(Pick(10f, congested: true), new[] { Type05CatchAction.SlapLeft, Type05CatchAction.SlapRight });
    }

    [Fact]
    public void CrouchAndCoverTurnTheCatchLow()
    {
        // Crouching turns a side slap into a low throw, and an allowed execution wins over that.
        Assert.Equal(Type05CatchAction.LowThrow, Pick(90f, crouching: true));
        Assert.Equal(Type05CatchAction.Execute, Pick(90f, crouching: true, execution: true));
        // Nothing is lifted out from under cover, so the execution gives way.
        Assert.Equal(Type05CatchAction.LowThrow, Pick(0f, crouching: true, cover: true, execution: true));
    }

    [Fact]
    public void WithoutContextualAttacksOnlyThrowOrExecute()
    {
        // With contextual attacks off, crouching and congestion are ignored and a side yaw still
        // throws.
        Assert.Equal(Type05CatchAction.Throw, Pick(90f, crouching: true, congested: true, contextual: false));
        Assert.Equal(Type05CatchAction.Execute, Pick(90f, contextual: false, execution: true));
    }

    [Fact]
    public void ExecutionNeedsFatalAttacksThenAnyOneReason()
    {
        // The first flag gates everything. After it, the second flag alone is enough, or the third
        // and fourth together. Otherwise the fifth number must not exceed the sixth: 25 against 25
        // passes and 26 fails.
        Assert.False(Type05CatchRules.ExecutionCandidate(false, true, true, true, 1, 100));
        Assert.True(Type05CatchRules.ExecutionCandidate(true, true, false, false, 100, 0));
        Assert.True(Type05CatchRules.ExecutionCandidate(true, false, true, true, 100, 0));
        Assert.False(Type05CatchRules.ExecutionCandidate(true, false, false, true, 100, 0));
        Assert.True(Type05CatchRules.ExecutionCandidate(true, false, false, false, 25, 25));
        Assert.False(Type05CatchRules.ExecutionCandidate(true, false, false, false, 26, 25));
    }

    [Fact]
    public void AdmitRefusesForTheFirstReasonOnly()
    {
        // Several reasons are true at once in each call, yet one string comes back; null means
        // every check passed.
        Assert.Equal("catching", Type05CatchRules.AdmitRefusal(true, false, false, true, false, true, true, false, false));
        Assert.Equal("no-timelines", Type05CatchRules.AdmitRefusal(false, false, true, false, true, false, false, true, true));
        Assert.Equal("spared", Type05CatchRules.AdmitRefusal(false, true, true, false, true, false, true, false, false));
        Assert.Equal("reach", Type05CatchRules.AdmitRefusal(false, true, true, false, true, false, false, true, false));
        Assert.Null(Type05CatchRules.AdmitRefusal(false, true, true, false, true, false, false, true, true));
    }

    [Fact]
    public void PickupReachesFurtherLowAndAsksRoomLast()
    {
        // The robot stands at the origin; under lies 2.2 away on the flat, refused as far unless
        // the low flag is set.
        var robot = new Type05Point(0f, 0f, 0f);
        var near = new Type05Point(0f, 0f, 1f);
        var under = new Type05Point(2.2f, 0f, 0f);
        Assert.Equal("far", Type05CatchRules.PickupRefusal(true, false, true, false, robot, under, false, true));
        Assert.Null(Type05CatchRules.PickupRefusal(true, false, true, false, robot, under, true, true));
        // A target 2 units up is refused on height even at half a unit away.
        Assert.Equal("height", Type05CatchRules.PickupRefusal(true, false, true, false, robot, new Type05Point(0f, 2f, 0.5f), false, true));
        Assert.Equal("room", Type05CatchRules.PickupRefusal(true, false, true, false, robot, near, false, false));
        // busy is returned even for the far target, so it is checked before reach.
        Assert.Equal("busy", Type05CatchRules.PickupRefusal(true, false, true, true, robot, under, false, false));
    }

    [Fact]
    public void YawDifferenceWrapsAcrossTheSeam()
    {
        // DirectionYaw(1, 0) is 90, so +x lies at 90 degrees.
        Assert.Equal(90f, Type05CatchRules.DirectionYaw(1f, 0f), 3);
        // 10 against 350 wraps to 20 rather than −340, and the reverse gives −20.
        Assert.Equal(20f, Type05CatchRules.YawDifference(10f, 350f), 3);
        Assert.Equal(-20f, Type05CatchRules.YawDifference(350f, 10f), 3);
        // Half a turn apart reads as +180.
        Assert.Equal(180f, Type05CatchRules.YawDifference(-90f, 90f), 3);
    }

    [Fact]
    public void StatusesFitOnlyTheirStage()
    {
        // Landed fits Thrown unless the third flag is set; KillRefused fits Held only with the
        // last flag set.
        Assert.True(Type05CatchRules.StatusAccepted(Type05CatchStage.Thrown, Type05CatchStatus.Landed, false, 5, 4, false));
        Assert.False(Type05CatchRules.StatusAccepted(Type05CatchStage.Thrown, Type05CatchStatus.Landed, true, 5, 4, false));
        Assert.False(Type05CatchRules.StatusAccepted(Type05CatchStage.Held, Type05CatchStatus.KillRefused, false, 5, 0, false));
        Assert.True(Type05CatchRules.StatusAccepted(Type05CatchStage.Held, Type05CatchStatus.KillRefused, false, 5, 0, true));
        Assert.False(Type05CatchRules.StatusAccepted(Type05CatchStage.Reserved, Type05CatchStatus.Cancelled, false, 5, 0, false));
    }

    [Fact]
    public void ThrownCatchRecoversAfterLandingOrTimesOut()
    {
        // After landing at 10, 10.2 is too soon and 10.5 is over. Without a landing, 3 seconds
        // after the start of 9 is not yet over, while 4 is.
        Assert.False(Type05CatchRules.RecoveryOver(10.2, 9, true, 10));
        Assert.True(Type05CatchRules.RecoveryOver(10.5, 9, true, 10));
        Assert.False(Type05CatchRules.RecoveryOver(12, 9, false, 0));
        Assert.True(Type05CatchRules.RecoveryOver(13, 9, false, 0));
    }

    [Fact]
    public void SparedOnlyTheSameClientUntilTheTime()
    {
        var spares = new Type05CatchSpares(4);
        // The time passed is exclusive: at 29.9 the pair is spared, at 30 it is not, and another
        // id never is.
        spares.Spare(1, 7, 30);
        Assert.True(spares.Spared(1, 7, 29.9));
        Assert.False(spares.Spared(1, 7, 30));
        Assert.False(spares.Spared(1, 8, 10));
    }

    [Fact]
    public void HeadCrushAsksOnlyWithAGrantedMask()
    {
        // With no delegates, the head crush fails and leaves the mask at 0.
        Assert.False(Type05CatchRules.TryHeadCrush(null, null, null, out int mask));
        Assert.Equal(0, mask);
        bool asked = false;
        // A mask of 0 stops the check before the asking delegate runs.
        Assert.False(Type05CatchRules.TryHeadCrush(_ => 0, (_, _, _) => asked = true, null, out _));
        Assert.False(asked);
        string caller = null;
        // The mask is looked up by this plugin's GUID, and that GUID and mask are handed to the
        // asking delegate.
        Assert.True(Type05CatchRules.TryHeadCrush(id => id == PluginInfo.PLUGIN_GUID ? 4 : 0,
            (_, id, m) => { caller = id; return m == 4; }, null, out mask));
        Assert.Equal(4, mask);
        Assert.Equal(PluginInfo.PLUGIN_GUID, caller);
    }

    /// <summary>
    /// An array of 39 one-second clip lengths with one clip set to the given length.
    /// </summary>
    private static float[] ClipLengths(Type05Clip longer, float length)
    {
        var lengths = Enumerable.Repeat(1f, 39).ToArray();
        lengths[(int)longer] = length;
        return lengths;
    }

    [Fact]
    public void TimelineTimesScaleEachActionsOwnClip()
    {
        // Only GrabLow is lengthened to 10, so the low throw's pickup and launch move past 1
        // second while the plain throw stays within its own 1-second clip.
        Type05CatchTimeline[] timelines = Type05CatchTimeline.Build(ClipLengths(Type05Clip.GrabLow, 10f));
        Type05CatchTimeline low = timelines[(int)Type05CatchAction.LowThrow];
        Assert.InRange(low.TimeOf(Type05CatchEffect.Pickup), 1f, low.TimeOf(Type05CatchEffect.Launch));
        Assert.InRange(low.TimeOf(Type05CatchEffect.Launch), 1f, 10f);
        Assert.InRange(timelines[(int)Type05CatchAction.Throw].TimeOf(Type05CatchEffect.Launch), 0f, 1f);
        // A slap has no pickup, so its time reads as NaN.
        Assert.True(float.IsNaN(timelines[(int)Type05CatchAction.SlapLeft].TimeOf(Type05CatchEffect.Pickup)));
        Type05CatchTimeline execute = Type05CatchTimeline.Build(ClipLengths(Type05Clip.KillGrab, 10f))[(int)Type05CatchAction.Execute];
        Assert.InRange(execute.TimeOf(Type05CatchEffect.Release), execute.TimeOf(Type05CatchEffect.Kill), 10f);
    }

    [Fact]
    public void CursorHandsOutEachEffectOnceInOrder()
    {
        Type05CatchTimeline execute = Type05CatchTimeline.Build(ClipLengths(Type05Clip.KillGrab, 2f))[(int)Type05CatchAction.Execute];
        var cursor = new Type05CatchCursor();
        cursor.Begin(execute);
        // Just before the pickup time, nothing is handed out yet.
        Assert.False(cursor.TryNext(execute.TimeOf(Type05CatchEffect.Pickup) - 0.01f, out _));
        var seen = new List<Type05CatchEffect>();
        // One late frame past every effect hands them all out, still in order.
        while (cursor.TryNext(999f, out Type05CatchEffect effect))
        {
            seen.Add(effect);
        }
        Assert.Equal(new[] { Type05CatchEffect.Pickup, Type05CatchEffect.Kill, Type05CatchEffect.Release }, seen);

        // Begin restarts the cursor from the first effect, and Cancel stops any further effect.
        cursor.Begin(execute);
        Assert.True(cursor.TryNext(999f, out _));
        cursor.Cancel();
        Assert.False(cursor.TryNext(999f, out _));
    }

    [Fact]
    public void HeadingsFanOutNearestFirstAndTurnsKeepTheirWay()
    {
        // Offsets alternate sides in 22.5-degree steps outward, so index 15 reaches 8 × 22.5 =
        // 180.
        Assert.Equal(new[] { 0f, 22.5f, -22.5f, 45f, -45f }, new[] { 0, 1, 2, 3, 4 }.Select(Type05ThrowRules.HeadingOffset));
        Assert.Equal(180f, Type05ThrowRules.HeadingOffset(15));
        // Toward an aim reached the long way round the turn keeps going that way.
        Assert.Equal(-20f, Type05ThrowRules.TurnToward(10f, -250f, 30f, 1f), 3);
        // When the aim is within one step, the turn lands exactly on it.
        Assert.Equal(-250f, Type05ThrowRules.TurnToward(-240f, -250f, 30f, 1f), 3);
        // 90 has an alternate the other way round, −270; 0 has none.
        Assert.True(Type05ThrowRules.TryAlternate(90f, out float opposite));
        Assert.Equal(-270f, opposite);
        Assert.False(Type05ThrowRules.TryAlternate(0f, out _));
        Assert.Equal(3, Type05ThrowRules.ArcSteps(-90f));
        Assert.Equal(0, Type05ThrowRules.ArcSteps(0f));
    }

    [Fact]
    public void PlanSettlesOnTheFirstFullLaneWithTheLeastTurn()
    {
        // Base yaw 100; the first batch holds headings 0 to 3. Heading 0 fails the second flag and
        // heading 1 the first. Headings 2 and 3 pass both, and 3 wins with a 45-degree turn over
        // 337.5, so the aim is 100 + 45 = 145.
        var plan = new Type05ThrowPlan();
        plan.Begin(100f);
        Assert.Equal(4, plan.TakeHeadings(out int first));
        Assert.Equal(0, first);
        plan.Consider(0, true, false, 5f, 0f);
        plan.Consider(1, false, true, 9f, 22.5f);
        plan.Consider(2, true, true, 3f, -337.5f);
        plan.Consider(3, true, true, 3f, 45f);
        plan.Settle(0);
        Assert.True(plan.HasAim);
        Assert.Equal(3, plan.AimHeading);
        Assert.Equal(145f, plan.AimYaw);
    }

    [Fact]
    public void PlanWithNoFullLaneWeighsEveryHeadingThenTakesTheLongest()
    {
        // Every heading fails the second flag, so no aim is set until the fourth batch. Then the
        // longest, heading 6 at length 4, is taken, and its yaw is 0 + HeadingOffset(6) = −67.5.
        var plan = new Type05ThrowPlan();
        plan.Begin(0f);
        for (int round = 0; round < 4; round++)
        {
            int count = plan.TakeHeadings(out int first);
            for (int offset = first; offset < first + count; offset++)
            {
                plan.Consider(offset, true, false, offset == 6 ? 4f : 1f, Type05ThrowRules.HeadingOffset(offset));
            }
            plan.Settle(round);
            Assert.Equal(round == 3, plan.HasAim);
        }
        Assert.Equal(6, plan.AimHeading);
        Assert.Equal(-67.5f, plan.AimYaw);
    }

    [Fact]
    public void PlanWithNoLaneWaitsThenStartsOverFromTheNewYaw()
    {
        // Settling with nothing considered leaves no lane; a restart at 1.1 is still too soon,
        // while at 1.3 it starts over with base yaw 50.
        var plan = new Type05ThrowPlan();
        plan.Begin(0f);
        while (plan.TakeHeadings(out _) > 0)
        {
            plan.Settle(1);
        }
        plan.Settle(1);
        plan.TryRestart(1.1, 50f);
        Assert.Equal(0, plan.TakeHeadings(out _));
        plan.TryRestart(1.3, 50f);
        Assert.Equal(50f, plan.BaseYaw);
        Assert.Equal(4, plan.TakeHeadings(out int first));
        Assert.Equal(0, first);
    }
}

public class VictimHoldTests
{
    [Fact]
    public void HoldBindsOnlyTheLocalVictimAndReleaseHandsAllBack()
    {
        // The static instances are saved here and put back in finally, so later tests see the
        // originals.
        StartOfRound round = StartOfRound.Instance;
        GameNetworkManager network = GameNetworkManager.Instance;
        Plugin.Log ??= new BepInEx.Logging.ManualLogSource("test");
        var player = new GameObject("Player").AddComponent<PlayerControllerB>();
        // The player's client ids are both 3.
        player.actualClientId = player.playerClientId = 3;
        player.isPlayerControlled = true;
        player.thisController = player.gameObject.AddComponent<CharacterController>();
        player.thisPlayerModelArms = player.gameObject.AddComponent<SkinnedMeshRenderer>();
        player.thisPlayerModelArms.enabled = true;
        try
        {
            StartOfRound.Instance = new GameObject("Round").AddComponent<StartOfRound>();
            StartOfRound.Instance.allPlayerScripts = new[] { player };
            GameNetworkManager.Instance = new GameObject("Net").AddComponent<GameNetworkManager>();
            GameNetworkManager.Instance.localPlayerController = player;
            var robot = new GameObject("Robot");
            Type05AI owner = robot.AddComponent<Type05AI>();
            Type05VictimHold hold = robot.AddComponent<Type05VictimHold>();
            hold.Bind(owner, robot.transform);

            // The last argument 4 matches no player, so nothing binds; with 3 it matches the local
            // player and the hold takes effect.
            hold.OnControl(1, 0, 4);
            Assert.False(player.disableMoveInput);
            hold.OnControl(1, 0, 3);
            Assert.True(player.disableMoveInput && player.disableLookInput);
            Assert.False(player.thisPlayerModelArms.enabled);
            Assert.Same(owner, player.inAnimationWithEnemy);
            // Release undoes every part of the hold: input, arms and the enemy binding.
            hold.Release("test");
            Assert.False(player.disableMoveInput || player.disableLookInput);
            Assert.True(player.thisPlayerModelArms.enabled);
            Assert.Null(player.inAnimationWithEnemy);
        }
        finally
        {
            StartOfRound.Instance = round;
            GameNetworkManager.Instance = network;
        }
    }
}
