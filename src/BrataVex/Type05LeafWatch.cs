namespace BrataVex;

/// <summary>Tells when a missing door leaf has been gone long enough to end the operation.</summary>
internal struct Type05LeafWatch
{
    private bool _missing;
    private double _missingSince;

    /// <summary>
    /// Only a seal needs the leaf; a cut goes on without it. A leaf missing for a moment (its
    /// animator briefly off) is ridden over.
    /// </summary>
    internal bool Gone(Type05DoorMode mode, bool leafPresent, double now)
    {
        if (leafPresent || mode != Type05DoorMode.Seal)
        {
            _missing = false;
            return false;
        }

        if (!_missing)
        {
            _missing = true;
            _missingSince = now;
        }

        return now >= _missingSince + Type05DoorTuning.LeafGoneHold;
    }

    internal void Clear()
    {
        _missing = false;
    }
}
