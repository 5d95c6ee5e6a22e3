using System.Linq;
using BrataVex.World;
using HostRun;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace BrataVex.Tests;

/// <summary>The robot's door work in the example's facility round, with the plug-in loaded.</summary>
[Collection("Load")]
public sealed class DoorsJobTests : FacilityRound
{
    // Each test builds the facility with its own players.
    public DoorsJobTests() : base(null)
    {
        Plugin.ModConfig.DoorWorkSeconds.Value = Type05DoorTuning.WorkSecondsMin;
    }

    [Fact]
    public void ALockedDoorOnTheRouteIsCutAndTheRobotGoesThrough()
    {
        // The player waits in a corner of the middle room, past the door, in earshot.
        Facility = new Facility(players: new Vector3(14f, Facility.Floor, 4f));
        DoorLock door = Facility.Doors[0];
        door.isLocked = true;
        door.GetComponent<NavMeshObstacle>().enabled = true;
        LandSoon();
        // The robot wakes in the first room; every stop lies past the locked door, in line with it.
        foreach (GameObject node in Facility.Round.insideAINodes)
        {
            if (node.transform.position.x < 5f) node.tag = "Untagged";
            else node.transform.position = Vector3.Scale(node.transform.position, new Vector3(1f, 1f, 0f));
        }
        Assert.True(Facility.Run(15f, () => Facility.Robot != null));
        Type05AI robot = Facility.Robot;

        Assert.True(Facility.Run(30f, () => robot.State.Phase == Type05Phase.Welding));
        Facility.Run(1f);
        // It stands before the door, faces it and cuts with the torch.
        Assert.InRange(door.transform.position.x - robot.transform.position.x, 0.5f, 1.5f);
        Assert.True(robot.transform.forward.x > 0.95f);
        Assert.Contains(robot.GetComponentsInChildren<AudioSource>(), a => a.isPlaying && a.clip.name.Contains("torch_cut"));
        Assert.True(door.isLocked);

        Assert.True(Facility.Run(30f, () => robot.transform.position.x > 6f));
        Assert.False(door.isLocked);
        Assert.True(Type05WeldHold.Of(door).DoorOpened);
        Assert.Contains(Log, l => l.Contains("door-op done") && l.Contains("mode=Cut cause=LockedRoute") && l.Contains("committed=true"));
    }

    [Fact]
    public void APlayerSeenLeavingThroughADoorIsSealedInAndPressesBreakTheWeld()
    {
        Plugin.ModConfig.WeldIntegrity.Value = 50;
        Facility = new Facility(players: Facility.Ship);
        DoorLock door = Facility.Doors[1];
        Type05WeldHold hold = Type05WeldHold.Of(door);
        WakeAndWalk();
        Type05AI robot = Robot;
        var player = Player;
        // The middle room's way on stands open. Seen in the first room, the player opens that room's door
        // and goes on into the middle room.
        Facility.Enter(player, new Vector3(2f, Facility.Floor, -3f));
        door.doorTrigger.Interact(player.transform);
        Facility.Run(10f, () => robot.State.SensePhase != Type05SensePhase.None);
        Facility.Doors[0].doorTrigger.Interact(player.transform);
        player.WalkTo(new Vector3(4f, Facility.Floor, 0f), new Vector3(6f, Facility.Floor, 0f), new Vector3(8f, Facility.Floor, 3f));

        // The middle room's way on is closed, welded shut once its leaf has swung to, and the robot waits on it.
        Assert.True(Facility.Run(60f, () => hold.AppliedStatus == Type05DoorStatus.Welded));
        Assert.Contains(Log, l => l.Contains("door-settle") && l.Contains("outcome=settled"));
        Assert.True(Shut(hold));
        Assert.Contains(Log, l => l.Contains("door-trap") && l.Contains("action=wait reason=sealed"));
        Assert.Equal(NavMeshPathStatus.PathPartial, Across());

        // From the far room the player tries the door: refused. Then presses the weld twice.
        player.TeleportPlayer(new Vector3(16f, Facility.Floor, 0.5f));
        player.transform.rotation = Quaternion.LookRotation(-Vector3.right);
        door.doorTrigger.Interact(player.transform);
        Facility.Run(0.5f);
        Assert.True(Shut(hold));
        InteractTrigger weld = door.GetComponentsInChildren<InteractTrigger>().Single(t => t != door.doorTrigger);
        Assert.Equal("Break weld : [E] (2 left)", weld.hoverTip);
        weld.Interact(player.transform);
        Facility.Run(0.5f);
        Assert.Equal(25, hold.AppliedIntegrity);
        Assert.True(Shut(hold));
        weld.Interact(player.transform);
        Facility.Run(1f);

        Assert.Equal(Type05DoorStatus.None, hold.AppliedStatus);
        Assert.True(hold.DoorOpened && hold.Picture.boolValue);
        Assert.Equal(NavMeshPathStatus.PathComplete, Across());
    }

    private static bool Shut(Type05WeldHold hold) => !hold.DoorOpened && !hold.Picture.boolValue && !hold.LeafMoving;

    /// <summary>The way from the middle room to the far one.</summary>
    private static NavMeshPathStatus Across()
    {
        var path = new NavMeshPath();
        NavMesh.CalculatePath(new Vector3(13f, Facility.Floor, 0f), new Vector3(17f, Facility.Floor, 0f), NavMesh.AllAreas, path);
        return path.status;
    }
}
