using System;
using System.IO;
using System.Linq;
using HostRun;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BrataVex.Tests;

/// <summary>How the robot shows on a scan and on the ship's radar as it wakes, patrols and works.</summary>
[Collection("Load")]
public sealed class ScanNodeJobTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "bratavex-scan-" + Guid.NewGuid().ToString("N"));
    private readonly Facility _facility;

    public ScanNodeJobTests()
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
    public void TheScanNodeNamesWhatTheRobotDoesAndTheRadarDotFollowsItsFeet()
    {
        _facility.Land();
        Type05Bodies.TryGetPose(2, out Vector3 pose, out _);
        _facility.Round.SpawnEnemyGameObject(pose, 0f, -1, Plugin.Type05EnemyType);
        Type05AI robot = _facility.Robot;
        ScanNodeProperties node = robot.GetComponentInChildren<ScanNodeProperties>(true);
        Assert.Equal(("Type-05", "Waking", 1, 15, true), Scan(node));

        Assert.True(_facility.Run(20f, () => robot.State.Phase == Type05Phase.Walking));
        _facility.Run(1f);
        Assert.Equal(("Type-05", "Patrolling", 1, 15, true), Scan(node));
        GameObject dot = Object.FindObjectsOfType<GameObject>().Single(g => g.name == "MapDot");
        Assert.Equal(14, dot.layer);
        Assert.Equal(robot.transform.position + Vector3.up * 0.5f, dot.transform.position);
        Assert.True(dot.GetComponent<Renderer>().enabled);

        Assert.True(_facility.Run(40f, () => robot.State.Phase == Type05Phase.Working));
        Assert.Equal(("Type-05", "Working", 1, 15, true), Scan(node));
        Assert.Equal(robot.transform.position + Vector3.up * 0.5f, dot.transform.position);
    }

    private static (string, string, int, int, bool) Scan(ScanNodeProperties node) =>
        (node.headerText, node.subText, node.nodeType, node.maxRange, node.GetComponent<Collider>().enabled);
}
