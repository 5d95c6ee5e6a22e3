using System;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using HostRun;
using UnityEngine;
using Xunit;

namespace BrataVex.Tests;

/// <summary>The robot's blood after it kills a player on the example's facility.</summary>
[Collection("Load")]
public sealed class BloodJobTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "bratavex-blood-" + Guid.NewGuid().ToString("N"));
    private readonly Facility _facility;

    public BloodJobTests()
    {
        Directory.CreateDirectory(_dir);
        Facility.LoadPlugins(Path.Combine(_dir, "config"));
        _facility = new Facility(players: Facility.Ship);
    }

    public void Dispose()
    {
        _facility.Dispose();
        Facility.UnloadPlugins();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void AfterAKillTheCoatComesUpTheHandDripsAndTheRobotsStepsLayPrintsOnTheFloor()
    {
        Type05Config config = Plugin.ModConfig;
        config.WakeDelayMinMinutes.Value = 0.05f;
        config.WakeDelayMaxMinutes.Value = 0.05f;
        config.BodiesMediumRisk.Value = 1;
        config.DoorSealing.Value = false;
        _facility.Round.ventSpawnDelay = 1f;
        _facility.Land();
        Assert.True(_facility.Run(15f, () => _facility.Robot is { } mind && mind.State.Phase == Type05Phase.Walking));
        Type05AI robot = _facility.Robot;
        PlayerControllerB player = _facility.Player(0);
        // Weak enough that the first grab executes.
        player.health = 30;
        _facility.Enter(player, robot.transform.position + robot.transform.forward * 2.5f);
        Assert.Equal(0, Type05BloodAssets.CompositeCount);

        Assert.True(_facility.Run(20f, () => player.isPlayerDead));
        _facility.Run(0.2f);

        Assert.Equal(1, robot.State.BloodLevel);
        Assert.True(Type05BloodAssets.CompositeCount > 0);
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<ParticleSystem>(), drip => drip.name == "Type05BloodDrip " + robot.NetworkObjectId);
        Assert.True(_facility.Run(20f, () => Prints().Any()));
        Assert.All(Prints(), print => Assert.Equal(Facility.Floor, print.transform.position.y, 0.01f));
    }

    private static GameObject[] Prints() =>
        UnityEngine.Object.FindObjectsOfType<MeshRenderer>().Select(r => r.gameObject).Where(g => g.name == "Type05BloodPrint" && g.activeInHierarchy).ToArray();
}
