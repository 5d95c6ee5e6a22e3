using System;

namespace BrataVex;

/// <summary>
/// The walk to a low grab goal and the wait there, until the grab lands, the wait runs out or
/// the robot gives up.
/// </summary>
internal struct Type05LowGrabWatch
{
    internal Type05Point Goal { get; private set; }

    internal void Aim(Type05LowMode mode, Type05Point goal)
    {
        throw new NotImplementedException();
    }

    internal Type05LowStep Step(float distance, double now, float watchSeconds)
    {
        throw new NotImplementedException();
    }

    internal void Grabbed()
    {
        throw new NotImplementedException();
    }

    internal void StopWatch()
    {
        throw new NotImplementedException();
    }
}
