using System;

namespace BrataVex;

/// <summary>
/// A door the robot sealed behind a seen player: it waits there for that player until the trap
/// is due, then cuts the door.
/// </summary>
internal struct Type05Trap
{
    internal bool Active { get; private set; }

    /// <summary>The sealed door group's id.</summary>
    internal ulong Door { get; private set; }

    internal int Slot { get; private set; }

    internal ulong Client { get; private set; }

    internal double Expires { get; private set; }

    internal void Begin(ulong door, int slot, ulong client, double now)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// True once the trap should be cut. A sighting of the target can move
    /// <see cref="Expires"/>.
    /// </summary>
    internal bool Due(double now, bool targetValid, bool sighting, double sightTime)
    {
        throw new NotImplementedException();
    }

    internal void Clear()
    {
        throw new NotImplementedException();
    }
}
