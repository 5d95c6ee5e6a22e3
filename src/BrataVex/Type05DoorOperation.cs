namespace BrataVex;

/// <summary>The robot's current seal or cut of one door, stage by stage.</summary>
internal struct Type05DoorOperation
{
    private double _stageStart;
    private double _deadline;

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
        Active = true;
        Mode = mode;
        Cause = cause;
        Door = door;
        Epoch = epoch;
        Duration = Type05DoorRules.ClampWorkSeconds(workSeconds);
        CueSent = false;
        Enter(Type05DoorStage.Approach, now);
    }

    /// <summary>Each stage gets its own deadline; work runs its duration plus a margin.</summary>
    internal void Enter(Type05DoorStage stage, double now)
    {
        Stage = stage;
        _stageStart = now;
        _deadline = now + stage switch
        {
            Type05DoorStage.Approach => Type05DoorTuning.ApproachLimit,
            Type05DoorStage.Close => Type05DoorTuning.CloseLimit,
            Type05DoorStage.Position => Type05DoorTuning.PositionLimit,
            Type05DoorStage.Work => Duration + Type05DoorTuning.WorkMargin,
            Type05DoorStage.Retreat => Type05DoorTuning.RetreatLimit,
            _ => 0
        };
    }

    /// <summary>Lets the approach stage run for the walk's own deadline.</summary>
    internal void AllowApproachWalk(double seconds, double now)
    {
        if (Stage == Type05DoorStage.Approach && now + seconds > _deadline)
        {
            _deadline = now + seconds;
        }
    }

    /// <summary>
    /// True once per operation, when the cue has <see cref="Type05DoorTuning.CueLead"/> seconds
    /// of work left to play over (at once for shorter work).
    /// </summary>
    internal bool CueDue(double now)
    {
        if (CueSent || Stage != Type05DoorStage.Work
            || now < _stageStart + Duration - Type05DoorTuning.CueLead)
        {
            return false;
        }

        CueSent = true;
        return true;
    }

    internal bool WorkDone(double now)
    {
        return Stage == Type05DoorStage.Work && now >= _stageStart + Duration;
    }

    internal bool Expired(double now)
    {
        return now >= _deadline;
    }

    /// <summary>Ends the operation; its door, epoch, mode and cause stay readable for the logs.</summary>
    internal void Complete()
    {
        Active = false;
        Stage = Type05DoorStage.None;
    }

    internal void Cancel()
    {
        Complete();
    }
}
