/*
 * Tests the lamp and eye rules, how much light the lamp puts on a target, and the scan movie plan:
 * when a scan runs, how long it lasts, why it ends, and how frames and samples follow the movie
 * clock. Each case pins a threshold with values on both sides of it.
 */
using BrataVex;
using Xunit;

namespace BrataVex.Tests;

public class LampScanRulesTests
{
    [Fact]
    public void LampTurnsOnInTheDarkAndHoldsUntilBright()
    {
        // While off, the lamp turns on at 2.5 but not at 3; once on, it stays on at 4.4 and goes
        // off at 4.5, so switching back off needs more light.
        Assert.True(Type05LampRule.ShouldLampBeOn(false, false, 2.5f));
        Assert.False(Type05LampRule.ShouldLampBeOn(false, false, 3f));
        Assert.True(Type05LampRule.ShouldLampBeOn(true, false, 4.4f));
        Assert.False(Type05LampRule.ShouldLampBeOn(true, false, 4.5f));
        // The second flag forces the lamp on in any light, and a NaN level keeps an on lamp on.
        Assert.True(Type05LampRule.ShouldLampBeOn(false, true, 100f));
        Assert.True(Type05LampRule.ShouldLampBeOn(true, false, float.NaN));
    }

    [Fact]
    public void EyesAreOffAsleepOrDownAndDimWhileHoldingOrUnlit()
    {
        Assert.Equal(Type05EyeVisualMode.Off, Type05LampRule.EyeMode(Type05Phase.Dormant, default, true));
        Assert.Equal(Type05EyeVisualMode.Off, Type05LampRule.EyeMode(Type05Phase.Shutdown, default, true));
        Assert.Equal(Type05EyeVisualMode.Off, Type05LampRule.EyeMode(Type05Phase.Dead, default, true));
        Assert.Equal(Type05EyeVisualMode.Bright, Type05LampRule.EyeMode(Type05Phase.Attacking, default, true));
        // A held catch dims the eyes during an attack, and unlit eyes while walking are dim as
        // well.
        Assert.Equal(Type05EyeVisualMode.Dim, Type05LampRule.EyeMode(Type05Phase.Attacking, Type05CatchStage.Held, true));
        Assert.Equal(Type05EyeVisualMode.Dim, Type05LampRule.EyeMode(Type05Phase.Walking, default, false));
    }

    [Fact]
    public void LampLightsOnlyWithinItsBeamAndNeverDimsTheRoom()
    {
        var settings = new Type05SensesSettings { SightLight = true, LampRange = 10f, LampBeamWidth = 60f };
        // At 5 m an angle of 10 inside the 60-wide beam gives 0.6, while 31, past half the width,
        // gives 0.
        Assert.Equal(0.6f, Type05LightRule.Lit(settings, false, 0f, false, 5f, 10f, true), 3);
        Assert.Equal(0f, Type05LightRule.Lit(settings, false, 0f, false, 5f, 31f, true));
        // With 0.8 already in the room at 9 m the result stays 0.8, so the lamp never lowers the
        // light.
        Assert.Equal(0.8f, Type05LightRule.Lit(settings, false, 0.8f, false, 9f, 0f, true));
        Assert.Equal(0f, Type05LightRule.Lit(settings, false, 0.8f, true, 5f, 0f, false));
        Assert.Equal(1f, Type05LightRule.Lit(settings, true, 0f, false, 50f, 90f, false));
    }

    /// <summary>
    /// Builds a state with the scan movie and brightness set and a look target present, so only the
    /// phases and start times vary between cases.
    /// </summary>
    private static Type05State Scan(Type05SensePhase sense, Type05Phase phase, double verifyStart, double searchStart)
    {
        var state = Type05State.Initial;
        state.SensePhase = sense;
        state.Phase = phase;
        state.VerifyStartTime = verifyStart;
        state.SearchScanStartTime = searchStart;
        state.ScanMovie = 1;
        state.ScanBrightness = 1f;
        state.HasLookTarget = true;
        return state;
    }

    [Fact]
    public void ScanRunsForItsModesLengthAndEndsByReason()
    {
        var verify = Scan(Type05SensePhase.Verifying, Type05Phase.Walking, 10.0, 0.0);
        var key = Type05ScanPlan.Key(verify);
        Assert.Equal(Type05ScanMode.Verify, key.Mode);
        // A verify scan starting at 10 runs until just before 13, and only when the second flag is
        // set.
        Assert.True(Type05ScanPlan.MovieTime(verify, true, 12.9, out _));
        Assert.False(Type05ScanPlan.MovieTime(verify, true, 13.0, out _));
        Assert.False(Type05ScanPlan.MovieTime(verify, false, 11.0, out _));
        Assert.True(Type05ScanPlan.Ahead(verify, true, 9.0));
        // At 13 the end reason is grace; at 12, with its own key, it is state-ended.
        Assert.Equal("grace", Type05ScanPlan.EndReason(verify, true, 13.0, key));
        Assert.Equal("state-ended", Type05ScanPlan.EndReason(verify, true, 12.0, key));

        // A search scan needs the inspect phase and a start time; then it lasts 3.003 s.
        Assert.Equal(Type05ScanMode.None, Type05ScanPlan.Mode(Scan(Type05SensePhase.Searching, Type05Phase.Walking, 0.0, 5.0)));
        var search = Scan(Type05SensePhase.Searching, Type05Phase.Inspecting, 0.0, 5.0);
        // A search scan starting at 5 still runs at 8.002, inside its 3.003 s.
        Assert.True(Type05ScanPlan.MovieTime(search, true, 8.002, out _));
        // Ending with a key from another scan gives replaced; with its own key past the window,
        // the reason is window.
        Assert.Equal("replaced", Type05ScanPlan.EndReason(search, true, 6.0, key));
        Assert.Equal("window", Type05ScanPlan.EndReason(search, true, 8.1, Type05ScanPlan.Key(search)));

        var dark = verify;
        dark.ScanBrightness = 0f;
        // Zero brightness stops the movie.
        Assert.False(Type05ScanPlan.MovieTime(dark, true, 11.0, out _));
    }

    [Fact]
    public void FramesAndSamplesFollowTheMovieClock()
    {
        // Time 1.0 maps to frame 29; frame 30 is in step at that time but frame 31 is not, and a
        // negative frame never is.
        Assert.Equal(29, Type05ScanPlan.Frame(1.0));
        Assert.True(Type05ScanPlan.InStep(30, 1.0));
        Assert.False(Type05ScanPlan.InStep(31, 1.0));
        Assert.False(Type05ScanPlan.InStep(-1, 0.0));
        // The number of samples due grows with time but stops at 3.
        Assert.Equal(0, Type05ScanPlan.SamplesDue(0.49));
        Assert.Equal(2, Type05ScanPlan.SamplesDue(1.6));
        Assert.Equal(3, Type05ScanPlan.SamplesDue(9.0));
        Assert.Equal(2.49f, Type05ScanPlan.BeamHalfSpan(2f, 120f), 2);
        // A negative distance gives no beam span.
        Assert.Equal(0f, Type05ScanPlan.BeamHalfSpan(-1f, 120f));
    }
}
