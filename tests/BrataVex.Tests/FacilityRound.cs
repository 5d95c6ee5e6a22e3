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

/// <summary>The example's facility with the plug-in loaded (its config in a fresh folder) and its log kept.</summary>
public abstract class FacilityRound : IDisposable, ILogListener
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "bratavex-round-" + Guid.NewGuid().ToString("N"));
    protected readonly List<string> Log = new List<string>();

    /// <summary>Builds the facility with one player, at the ship.</summary>
    protected FacilityRound() : this(Facility.Ship) { }

    /// <summary>Builds the facility with players at <paramref name="players"/> (none: the facility's one in the
    /// last room); null leaves it to the test, to set config or the players first.</summary>
    protected FacilityRound(params Vector3[] players)
    {
        Directory.CreateDirectory(_dir);
        BepInEx.Logging.Logger.Listeners.Add(this);
        Facility.LoadPlugins(Path.Combine(_dir, "config"));
        if (players != null) Facility = new Facility(players: players);
    }

    protected Facility Facility { get; set; }
    protected Type05AI Robot => Facility.Robot;
    protected PlayerControllerB Player => Facility.Player(0);

    public virtual void Dispose()
    {
        Facility?.Dispose();
        Facility.UnloadPlugins();
        BepInEx.Logging.Logger.Listeners.Remove(this);
        Directory.Delete(_dir, true);
    }

    void ILogListener.LogEvent(object sender, LogEventArgs eventArgs) => Log.Add(eventArgs.ToString());

    /// <summary>The ship lands with the first wake 3 s off and the vent's roll after 1 s.</summary>
    protected void LandSoon()
    {
        Plugin.ModConfig.WakeDelayMinMinutes.Value = 0.05f;
        Plugin.ModConfig.WakeDelayMaxMinutes.Value = 0.05f;
        Facility.Round.ventSpawnDelay = 1f;
        Facility.Land();
    }

    /// <summary><see cref="LandSoon"/>, then until the robot has woken and walks.</summary>
    protected void WakeAndWalk()
    {
        LandSoon();
        Assert.True(Facility.Run(15f, () => Robot is { } mind && mind.State.Phase == Type05Phase.Walking));
    }

    /// <summary>A forced spawn wakes dormant body <paramref name="body"/>; the robot it gives.</summary>
    protected Type05AI Spawn(int body)
    {
        Type05Bodies.TryGetPose(body, out Vector3 pose, out _);
        Facility.Round.SpawnEnemyGameObject(pose, 0f, -1, Plugin.Type05EnemyType);
        return Robot;
    }

    /// <summary>The player comes in <paramref name="metres"/> ahead of the robot's eye (negative: behind it).</summary>
    protected void EnterAhead(float metres)
    {
        Transform robot = Robot.transform;
        Facility.Enter(Player, robot.position + robot.forward * metres);
        Player.transform.rotation = Quaternion.LookRotation(robot.position - Player.transform.position);
    }

    /// <summary>Runs until a log line from <paramref name="from"/> on contains every part.</summary>
    protected bool RunUntil(float seconds, params string[] parts) => RunUntil(seconds, 0, parts);

    protected bool RunUntil(float seconds, int from, params string[] parts) =>
        Facility.Run(seconds, () => Log.Skip(from).Any(l => parts.All(l.Contains)));
}
