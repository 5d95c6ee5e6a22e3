namespace BrataVex;

/// <summary>
/// The walk to a low grab goal and the wait there, until the grab lands, the wait runs out or
/// the robot gives up.
/// </summary>
internal struct Type05LowGrabWatch
{
    /// <summary>The robot is at the goal within this.</summary>
    private const float ArriveMetres = 0.3048f;

    /// <summary>A walk to one goal taking longer than this fails that goal.</summary>
    private const double WalkSeconds = 6;

    private const float MovedMetres = 0.1f;

    private Type05LowMode _mode;
    private bool _walking;
    private double _walkAt;
    private bool _waited;
    private double _waitAt;

    internal Type05Point Goal { get; private set; }

    /// <summary>A new goal or mode starts a new walk; the wait already spent is kept.</summary>
    internal void Aim(Type05LowMode mode, Type05Point goal)
    {
        if (mode != _mode || Type05Point.Distance(goal, Goal) > MovedMetres)
        {
            _walking = false;
        }
        _mode = mode;
        Goal = goal;
    }

    /// <summary>
    /// Walks while away from the goal, failing the goal when the walk takes too long; at the goal
    /// waits, and gives up once the time waited since first arriving reaches the watch time.
    /// </summary>
    internal Type05LowStep Step(float distance, double now, float watchSeconds)
    {
        if (distance > ArriveMetres)
        {
            if (!_walking)
            {
                _walking = true;
                _walkAt = now;
            }
            if (now - _walkAt <= WalkSeconds)
            {
                return Type05LowStep.Walk;
            }
            _walking = false;
            return Type05LowStep.Failed;
        }
        _walking = false;
        if (!_waited)
        {
            _waited = true;
            _waitAt = now;
        }
        return now - _waitAt >= watchSeconds ? Type05LowStep.GaveUp : Type05LowStep.Wait;
    }

    internal void Grabbed()
    {
        _walking = false;
        _waited = false;
    }

    internal void StopWatch()
    {
        Grabbed();
        _mode = Type05LowMode.None;
    }
}
