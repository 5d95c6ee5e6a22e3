using System;

namespace BrataVex;

/// <summary>
/// The low grab rules: when a hunted player who is crouched or under cover may be reached for
/// from below, and on what basis (live sight or the remembered feet).
/// </summary>
internal static class Type05LowGrabRules
{
    /// <summary>How far a covered target may be for the low grab to apply.</summary>
    internal const float Range = 6.604f;

    /// <summary>The arm's reach along the floor, and how far above or below it reaches.</summary>
    internal const float GrabReach = 1.524f;
    internal const float GrabRise = 0.762f;

    /// <summary>The floor line is tested this far above both feet, under tables and beds.</summary>
    private const float LineRise = 0.3048f;

    /// <summary>How long the remembered feet stay a basis after the last live reading.</summary>
    private const double CommitSeconds = 3;

    /// <summary>Whether the target is inside the give-up window of the last abandoned low grab.</summary>
    internal static bool Excluded(int slot, ulong clientId, double now, int gaveUpSlot, ulong gaveUpClientId, double gaveUpUntil)
    {
        return slot == gaveUpSlot && clientId == gaveUpClientId && now < gaveUpUntil;
    }

    internal static bool Allowed(bool enabled, bool hasWorld, bool excluded)
    {
        return enabled && hasWorld && !excluded;
    }

    internal static bool LineClear(IType05SearchWorld world, Type05Point robot, Type05Point feet)
    {
        return world.Clear(new Type05Point(robot.X, robot.Y + LineRise, robot.Z), new Type05Point(feet.X, feet.Y + LineRise, feet.Z));
    }

    /// <summary>Seen, else seen within the momentum window, else felt along a clear floor line in range.</summary>
    internal static Type05LowSense Sense(bool visible, double sinceSeen, float momentum, float distance, bool lineClear)
    {
        if (visible)
        {
            return Type05LowSense.Visible;
        }
        if (sinceSeen <= momentum)
        {
            return Type05LowSense.Recent;
        }
        return lineClear && distance <= Range ? Type05LowSense.Reach : Type05LowSense.None;
    }

    /// <summary>Any sense is live; without one, the same target's feet serve while the commitment is fresh.</summary>
    internal static Type05LowBasis Basis(Type05LowSense sense, bool sameTarget, double now, double committedAt)
    {
        if (sense != Type05LowSense.None)
        {
            return Type05LowBasis.Live;
        }
        return sameTarget && now - committedAt <= CommitSeconds ? Type05LowBasis.Remembered : Type05LowBasis.None;
    }

    /// <summary>Whether the low grab applies: the target is covered and within reach of it.</summary>
    internal static bool Holds(bool covered, float distance)
    {
        return covered && distance <= Range;
    }

    internal static bool Reaches(Type05Point robot, Type05Point victim, bool lineClear)
    {
        return lineClear && LowReach(robot, victim);
    }

    internal static bool LowReach(Type05Point robot, Type05Point victim)
    {
        return Type05Point.PlanarDistance(robot, victim) <= GrabReach && Math.Abs(victim.Y - robot.Y) <= GrabRise;
    }
}
