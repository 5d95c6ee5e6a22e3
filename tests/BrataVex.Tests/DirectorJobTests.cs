using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using HostRun;
using UnityEngine;
using Xunit;

namespace BrataVex.Tests;

/// <summary>The director in the facility round: a player inside whom the robot has not found gets hints.</summary>
[Collection("Load")]
public sealed class DirectorJobTests : IDisposable, ILogListener
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "bratavex-director-" + Guid.NewGuid().ToString("N"));
    private readonly List<string> _log = new List<string>();
    private readonly Facility _facility;

    public DirectorJobTests()
    {
        Directory.CreateDirectory(_dir);
        BepInEx.Logging.Logger.Listeners.Add(this);
        Facility.LoadPlugins(Path.Combine(_dir, "config"));
        _facility = new Facility(players: Facility.Ship);
    }

    public void Dispose()
    {
        _facility.Dispose();
        Facility.UnloadPlugins();
        BepInEx.Logging.Logger.Listeners.Remove(this);
        Directory.Delete(_dir, true);
    }

    public void LogEvent(object sender, LogEventArgs eventArgs) => _log.Add(eventArgs.ToString());

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void APlayerInsideTheRobotHasNotFoundIsHintedAtOnlyWithTheDirectorOn(bool director)
    {
        Plugin.ModConfig.DirectorEnabled.Value = director;
        _facility.Round.RefreshEnemiesList();
        Type05Bodies.TryGetPose(2, out Vector3 pose, out _);
        _facility.Round.SpawnEnemyGameObject(pose, 0f, -1, Plugin.Type05EnemyType);
        Type05AI robot = _facility.Robot;
        Assert.True(_facility.Run(10f, () => robot.State.Phase is not (Type05Phase.Dormant or Type05Phase.Waking)));
        // The first hint is due 20 s after the wake; just before it a player comes in at the far end from the robot.
        _facility.Run(19f);
        Vector3 far = robot.transform.position.x > 10f ? new Vector3(-4f, Facility.Floor, -4f) : new Vector3(24f, Facility.Floor, 4f);
        _facility.Enter(_facility.Player(0), far);
        float before = Vector3.Distance(robot.transform.position, far);

        bool hinted = _facility.Run(3f, () => _log.Any(l => l.Contains("[Type05] director hint") && l.Contains("client 0")));
        _facility.Run(12f);

        Assert.Equal(director, hinted);
        if (director)
        {
            Assert.Contains(_log, l => l.Contains("search begin") && l.Contains("(director hint)"));
            Assert.True(Vector3.Distance(robot.transform.position, far) < before - 3f);
        }
        else
        {
            Assert.DoesNotContain(_log, l => l.Contains("[Type05] director"));
        }
    }
}
