/*
 * Exercises the door rules in two ways. Most tests are plain calls on Type05DoorRules and small
 * state holders such as the press clock, seal retry, grace, refusals, door operation, door wait
 * and trap. They check each refusal reason and each time limit against Type05DoorTuning values, at
 * their edge and just before it. Two scene tests start a Netcode host and build DunGen tiles and
 * spawned doors from bare GameObjects. They check the door map's grouping and lookups, and the
 * Harmony patches that keep a sealed door shut. StartHost must run before any Door is spawned, and
 * each scene test cleans up in finally.
 */
using System;
using BepInEx.Logging;
using BrataVex.Patches;
using BrataVex.World;
using DunGen;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace BrataVex.Tests;

public class DoorRulesTests
{
    /// <summary>
    /// A property, so every read builds a fresh press that passes every check, and each case edits
    /// its own copy.
    /// </summary>
    private static Type05PressFacts GoodPress => new()
    {
        WeldPresent = true,
        WeldIdMatches = true,
        RoundMatches = true,
        SenderOwnsPlayer = true,
        PlayerAlive = true,
        ReachDistance = 1f,
        LineClear = true
    };

    [Fact]
    public void PressRefusal_RefusesBadPressesAndThrottlesEachSlotByAcceptedPresses()
    {
        var clock = new Type05PressClock();
        var stale = GoodPress;
        stale.WeldIdMatches = false;
        var noWeldPoint = GoodPress;
        noWeldPoint.ReachDistance = float.PositiveInfinity;
        var blocked = GoodPress;
        blocked.LineClear = false;

        // Each flawed press names its own reason; a weld point out of reach (infinite distance)
        // reads as a reach refusal.
        Assert.Equal("stale-weld", Type05DoorRules.PressRefusal(stale, clock, 0, 10));
        Assert.Equal("reach", Type05DoorRules.PressRefusal(noWeldPoint, clock, 0, 10));
        Assert.Equal("blocked", Type05DoorRules.PressRefusal(blocked, clock, 0, 10));
        // Refusals start no cooldown; an accepted press does, for its own slot only.
        Assert.Null(Type05DoorRules.PressRefusal(GoodPress, clock, 0, 10));
        // 0.2 s after slot 0's accepted press it is cooling down, while slot 1 is free.
        Assert.Equal("cooldown", Type05DoorRules.PressRefusal(GoodPress, clock, 0, 10.2));
        Assert.Null(Type05DoorRules.PressRefusal(GoodPress, clock, 1, 10.2));
        // At exactly PressCooldown after the press, slot 0 is accepted again.
        Assert.Null(Type05DoorRules.PressRefusal(GoodPress, clock, 0, 10 + Type05DoorTuning.PressCooldown));
    }

    [Theory]
    [InlineData(30)]
    [InlineData(200)]
    public void Integrity_PressesToBreakIsThePressCountThatReachesZero(int integrity)
    {
        var presses = 0;
        // Walks the integrity down one press at a time until it reaches zero or below. At each
        // step it checks that the presses still needed equal the total less those already done.
        for (var left = integrity; left > 0; left = Type05DoorRules.PressedIntegrity(left))
        {
            Assert.Equal(Type05DoorRules.PressesToBreak(integrity) - presses, Type05DoorRules.PressesToBreak(left));
            presses++;
        }

        // The loop's own count of presses matches the formula, for both a small and a large
        // integrity.
        Assert.Equal(presses, Type05DoorRules.PressesToBreak(integrity));
    }

    [Fact]
    public void SealDoorHold_RetriesBackOffThenBlockTheDoor()
    {
        var retry = new Type05SealRetry();
        var point = new Type05Point(0, 0, 3);
        // Begin starts the failure count for door 7 afresh.
        retry.Begin(7);
        // The first failure at 100 does not give up yet, but it starts a back-off.
        Assert.False(retry.Fail(7, 100));
        Assert.Equal("retry-wait", Hold(100.5));
        // The back-off holds only door 7; door 8 passes at the same moment.
        Assert.Null(Hold(100.5, 8));
        Assert.Null(Hold(100 + Type05DoorTuning.SealRetryBackoff));
        Assert.False(retry.Fail(7, 102));
        // The failure at 104 is the one that makes Fail return true.
        Assert.True(retry.Fail(7, 104));
        // After giving up, the back-off length is no longer enough; the door stays held until
        // RefusalBlock has passed.
        Assert.Equal("retry-wait", Hold(104 + Type05DoorTuning.SealRetryBackoff));
        Assert.Null(Hold(104 + Type05DoorTuning.RefusalBlock));
        // The next operation on the door counts afresh.
        retry.Begin(7);
        Assert.False(retry.Fail(7, 110));

        // Empty grace and refusals leave the retry as the only reason to hold; robot and
        // observation stand at the same point.
        string Hold(double now, ulong door = 7) => Type05DoorRules.SealDoorHold(
            new Type05DoorGrace(), in retry, new Type05SealRefusals(), door, point, point, now);
    }

    [Fact]
    public void SealDoorHold_GraceAndRefusalsHoldOnlyTheirDoorPositionsAndTime()
    {
        var grace = new Type05DoorGrace();
        var refusals = new Type05SealRefusals();
        var observation = new Type05Point(1, 0, 4);
        var robot = new Type05Point(0, 0, 2);
        var moved = new Type05Point(0, 0, 3);
        string Hold(ulong door, Type05Point at, double now) =>
            Type05DoorRules.SealDoorHold(grace, default, refusals, door, observation, at, now);

        // Door 5 broke at 100, and door 6 was refused at 100 with the robot at (0, 0, 2).
        grace.RecordBreak(5, 100);
        refusals.Refuse(6, observation, robot, 100);
        // Grace lasts until just under SealBreakGrace after the break and ends at it.
        Assert.Equal("grace", Hold(5, robot, 100 + Type05DoorTuning.SealBreakGrace - 1));
        Assert.Null(Hold(5, robot, 100 + Type05DoorTuning.SealBreakGrace));
        // The refusal holds door 6 only while the robot stands where it was refused; 1 m away it
        // lets go.
        Assert.Equal("refused", Hold(6, robot, 110));
        Assert.Null(Hold(6, moved, 110));
        // After RefusalReset the refusal lapses, even with the robot in place.
        Assert.Null(Hold(6, robot, 100 + Type05DoorTuning.RefusalReset));
    }

    [Fact]
    public void SealGeometry_WantsPlayerAndRobotClearOfTheLeafOnTheRoomSide()
    {
        // The leaf centre is 1 m up and its room normal runs along +z, so positive z is the room
        // side.
        var centre = new Type05Point(0, 1, 0);
        var normal = new Type05Point(0, 0, 1);
        var deep = new Type05Point(0, 0, 3);
        string Check(float robotZ, float observationZ, float radius = 0.5f) => Type05DoorRules.SealGeometry(
            centre, normal, new Type05Point(0, 0, robotZ), new Type05Point(0, 0, observationZ), radius, 0.1f);

        Assert.Null(Check(3, 3));
        // 1.2 m from the leaf is too near for the observation point, and 3 m behind the leaf is on
        // the wrong side.
        Assert.Equal("observation-near-door", Check(3, 1.2f));
        Assert.Equal("observation-near-door", Check(3, -3));
        // A robot behind the leaf is reported for the robot rather than the observation.
        Assert.Equal("robot-near-door", Check(-3, 3));
        // A wide robot needs its own radius of room past the leaf.
        Assert.Equal("robot-near-door", Check(1.3f, 3, 1.3f));
    }

    [Fact]
    public void Reconcile_StepsTheAppliedWeldTowardTheRecord()
    {
        const Type05DoorStatus welded = Type05DoorStatus.Welded, cut = Type05DoorStatus.Cut, none = Type05DoorStatus.None;
        // Defaults to the cut not yet applied and the weld planted, so each case names only what
        // differs.
        Type05DoorApply Step(Type05DoorStatus status, int weld, int integrity, Type05DoorStatus applied,
            int appliedWeld, int appliedIntegrity, bool cutApplied = false, bool planted = true) =>
            Type05DoorRules.Reconcile(status, weld, integrity, applied, appliedWeld, appliedIntegrity, cutApplied, planted);

        // A recorded weld with nothing applied is put on at once.
        Assert.Equal(Type05DoorApply.ApplyWeld, Step(welded, 5, 200, none, 0, 0));
        // Same weld with lower integrity: only the integrity is updated.
        Assert.Equal(Type05DoorApply.UpdateIntegrity, Step(welded, 5, 175, welded, 5, 200));
        Assert.Equal(Type05DoorApply.None, Step(welded, 5, 175, welded, 5, 175));
        // A new weld on the door replaces the old one: off first, then on.
        Assert.Equal(Type05DoorApply.ReleaseWeld, Step(welded, 6, 200, welded, 5, 200));
        // A weld that is no longer planted is taken off, even though the record still says welded.
        Assert.Equal(Type05DoorApply.ReleaseWeld, Step(welded, 5, 200, welded, 5, 200, planted: false));
        // Not planted and nothing applied leaves nothing to do.
        Assert.Equal(Type05DoorApply.None, Step(welded, 5, 200, none, 0, 0, planted: false));
        // A cut over an applied weld releases the weld and applies the cut in one step.
        Assert.Equal(Type05DoorApply.ReleaseAndApplyCut, Step(cut, 7, 0, welded, 5, 200));
        Assert.Equal(Type05DoorApply.ApplyCut, Step(cut, 7, 0, none, 0, 0));
        Assert.Equal(Type05DoorApply.None, Step(cut, 7, 0, none, 0, 0, cutApplied: true));
    }

    [Fact]
    public void DoorOperation_CueEndsWithTheWorkAndEachStageHasItsDeadline()
    {
        var op = new Type05DoorOperation();
        // Begins a cut at time 0 whose work lasts 10 s; without an approach walk it has already
        // expired at ApproachLimit.
        op.Begin(Type05DoorMode.Cut, Type05DoorCause.LockedRoute, 9, 1, 10f, 0);
        Assert.True(op.Expired(Type05DoorTuning.ApproachLimit));
        // Allowing the approach walk moves that deadline past ApproachLimit.
        op.AllowApproachWalk(20, 0);
        Assert.False(op.Expired(Type05DoorTuning.ApproachLimit));

        // Entering work at 50 puts its end at 60, with the cue due CueLead before that end.
        op.Enter(Type05DoorStage.Work, 50);
        Assert.False(op.CueDue(50 + 10 - Type05DoorTuning.CueLead - 0.01));
        Assert.True(op.CueDue(50 + 10 - Type05DoorTuning.CueLead));
        Assert.False(op.CueDue(55));
        Assert.False(op.WorkDone(59.9));
        // Work is done at exactly 60, and the stage expires WorkMargin after that.
        Assert.True(op.WorkDone(60));
        Assert.False(op.Expired(60));
        Assert.True(op.Expired(60 + Type05DoorTuning.WorkMargin));
    }

    [Fact]
    public void DoorWait_RetriesOnlyWhenTheLeafIsStillAndGivesUp()
    {
        var wait = new Type05DoorWait();
        wait.Begin(0);
        // Nothing has changed by 0.5 s, so it waits; at DoorRetryInterval it retries.
        Assert.Equal(Type05DoorWaitStep.Wait, wait.Step(0.5, false, false));
        Assert.Equal(Type05DoorWaitStep.Retry, wait.Step(Type05DoorTuning.DoorRetryInterval, false, false));
        // The picture moved: no retry until it has been quiet.
        Assert.Equal(Type05DoorWaitStep.Wait, wait.Step(2, false, true));
        Assert.Equal(Type05DoorWaitStep.Wait, wait.Step(2 + Type05DoorTuning.DoorMotionQuiet - 0.01, false, false));
        Assert.Equal(Type05DoorWaitStep.Retry, wait.Step(2 + Type05DoorTuning.DoorMotionQuiet, false, false));
        // The second flag reports the door open, which ends the wait.
        Assert.Equal(Type05DoorWaitStep.Opened, wait.Step(3, true, false));
        Assert.Equal(Type05DoorWaitStep.Timeout, wait.Step(Type05DoorTuning.DoorWaitLimit, false, false));
    }

    [Fact]
    public void Trap_NewSightingsHoldItAndALostTargetMakesItDue()
    {
        var trap = new Type05Trap();
        // The trap starts at 100 and, if nothing refreshes it, falls due TrapHold later.
        trap.Begin(3, 0, 1, 100);
        var expires = 100 + Type05DoorTuning.TrapHold;
        // The sighting that led to the seal is older than the hold and moves nothing.
        Assert.False(trap.Due(expires - 1, true, true, 99));
        Assert.True(trap.Due(expires, true, true, 99));
        // A sighting at expires - 1, newer than the start, pushes the expiry to that time plus
        // TrapSightRefresh.
        Assert.False(trap.Due(expires, true, true, expires - 1));
        Assert.Equal(expires - 1 + Type05DoorTuning.TrapSightRefresh, trap.Expires);
        // With both flags false the trap is due at once, whatever the expiry.
        Assert.True(trap.Due(expires, false, false, 0));
    }

    [Fact]
    public void DoorMap_FindsTheBlockingDoorOfARouteAndTheNearestSealableDoors()
    {
        // Every tile and door is parented under this root, so the finally block removes them all
        // together.
        var level = new GameObject("Level");
        try
        {
            // Doors are spawned as network objects, which needs a running host.
            StartHost();
            // Room A north of z = 0, corridor B south of it.
            var roomA = Tile(level, "A", 5f);
            Tile(level, "B", -5f);
            // Made first so the nearer door has to be sorted ahead of it.
            var left = Door(level.transform, "Left", new Vector3(-0.5f, 0f, 10f), 0f, -0.5f);
            var right = Door(level.transform, "Right", new Vector3(0.5f, 0f, 10f), 0f, 0.5f);
            // Linked as twins, the two leaves form one group centred between them.
            left.twinDoor = right;
            right.twinDoor = left;
            // Turned about, so its frame faces the corridor: the room normal must be flipped.
            var entry = Door(roomA.transform, "Entry", Vector3.zero, 180f, -0.5f);
            // A locked door turned 90°, on the x = 5 edge of room A.
            var side = Door(level.transform, "Side", new Vector3(5f, 0f, 5f), 90f, -0.5f);
            side.isLocked = true;
            Door(level.transform, "Far", new Vector3(0f, 0f, 30f), 0f, -0.5f);

            // The map is built after every door exists, so it sees all of them.
            Type05DoorMap.EnsureBuilt();

            var pair = Type05DoorMap.Of(right);
            Assert.Same(pair, Type05DoorMap.Of(left));
            Assert.Same(pair, Type05DoorMap.Find(left.NetworkObjectId));
            Assert.Equal(0f, pair.Centre.x, 4);
            Assert.Equal(10f, pair.Centre.z, 4);
            var door = Type05DoorMap.Of(entry);
            // The entry's room tile is room A, found from a point 3 m into it.
            Assert.Equal(Type05LevelFacts.TileOf(new Vector3(0f, 0f, 3f)), door.RoomTile);
            Assert.Equal(1f, door.RoomNormal.z, 4);
            // The side door's room normal points along -x, back toward the room's centre.
            Assert.Equal(-1f, Type05DoorMap.Of(side).RoomNormal.x, 4);

            // A point just beside the locked side door finds it as the route's blocking door.
            Assert.Same(Type05DoorMap.Of(side), Type05DoorMap.RouteDoor(new Vector3(4f, 0f, 5.3f), 0));
            // Passing that door's own id as the one to ignore finds none.
            Assert.Null(Type05DoorMap.RouteDoor(new Vector3(4f, 0f, 5.3f), side.NetworkObjectId));
            Assert.Null(Type05DoorMap.RouteDoor(new Vector3(4f, 0f, 7f), 0));
            // Points away from the side door, including one by the unlocked entry, find no
            // blocking door.
            Assert.Null(Type05DoorMap.RouteDoor(new Vector3(0f, 0f, 0.5f), 0));

            var results = new Type05DoorGroup[2];
            // From 3 m into room A the entry comes before the twin pair, and the array's length
            // caps how many are returned.
            Assert.Equal(2, Type05DoorMap.SealCandidates(new Vector3(0f, 0f, 3f), results));
            Assert.Equal(new[] { door, pair }, results);
            var nearest = new Type05DoorGroup[1];
            Assert.Equal(1, Type05DoorMap.SealCandidates(new Vector3(0f, 0f, 3f), nearest));
            Assert.Same(door, nearest[0]);
        }
        finally
        {
            UnityEngine.Object.Destroy(level);
        }
    }

    [Fact]
    public void PassagePatches_RefuseEveryOpenOfAGuardedDoorButLetItClose()
    {
        var level = new GameObject("Level");
        // The id given here is the one unpatched in finally, so only these patches are removed.
        var harmony = new Harmony("bratavex.tests.doors");
        try
        {
            StartHost();
            // Applies the six patches that cover the door's enemy opens and the picture's player,
            // non-player, local and RPC paths.
            foreach (var patch in new[]
                     {
                         typeof(Type05DoorEnemyOpenRpcPatch), typeof(Type05DoorEnemyOpenPatch),
                         typeof(Type05DoorPicturePlayerPatch), typeof(Type05DoorPictureNonPlayerPatch),
                         typeof(Type05DoorPictureLocalPatch), typeof(Type05DoorPictureRpcPatch)
                     })
            {
                harmony.CreateClassProcessor(patch).Patch();
            }

            var door = Door(level.transform, "Door", Vector3.zero, 0f, -0.5f);
            var picture = door.GetComponent<AnimatedObjectTrigger>();
            // No leaf to animate: only the door's and the picture's open state are watched.
            picture.triggerAnimator = null;
            // Making the robot the seal owner of this door's weld hold is what guards the door.
            var hold = Type05WeldHold.Of(door);
            var robot = new GameObject("Robot").AddComponent<Type05AI>();
            robot.transform.SetParent(level.transform, true);
            hold.SetSealOwner(robot);
            // Shut means neither the door nor its picture reports open.
            bool Shut() => !hold.DoorOpened && !picture.boolValue;

            // Every open path is tried while the door is guarded, and none of them opens it.
            door.OpenDoorAsEnemy(true);
            door.OpenDoorAsEnemyServerRpc();
            picture.TriggerAnimation(null);
            picture.TriggerAnimationNonPlayer(false, true, false);
            picture.SetBoolOnClientOnly(true);
            picture.UpdateAnimServerRpc(true);
            Assert.True(Shut());

            // With no seal owner the same calls open both the door and the picture.
            hold.ClearSealOwner(robot);
            door.OpenDoorAsEnemyServerRpc();
            picture.TriggerAnimation(null);
            Assert.True(hold.DoorOpened && picture.boolValue);
            // Guarded again, the closing calls still go through and leave the door shut.
            hold.SetSealOwner(robot);
            picture.TriggerAnimationNonPlayer(false, false, false);
            door.CloseDoorNonPlayerServerRpc();
            Assert.True(Shut());
            hold.ClearSealOwner(robot);
        }
        finally
        {
            harmony.UnpatchAll("bratavex.tests.doors");
            UnityEngine.Object.Destroy(level);
        }
    }

    private static void StartHost()
    {
        // Set only when empty, so the code under test has a log to write to.
        Plugin.Log ??= new ManualLogSource("DoorRulesTests");
        // Starts a host only when no server is running, so tests that call this one after another
        // share it.
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
        {
            new GameObject("Network").AddComponent<NetworkManager>().StartHost();
        }
    }

    /// <summary>A room tile 10 m square and 3 m high, centred on z.</summary>
    private static Tile Tile(GameObject level, string name, float z)
    {
        var tile = new GameObject(name).AddComponent<Tile>();
        tile.transform.SetParent(level.transform, true);
        // Floor and ceiling are two 10 m slabs on the tile's own object, moved to z by their
        // collider centres; the ceiling sits 3 m up.
        var floor = tile.gameObject.AddComponent<BoxCollider>();
        floor.center = new Vector3(0f, -0.05f, z);
        floor.size = new Vector3(10f, 0.1f, 10f);
        var ceiling = tile.gameObject.AddComponent<BoxCollider>();
        ceiling.center = new Vector3(0f, 3f, z);
        ceiling.size = new Vector3(10f, 0.1f, 10f);
        return tile;
    }

    /// <summary>A spawned 1 m leaf, 0.1 m thick along its local z, hinged at <paramref name="hinge"/> along x.</summary>
    private static DoorLock Door(Transform parent, string name, Vector3 position, float yaw, float hinge)
    {
        var root = new GameObject(name);
        root.transform.SetParent(parent, true);
        root.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
        var pivot = new GameObject("Hinge");
        pivot.transform.SetParent(root.transform, false);
        // The hinge sits hinge metres along x and the panel is shifted back by the same amount, so
        // the leaf stays centred on the root and swings about the hinge.
        pivot.transform.localPosition = new Vector3(hinge, 0f, 0f);
        // The animator on the hinge is the one the picture drives.
        var animator = pivot.AddComponent<Animator>();
        var panel = new GameObject("Panel");
        panel.transform.SetParent(pivot.transform, false);
        panel.transform.localPosition = new Vector3(-hinge, 1.1f, 0f);
        panel.AddComponent<BoxCollider>().size = new Vector3(1f, 2.2f, 0.1f);
        var network = root.AddComponent<NetworkObject>();
        var door = root.AddComponent<DoorLock>();
        var picture = root.AddComponent<AnimatedObjectTrigger>();
        picture.isBool = true;
        picture.triggerAnimator = animator;
        // Spawned only after the DoorLock and the trigger are on the root.
        network.Spawn();
        return door;
    }
}
