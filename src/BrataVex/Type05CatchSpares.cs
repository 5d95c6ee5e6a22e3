using System;

namespace BrataVex;

/// <summary>Players, per slot, who outlived a kill and are spared from catches until a time.</summary>
internal sealed class Type05CatchSpares
{
    private readonly double[] _until;
    private readonly ulong[] _clients;

    internal Type05CatchSpares(int slots)
    {
        _until = new double[slots];
        _clients = new ulong[slots];
        Clear();
    }

    internal void Spare(int slot, ulong clientId, double until)
    {
        if ((uint)slot < (uint)_until.Length)
        {
            _until[slot] = until;
            _clients[slot] = clientId;
        }
    }

    /// <summary>Only the client spared in the slot; another client taking the slot is not.</summary>
    internal bool Spared(int slot, ulong clientId, double now)
    {
        return (uint)slot < (uint)_until.Length && _clients[slot] == clientId && now < _until[slot];
    }

    internal void Clear()
    {
        Array.Fill(_until, double.NegativeInfinity);
    }
}
