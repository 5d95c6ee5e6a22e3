namespace BrataVex;

/// <summary>The robot waiting at a closed door it walked into for the door to open.</summary>
internal struct Type05DoorWait
{
    private double _start;
    private double _triedAt;
    private double _movedAt;

    internal void Begin(double start)
    {
        _start = start;
        _triedAt = start;
        _movedAt = double.NegativeInfinity;
    }

    /// <summary>
    /// Opening is retried at an interval, but not while the door's picture has just changed
    /// (the leaf is still swinging), until the wait times out.
    /// </summary>
    internal Type05DoorWaitStep Step(double now, bool open, bool pictureChanged)
    {
        if (open)
        {
            return Type05DoorWaitStep.Opened;
        }

        if (now >= _start + Type05DoorTuning.DoorWaitLimit)
        {
            return Type05DoorWaitStep.Timeout;
        }

        if (pictureChanged)
        {
            _movedAt = now;
        }

        if (now < _movedAt + Type05DoorTuning.DoorMotionQuiet
            || now < _triedAt + Type05DoorTuning.DoorRetryInterval)
        {
            return Type05DoorWaitStep.Wait;
        }

        _triedAt = now;
        return Type05DoorWaitStep.Retry;
    }
}
