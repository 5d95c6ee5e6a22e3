using System;

namespace BrataVex;

/// <summary>Doors whose weld players broke recently; they are not sealed again for a while.</summary>
internal sealed class Type05DoorGrace
{
    internal void RecordBreak(ulong door, double now)
    {
        throw new NotImplementedException();
    }

    internal double SecondsLeft(ulong door, double now)
    {
        throw new NotImplementedException();
    }

    internal void Clear()
    {
        throw new NotImplementedException();
    }
}
