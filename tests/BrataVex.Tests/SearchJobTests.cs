/*
 * Walks one full search that follows a hunt in the running facility. The constructor wakes the
 * robot and sets it walking. The test then shortens the search and turns door sealing off, and
 * hides a crouched player under a table ahead of the robot. Once the hunt reaches a low catch, it
 * takes the player out and follows the robot through search, inspect, lidar scan and clear, back
 * to walking. Each stage has its own time limit, so a stage that never arrives fails the test at
 * that step.
 */
using HostRun;
using UnityEngine;
using Xunit;

namespace BrataVex.Tests;

[Collection("Load")]
public sealed class SearchJobTests : FacilityRound
{
    public SearchJobTests() => WakeAndWalk();

    [Fact]
    public void ACrouchedPlayerUnderCoverDrawsALowGrabAndOnceGoneTheSearchInspectsScansClearsAndThePatrolGoesOn()
    {
        Plugin.ModConfig.DoorSealing.Value = false;
        // Five seconds of searching lets the whole sequence finish inside the per-stage limits
        // used below.
        Plugin.ModConfig.SearchSeconds.Value = 5f;
        // A table 0.9 m high in the first room, the player crouched under it in the robot's view.
        Transform robot = Robot.transform;
        Vector3 under = robot.position + robot.forward * 4f;
        var table = new GameObject("Table") { layer = Facility.CollidersLayer };
        // The box is 0.1 m thick and centred 0.95 m up, so its underside sits 0.9 m above the spot
        // where the player crouches.
        table.transform.position = under + Vector3.up * 0.95f;
        table.AddComponent<BoxCollider>().size = new Vector3(1.6f, 0.1f, 1.6f);
        try
        {
            Facility.Enter(Player, under);
            Player.isCrouching = true;

            Assert.True(RunUntil(15f, "hunt begin robot", "client 0"));
            Assert.True(RunUntil(10f, "catch low robot", "state start"));

            Facility.Exit(Player);
            Assert.True(RunUntil(10f, "search begin robot", "after a hunt true"));
            Assert.True(RunUntil(15f, "search inspect robot", "lidar requested true allowed true"));
            Assert.True(RunUntil(5f, "scan begin robot", "mode search"));
            Assert.True(RunUntil(20f, "search clear robot"));
            Assert.True(RunUntil(20f, "search end robot", "next work"));
            Assert.True(Facility.Run(10f, () => Robot.State.Phase == Type05Phase.Walking));
        }
        finally
        {
            // This runs even when an assertion fails, so later tests in the same collection never
            // find the table still in the scene.
            Object.DestroyImmediate(table);
        }
    }
}
