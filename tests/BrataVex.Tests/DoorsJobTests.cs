using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using BrataVex.World;
using HostRun;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using Xunit.Abstractions;

namespace BrataVex.Tests;

/// <summary>The robot's door work in the example's facility round, with the plug-in loaded.</summary>
[Collection("Load")]
public sealed class DoorsJobTests : IDisposable, ILogListener
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "bratavex-doors-" + Guid.NewGuid().ToString("N"));
    private readonly List<string> _log = new List<string>();
    private readonly ITestOutputHelper _out;
    private Facility _facility;

    public DoorsJobTests(ITestOutputHelper output)
    {
        _out = output;
        Directory.CreateDirectory(_dir);
        BepInEx.Logging.Logger.Listeners.Add(this);
        Facility.LoadPlugins(Path.Combine(_dir, "config"));
        Plugin.ModConfig.WakeDelayMinMinutes.Value = 0.05f;
        Plugin.ModConfig.WakeDelayMaxMinutes.Value = 0.05f;
        Plugin.ModConfig.DoorWorkSeconds.Value = Type05DoorTuning.WorkSecondsMin;
    }

    public void Dispose()
    {
        foreach (var l in _log) _out.WriteLine(l);
        _facility?.Dispose();
        Facility.UnloadPlugins();
        BepInEx.Logging.Logger.Listeners.Remove(this);
        Directory.Delete(_dir, true);
    }

    public void LogEvent(object sender, LogEventArgs eventArgs) => _log.Add($"{Time.time:F2} {eventArgs}");

    [Fact]
    public void ALockedDoorOnTheRouteIsCutAndTheRobotGoesThrough()
    {
        _facility = new Facility(players: Facility.Ship);
        DoorLock door = _facility.Doors[0];
        door.isLocked = true;
        door.GetComponent<NavMeshObstacle>().enabled = true;
        _facility.Round.ventSpawnDelay = 1f;
        _facility.Land();
        // The robot wakes in the first room; every stop lies past the locked door, in line with it.
        foreach (GameObject node in _facility.Round.insideAINodes)
        {
            if (node.transform.position.x < 5f) node.tag = "Untagged";
            else node.transform.position = Vector3.Scale(node.transform.position, new Vector3(1f, 1f, 0f));
        }
        Assert.True(_facility.Run(15f, () => _facility.Robot != null));
        Type05AI robot = _facility.Robot;

        _facility.Run(8f);
        var path = new NavMeshPath();
        NavMesh.CalculatePath(robot.transform.position, new Vector3(8f, Facility.Floor, 2f), -1, path);
        var corners = new Vector3[16];
        int n = path.GetCornersNonAlloc(corners);
        var g = Type05DoorMap.Find(door.NetworkObjectId);
        _out.WriteLine($"DBG status {path.status} end {corners[n-1]} group {g?.Centre} normal {g?.RoomNormal} geo {g?.HasGeometry} spawned {g?.Spawned} locked {g?.Locked} route {Type05DoorMap.RouteDoor(corners[n-1], 0)?.Id} op {robot.State.Phase}");
        bool ok = _facility.Run(60f, () => robot.transform.position.x > 6f);
        NavMesh.CalculatePath(robot.transform.position, new Vector3(8f, Facility.Floor, 0f), -1, path);
        _out.WriteLine($"DBG2 {path.status} {robot.State.Phase} {robot.transform.position} {door.isLocked} {door.GetComponent<NavMeshObstacle>().enabled} {robot.agent.hasPath}");
        Assert.True(ok);
    }
}
