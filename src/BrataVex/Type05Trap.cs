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
        Active = true;
        Door = door;
        Slot = slot;
        Client = client;
        Expires = now + Type05DoorTuning.TrapHold;
    }

    /// <summary>
    /// True once the trap should be cut. A sighting of the target can move
    /// <see cref="Expires"/>.
    /// </summary>
    /// <remarks>A sighting keeps the trap at least <see cref="Type05DoorTuning.TrapSightRefresh"/> seconds past it.</remarks>
    internal bool Due(double now, bool targetValid, bool sighting, double sightTime)
    {
        if (sighting && sightTime + Type05DoorTuning.TrapSightRefresh > Expires)
        {
            Expires = sightTime + Type05DoorTuning.TrapSightRefresh;
        }

        return !targetValid || now >= Expires;
    }

    internal void Clear()
    {
        Active = false;
    }
}
