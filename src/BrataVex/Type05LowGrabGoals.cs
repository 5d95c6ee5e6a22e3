using System;

namespace BrataVex;

/// <summary>
/// Where the robot stands for a low grab, and the goal points that failed, held for a while so
/// they are not tried again at once.
/// </summary>
internal struct Type05LowGrabGoals
{
    internal Type05Point Goal { get; private set; }

    internal Type05Point FailedPoint { get; private set; }

    internal double FailedUntil { get; private set; }

    internal Type05LowMode Find(IType05SearchWorld world, int slot, ulong clientId, Type05Point robot, Type05Point victim, double now)
    {
        throw new NotImplementedException();
    }

    /// <summary>Marks the current goal as failed.</summary>
    internal void Fail(double now)
    {
        throw new NotImplementedException();
    }

    /// <summary>Whether the failed point is still held at <paramref name="now"/>.</summary>
    internal bool Remembers(double now)
    {
        throw new NotImplementedException();
    }
}
