/*
 * Plays parts of a host round on the example facility with the plug-in loaded. It covers body
 * placement and removal on unload, a vent roll that holds a body until the delay, a forced spawn
 * that wakes the nearest body and refuses a second, and a shovel hit on a body before any wake.
 * The constructor passes an empty array to FacilityRound. Objects collected in _scene are
 * destroyed before the base teardown runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrataVex.World;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BrataVex.Tests;

/// <summary>
/// The round as the host plays it, with the plug-in loaded and its patches on, on the example's facility:
/// three rooms in a row joined by doors, AI nodes, a vent and one player.
/// </summary>
[Collection("Load")]
public sealed class RoundTests : FacilityRound
{
    public RoundTests() : base(Array.Empty<Vector3>()) { }

    /// <summary>
    /// Objects a test leaves in the scene, such as the spark a swing shows; destroyed in Dispose.
    /// </summary>
    private readonly List<GameObject> _scene = new List<GameObject>();

    public override void Dispose()
    {
        foreach (GameObject root in _scene)
        {
            Object.DestroyImmediate(root);
        }
        base.Dispose();
    }

    [Fact]
    public void BodiesArePlacedOneToARoomAndGoWithTheUnload()
    {
        Facility.Round.RefreshEnemiesList();

        // A B moon takes the medium count, 3.
        Assert.Contains(Log, l => l.Contains("[Type05] bodies placed 3 of 3 (risk 'B' Medium"));
        // Bodies 0 to 2 looked up by index; a missing one becomes null and fails the next
        // assertion.
        var bodies = Enumerable.Range(0, 3).Select(i => Type05Body.TryGet(i, out Type05Body body) ? body : null).ToList();
        Assert.All(bodies, Assert.NotNull);
        // Each body stands in a different tile, judged one metre above its feet.
        Assert.Equal(3, bodies.Select(b => Type05LevelFacts.TileOf(b.transform.position + Vector3.up)).Distinct().Count());
        Assert.True(Type05Bodies.TryGetPose(0, out Vector3 first, out float yaw));
        Assert.Equal(first, bodies[0].transform.position);
        // Body 0 stands back to a wall: its back is a wall, its front open.
        Vector3 chest = first + Vector3.up;
        Vector3 forward = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
        Assert.True(Physics.Raycast(chest, -forward, 1f, Facility.Start.collidersAndRoomMask, QueryTriggerInteraction.Ignore));
        Assert.False(Physics.Raycast(chest, forward, 1f, Facility.Start.collidersAndRoomMask, QueryTriggerInteraction.Ignore));
        Assert.Equal(3, Type05Wake.Rules.BodyCount);

        // Unloading the scene despawns the three bodies and ends the round.
        Facility.Round.UnloadSceneObjectsEarly();

        Assert.False(Type05Body.TryGet(0, out _));
        Assert.False(Type05Bodies.TryGetPose(0, out _, out _));
        Assert.False(Type05Wake.RoundActive);
        Assert.Contains(Log, l => l.Contains("[Type05] round reset (unload): server true, session false, robots despawned 0, bodies despawned 3"));
    }

    [Fact]
    public void AVentRollBeforeTheDelayHoldsTheNearestBodyUntilTheDelayWakesIt()
    {
        LandSoon();

        // At 1.5 s the vent has rolled, but the delay has not yet passed.
        Run(1.5f);

        Type05AI mind = Type05Wake.Mind;
        Assert.NotNull(mind);
        Assert.Contains(Log, l => l.Contains("[Type05] wake roll emerged vent Vent") && l.Contains("Hold"));
        Assert.False(Facility.Vent.occupied);
        int body = mind.State.BodyIndex;
        // The held body is the one whose saved pose is nearest the vent.
        Assert.Equal(Enumerable.Range(0, 3).OrderBy(i => Distance(i, Facility.Vent.transform.position)).First(), body);
        Type05Bodies.TryGetPose(body, out Vector3 pose, out _);
        Assert.Equal(pose, mind.transform.position);
        Assert.Equal(Type05Phase.Dormant, mind.State.Phase);
        Assert.True(Type05Body.TryGet(body, out Type05Body shell));
        Assert.Equal(Type05BodyMode.Active, shell.State.Mode);

        // Two more seconds pass the delay, and the held body starts waking.
        Run(2f);

        Assert.Equal(Type05Phase.Waking, mind.State.Phase);
        Assert.Contains(Log, l => l.Contains("the delay is over; body " + body + " wakes"));
    }

    [Fact]
    public void AForcedSpawnWakesTheNearestBodyAtOnceAndASecondIsCancelled()
    {
        Facility.Round.RefreshEnemiesList();
        Type05Bodies.TryGetPose(2, out Vector3 pose, out _);

        // The first spawn, one metre beside body 2, wakes body 2 and is moved onto its pose. The
        // second gets no network object, leaving a single spawned enemy.
        NetworkObjectReference first = Facility.Round.SpawnEnemyGameObject(pose + Vector3.right, 0f, -1, Plugin.Type05EnemyType);
        NetworkObjectReference second = Facility.Round.SpawnEnemyGameObject(pose, 0f, -1, Plugin.Type05EnemyType);

        Assert.True(first.TryGet(out NetworkObject robot));
        Type05AI mind = robot.GetComponent<Type05AI>();
        Assert.Same(mind, Type05Wake.Mind);
        Assert.Equal((2, Type05Phase.Waking), (mind.State.BodyIndex, mind.State.Phase));
        Assert.Equal(pose, mind.transform.position);
        Assert.False(second.TryGet(out _));
        Assert.Single(Facility.Round.SpawnedEnemies);
    }

    [Fact]
    public void AShovelOnABodyShowsTheSparkAndTheImpactIsRefusedBeforeTheFirstWake()
    {
        Facility.Round.RefreshEnemiesList();
        PlayerControllerB player = Facility.Start.allPlayerScripts[0];
        Type05Body.TryGet(0, out Type05Body body);
        player.transform.SetPositionAndRotation(body.transform.position + body.transform.forward * 1.5f,
            Quaternion.LookRotation(-body.transform.forward));

        // The swing lands once. The spark is shown, but the impact is refused because no body has
        // woken yet.
        Assert.Equal(1, Facility.Swing(player));

        GameObject shown = Object.FindObjectsOfType<GameObject>().Single(g => g.name == "Spark(Clone)");
        // Kept so Dispose destroys the spark.
        _scene.Add(shown);
        Assert.Contains(Log, l => l.Contains("[Type05] body impact body 0") && l.Contains("sender 0")
            && l.Contains("admitted false, reason before-first-wake"));
    }

    private static float Distance(int body, Vector3 point)
    {
        // Distance from a body's saved pose to a point, used to find the body nearest the vent.
        Type05Bodies.TryGetPose(body, out Vector3 pose, out _);
        return Vector3.Distance(pose, point);
    }

    private void Run(float seconds) => Facility.Run(seconds);
}
