namespace BrataVex;

/// <summary>Failed seal attempts on one door, with a back-off before the next.</summary>
internal struct Type05SealRetry
{
    private ulong _door;

    internal int Attempts { get; private set; }

    /// <summary>Rule time from which the next attempt is allowed.</summary>
    internal double Next { get; private set; }

    /// <summary>Counting starts over for another door, or after the attempts ran out.</summary>
    internal void Begin(ulong door)
    {
        if (door != _door || Attempts >= Type05DoorTuning.SealRetryAttempts)
        {
            _door = door;
            Attempts = 0;
        }
    }

    /// <summary>Counts a failure; true when the door is to be refused from here.</summary>
    internal bool Fail(ulong door, double now)
    {
        Begin(door);
        Attempts++;
        var refused = Attempts >= Type05DoorTuning.SealRetryAttempts;
        Next = now + (refused ? Type05DoorTuning.RefusalBlock : Type05DoorTuning.SealRetryBackoff);
        return refused;
    }

    internal readonly bool Waiting(ulong door, double now) => door == _door && now < Next;

    internal void Clear()
    {
        _door = 0;
        Attempts = 0;
        Next = 0;
    }
}
