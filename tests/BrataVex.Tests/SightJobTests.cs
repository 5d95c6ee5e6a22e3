/*
 * Follows the sight chain in a running facility. A player 8 m ahead in a lit room is glimpsed,
 * then verified by the scan light while it samples frames, then hunted. Next, the breaker cuts the
 * power, and the robot's head lamp must switch on within one second and stay on for two more. The
 * assertions read both the robot's log lines and the light components in its children.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace BrataVex.Tests;

[Collection("Load")]
public sealed class SightJobTests : FacilityRound
{
    public SightJobTests() => WakeAndWalk();

    [Fact]
    public void APlayerInViewInLightIsGlimpsedVerifiedByTheScanLightAndActedOnAndInTheDarkTheLampComesOn()
    {
        // Lit by the room's light, 8 m off: beyond a fifth of SightRange.
        EnterAhead(8f);

        Assert.True(RunUntil(3f, "sense glimpse robot", "slot 0"));
        Assert.True(RunUntil(3f, "sense verify start robot", "client 0"));
        Assert.True(RunUntil(2f, "scan sample robot", "mode verify"));
        // The movie's frames reach the light's cookie as the clip plays.
        HDAdditionalLightData scan = Robot.GetComponentsInChildren<HDAdditionalLightData>().Single(l => l.cookie != null);
        Assert.True(scan.GetComponent<Light>().enabled);
        Assert.IsType<RenderTexture>(scan.cookie);
        Assert.All(Log.Where(l => l.Contains("scan sample robot")), l =>
        {
            // Every scan sample line must show the same desired and actual frame, zero error, and
            // at least one cookie update.
            Match frames = Regex.Match(l, @"desired frame (\d+) actual frame (\d+) error 0.000000 cookie updates [1-9]");
            Assert.Equal(frames.Groups[1].Value, frames.Groups[2].Value);
        });
        Assert.True(RunUntil(5f, "sense verify end robot", "target valid true, visible true: Hunt"));
        // The hunt starts while the player is still beyond a fifth of the 20 m range, so sight
        // caused it rather than closeness.
        Assert.True(Vector3.Distance(Robot.transform.position, Player.transform.position) > 0.2f * Plugin.ModConfig.Senses.SightRange);
        Assert.Contains(Log, l => l.Contains("hunt begin robot") && l.Contains("look true"));

        Facility.Breaker.isPowerOn = false;
        Assert.True(Facility.Run(1f, () => Robot.State.HeadLampOn));
        // Facility.Run returns false here because the lamp never goes off within the two seconds.
        Assert.False(Facility.Run(2f, () => !Robot.State.HeadLampOn));
    }
}
