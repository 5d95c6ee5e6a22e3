using BrataVex.World;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace BrataVex.Tests;

/// <summary>Handover in the facility round: the mind leaves a body shut down by hits for the nearest dormant one.</summary>
[Collection("Load")]
public sealed class HandoverJobTests : FacilityRound
{
    [Fact]
    public void ARobotShutDownByHitsMovesToTheBodyNearestTheHitterWhichWakesAndResumes()
    {
        Plugin.ModConfig.PlateHealth.Value = 1f;
        Plugin.ModConfig.ReactorHealth.Value = 1f;
        Plugin.ModConfig.Armour.Value = 0f;
        Facility.Round.RefreshEnemiesList();
        Type05AI robot = Spawn(2);
        Assert.True(Facility.Run(10f, () => robot.State.Phase is not (Type05Phase.Dormant or Type05Phase.Waking)));
        // The hitter stands in front of body 2 in the west room; body 0 in the middle room is nearer than body 1.
        PlayerControllerB player = Player;
        Facility.Enter(player, robot.transform.position + robot.transform.forward * 1.2f);
        bool shut = false;
        for (int i = 0; i < 4 && !shut; i++)
        {
            robot.HitEnemy(1, player, true, 1);
            shut = Facility.Run(0.5f, () => robot.State.Phase == Type05Phase.Shutdown);
        }
        Assert.True(shut);

        Assert.True(Facility.Run(2f, () => robot.State.BodyIndex == 0));
        Assert.Contains(Log, l => l.Contains("(depleted): body 2 -> 0") && l.Contains("of the hitter"));
        Type05Bodies.TryGetPose(0, out Vector3 next, out _);
        Assert.Equal(next, robot.transform.position);
        Assert.Equal(Type05Phase.Waking, robot.State.Phase);
        Assert.True(Type05Body.TryGet(0, out Type05Body body) && body.State.Mode == Type05BodyMode.Active);

        Assert.True(RunUntil(8f, "handover resume", "body 0"));
        Facility.Run(1f);
        Assert.Equal(Type05SensePhase.Searching, robot.State.SensePhase);
        Assert.True(Vector3.Distance(robot.transform.position, next) > 0.5f);
    }
}
