using System;

namespace BrataVex;

/// <summary>
/// Picks the heading a held victim is thrown along. Headings are offsets from the yaw the hold
/// began at, weighed a batch per frame until one is settled on as the aim.
/// </summary>
internal struct Type05ThrowPlan
{
    /// <summary>The yaw the heading offsets are measured from.</summary>
    internal float BaseYaw { get; private set; }

    internal bool HasAim { get; private set; }

    internal float AimYaw { get; private set; }

    /// <summary>The chosen heading's offset index.</summary>
    internal int AimHeading { get; private set; }

    internal void Begin(float yaw)
    {
        throw new NotImplementedException();
    }

    internal void TryRestart(double now, float yaw)
    {
        throw new NotImplementedException();
    }

    /// <summary>The number of offsets to weigh this frame, starting at <paramref name="first"/>.</summary>
    internal int TakeHeadings(out int first)
    {
        throw new NotImplementedException();
    }

    internal void Consider(int offset, bool planned, bool full, float distance, float delta)
    {
        throw new NotImplementedException();
    }

    internal void Settle(double now)
    {
        throw new NotImplementedException();
    }
}
