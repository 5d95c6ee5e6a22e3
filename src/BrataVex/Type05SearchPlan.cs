using System;

namespace BrataVex;

/// <summary>
/// The search tactics: ranks leads around the search point (flanks, intercepts, branches,
/// predictions, hiding places, adjacent areas), hands them out in order, and keeps the watch
/// that holds a spot when no lead is left.
/// </summary>
internal sealed class Type05SearchPlan
{
    private readonly IType05SearchWorld _world;
    private readonly Type05SearchMemory _memory;
    private readonly Type05Personality _personality;

    internal Type05SearchPlan(IType05SearchWorld world, Type05SearchMemory memory, Type05Personality personality)
    {
        _world = world;
        _memory = memory;
        _personality = personality;
    }

    /// <summary>Leads not yet handed out.</summary>
    internal int QueueCount { get; private set; }

    internal int ConsideredCount { get; private set; }

    internal int AdmittedCount { get; private set; }

    internal bool Watching { get; private set; }

    internal Type05Point WatchPoint { get; private set; }

    internal Type05Point WatchLook { get; private set; }

    internal double WatchUntil { get; private set; }

    internal static bool LidarRequested(bool forced, double roll)
    {
        throw new NotImplementedException();
    }

    internal static bool LidarRuns(bool requested, bool scan, bool searchLidar, bool scanActive)
    {
        throw new NotImplementedException();
    }

    /// <summary>How long a walk of <paramref name="metres"/> may take before it counts as failed.</summary>
    internal static double ApproachSeconds(float metres, float walkSpeed)
    {
        throw new NotImplementedException();
    }

    internal void Begin()
    {
        throw new NotImplementedException();
    }

    internal void Plan(in Type05SearchInput input)
    {
        throw new NotImplementedException();
    }

    internal int KindCount(Type05LeadKind kind)
    {
        throw new NotImplementedException();
    }

    internal Type05Lead GetConsidered(int index)
    {
        throw new NotImplementedException();
    }

    internal bool NextLead(double now, out Type05Lead lead)
    {
        throw new NotImplementedException();
    }

    /// <summary>A generated point to walk to when no ranked lead is left.</summary>
    internal void Fallback(in Type05SearchInput input, Type05Point origin, Random random, out Type05Point point)
    {
        throw new NotImplementedException();
    }

    internal Type05LeadReject Walkable(Type05Point robot, Type05Point point, out float metres)
    {
        throw new NotImplementedException();
    }

    internal void ApproachFailed(Type05Point point, bool remember, bool deadline, double now)
    {
        throw new NotImplementedException();
    }

    /// <summary>Records what the robot saw from <paramref name="point"/>; returns the visible samples.</summary>
    internal int RecordInspection(in Type05SearchInput input, Type05Point point, float sightRange, out int blocked)
    {
        throw new NotImplementedException();
    }

    internal Type05WatchStep WatchStep(in Type05SearchInput input)
    {
        throw new NotImplementedException();
    }

    internal void CancelWatch()
    {
        throw new NotImplementedException();
    }

    internal void Clear()
    {
        throw new NotImplementedException();
    }
}
