using System;

namespace BrataVex;

/// <summary>Failed seal attempts on one door, with a back-off before the next.</summary>
internal struct Type05SealRetry
{
    internal int Attempts { get; private set; }

    /// <summary>Rule time from which the next attempt is allowed.</summary>
    internal double Next { get; private set; }

    internal void Begin(ulong door)
    {
        throw new NotImplementedException();
    }

    /// <summary>Counts a failure; true when the door is to be refused from here.</summary>
    internal bool Fail(ulong door, double now)
    {
        throw new NotImplementedException();
    }

    internal void Clear()
    {
        throw new NotImplementedException();
    }
}
