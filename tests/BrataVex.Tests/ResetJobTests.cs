using System.Linq;
using BrataVex.World;
using HostRun;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BrataVex.Tests;

/// <summary>The ship leaves a round with the robot awake; the next landing plays a fresh round.</summary>
[Collection("Load")]
public sealed class ResetJobTests : FacilityRound
{
    [Fact]
    public void LeavingWithTheRobotAwakeClearsTheRoundAndTheNextLandingWakesANewOne()
    {
        ulong first = Wake(2).NetworkObjectId;
        Facility.Leave();
        Facility.Run(Facility.Frame);

        Assert.Contains(Log, l => l.Contains("[Type05] wake ship leaves") && l.Contains("mind " + first));
        Assert.Contains(Log, l => l.Contains("[Type05] round reset (unload)") && l.Contains("bodies despawned 3"));
        Assert.Null(Type05Wake.Mind);
        Assert.False(Type05Wake.RoundActive);
        Assert.False(Type05Body.TryGet(0, out _));
        Assert.Empty(Object.FindObjectsOfType<GameObject>().Where(g => g.name is "Type05(Clone)" or "Type05DormantBody(Clone)" or "MapDot"));

        Log.Clear();
        Type05AI second = Wake(0);
        Assert.Contains(Log, l => l.Contains("[Type05] bodies placed 3 of 3"));
        Assert.NotEqual(first, second.NetworkObjectId);
        Assert.Same(second, Type05Wake.Mind);
        Assert.Equal(0, second.State.BodyIndex);
    }

    /// <summary>The ship lands and a forced spawn wakes the body; the robot it gives, walking.</summary>
    private Type05AI Wake(int body)
    {
        Facility.Land();
        Type05AI robot = Spawn(body);
        Assert.True(Facility.Run(20f, () => robot.State.Phase == Type05Phase.Walking));
        return robot;
    }
}
