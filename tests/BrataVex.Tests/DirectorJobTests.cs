using GameNetcodeStuff;
using HostRun;
using UnityEngine;
using Xunit;

namespace BrataVex.Tests;

/// <summary>The director in the facility round: a player inside whom the robot has not found gets hints.</summary>
[Collection("Load")]
public sealed class DirectorJobTests : FacilityRound
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void APlayerInsideTheRobotHasNotFoundIsHintedAtOnlyWithTheDirectorOn(bool director)
    {
        Plugin.ModConfig.DirectorEnabled.Value = director;
        Facility.Round.RefreshEnemiesList();
        Type05AI robot = Spawn(2);
        Assert.True(Facility.Run(10f, () => robot.State.Phase is not (Type05Phase.Dormant or Type05Phase.Waking)));
        // The first hint is due 20 s after the wake; just before it a player comes in at the far end from the robot.
        Facility.Run(19f);
        Vector3 far = robot.transform.position.x > 10f ? new Vector3(-4f, Facility.Floor, -4f) : new Vector3(24f, Facility.Floor, 4f);
        Facility.Enter(Player, far);
        float before = Vector3.Distance(robot.transform.position, far);

        bool hinted = RunUntil(3f, "[Type05] director hint", "client 0");
        Facility.Run(12f);

        Assert.Equal(director, hinted);
        if (director)
        {
            Assert.Contains(Log, l => l.Contains("search begin") && l.Contains("(director hint)"));
            Assert.True(Vector3.Distance(robot.transform.position, far) < before - 3f);
        }
        else
        {
            Assert.DoesNotContain(Log, l => l.Contains("[Type05] director"));
        }
    }
}
