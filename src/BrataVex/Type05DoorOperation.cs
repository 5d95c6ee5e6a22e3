using System;

namespace BrataVex;

/// <summary>The robot's current seal or cut of one door, stage by stage.</summary>
internal struct Type05DoorOperation
{
    internal bool Active { get; private set; }

    internal Type05DoorMode Mode { get; private set; }

    internal Type05DoorCause Cause { get; private set; }

    internal Type05DoorStage Stage { get; private set; }

    /// <summary>The door group's id.</summary>
    internal ulong Door { get; private set; }

    internal int Epoch { get; private set; }

    /// <summary>Seconds of welding or cutting.</summary>
    internal double Duration { get; private set; }

    /// <summary>Whether the weld cue was started during this operation.</summary>
    internal bool CueSent { get; private set; }

    internal void Begin(
        Type05DoorMode mode,
        Type05DoorCause cause,
        ulong door,
        int epoch,
        float workSeconds,
        double now)
    {
        throw new NotImplementedException();
    }

    internal void Enter(Type05DoorStage stage, double now)
    {
        throw new NotImplementedException();
    }

    /// <summary>Lets the approach stage run for the walk's own deadline.</summary>
    internal void AllowApproachWalk(double seconds, double now)
    {
        throw new NotImplementedException();
    }

    internal bool CueDue(double now)
    {
        throw new NotImplementedException();
    }

    internal bool WorkDone(double now)
    {
        throw new NotImplementedException();
    }

    internal bool Expired(double now)
    {
        throw new NotImplementedException();
    }

    internal void Complete()
    {
        throw new NotImplementedException();
    }

    internal void Cancel()
    {
        throw new NotImplementedException();
    }
}
