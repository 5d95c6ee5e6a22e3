using System;

namespace BrataVex;

/// <summary>The turn math for a held throw. Yaws and deltas are in degrees.</summary>
internal static class Type05ThrowRules
{
    /// <summary>Headings are weighed this far apart.</summary>
    private const float HeadingSpacing = 22.5f;

    /// <summary>The widest turn swept in one step when checking an arc.</summary>
    private const float ArcStep = 30f;

    /// <summary>
    /// Turns linearly, not the short way round, so an aim reached by the long way keeps its
    /// direction.
    /// </summary>
    internal static float TurnToward(float yaw, float target, float speed, float deltaTime)
    {
        float step = speed * deltaTime;
        return yaw + Math.Clamp(target - yaw, -step, step);
    }

    /// <summary>Offsets 0, +22.5, -22.5, +45, -45, ... +180: nearest turns first.</summary>
    internal static float HeadingOffset(int offset)
    {
        float turn = (offset + 1) / 2 * HeadingSpacing;
        return offset % 2 == 1 ? turn : -turn;
    }

    /// <summary>The same heading reached by turning the other way round.</summary>
    internal static bool TryAlternate(float delta, out float opposite)
    {
        opposite = delta > 0f ? delta - 360f : delta + 360f;
        return delta != 0f;
    }

    /// <summary>How many steps an arc of <paramref name="delta"/> is swept in; 0 for none.</summary>
    internal static int ArcSteps(float delta)
    {
        return (int)Math.Ceiling(Math.Abs(delta) / ArcStep);
    }
}
