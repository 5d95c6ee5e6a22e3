using System;

namespace BrataVex;

/// <summary>Which player, per slot, has survived a catch.</summary>
internal sealed class Type05CatchHistory
{
    private readonly int _slots;

    internal Type05CatchHistory(int slots)
    {
        _slots = slots;
    }

    internal void MarkSurvived(int slot, ulong clientId)
    {
        throw new NotImplementedException();
    }

    internal bool Survived(int slot, ulong clientId)
    {
        throw new NotImplementedException();
    }

    internal void Clear()
    {
        throw new NotImplementedException();
    }
}
