/*
 * Runs the facility round until the robot walks. Then it checks that a player beside the robot and
 * out of its view, first speaking and then walking, is heard and investigated at slot 0, judged
 * from the plug-in's log lines.
 */
using System.Linq;
using Dissonance;
using HostRun;
using UnityEngine;
using Xunit;

namespace BrataVex.Tests;

[Collection("Load")]
public sealed class HearingJobTests : FacilityRound
{
    public HearingJobTests() => WakeAndWalk();

    [Fact]
    public void ASpeakingPlayerOutOfViewIsHeardAndInvestigatedAndSoIsTheirWalk()
    {
        // In the first room beside the robot, out of its view: speaking, then walking across the room.
        Facility.Enter(Player, new Vector3(-4f, Facility.Floor, 1f));
        // A voice chat component named for player 0, so that player's speaking flag can be set.
        DissonanceComms comms = Facility.Start.gameObject.AddComponent<DissonanceComms>();
        comms.LocalPlayerName = "player 0";
        Facility.Start.voiceChatModule = comms;
        comms.FindPlayer("player 0").IsSpeaking = true;

        Assert.True(RunUntil(2f, "sense noise robot", "Voice slot 0", "wall clear: Started"));
        Assert.Contains(Log, l => l.Contains("sense investigate Started") && l.Contains("slot 0"));

        comms.FindPlayer("player 0").IsSpeaking = false;
        // Earlier lines belong to the voice step and are skipped.
        int from = Log.Count;
        Player.WalkTo(new Vector3(-4f, Facility.Floor, -3f));
        Assert.True(RunUntil(2f, from, "sense noise robot", "Footstep slot 0", "wall clear: Replaced"));
        Assert.Contains(Log.Skip(from), l => l.Contains("sense investigate Replaced") && l.Contains("slot 0"));
    }
}
