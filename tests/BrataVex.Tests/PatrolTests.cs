using System;
using System.Collections.Generic;
using System.IO;
using HostRun;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace BrataVex.Tests;

/// <summary>The patrol on the example's facility, with the plug-in loaded and nobody inside.</summary>
[Collection("Load")]
public sealed class PatrolTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "bratavex-patrol-" + Guid.NewGuid().ToString("N"));
    private readonly Facility _facility;

    public PatrolTests()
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
    public void TheWokenRobotWalksTheNavMeshToAnAINodeAndWorksThereAsItsAnimatorShows()
    {
        Plugin.ModConfig.WakeDelayMinMinutes.Value = 0.05f;
        Plugin.ModConfig.WakeDelayMaxMinutes.Value = 0.05f;
        _facility.Round.ventSpawnDelay = 1f;
        _facility.Land();
        Assert.True(_facility.Run(15f, () => _facility.Robot is { } mind && mind.State.Phase == Type05Phase.Walking));
        Type05AI robot = _facility.Robot;
        Vector3 start = robot.transform.position;
        var walked = new List<Vector3>();

        Assert.True(_facility.Run(60f, () =>
        {
            walked.Add(robot.transform.position);
            return robot.State.Phase == Type05Phase.Working;
        }));
        _facility.Run(1f);

        Vector3 stop = robot.transform.position;
        Assert.True(Vector3.Distance(start, stop) > 5f);
        Assert.All(walked, p => Assert.True(NavMesh.SamplePosition(p, out NavMeshHit hit, 0.6f, NavMesh.AllAreas) && hit.distance < 0.01f));
        Assert.Contains(_facility.Round.insideAINodes, node => Vector3.Distance(node.transform.position, stop) < 1f);
        Type05State state = robot.State;
        Assert.Contains((Type05Clip)state.Clip, new[] { Type05Clip.Work1, Type05Clip.Work2, Type05Clip.Work3 });
        AnimatorStateInfo pose = robot.creatureAnimator.GetCurrentAnimatorStateInfo(0);
        Assert.Equal(Animator.StringToHash(Type05ClipPlan.StateName((Type05Clip)state.Clip)), pose.shortNameHash);
        Assert.Equal(Time.timeAsDouble - state.ClipStartTime, pose.normalizedTime * pose.length, 0.06);
    }
}
