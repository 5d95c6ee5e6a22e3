using System;

namespace BrataVex;

/// <summary>
/// The door rules, free of Unity types: when to seal, settle, commit, refuse a press, and how a
/// door record is applied. Their numbers are in <see cref="Type05DoorTuning"/>.
/// </summary>
internal static class Type05DoorRules
{
    /// <summary>The reason sealing is refused for the whole pass, or null.</summary>
    internal static string SealRefusal(in Type05SealFacts facts)
    {
        return !facts.DoorsOn ? "doors-off"
            : !facts.SealingOn ? "sealing-off"
            : !facts.TacticsOn ? "tactics-off"
            : !facts.Operational ? "not-operational"
            : facts.OperationActive ? "operation-active"
            : facts.TrapActive ? "trap-active"
            : facts.CatchBusy ? "catch"
            : facts.Sense != Type05SensePhase.Hunting && facts.Sense != Type05SensePhase.Searching ? "sense"
            : !facts.HasSighting ? "no-sighting"
            : !facts.SightingTargetValid ? "target-invalid"
            : facts.SightingAge > Type05DoorTuning.SealSightMaxAge ? "sighting-old"
            : null;
    }

    /// <summary>The reason this door may not be sealed now (for example "grace"), or null.</summary>
    internal static string SealDoorHold(
        Type05DoorGrace grace,
        in Type05SealRetry retry,
        Type05SealRefusals refusals,
        ulong door,
        Type05Point observation,
        Type05Point robot,
        double now)
    {
        return grace.SecondsLeft(door, now) > 0 ? "grace"
            : retry.Waiting(door, now) ? "retry-wait"
            : refusals.Holds((int)door, observation, robot, now) ? "refused"
            : null;
    }

    /// <summary>The reason the robot and observation do not suit a seal of this door, or null.</summary>
    internal static string SealGeometry(
        Type05Point centre,
        Type05Point roomNormal,
        Type05Point robot,
        Type05Point observation,
        float agentRadius,
        float halfThickness)
    {
        // Clearances are measured from the leaf's room face, along the normal into the room.
        var observed = Depth(centre, roomNormal, observation) - halfThickness;
        var standing = Depth(centre, roomNormal, robot) - halfThickness;
        return observed < Type05DoorTuning.ObservationPlaneMin ? "observation-near-door"
            : standing < Math.Max(Type05DoorTuning.RobotPlaneMin, agentRadius + Type05DoorTuning.EntryClearance)
                ? "robot-near-door"
                : null;
    }

    private static float Depth(Type05Point centre, Type05Point normal, Type05Point point) =>
        (point.X - centre.X) * normal.X + (point.Y - centre.Y) * normal.Y + (point.Z - centre.Z) * normal.Z;

    /// <summary>The outcome once a shut door has settled, or null while it has not.</summary>
    internal static string CloseSettle(bool leafPresent, bool leafMoving, double shutSeconds)
    {
        return !leafPresent ? "leaf-missing"
            : !leafMoving ? "settled"
            : shutSeconds >= Type05DoorTuning.CloseSettleLimit ? "settle-timeout"
            : null;
    }

    /// <summary>A cut commits whatever became of the leaf; a seal needs the leaf to weld.</summary>
    internal static bool WorkCommits(Type05DoorMode mode, bool leafPresent)
    {
        return mode == Type05DoorMode.Cut || mode == Type05DoorMode.Seal && leafPresent;
    }

    /// <summary>Whether a cancelled seal counts against the door: it would not close, stay shut or be reached.</summary>
    internal static bool CountsAsSealRetry(string reason)
    {
        return reason == "door-opened"
               || reason == "deadline"
               || reason == "no-stand-route"
               || reason != null && reason.StartsWith("walk ", StringComparison.Ordinal);
    }

    internal static Type05DoorEffect Effect(Type05DoorEvent doorEvent, Type05DoorMode mode)
    {
        var cancel = mode != Type05DoorMode.None ? Type05DoorEffect.CancelOperation : Type05DoorEffect.None;
        const Type05DoorEffect release = Type05DoorEffect.ReleaseWelds | Type05DoorEffect.ClearTrap
            | Type05DoorEffect.ClearGrace | Type05DoorEffect.EndWait;
        switch (doorEvent)
        {
            case Type05DoorEvent.Hurt:
            case Type05DoorEvent.Stun:
            case Type05DoorEvent.Shutdown:
                return cancel | Type05DoorEffect.EndWait;
            case Type05DoorEvent.Handover:
                return cancel | Type05DoorEffect.ClearTrap | Type05DoorEffect.EndWait;
            case Type05DoorEvent.FinalDeath:
            case Type05DoorEvent.DoorsOff:
                return cancel | release;
            case Type05DoorEvent.Despawn:
            case Type05DoorEvent.RoundEnd:
                return cancel | release | Type05DoorEffect.ClearLedger;
            case Type05DoorEvent.SealingOff:
                return mode == Type05DoorMode.Seal ? Type05DoorEffect.CancelOperation : Type05DoorEffect.None;
            case Type05DoorEvent.LeafRemoved:
            case Type05DoorEvent.CatchBusy:
                return cancel;
            default:
                return Type05DoorEffect.None;
        }
    }

    /// <summary>The next step that brings a door's applied weld in line with its record.</summary>
    internal static Type05DoorApply Reconcile(
        Type05DoorStatus status,
        int weldId,
        int integrity,
        Type05DoorStatus appliedStatus,
        int appliedWeldId,
        int appliedIntegrity,
        bool cutApplied,
        bool planted)
    {
        var shown = appliedStatus == Type05DoorStatus.Welded;
        switch (status)
        {
            case Type05DoorStatus.Welded:
                // A weld on a missing leaf, or one from an earlier weld id, comes off first.
                if (shown && (!planted || appliedWeldId != weldId))
                {
                    return Type05DoorApply.ReleaseWeld;
                }

                return !planted ? Type05DoorApply.None
                    : !shown ? Type05DoorApply.ApplyWeld
                    : appliedIntegrity != integrity ? Type05DoorApply.UpdateIntegrity
                    : Type05DoorApply.None;
            case Type05DoorStatus.Cut:
                return shown
                    ? cutApplied ? Type05DoorApply.ReleaseWeld : Type05DoorApply.ReleaseAndApplyCut
                    : cutApplied ? Type05DoorApply.None : Type05DoorApply.ApplyCut;
            default:
                return shown ? Type05DoorApply.ReleaseWeld : Type05DoorApply.None;
        }
    }

    /// <summary>The reason a weld press is refused, or null when it is accepted.</summary>
    /// <remarks>An accepted press starts the slot's cooldown on <paramref name="clock"/>.</remarks>
    internal static string PressRefusal(in Type05PressFacts facts, Type05PressClock clock, int slot, double now)
    {
        var refusal = !facts.WeldPresent ? "no-weld"
            : !facts.WeldIdMatches ? "stale-weld"
            : !facts.RoundMatches ? "round"
            : !facts.SenderOwnsPlayer ? "not-owner"
            : !facts.PlayerAlive ? "dead"
            : facts.Captive ? "captive"
            : !(facts.ReachDistance <= Type05DoorTuning.PressReach) ? "reach"
            : !facts.LineClear ? "blocked"
            : clock.Cooling(slot, now) ? "cooldown"
            : null;
        if (refusal == null)
        {
            clock.Press(slot, now);
        }

        return refusal;
    }

    /// <summary>The integrity left after one press.</summary>
    internal static int PressedIntegrity(int integrity)
    {
        return Math.Max(0, integrity - Type05DoorTuning.PressDamage);
    }

    internal static int PressesToBreak(int integrity)
    {
        return Math.Max(0, (integrity + Type05DoorTuning.PressDamage - 1) / Type05DoorTuning.PressDamage);
    }

    internal static int ClampIntegrity(int integrity)
    {
        return Math.Clamp(integrity, Type05DoorTuning.WeldIntegrityMin, Type05DoorTuning.WeldIntegrityMax);
    }

    internal static float ClampWorkSeconds(float seconds)
    {
        return Math.Clamp(seconds, Type05DoorTuning.WorkSecondsMin, Type05DoorTuning.WorkSecondsMax);
    }
}
