/*
 * Runs a full round on the example facility until the robot kills a weakened player, then checks
 * the blood that follows. It expects level 1 on the robot's state, composite blood assets built, a
 * drip particle system named after the robot's network id, and prints that appear and sit at floor
 * height.
 */
using System.Linq;
using GameNetcodeStuff;
using HostRun;
using UnityEngine;
using Xunit;

namespace BrataVex.Tests;

/// <summary>The robot's blood after it kills a player on the example's facility.</summary>
[Collection("Load")]
public sealed class BloodJobTests : FacilityRound
{
    [Fact]
    public void AfterAKillTheCoatComesUpTheHandDripsAndTheRobotsStepsLayPrintsOnTheFloor()
    {
        Type05Config config = Plugin.ModConfig;
        config.BodiesMediumRisk.Value = 1;
        config.DoorSealing.Value = false;
        WakeAndWalk();
        Type05AI robot = Robot;
        PlayerControllerB player = Player;
        // Weak enough that the first grab executes.
        player.health = 30;
        Facility.Enter(player, robot.transform.position + robot.transform.forward * 2.5f);
        // No composites exist before the kill, so the later count above zero shows the kill made
        // them.
        Assert.Equal(0, Type05BloodAssets.CompositeCount);

        Assert.True(Facility.Run(20f, () => player.isPlayerDead));
        // Gives the frames after the death 0.2 seconds before the blood state is read.
        Facility.Run(0.2f);

        Assert.Equal(1, robot.State.BloodLevel);
        Assert.True(Type05BloodAssets.CompositeCount > 0);
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<ParticleSystem>(), drip => drip.name == "Type05BloodDrip " + robot.NetworkObjectId);
        Assert.True(Facility.Run(20f, () => Prints().Any()));
        // Every active print must sit within 0.01 of the facility floor height.
        Assert.All(Prints(), print => Assert.Equal(Facility.Floor, print.transform.position.y, 0.01f));
    }

    private static GameObject[] Prints() =>
        UnityEngine.Object.FindObjectsOfType<MeshRenderer>().Select(r => r.gameObject).Where(g => g.name == "Type05BloodPrint" && g.activeInHierarchy).ToArray();
}
