using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BrataVex.Tests;

/// <summary>How the robot shows on a scan and on the ship's radar as it wakes, patrols and works.</summary>
[Collection("Load")]
public sealed class ScanNodeJobTests : FacilityRound
{
    [Fact]
    public void TheScanNodeNamesWhatTheRobotDoesAndTheRadarDotFollowsItsFeet()
    {
        LandSoon();
        Assert.True(Facility.Run(2f, () => Robot != null));
        Type05AI robot = Robot;
        ScanNodeProperties node = robot.GetComponentInChildren<ScanNodeProperties>(true);
        // Held in its statue until the wake delay is over, it scans as every other statue does.
        Assert.Equal(("Type-05", "Dormant", 1, 15, true), Scan(node));
        Assert.True(Facility.Run(5f, () => robot.State.Phase == Type05Phase.Waking));
        Assert.Equal(("Type-05", "Waking", 1, 15, true), Scan(node));

        Assert.True(Facility.Run(20f, () => robot.State.Phase == Type05Phase.Walking));
        Facility.Run(1f);
        Assert.Equal(("Type-05", "Patrolling", 1, 15, true), Scan(node));
        GameObject dot = Object.FindObjectsOfType<GameObject>().Single(g => g.name == "MapDot");
        Assert.Equal(14, dot.layer);
        Assert.Equal(robot.transform.position + Vector3.up * 0.5f, dot.transform.position);
        Assert.True(dot.GetComponent<Renderer>().enabled);

        Assert.True(Facility.Run(40f, () => robot.State.Phase == Type05Phase.Working));
        Assert.Equal(("Type-05", "Working", 1, 15, true), Scan(node));
        Assert.Equal(robot.transform.position + Vector3.up * 0.5f, dot.transform.position);
    }

    private static (string, string, int, int, bool) Scan(ScanNodeProperties node) =>
        (node.headerText, node.subText, node.nodeType, node.maxRange, node.GetComponent<Collider>().enabled);
}
