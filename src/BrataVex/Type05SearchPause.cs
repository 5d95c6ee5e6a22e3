using System;

namespace BrataVex;

/// <summary>
/// Holds the search clock while door work interrupts a search, so the time spent on the door
/// can be given back afterwards.
/// </summary>
internal struct Type05SearchPause
{
    internal void Reset(float workSeconds)
    {
        throw new NotImplementedException();
    }

    internal void Capture(double until, double now)
    {
        throw new NotImplementedException();
    }

    /// <summary>The seconds to add to the search deadline; 0 or less for none.</summary>
    internal double Release(double until, double now)
    {
        throw new NotImplementedException();
    }
}
