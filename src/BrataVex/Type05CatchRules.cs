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
    /// <summary>How far the victim may stand from the catch point when the hand closes.</summary>
    private const float PickupReach = 2.032f;

    /// <summary>A low grab reaches further in, under what covers the victim.</summary>
    private const float LowPickupReach = 2.4384f;

    private const float PickupRise = 1.2192f;

    /// <summary>A stored pickup failure holds until the victim or the robot moves this far.</summary>
    private const float PickupRetryMove = 0.3048f;

    /// <summary>A player's full health; the execution threshold is a percentage of it.</summary>
    private const int PlayerMaxHealth = 100;

    /// <summary>Facing differences in this band show the victim side-on to the robot.</summary>
    private const float SideOnMin = 45f, SideOnMax = 135f;

    /// <summary>The pause after a thrown victim lands before the robot moves on.</summary>
    private const double LandedRecovery = 0.5;

    /// <summary>How long the robot waits for a landing report after the launch.</summary>
    private const double FlightTimeout = 4;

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
        return catchHolds ? "catching"
            : !timelines ? "no-timelines"
            : !currentClient ? "client"
            : dead ? "dead"
            : !controlled ? "uncontrolled"
            : busy ? "busy"
            : spared ? "spared"
            : !sensed ? "unsensed"
            : !inReach ? "reach"
            : null;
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
        return !sameClient ? "client"
            : dead ? "dead"
            : !controlled ? "uncontrolled"
            : busy ? "busy"
            : Type05Point.PlanarDistance(robot, victim) > (low ? LowPickupReach : PickupReach) ? "far"
            : Math.Abs(victim.Y - robot.Y) > PickupRise ? "height"
            : !room ? "room"
            : null;
    }

    /// <summary>Whether a stored pickup failure still holds after the victim and robot moved.</summary>
    internal static bool PickupRetryHeld(float victimMoved, float robotMoved)
    {
        return victimMoved < PickupRetryMove && robotMoved < PickupRetryMove;
    }

    internal static bool Targetable(bool targetable, bool spared)
    {
        return targetable && !spared;
    }

    internal static bool ExecutionCandidate(
        bool fatalAttacks,
        bool killOnFirstGrab,
        bool executionAfterThrow,
        bool survived,
        int health,
        int healthPercent)
    {
        return fatalAttacks && (killOnFirstGrab || executionAfterThrow && survived
            || health * 100 <= healthPercent * PlayerMaxHealth);
    }

    /// <summary>
    /// <paramref name="yawDifference"/> is the signed yaw from the victim's look to the robot,
    /// positive when the robot stands on the victim's right; a slap is named for the side it hits.
    /// </summary>
    internal static Type05CatchAction Select(
        float yawDifference,
        bool crouching,
        bool underCover,
        bool execution,
        bool contextual,
        bool congested,
        Random random)
    {
        // Nothing is lifted out from under cover, so cover rules out the execution.
        if (execution && !underCover)
        {
            return Type05CatchAction.Execute;
        }
        if (!contextual)
        {
            return Type05CatchAction.Throw;
        }
        if (crouching)
        {
            return Type05CatchAction.LowThrow;
        }
        float side = Math.Abs(yawDifference);
        bool sideOn = side >= SideOnMin && side <= SideOnMax;
        if (!sideOn && !congested)
        {
            return Type05CatchAction.Throw;
        }
        // Faced head-on or from behind, the victim offers no side, so one is drawn.
        bool right = sideOn ? yawDifference > 0f : random.Next(2) == 0;
        return right ? Type05CatchAction.SlapRight : Type05CatchAction.SlapLeft;
    }

    internal static Type05Clip Clip(Type05CatchAction action)
    {
        return action switch
        {
            Type05CatchAction.LowThrow => Type05Clip.GrabLow,
            Type05CatchAction.SlapLeft => Type05Clip.SlapLeft,
            Type05CatchAction.SlapRight => Type05Clip.SlapRight,
            Type05CatchAction.Execute => Type05Clip.KillGrab,
            _ => Type05Clip.GrabThrow
        };
    }

    /// <summary>Whether the action lifts and holds the victim.</summary>
    internal static bool Holds(Type05CatchAction action)
    {
        return Throws(action) || action == Type05CatchAction.Execute;
    }

    internal static bool Throws(Type05CatchAction action)
    {
        return action is Type05CatchAction.Throw or Type05CatchAction.LowThrow;
    }

    /// <summary>Whether the robot's sounds wait while the catch is at this stage.</summary>
    internal static bool SoundsWait(Type05CatchStage stage, Type05CatchAction action)
    {
        // A grab's sounds wait for the pickup, so a grab that closes on nothing stays silent.
        return stage == Type05CatchStage.Reserved && Holds(action);
    }

    internal static bool RecoveryOver(double now, double launchTime, bool landed, double landedAt)
    {
        return landed ? now >= landedAt + LandedRecovery : now >= launchTime + FlightTimeout;
    }

    internal static bool StatusAccepted(Type05CatchStage stage, Type05CatchStatus status, bool landed, double now, double launchTime, bool killSent)
    {
        bool flying = stage == Type05CatchStage.Thrown && !landed;
        return status switch
        {
            Type05CatchStatus.Refused or Type05CatchStatus.Cancelled => stage == Type05CatchStage.Held || flying,
            // A landing can only follow its launch.
            Type05CatchStatus.Landed => flying && now >= launchTime,
            Type05CatchStatus.KillRefused => stage == Type05CatchStage.Held && killSent,
            _ => false
        };
    }

    /// <summary>The client id the search after a catch is tied to.</summary>
    internal static ulong SearchClient(int slot, ulong clientId)
    {
        return slot == -1 ? ulong.MaxValue : clientId;
    }

    /// <summary>The yaw in degrees of a direction on the ground plane.</summary>
    internal static float DirectionYaw(float x, float z)
    {
        return (float)(Math.Atan2(x, z) * 180.0 / Math.PI);
    }

    /// <summary>The signed turn from yaw <paramref name="b"/> to yaw <paramref name="a"/>, in (-180, 180].</summary>
    internal static float YawDifference(float a, float b)
    {
        float difference = (a - b) % 360f;
        return difference > 180f ? difference - 360f : difference <= -180f ? difference + 360f : difference;
    }

    /// <summary>Asks the blood mod, through the bound delegates, to crush the victim's head.</summary>
    internal static bool TryHeadCrush(
        Func<string, int> limbMask,
        Func<PlayerControllerB, string, int, bool> requestGib,
        PlayerControllerB victim,
        out int mask)
    {
        // The mod grants each caller, named by its plug-in id, a fixed set of limbs.
        mask = limbMask != null && requestGib != null ? limbMask(PluginInfo.PLUGIN_GUID) : 0;
        return mask != 0 && requestGib(victim, PluginInfo.PLUGIN_GUID, mask);
    }
}
