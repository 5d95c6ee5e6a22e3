using System;

namespace BrataVex;

/// <summary>The turn math for a held throw. Yaws and deltas are in degrees.</summary>
internal static class Type05ThrowRules
{
    internal static float TurnToward(float yaw, float target, float speed, float deltaTime)
    {
        throw new NotImplementedException();
    }

    internal static float HeadingOffset(int offset)
    {
        throw new NotImplementedException();
    }

    /// <summary>The same heading reached by turning the other way round.</summary>
    internal static bool TryAlternate(float delta, out float opposite)
    {
        throw new NotImplementedException();
    }

    /// <summary>How many steps an arc of <paramref name="delta"/> is swept in; 0 for none.</summary>
    internal static int ArcSteps(float delta)
    {
        throw new NotImplementedException();
    }
}
