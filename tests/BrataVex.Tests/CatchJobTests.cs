/*
 * Runs a round on the example facility with the robot spawned on body 2's pose and the host's
 * player 2.5 units in front, kept facing it so the catch is a throw. While the player is held, the
 * test checks the binding, input lock, hand-socket position, facing, hidden arms and shadow-only
 * body. It then checks the logged steps in order, the throw's damage and landing, and that the
 * player's state is handed back.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace BrataVex.Tests;

/// <summary>The catch on the example's facility: the robot wakes before the host's player and catches them.</summary>
[Collection("Load")]
public sealed class CatchJobTests : FacilityRound
{
    public CatchJobTests() : base(Array.Empty<Vector3>()) { }

    [Fact]
    public void TheRobotThrowsTheHostsPlayerHeldAtItsHandThenHuntsThem()
    {
        Plugin.ModConfig.DoorSealing.Value = false;
        // A 0.3-second slow, which the log shows as "slow 0.30".
        Plugin.ModConfig.ThrowSlowSeconds.Value = 0.3f;
        Facility.Round.RefreshEnemiesList();
        Type05Bodies.TryGetPose(2, out Vector3 pose, out float yaw);
        Vector3 front = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
        PlayerControllerB player = Player;
        player.transform.position = pose + front * 2.5f;
        // Gives the player model renderers so their hiding and restoring can be checked.
        player.thisPlayerModelArms = new GameObject("Arms").AddComponent<SkinnedMeshRenderer>();
        player.thisPlayerModel = new GameObject("Body").AddComponent<SkinnedMeshRenderer>();
        player.thisPlayerModelArms.transform.SetParent(player.transform, false);
        player.thisPlayerModel.transform.SetParent(player.transform, false);
        Facility.Round.SpawnEnemyGameObject(pose, 0f, -1, Plugin.Type05EnemyType);
        Type05AI robot = Facility.Robot;
        Transform socket = robot.transform.Find("VisualRoot").GetComponentsInChildren<Transform>().First(t => t.name == "Socket_Grab_R");

        // The player faces the robot (a throw, not a slap) until its hand closes.
        Assert.True(Facility.Run(20f, () =>
        {
            // The y part is zeroed so the player only turns in yaw toward the robot.
            Vector3 way = robot.transform.position - player.transform.position;
            player.transform.rotation = Quaternion.LookRotation(new Vector3(way.x, 0f, way.z));
            return robot.State.CatchStage == Type05CatchStage.Held;
        }));
        Facility.Run(0.2f);
        Assert.Same(robot, player.inAnimationWithEnemy);
        Assert.True(player.disableMoveInput && player.disableLookInput);
        // The expected held position comes from the hand socket, the player's eye height and the
        // floor height at the pose.
        Assert.Equal(Type05VictimHold.HeldRoot(socket.position, PlayerControllerB.EyeHeight, pose.y), player.transform.position);
        Vector3 toRobot = robot.transform.position - player.transform.position;
        // The player faces the robot's flat direction within half a degree.
        Assert.Equal(Type05CatchRules.DirectionYaw(toRobot.x, toRobot.z), player.transform.eulerAngles.y, 0.5f);
        Assert.False(player.thisPlayerModelArms.enabled);
        Assert.Equal(ShadowCastingMode.ShadowsOnly, player.thisPlayerModel.shadowCastingMode);

        Assert.True(RunUntil(5f, "catch end"));
        // In this order, each after the one before.
        string[] expected =
        {
            "catch start robot 7 serial 1 slot 0 actual 0 action Throw", "catch hold robot 7 serial 1", "victim hold robot 7 serial 1",
            "catch effect robot 7 serial 1 effect Launch", "victim launch robot 7 serial 1", "victim release robot 7 serial 1 reason landed",
            "victim hit robot 7 serial 1 damage 30 slow 0.30 health 70 dead 0", "catch status robot 7 serial 1 status Landed accepted true",
            "hunt begin robot 7", "source catch", "catch end robot 7 serial 1 reason recovered",
        };
        // Each search starts at the previous match's own index, so one log line can satisfy two
        // consecutive entries.
        int at = 0;
        foreach (string line in expected)
        {
            at = Log.FindIndex(at, l => l.Contains(line));
            Assert.True(at >= 0, line);
        }
        // The logged damage of 30 leaves 70 health.
        Assert.Equal(70, player.health);
        Assert.Null(player.inAnimationWithEnemy);
        Assert.True(player.thisPlayerModelArms.enabled);
        Assert.Equal(ShadowCastingMode.On, player.thisPlayerModel.shadowCastingMode);
        // Let go, and free once the throw's slow has worn off.
        Assert.False(player.disableMoveInput || player.disableLookInput);
        // Thrown clear, and set down on the floor.
        Assert.True(Vector3.Distance(player.transform.position, pose) > 3f);
        // The landing height must match the pose floor to three decimal places.
        Assert.Equal(pose.y, player.transform.position.y, 3);
    }
}
