using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using HostRun;
using UnityEngine;
using Xunit;

namespace BrataVex.Tests;

/// <summary>The woken robot heard in the example's round: its cues on its sources, its footsteps as game noise.</summary>
[Collection("Load")]
public sealed class AudioJobTests : FacilityRound
{
    private static readonly List<(Vector3 At, float Range, float Loudness, double Time)> Noises = new();
    private readonly Harmony _harmony = new Harmony("bratavex.tests.audio");

    public AudioJobTests()
    {
        Noises.Clear();
        _harmony.Patch(AccessTools.Method(typeof(RoundManager), nameof(RoundManager.PlayAudibleNoise)),
            postfix: new HarmonyMethod(typeof(AudioJobTests), nameof(Heard)));
    }

    public override void Dispose()
    {
        _harmony.UnpatchAll(_harmony.Id);
        base.Dispose();
    }

    private static void Heard(Vector3 noisePosition, float noiseRange, float noiseLoudness) =>
        Noises.Add((noisePosition, noiseRange, noiseLoudness, Time.timeAsDouble));

    [Fact]
    public void TheWakeAndEachFootstepSoundAtTheListenerAndEachStepIsGameNoiseOnTheWalkClipsBeat()
    {
        Facility.Land();
        // The listener (player 0's camera) stands in the next room, within the cues' reach.
        Facility.Enter(Player, new Vector3(6f, Facility.Floor, -4f));
        Type05AI robot = Spawn(2);
        Assert.True(Facility.Run(20f, () => robot.State.Phase == Type05Phase.Walking));
        Facility.Run(2f);

        AudioPlay[] played = robot.GetComponentsInChildren<AudioSource>(true).Where(s => s.name == "Type05Cues")
            .SelectMany(s => s.Played).OrderBy(p => p.At).ToArray();
        Assert.Equal("t5_wake_01", played[0].Clip.name);
        double[] steps = played.Where(p => p.Clip.name.StartsWith("t5_step_")).Select(p => p.At).ToArray();
        Assert.Equal(steps, Noises.Select(n => n.Time));
        Assert.True(steps.Length >= 3);
        Assert.All(Noises, n => Assert.Equal((12f, 0.6f), (n.Range, n.Loudness)));
        // Two steps a walk cycle: the beat follows the clip's rate.
        double beat = 0.5 / robot.State.WalkRate;
        Assert.All(steps.Zip(steps.Skip(1), (a, b) => b - a), gap => Assert.Equal(beat, gap, 0.051));
    }
}
