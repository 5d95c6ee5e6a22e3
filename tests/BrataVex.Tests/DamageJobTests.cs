using System;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using HostRun;
using ObnoTec.Shared;
using UnityEngine;
using Xunit;

namespace BrataVex.Tests;

/// <summary>A player's shotgun and shovel against the woken robot on the example's facility, with one body so no other takes the mind.</summary>
[Collection("Load")]
public sealed class DamageJobTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "bratavex-damage-" + Guid.NewGuid().ToString("N"));
    private readonly Facility _facility;

    public DamageJobTests()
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
    public void ShovelHitsStripThePlateThenDrainTheReactorAndTheShutDownRobotRebootsAfterItsRecovery()
    {
        Type05Config config = Plugin.ModConfig;
        config.WakeDelayMinMinutes.Value = 0.05f;
        config.WakeDelayMaxMinutes.Value = 0.05f;
        config.BodiesMediumRisk.Value = 1;
        config.PlateHealth.Value = 1f;
        config.ReactorHealth.Value = 2f;
        config.RecoverySeconds.Value = 5f;
        _facility.Round.ventSpawnDelay = 1f;
        _facility.Land();
        Assert.True(_facility.Run(15f, () => _facility.Robot is { } mind && mind.State.Phase == Type05Phase.Walking));
        Type05AI robot = _facility.Robot;
        PlayerControllerB player = _facility.Player(0);
        Transform core = PrefabPrep.FindChildRecursive(robot.transform, "core");

        // Each hit from 1.2 m in front, aimed at the core: a chest hit. The first is a shotgun shot.
        void Aim()
        {
            _facility.Enter(player, robot.transform.position + robot.transform.forward * 1.2f);
            Transform view = player.gameplayCamera.transform;
            view.rotation = Quaternion.LookRotation(core.position - view.position);
        }
        void Swing()
        {
            Aim();
            Assert.Equal(1, _facility.Swing(player));
            _facility.Run(0.5f);
        }

        Aim();
        ShotgunItem gun = new GameObject("Shotgun").AddComponent<ShotgunItem>();
        gun.playerHeldBy = player;
        gun.ShootGun();
        _facility.Run(0.5f);
        Assert.Equal((0f, 2f), (robot.State.PlateHealth, robot.State.ReactorHealth));
        Assert.Equal(Type05Phase.Hurt, robot.State.Phase);
        Assert.Equal(Animator.StringToHash(Type05ClipPlan.StateName((Type05Clip)robot.State.Clip)),
            robot.creatureAnimator.GetCurrentAnimatorStateInfo(0).shortNameHash);
        Rigidbody plate = Assert.Single(UnityEngine.Object.FindObjectsOfType<Rigidbody>(), body => body.name == "Type05LoosePlate");

        Swing();
        Assert.Equal((0f, 1f), (robot.State.PlateHealth, robot.State.ReactorHealth));
        // The loose plate has dropped and lies on the floor.
        Assert.Equal(robot.transform.position.y, plate.GetComponent<Collider>().bounds.min.y, 2);
        Swing();
        Assert.Equal(Type05Phase.Shutdown, robot.State.Phase);
        Assert.Equal(0, robot.enemyHP);
        Vector3 down = robot.transform.position;

        Assert.False(_facility.Run(3f, () => robot.State.Phase != Type05Phase.Shutdown));
        Assert.True(_facility.Run(2f, () => robot.State.Phase == Type05Phase.Waking));
        Assert.Equal((0f, 2f), (robot.State.PlateHealth, robot.State.ReactorHealth));
        Assert.True(_facility.Run(15f, () => Vector3.Distance(robot.transform.position, down) > 1f));
        Assert.Equal(Type05Phase.Walking, robot.State.Phase);
    }
}
