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
        throw new NotImplementedException();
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
        throw new NotImplementedException();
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
        throw new NotImplementedException();
    }

    /// <summary>The outcome once a shut door has settled, or null while it has not.</summary>
    internal static string CloseSettle(bool leafPresent, bool leafMoving, double shutSeconds)
    {
        throw new NotImplementedException();
    }

    internal static bool WorkCommits(Type05DoorMode mode, bool leafPresent)
    {
        throw new NotImplementedException();
    }

    internal static bool CountsAsSealRetry(string reason)
    {
        throw new NotImplementedException();
    }

    internal static Type05DoorEffect Effect(Type05DoorEvent doorEvent, Type05DoorMode mode)
    {
        throw new NotImplementedException();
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
        throw new NotImplementedException();
    }

    /// <summary>The reason a weld press is refused, or null when it is accepted.</summary>
    internal static string PressRefusal(in Type05PressFacts facts, Type05PressClock clock, int slot, double now)
    {
        throw new NotImplementedException();
    }

    /// <summary>The integrity left after one press.</summary>
    internal static int PressedIntegrity(int integrity)
    {
        throw new NotImplementedException();
    }

    internal static int PressesToBreak(int integrity)
    {
        throw new NotImplementedException();
    }

    internal static int ClampIntegrity(int integrity)
    {
        throw new NotImplementedException();
    }

    internal static float ClampWorkSeconds(float seconds)
    {
        throw new NotImplementedException();
    }
}
