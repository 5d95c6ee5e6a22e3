using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace BrataVex.Tests;

/// <summary>What the local peer shows of the robot in the example's facility with every light off.</summary>
[Collection("Load")]
public sealed class PresentationJobTests : FacilityRound
{
    [Fact]
    public void InTheDarkTheLampIsOnTheEyesGlowAndTheHeadTurnsToWhatItLooksAt()
    {
        foreach (Light light in Facility.Round.allPoweredLights) light.enabled = false;
        Facility.Land();
        Type05AI robot = Spawn(2);
        Light lamp = robot.GetComponentsInChildren<Light>(true).Single(l => l.name == "Type05HeadLamp");
        Renderer mesh = robot.GetComponentsInChildren<Renderer>(true).Single(r => r.name == "Type05Mesh");
        int eyes = Array.FindIndex(mesh.sharedMaterials, m => m.name == "Type05Head_Default");
        Color glow = mesh.sharedMaterials[eyes].GetColor(Shader.PropertyToID("_EmissiveColor"));
        // Waking, the lamp not yet on: the eyes glow dim.
        Assert.Equal((glow * Type05LampRule.EmissiveDim) with { a = glow.a }, Emissive(mesh, eyes));

        Assert.True(Facility.Run(20f, () => robot.State.Phase == Type05Phase.Walking));
        Facility.Run(0.5f);
        Assert.True(lamp.enabled);
        Assert.Equal(glow, Emissive(mesh, eyes));

        // A glance well to the side: the head turns to it over the animated pose, the body stays.
        Vector3 Target() => new Vector3(robot.State.LookX, robot.State.LookY, robot.State.LookZ);
        Assert.True(Facility.Run(40f, () => robot.State.HasLookTarget && Type05HeadLook.ClipAllowsLook((Type05Clip)robot.State.Clip)
            && Vector3.Angle(robot.transform.forward, Target() - robot.eye.position) is > 30f and < 75f));
        Facility.Run(0.5f);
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
