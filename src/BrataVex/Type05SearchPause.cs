using System;

namespace BrataVex;

/// <summary>
/// Holds the search clock while door work interrupts a search, so the time spent on the door
/// can be given back afterwards.
/// </summary>
internal struct Type05SearchPause
{
    private float _workSeconds;
    private bool _held;
    private double _left;

    /// <summary>A new search: nothing held, and at most the door work plus a margin given back.</summary>
    internal void Reset(float workSeconds)
    {
        _workSeconds = workSeconds;
        _held = false;
    }

    /// <summary>Keeps the search time left when the door work starts; a second capture keeps the first.</summary>
    internal void Capture(double until, double now)
    {
        if (!_held)
        {
            _held = true;
            _left = until - now;
        }
    }

    /// <summary>The seconds to add to the search deadline; 0 or less for none.</summary>
    internal double Release(double until, double now)
    {
        if (!_held)
        {
            return 0;
        }
        _held = false;
        return Math.Min(_left - (until - now), _workSeconds + Type05DoorTuning.SearchPauseExtra);
    }
}
