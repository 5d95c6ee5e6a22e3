using System;

namespace BrataVex;

/// <summary>
/// Picks the heading a held victim is thrown along. Headings are offsets from the yaw the hold
/// began at, weighed a batch per frame until one is settled on as the aim.
/// </summary>
internal struct Type05ThrowPlan
{
    /// <summary>The offsets weighed, as many as Type05AI keeps lanes for.</summary>
    private const int Headings = 16;

    private const int Batch = 4;

    /// <summary>After a round that found no lane, the next waits this long.</summary>
    private const double RetrySeconds = 0.25;

    private int _next;
    private int _best;
    private bool _bestFull;
    private float _bestDistance;
    private float _bestDelta;
    private double _retryAt;

    /// <summary>The yaw the heading offsets are measured from.</summary>
    internal float BaseYaw { get; private set; }

    internal bool HasAim { get; private set; }

    /// <summary>The base yaw plus the chosen turn, unwrapped, so it keeps the turn's direction.</summary>
    internal float AimYaw { get; private set; }

    /// <summary>The chosen heading's offset index.</summary>
    internal int AimHeading { get; private set; }

    internal void Begin(float yaw)
    {
        BaseYaw = yaw;
        HasAim = false;
        _next = 0;
        _best = -1;
        _retryAt = double.PositiveInfinity;
    }

    /// <summary>Weighs every heading again from <paramref name="yaw"/> once a fruitless round has waited.</summary>
    internal void TryRestart(double now, float yaw)
    {
        if (!HasAim && now >= _retryAt)
        {
            Begin(yaw);
        }
    }

    /// <summary>The number of offsets to weigh this frame, starting at <paramref name="first"/>.</summary>
    internal int TakeHeadings(out int first)
    {
        first = _next;
        int count = Math.Min(Batch, Headings - _next);
        _next += count;
        return count;
    }

    /// <summary>
    /// A full lane beats a cut-short one; among full lanes the smaller turn wins, among short
    /// ones the longer flight.
    /// </summary>
    internal void Consider(int offset, bool planned, bool full, float distance, float delta)
    {
        if (!planned)
        {
            return;
        }
        bool better = _best < 0 || (full != _bestFull ? full
            : full ? Math.Abs(delta) < Math.Abs(_bestDelta)
            : distance > _bestDistance);
        if (better)
        {
            _best = offset;
            _bestFull = full;
            _bestDistance = distance;
            _bestDelta = delta;
        }
    }

    /// <summary>
    /// Takes a full lane as soon as one is found, since later offsets only turn further; a short
    /// lane only once every heading was weighed.
    /// </summary>
    internal void Settle(double now)
    {
        bool done = _next >= Headings;
        if (_best >= 0 && (_bestFull || done))
        {
            HasAim = true;
            AimHeading = _best;
            AimYaw = BaseYaw + _bestDelta;
        }
        else if (done && _retryAt == double.PositiveInfinity)
        {
            _retryAt = now + RetrySeconds;
        }
    }
}
