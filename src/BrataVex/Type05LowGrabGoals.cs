using System;

namespace BrataVex;

/// <summary>
/// Where the robot stands for a low grab, and the goal points that failed, held for a while so
/// they are not tried again at once.
/// </summary>
internal struct Type05LowGrabGoals
{
    /// <summary>An approach stands this far from the feet, within the arm's reach.</summary>
    private const float ApproachMetres = 1f;

    /// <summary>A post, where the robot waits for the target to come out, stands this far.</summary>
    private const float PostMetres = 2.5f;

    private const float SnapShift = 0.5f;

    /// <summary>Goal points within this of the failed point count as the failed point.</summary>
    private const float FailedMetres = 0.5f;

    private const double FailedSeconds = 10;

    private int _slot;
    private ulong _clientId;
    private Type05LowMode _mode;

    internal Type05Point Goal { get; private set; }

    internal Type05Point FailedPoint { get; private set; }

    internal double FailedUntil { get; private set; }

    /// <summary>
    /// Keeps the goal while it still serves the target; otherwise takes the nearest point by route
    /// around the feet from which the arm reaches them along a clear floor line (an approach),
    /// else the nearest reachable point further out to wait at (a post).
    /// </summary>
    internal Type05LowMode Find(IType05SearchWorld world, int slot, ulong clientId, Type05Point robot, Type05Point victim, double now)
    {
        if (slot != _slot || clientId != _clientId)
        {
            _slot = slot;
            _clientId = clientId;
            _mode = Type05LowMode.None;
            FailedUntil = double.NegativeInfinity;
        }
        if (_mode != Type05LowMode.None && !Failed(Goal, now) && Serves(world, _mode, Goal, victim))
        {
            return _mode;
        }
        _mode = Best(world, Type05LowMode.Approach, robot, victim, now) ? Type05LowMode.Approach
            : Best(world, Type05LowMode.Post, robot, victim, now) ? Type05LowMode.Post
            : Type05LowMode.None;
        return _mode;
    }

    /// <summary>Marks the current goal as failed.</summary>
    internal void Fail(double now)
    {
        FailedPoint = Goal;
        FailedUntil = now + FailedSeconds;
        _mode = Type05LowMode.None;
    }

    /// <summary>Whether the failed point is still held at <paramref name="now"/>.</summary>
    internal bool Remembers(double now)
    {
        return now < FailedUntil;
    }

    private bool Best(IType05SearchWorld world, Type05LowMode mode, Type05Point robot, Type05Point victim, double now)
    {
        float ring = mode == Type05LowMode.Approach ? ApproachMetres : PostMetres;
        float best = float.PositiveInfinity;
        for (int i = 0; i < 8; i++)
        {
            float angle = i * MathF.PI / 4f;
            var wanted = new Type05Point(victim.X + MathF.Sin(angle) * ring, victim.Y, victim.Z + MathF.Cos(angle) * ring);
            if (world.Admit(wanted, ring, SnapShift, Type05LowGrabRules.GrabRise, out Type05Point point) == Type05LeadReject.None
                && !Failed(point, now) && Serves(world, mode, point, victim)
                && world.PathLength(robot, point, out float metres) && metres < best)
            {
                best = metres;
                Goal = point;
            }
        }
        return best < float.PositiveInfinity;
    }

    private bool Failed(Type05Point point, double now)
    {
        return Remembers(now) && Type05Point.Distance(point, FailedPoint) <= FailedMetres;
    }

    private static bool Serves(IType05SearchWorld world, Type05LowMode mode, Type05Point point, Type05Point victim)
    {
        return mode == Type05LowMode.Approach
            ? Type05LowGrabRules.LowReach(point, victim) && Type05LowGrabRules.LineClear(world, point, victim)
            : Type05Point.PlanarDistance(point, victim) <= PostMetres + SnapShift;
    }
}
