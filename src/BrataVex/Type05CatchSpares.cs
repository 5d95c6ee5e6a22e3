using System;

namespace BrataVex;

/// <summary>Players, per slot, who outlived a kill and are spared from catches until a time.</summary>
internal sealed class Type05CatchSpares
{
    private readonly int _slots;

    internal Type05CatchSpares(int slots)
    {
        _slots = slots;
    }

    internal void Spare(int slot, ulong clientId, double until)
    {
        throw new NotImplementedException();
    }

    internal bool Spared(int slot, ulong clientId, double now)
    {
        throw new NotImplementedException();
    }

    internal void Clear()
    {
        throw new NotImplementedException();
    }
}
