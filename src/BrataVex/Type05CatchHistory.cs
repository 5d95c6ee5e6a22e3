/*
 * Remembers, per slot, that a player survived a catch and which client id that was, so a different
 * client later in the same slot does not inherit it.
 */
using System;

namespace BrataVex;

/// <summary>Which player, per slot, has survived a catch.</summary>
internal sealed class Type05CatchHistory
{
    private readonly bool[] _survived;
    private readonly ulong[] _clients;

    internal Type05CatchHistory(int slots)
    {
        _survived = new bool[slots];
        _clients = new ulong[slots];
    }

    internal void MarkSurvived(int slot, ulong clientId)
    {
        if ((uint)slot < (uint)_survived.Length)
        {
            _survived[slot] = true;
            _clients[slot] = clientId;
        }
    }

    /// <summary>False once another client took the slot.</summary>
    internal bool Survived(int slot, ulong clientId)
    {
        return (uint)slot < (uint)_survived.Length && _survived[slot] && _clients[slot] == clientId;
    }

    internal void Clear()
    {
        // Only the flags are cleared; the old client ids do no harm, since Survived needs the flag
        // set first.
        Array.Clear(_survived, 0, _survived.Length);
    }
}
