using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using BrataVex.World;
using HostRun;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BrataVex.Tests;

/// <summary>The ship leaves a round with the robot awake; the next landing plays a fresh round.</summary>
[Collection("Load")]
public sealed class ResetJobTests : IDisposable, ILogListener
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "bratavex-reset-" + Guid.NewGuid().ToString("N"));
    private readonly List<string> _log = new List<string>();
    private readonly Facility _facility;

    public ResetJobTests()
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
    public void LeavingWithTheRobotAwakeClearsTheRoundAndTheNextLandingWakesANewOne()
    {
        ulong first = Wake(2).NetworkObjectId;
        _facility.Leave();
        _facility.Run(Facility.Frame);

        Assert.Contains(_log, l => l.Contains("[Type05] wake ship leaves") && l.Contains("mind " + first));
        Assert.Contains(_log, l => l.Contains("[Type05] round reset (unload)") && l.Contains("bodies despawned 3"));
        Assert.Null(Type05Wake.Mind);
        Assert.False(Type05Wake.RoundActive);
        Assert.False(Type05Body.TryGet(0, out _));
        Assert.Empty(Object.FindObjectsOfType<GameObject>().Where(g => g.name is "Type05(Clone)" or "Type05DormantBody(Clone)" or "MapDot"));

        _log.Clear();
        Type05AI second = Wake(0);
        Assert.Contains(_log, l => l.Contains("[Type05] bodies placed 3 of 3"));
        Assert.NotEqual(first, second.NetworkObjectId);
        Assert.Same(second, Type05Wake.Mind);
        Assert.Equal(0, second.State.BodyIndex);
    }

    /// <summary>The ship lands and a forced spawn wakes the body; the robot it gives, walking.</summary>
    private Type05AI Wake(int body)
    {
        _facility.Land();
        Type05Bodies.TryGetPose(body, out Vector3 pose, out _);
        _facility.Round.SpawnEnemyGameObject(pose, 0f, -1, Plugin.Type05EnemyType);
        Type05AI robot = _facility.Robot;
        Assert.True(_facility.Run(20f, () => robot.State.Phase == Type05Phase.Walking));
        return robot;
    }
}
