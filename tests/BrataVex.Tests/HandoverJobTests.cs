using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using BrataVex.World;
using GameNetcodeStuff;
using HostRun;
using UnityEngine;
using Xunit;

namespace BrataVex.Tests;

/// <summary>Handover in the facility round: the mind leaves a body shut down by hits for the nearest dormant one.</summary>
[Collection("Load")]
public sealed class HandoverJobTests : IDisposable, ILogListener
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "bratavex-handover-" + Guid.NewGuid().ToString("N"));
    private readonly List<string> _log = new List<string>();
    private readonly Facility _facility;

    public HandoverJobTests()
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

    [Fact]
    public void ARobotShutDownByHitsMovesToTheBodyNearestTheHitterWhichWakesAndResumes()
    {
        Plugin.ModConfig.PlateHealth.Value = 1f;
        Plugin.ModConfig.ReactorHealth.Value = 1f;
        Plugin.ModConfig.Armour.Value = 0f;
        _facility.Round.RefreshEnemiesList();
        Type05Bodies.TryGetPose(2, out Vector3 pose, out _);
        _facility.Round.SpawnEnemyGameObject(pose, 0f, -1, Plugin.Type05EnemyType);
        Type05AI robot = _facility.Robot;
        Assert.True(_facility.Run(10f, () => robot.State.Phase is not (Type05Phase.Dormant or Type05Phase.Waking)));
        // The hitter stands in front of body 2 in the west room; body 0 in the middle room is nearer than body 1.
        PlayerControllerB player = _facility.Player(0);
        _facility.Enter(player, robot.transform.position + robot.transform.forward * 1.2f);
        bool shut = false;
        for (int i = 0; i < 4 && !shut; i++)
        {
            robot.HitEnemy(1, player, true, 1);
            shut = _facility.Run(0.5f, () => robot.State.Phase == Type05Phase.Shutdown);
        }
        Assert.True(shut);

        Assert.True(_facility.Run(2f, () => robot.State.BodyIndex == 0));
        Assert.Contains(_log, l => l.Contains("(depleted): body 2 -> 0") && l.Contains("of the hitter"));
        Type05Bodies.TryGetPose(0, out Vector3 next, out _);
        Assert.Equal(next, robot.transform.position);
        Assert.Equal(Type05Phase.Waking, robot.State.Phase);
        Assert.True(Type05Body.TryGet(0, out Type05Body body) && body.State.Mode == Type05BodyMode.Active);

        Assert.True(_facility.Run(8f, () => _log.Any(l => l.Contains("handover resume") && l.Contains("body 0"))));
        _facility.Run(1f);
        Assert.Equal(Type05SensePhase.Searching, robot.State.SensePhase);
        Assert.True(Vector3.Distance(robot.transform.position, next) > 0.5f);
    }
}
