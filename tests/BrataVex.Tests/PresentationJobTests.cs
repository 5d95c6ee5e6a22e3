using System;
using System.IO;
using System.Linq;
using HostRun;
using UnityEngine;
using Xunit;

namespace BrataVex.Tests;

/// <summary>What the local peer shows of the robot in the example's facility with every light off.</summary>
[Collection("Load")]
public sealed class PresentationJobTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "bratavex-show-" + Guid.NewGuid().ToString("N"));
    private readonly Facility _facility;

    public PresentationJobTests()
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
    public void InTheDarkTheLampIsOnTheEyesGlowAndTheHeadTurnsToWhatItLooksAt()
    {
        foreach (Light light in _facility.Round.allPoweredLights) light.enabled = false;
        _facility.Land();
        Type05Bodies.TryGetPose(2, out Vector3 pose, out _);
        _facility.Round.SpawnEnemyGameObject(pose, 0f, -1, Plugin.Type05EnemyType);
        Type05AI robot = _facility.Robot;
        Light lamp = robot.GetComponentsInChildren<Light>(true).Single(l => l.name == "Type05HeadLamp");
        Renderer mesh = robot.GetComponentsInChildren<Renderer>(true).Single(r => r.name == "Type05Mesh");
        int eyes = Array.FindIndex(mesh.sharedMaterials, m => m.name == "Type05Head_Default");
        Color glow = mesh.sharedMaterials[eyes].GetColor(Shader.PropertyToID("_EmissiveColor"));
        // Waking, the lamp not yet on: the eyes glow dim.
        Assert.Equal((glow * Type05LampRule.EmissiveDim) with { a = glow.a }, Emissive(mesh, eyes));

        Assert.True(_facility.Run(20f, () => robot.State.Phase == Type05Phase.Walking));
        _facility.Run(0.5f);
        Assert.True(lamp.enabled);
        Assert.Equal(glow, Emissive(mesh, eyes));

        // A glance well to the side: the head turns to it over the animated pose, the body stays.
        Vector3 Target() => new Vector3(robot.State.LookX, robot.State.LookY, robot.State.LookZ);
        Assert.True(_facility.Run(40f, () => robot.State.HasLookTarget && Type05HeadLook.ClipAllowsLook((Type05Clip)robot.State.Clip)
            && Vector3.Angle(robot.transform.forward, Target() - robot.eye.position) is > 30f and < 75f));
        _facility.Run(0.5f);
        Assert.True(Vector3.Angle(robot.eye.forward, Target() - robot.eye.position) < 2f);
        Assert.True(Vector3.Angle(robot.transform.forward, robot.eye.forward) > 20f);
    }

    private static Color Emissive(Renderer renderer, int material)
    {
        var block = new MaterialPropertyBlock();
        renderer.GetPropertyBlock(block, material);
        return block.GetColor(Shader.PropertyToID("_EmissiveColor"));
    }
}
