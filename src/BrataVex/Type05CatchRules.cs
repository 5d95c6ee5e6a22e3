using System;
using GameNetcodeStuff;

namespace BrataVex;

/// <summary>
/// The catch rules: when a catch may start, which action it takes, what the victim's client may
/// report back, and the yaw math the catch turns with. Refusals come back as reason text, null
/// when allowed.
/// </summary>
internal static class Type05CatchRules
{
    internal static string AdmitRefusal(
        bool catchHolds,
        bool timelines,
        bool currentClient,
        bool dead,
        bool controlled,
        bool busy,
        bool spared,
        bool sensed,
        bool inReach)
    {
        throw new NotImplementedException();
    }

    internal static string PickupRefusal(
        bool sameClient,
        bool dead,
        bool controlled,
        bool busy,
        Type05Point robot,
        Type05Point victim,
        bool low,
        bool room)
    {
        throw new NotImplementedException();
    }

    /// <summary>Whether a stored pickup failure still holds after the victim and robot moved.</summary>
    internal static bool PickupRetryHeld(float victimMoved, float robotMoved)
    {
        throw new NotImplementedException();
    }

    internal static bool Targetable(bool targetable, bool spared)
    {
        throw new NotImplementedException();
    }

    internal static bool ExecutionCandidate(
        bool fatalAttacks,
        bool killOnFirstGrab,
        bool executionAfterThrow,
        bool survived,
        int health,
        int healthPercent)
    {
        throw new NotImplementedException();
    }

    internal static Type05CatchAction Select(
        float yawDifference,
        bool crouching,
        bool underCover,
        bool execution,
        bool contextual,
        bool congested,
        Random random)
    {
        throw new NotImplementedException();
    }

    internal static Type05Clip Clip(Type05CatchAction action)
    {
        throw new NotImplementedException();
    }

    /// <summary>Whether the action lifts and holds the victim.</summary>
    internal static bool Holds(Type05CatchAction action)
    {
        throw new NotImplementedException();
    }

    internal static bool Throws(Type05CatchAction action)
    {
        throw new NotImplementedException();
    }

    /// <summary>Whether the robot's sounds wait while the catch is at this stage.</summary>
    internal static bool SoundsWait(Type05CatchStage stage, Type05CatchAction action)
    {
        throw new NotImplementedException();
    }

    internal static bool RecoveryOver(double now, double launchTime, bool landed, double landedAt)
    {
        throw new NotImplementedException();
    }

    internal static bool StatusAccepted(Type05CatchStage stage, Type05CatchStatus status, bool landed, double now, double launchTime, bool killSent)
    {
        throw new NotImplementedException();
    }

    /// <summary>The client id the search after a catch is tied to.</summary>
    internal static ulong SearchClient(int slot, ulong clientId)
    {
        throw new NotImplementedException();
    }

    /// <summary>The yaw in degrees of a direction on the ground plane.</summary>
    internal static float DirectionYaw(float x, float z)
    {
        throw new NotImplementedException();
    }

    internal static float YawDifference(float a, float b)
    {
        throw new NotImplementedException();
    }

    /// <summary>Asks the blood mod, through the bound delegates, to crush the victim's head.</summary>
    internal static bool TryHeadCrush(
        Func<string, int> limbMask,
        Func<PlayerControllerB, string, int, bool> requestGib,
        PlayerControllerB victim,
        out int mask)
    {
        throw new NotImplementedException();
    }
}
