using System;
using System.Collections.Generic;

namespace BrataVex;

/// <summary>Doors whose weld players broke recently; they are not sealed again for a while.</summary>
internal sealed class Type05DoorGrace
{
    private readonly Dictionary<ulong, double> _brokenAt = new();

    internal void RecordBreak(ulong door, double now)
    {
        _brokenAt[door] = now;
    }

    internal double SecondsLeft(ulong door, double now)
    {
        return _brokenAt.TryGetValue(door, out var at)
            ? Math.Max(0, at + Type05DoorTuning.SealBreakGrace - now)
            : 0;
    }

    internal void Clear()
    {
        _brokenAt.Clear();
    }
}
