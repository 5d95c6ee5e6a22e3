using System;

namespace BrataVex;

/// <summary>
/// The low grab rules: when a hunted player who is crouched or under cover may be reached for
/// from below, and on what basis (live sight or the remembered feet).
/// </summary>
internal static class Type05LowGrabRules
{
    /// <summary>Whether the target is inside the give-up window of the last abandoned low grab.</summary>
    internal static bool Excluded(int slot, ulong clientId, double now, int gaveUpSlot, ulong gaveUpClientId, double gaveUpUntil)
    {
        throw new NotImplementedException();
    }

    internal static bool Allowed(bool enabled, bool hasWorld, bool excluded)
    {
        throw new NotImplementedException();
    }

    internal static bool LineClear(IType05SearchWorld world, Type05Point robot, Type05Point feet)
    {
        throw new NotImplementedException();
    }

    internal static Type05LowSense Sense(bool visible, double sinceSeen, float momentum, float distance, bool lineClear)
    {
        throw new NotImplementedException();
    }

    internal static Type05LowBasis Basis(Type05LowSense sense, bool sameTarget, double now, double committedAt)
    {
        throw new NotImplementedException();
    }

    /// <summary>Whether the low grab applies: the target is covered and within reach of it.</summary>
    internal static bool Holds(bool covered, float distance)
    {
        throw new NotImplementedException();
    }

    internal static bool Reaches(Type05Point robot, Type05Point victim, bool lineClear)
    {
        throw new NotImplementedException();
    }

    internal static bool LowReach(Type05Point robot, Type05Point victim)
    {
        throw new NotImplementedException();
    }
}
