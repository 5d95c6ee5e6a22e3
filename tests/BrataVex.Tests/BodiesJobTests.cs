using System.Linq;
using BrataVex.World;
using GameNetcodeStuff;
using HostRun;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BrataVex.Tests;

/// <summary>The dormant bodies of the example's round once the robot is awake: scanned, struck and chattering.</summary>
[Collection("Load")]
public sealed class BodiesJobTests : FacilityRound
{
    public override void Dispose()
    {
        foreach (GameObject spark in Object.FindObjectsOfType<GameObject>().Where(g => g.name is "Spark(Clone)" or "Ears"))
        {
            Object.DestroyImmediate(spark);
        }
        base.Dispose();
    }

    [Fact]
    public void ABodyScansAsDormantIsHeardWhenStruckAfterTheWakeAndTheOneTheMindLeavesChatters()
    {
        Facility.Land();
        Type05Body.TryGet(0, out Type05Body struck);
        Type05Body.TryGet(2, out Type05Body first);
        Type05Bodies.TryGetPose(2, out Vector3 pose, out _);
        Type05AI robot = Spawn(2);

        Assert.Equal(("Dormant", 1, true), Scan(struck));
        // The body the mind stands in is the robot: its own node is off.
        Assert.False(Scan(first).Scannable);
        Assert.True(Facility.Run(20f, () => robot.State.Phase == Type05Phase.Walking));
        // The local peer listens from room 0, beside the body the robot rose from.
        Object.DestroyImmediate(Player.gameplayCamera.GetComponent<AudioListener>());
        var ears = new GameObject("Ears");
        ears.AddComponent<AudioListener>().transform.position = pose + new Vector3(0f, 1.7f, -2f);

        // A player steps up to body 0 and strikes it: the spark shows, the impact is admitted and reaches the
        // robot's hearing; standing so near, the player draws the mind over into body 0.
        PlayerControllerB player = Player;
        Facility.Enter(player, struck.transform.position + struck.transform.forward * 1.2f);
        player.transform.rotation = Quaternion.LookRotation(-struck.transform.forward);
        Assert.Equal(1, Facility.Swing(player));
        Assert.Contains(Object.FindObjectsOfType<GameObject>(), g => g.name == "Spark(Clone)");
        Assert.Contains(Log, l => l.Contains("[Type05] body impact body 0") && l.Contains("admitted true, reason ok"));
        Assert.True(RunUntil(1f, "[Type05] sense noise robot", "BodyImpact"));
        Assert.True(Facility.Run(2f, () => robot.State.BodyIndex == 0));
        Facility.Run(Facility.Frame);

        Assert.Equal(Type05BodyMode.Resting, first.State.Mode);
        Assert.Equal(("Dormant", 1, true), Scan(first));
        Assert.Contains(Log, l => l.Contains("[Type05] body chatter body 2") && l.Contains($"gen {first.State.Generation}"));
        AudioPlay chatter = first.GetComponentsInChildren<AudioSource>().Single(s => s.name == "Type05Cues").Played.Single();
        Assert.StartsWith("t5_chatter_", chatter.Clip.name);
        Assert.Equal(first.State.ClipStart, chatter.At, 0.051);
    }

    private static (string Text, int Type, bool Scannable) Scan(Type05Body body)
    {
        ScanNodeProperties node = body.GetComponentInChildren<ScanNodeProperties>(true);
        return (node.subText, node.nodeType, node.GetComponent<Collider>().enabled);
    }
}
