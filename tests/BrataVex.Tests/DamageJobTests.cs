using System.Linq;
using GameNetcodeStuff;
using ObnoTec.Shared;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace BrataVex.Tests;

/// <summary>A player's shotgun and shovel against the woken robot on the example's facility, with one body so no other takes the mind.</summary>
[Collection("Load")]
public sealed class DamageJobTests : FacilityRound
{
    [Fact]
    public void ShovelHitsStripThePlateThenDrainTheReactorAndTheShutDownRobotRebootsAfterItsRecovery()
    {
        Type05Config config = Plugin.ModConfig;
        config.BodiesMediumRisk.Value = 1;
        config.PlateHealth.Value = 1f;
        config.ReactorHealth.Value = 2f;
        config.RecoverySeconds.Value = 5f;
        WakeAndWalk();
        Type05AI robot = Robot;
        PlayerControllerB player = Player;
        Transform core = PrefabPrep.FindChildRecursive(robot.transform, "core");

        // Each hit from 1.2 m in front, aimed at the core: a chest hit. The first is a shotgun shot.
        void Aim()
        {
            Facility.Enter(player, robot.transform.position + robot.transform.forward * 1.2f);
            Transform view = player.gameplayCamera.transform;
            view.rotation = Quaternion.LookRotation(core.position - view.position);
        }
        void Swing()
        {
            Aim();
            Assert.Equal(1, Facility.Swing(player));
            Facility.Run(0.5f);
        }

        // The player is glimpsed 4 m ahead and scanned; 0.85 s into the scan the shot's hurt ends it.
        EnterAhead(4f);
        Assert.True(RunUntil(5f, "sense verify start robot"));
        Facility.Run(0.85f);
        Light scan = robot.GetComponentsInChildren<HDAdditionalLightData>().Single(l => l.cookie != null).GetComponent<Light>();
        AudioSource scanner = robot.GetComponentsInChildren<AudioSource>().Single(s => s.isPlaying && s.clip.name.StartsWith("t5_scan_"));
        Assert.True(scan.enabled);
        Aim();
        ShotgunItem gun = new GameObject("Shotgun").AddComponent<ShotgunItem>();
        gun.playerHeldBy = player;
        gun.ShootGun();
        Facility.Run(0.5f);
        Assert.Equal((0f, 2f), (robot.State.PlateHealth, robot.State.ReactorHealth));
        Assert.Equal(Type05Phase.Hurt, robot.State.Phase);
        Assert.NotEqual(Type05SensePhase.Verifying, robot.State.SensePhase);
        Assert.False(scan.enabled);
        Assert.False(scanner.isPlaying);
        Assert.Contains(Log, l => l.Contains("cue-stop") && l.Contains("group=Scanner"));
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

        Assert.False(Facility.Run(3f, () => robot.State.Phase != Type05Phase.Shutdown));
        Assert.True(Facility.Run(2f, () => robot.State.Phase == Type05Phase.Waking));
        Assert.Equal((0f, 2f), (robot.State.PlateHealth, robot.State.ReactorHealth));
        Assert.True(Facility.Run(15f, () => Vector3.Distance(robot.transform.position, down) > 1f));
        Assert.Equal(Type05Phase.Walking, robot.State.Phase);
    }
}
