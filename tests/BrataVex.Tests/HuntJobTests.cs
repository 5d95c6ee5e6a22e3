using System;
using HostRun;
using UnityEngine;
using Xunit;

namespace BrataVex.Tests;

[Collection("Load")]
public sealed class HuntJobTests : FacilityRound
{
    public HuntJobTests() => WakeAndWalk();

    [Fact]
    public void ASeenPlayerIsHuntedWithABurstAndWhenOutOfSightFollowedByMomentumAndSound()
    {
        // The weld behind the player is the doors' job; here the robot only hunts.
        Plugin.ModConfig.DoorSealing.Value = false;
        EnterAhead(4f);
        Assert.True(RunUntil(6f, "hunt begin robot", "client 0: source verify"));
        // The first spot bursts the hunt speed.
        Assert.True(RunUntil(1f, "hunt speed robot", "change", FormattableString.Invariant($"burst x{Plugin.ModConfig.ChaseBurstFactor.Value:F2}")));

        // Out through the east door and behind the wall of the middle room.
        Player.isSprinting = true;
        Player.WalkTo(new Vector3(5f, Facility.Floor, 0f), new Vector3(7f, Facility.Floor, -3.5f), new Vector3(13f, Facility.Floor, -3.5f));
        Assert.True(RunUntil(6f, "hunt lost robot", "momentum until"));
        Assert.True(RunUntil(6f, "hunt trail robot", "event sound (Footstep)"));
    }
}
