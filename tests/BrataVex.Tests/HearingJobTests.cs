using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Dissonance;
using GameNetcodeStuff;
using HostRun;
using UnityEngine;
using Xunit;

namespace BrataVex.Tests;

/// <summary>The example's facility with the plug-in loaded, one player at the ship and the robot woken and walking.</summary>
public abstract class JobRound : IDisposable, ILogListener
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "bratavex-job-" + Guid.NewGuid().ToString("N"));
    protected readonly List<string> Log = new List<string>();
    protected readonly Facility Facility;

    protected JobRound()
    {
        Directory.CreateDirectory(_dir);
        BepInEx.Logging.Logger.Listeners.Add(this);
        Facility.LoadPlugins(Path.Combine(_dir, "config"));
        Plugin.ModConfig.WakeDelayMinMinutes.Value = 0.05f;
        Plugin.ModConfig.WakeDelayMaxMinutes.Value = 0.05f;
        Facility = new Facility(players: Facility.Ship);
        Facility.Round.ventSpawnDelay = 1f;
        Facility.Land();
        Assert.True(Facility.Run(15f, () => Facility.Robot is { } mind && mind.State.Phase == Type05Phase.Walking));
    }

    public void Dispose()
    {
        Facility.Dispose();
        Facility.UnloadPlugins();
        BepInEx.Logging.Logger.Listeners.Remove(this);
        Directory.Delete(_dir, true);
    }

    public void LogEvent(object sender, LogEventArgs eventArgs) => Log.Add(eventArgs.ToString());

    protected Type05AI Robot => Facility.Robot;
    protected PlayerControllerB Player => Facility.Player(0);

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

[Collection("Load")]
public sealed class HearingJobTests : JobRound
{
    [Fact]
    public void ASpeakingPlayerOutOfViewIsHeardAndInvestigatedAndSoIsTheirWalk()
    {
        // In the first room beside the robot, out of its view: speaking, then walking across the room.
        Facility.Enter(Player, new Vector3(-4f, Facility.Floor, 1f));
        DissonanceComms comms = Facility.Start.gameObject.AddComponent<DissonanceComms>();
        comms.LocalPlayerName = "player 0";
        Facility.Start.voiceChatModule = comms;
        comms.FindPlayer("player 0").IsSpeaking = true;

        Assert.True(RunUntil(2f, "sense noise robot", "Voice slot 0", "wall clear: Started"));
        Assert.Contains(Log, l => l.Contains("sense investigate Started") && l.Contains("slot 0"));

        comms.FindPlayer("player 0").IsSpeaking = false;
        int from = Log.Count;
        Player.WalkTo(new Vector3(-4f, Facility.Floor, -3f));
        Assert.True(RunUntil(2f, from, "sense noise robot", "Footstep slot 0", "wall clear: Replaced"));
        Assert.Contains(Log.Skip(from), l => l.Contains("sense investigate Replaced") && l.Contains("slot 0"));
    }
}
