using System;
using System.Collections.Generic;
using static BrataVex.Type05HuntTuning;

namespace BrataVex;

/// <summary>
/// The search tactics: ranks leads around the search point (flanks, intercepts, branches,
/// predictions, hiding places, adjacent areas), hands them out in order, and keeps the watch
/// that holds a spot when no lead is left.
/// </summary>
internal sealed class Type05SearchPlan
{
    private const float InterceptMetres = 6f;
    private const float FlankMetres = 4f;
    private const double PredictSeconds = 3;
    private const float SpotMetres = 3f;
    private const float CoverMetres = 8f;
    private const float HideReach = 15f;
    private const float OriginMetres = 2f;
    private const float DuplicateMetres = 1.5f;
    /// <summary>Score lost per metre from the search point.</summary>
    private const float DistanceCost = 0.05f;
    private const float FallbackMin = 2f;
    private const float FallbackMax = 8f;
    private const int FallbackTries = 6;
    private const float InspectMetres = 8f;
    /// <summary>Samples and looks are raised off the floor to a crouching player's height.</summary>
    private const float SampleRise = 0.5f;
    private const float LookRise = 1f;
    /// <summary>Hiding rays: the roof ray as the catch's cover probe, side rays at knee height.</summary>
    private const float RoofStart = 0.1016f;
    private const float RoofReach = 2.0984f;
    private const float SideHeight = 0.508f;
    private const float SideReach = 1.016f;
    /// <summary>The watch walk's arrival radius.</summary>
    private const float WatchArrive = 0.762f;
    private const double WatchSeconds = 6;
    private const float WatchTurnDegrees = 30f;
    private const double LeadLidarChance = 0.5;

    private static readonly float ArriveMetres = Type05BodyTuning.Metres(SearchArrivalUnits);

    private readonly IType05SearchWorld _world;
    private readonly Type05SearchMemory _memory;
    private readonly List<Type05Lead> _considered = new List<Type05Lead>(32);
    /// <summary>Admitted leads by rank; those before _taken are handed out.</summary>
    private readonly List<Type05Lead> _queue = new List<Type05Lead>(32);
    /// <summary>Points whose approach failed during this search.</summary>
    private readonly List<Type05Point> _failed = new List<Type05Point>(8);
    private readonly int[] _areas = new int[8];
    private readonly Type05Cover[] _covers = new Type05Cover[8];
    private int _taken;
    private bool _useMemory;
    private bool _watchUsed;
    private Type05Point _origin;

    /// <summary>The personality gives the plan nothing to read yet, so only the world and memory are kept.</summary>
    internal Type05SearchPlan(IType05SearchWorld world, Type05SearchMemory memory, Type05Personality personality)
    {
        _world = world;
        _memory = memory;
    }

    /// <summary>Leads not yet handed out.</summary>
    internal int QueueCount => _queue.Count - _taken;

    internal int ConsideredCount => _considered.Count;

    internal int AdmittedCount { get; private set; }

    internal bool Watching { get; private set; }

    internal Type05Point WatchPoint { get; private set; }

    internal Type05Point WatchLook { get; private set; }

    internal double WatchUntil { get; private set; }

    /// <summary>A lead is scanned on request, or by chance.</summary>
    internal static bool LidarRequested(bool forced, double roll)
    {
        return forced || roll < LeadLidarChance;
    }

    internal static bool LidarRuns(bool requested, bool scan, bool searchLidar, bool scanActive)
    {
        return requested && scan && searchLidar && !scanActive;
    }

    /// <summary>How long a walk of <paramref name="metres"/> may take before it counts as failed.</summary>
    internal static double ApproachSeconds(float metres, float walkSpeed)
    {
        return Type05Gait.ApproachDeadline(metres, walkSpeed);
    }

    internal void Begin()
    {
        Clear();
    }

    /// <summary>
    /// Considers leads around the origin, admits those that snap to the NavMesh and are new,
    /// scores them by kind, hiding, memory and distance, and queues the admitted ones by score.
    /// The escape heading is the target's observed motion when predictive, else away from the
    /// robot.
    /// </summary>
    internal void Plan(in Type05SearchInput input)
    {
        _considered.Clear();
        _queue.Clear();
        _taken = 0;
        _watchUsed = false;
        _useMemory = input.SearchMemory;
        _origin = input.Origin;
        Type05Point origin = input.Origin;
        bool moving = _memory.TryMotion(input.TargetClientId, out float vx, out float vz) && input.PredictiveSearch
            && input.Now - _memory.ObservationTime <= LongestSeconds;
        float dx = moving ? vx : origin.X - input.Robot.X, dz = moving ? vz : origin.Z - input.Robot.Z;
        if (!Unit(ref dx, ref dz))
        {
            dx = input.ForwardX;
            dz = input.ForwardZ;
            Unit(ref dx, ref dz);
        }
        Consider(in input, Type05LeadKind.Intercept, Offset(origin, dx, dz, InterceptMetres), 3f, -1);
        Consider(in input, Type05LeadKind.Flank, Offset(origin, -dz, dx, FlankMetres), 2f, -1);
        Consider(in input, Type05LeadKind.Flank, Offset(origin, dz, -dx, FlankMetres), 2f, -1);
        if (moving)
        {
            double seconds = Math.Min(PredictSeconds, input.Now - _memory.ObservationTime);
            Consider(in input, Type05LeadKind.Prediction, Offset(_memory.ObservationPoint, vx, vz, (float)seconds), 3f, -1);
        }
        int area = _world.NearestArea(origin, Type05SearchMemory.AreaReach, Type05SearchMemory.AreaRise);
        int count = area < 0 ? 0 : _world.Neighbours(area, _areas);
        for (int i = 0; i < count; i++)
        {
            Type05Point point = _world.AreaPoint(_areas[i]);
            bool ahead = (point.X - origin.X) * dx + (point.Z - origin.Z) * dz > 0f;
            Consider(in input, ahead ? Type05LeadKind.Branch : Type05LeadKind.Adjacent, point, ahead ? 2f : 1f, _areas[i]);
        }
        if (input.HidingMemory)
        {
            foreach (Type05SearchMemory.Mark mark in _memory.Marks)
            {
                if (mark.Kind == Type05SearchMemory.MarkKind.Hide && input.Now - mark.Time < Type05SearchMemory.MemorySeconds
                    && Type05Point.Distance(mark.Point, origin) <= HideReach)
                {
                    Consider(in input, Type05LeadKind.HidingArea, mark.Point, mark.Client == input.TargetClientId ? 3f : 2f, mark.Area);
                }
            }
        }
        count = _world.Covers(origin, CoverMetres, _covers);
        for (int i = 0; i < count; i++)
        {
            Consider(in input, Type05LeadKind.PropCover, _covers[i].Point, 1.5f, -1, true, _covers[i].Focus);
        }
        for (int i = 0; i < 8; i++)
        {
            float angle = i * MathF.PI / 4f;
            Consider(in input, Type05LeadKind.HidingSpot, Offset(origin, MathF.Sin(angle), MathF.Cos(angle), SpotMetres), 1f, -1);
        }
        foreach (Type05Lead lead in _considered)
        {
            if (lead.Admitted)
            {
                _queue.Add(lead);
            }
        }
        _queue.Sort((a, b) => a.Score != b.Score ? b.Score.CompareTo(a.Score) : a.Order.CompareTo(b.Order));
        AdmittedCount = _queue.Count;
        for (int i = 0; i < _queue.Count; i++)
        {
            Type05Lead lead = _queue[i];
            lead.Rank = i + 1;
            _queue[i] = lead;
            _considered[lead.Order] = lead;
        }
    }

    internal int KindCount(Type05LeadKind kind)
    {
        int count = 0;
        foreach (Type05Lead lead in _considered)
        {
            if (lead.Kind == kind)
            {
                count++;
            }
        }
        return count;
    }

    internal Type05Lead GetConsidered(int index)
    {
        return _considered[index];
    }

    /// <summary>The best lead not yet handed out, skipping those near a point that failed since.</summary>
    internal bool NextLead(double now, out Type05Lead lead)
    {
        while (_taken < _queue.Count)
        {
            lead = _queue[_taken++];
            if (!Avoided(lead.Point, _useMemory, now))
            {
                return true;
            }
        }
        lead = default;
        return false;
    }

    /// <summary>A generated point to walk to when no ranked lead is left.</summary>
    internal void Fallback(in Type05SearchInput input, Type05Point origin, Random random, out Type05Point point)
    {
        for (int i = 0; i < FallbackTries; i++)
        {
            double angle = random.NextDouble() * 2.0 * Math.PI;
            float metres = FallbackMin + (FallbackMax - FallbackMin) * (float)random.NextDouble();
            Type05Point wanted = Offset(origin, (float)Math.Sin(angle), (float)Math.Cos(angle), metres);
            if (Admit(wanted, out point) == Type05LeadReject.None && Type05Point.Distance(point, input.Robot) >= ArriveMetres
                && !Avoided(point, input.SearchMemory, input.Now))
            {
                return;
            }
        }
        point = origin;
    }

    internal Type05LeadReject Walkable(Type05Point robot, Type05Point point, out float metres)
    {
        return _world.PathLength(robot, point, out metres) ? Type05LeadReject.None : Type05LeadReject.NoRoute;
    }

    /// <summary>
    /// The point is avoided for the rest of the search. It is remembered beyond it only when asked
    /// and when the walk did not merely run out of time.
    /// </summary>
    internal void ApproachFailed(Type05Point point, bool remember, bool deadline, double now)
    {
        _failed.Add(point);
        if (remember && !deadline)
        {
            _memory.Failed(_world, point, now);
        }
    }

    /// <summary>
    /// Records what the robot saw from <paramref name="point"/>; returns the visible samples. A
    /// ring of samples around the point is remembered as seen where in view, and queued leads in
    /// view within sight range are dropped.
    /// </summary>
    internal int RecordInspection(in Type05SearchInput input, Type05Point point, float sightRange, out int blocked)
    {
        int visible = 0;
        blocked = 0;
        float ring = Math.Min(sightRange, InspectMetres) * 0.5f;
        for (int i = 0; i < 8; i++)
        {
            float angle = i * MathF.PI / 4f;
            Type05Point sample = Offset(point, MathF.Sin(angle), MathF.Cos(angle), ring);
            if (_world.Clear(input.Eye, Lift(sample, SampleRise)))
            {
                visible++;
                _memory.Seen(_world, sample, input.Now);
            }
            else
            {
                blocked++;
            }
        }
        for (int i = _taken; i < _queue.Count; i++)
        {
            Type05Point lead = _queue[i].Point;
            if (Type05Point.Distance(input.Eye, lead) > sightRange)
            {
                continue;
            }
            if (_world.Clear(input.Eye, Lift(lead, SampleRise)))
            {
                visible++;
                _queue.RemoveAt(i--);
            }
            else
            {
                blocked++;
            }
        }
        return visible;
    }

    /// <summary>
    /// The watch, taken once per plan: from where the robot stands when it sees the best lead,
    /// else from the search point, the robot watches that lead until the watch time or the search
    /// runs out.
    /// </summary>
    internal Type05WatchStep WatchStep(in Type05SearchInput input)
    {
        if (!Watching)
        {
            if (_watchUsed || !ChooseWatch(in input))
            {
                return Type05WatchStep.None;
            }
        }
        else if (input.Now >= WatchUntil)
        {
            Watching = false;
            return Type05WatchStep.None;
        }
        if (Type05Point.PlanarDistance(input.Robot, WatchPoint) > WatchArrive)
        {
            return Type05WatchStep.Walk;
        }
        float angle = Type05Point.PlanarAngle(input.ForwardX, input.ForwardZ, WatchLook.X - input.Robot.X, WatchLook.Z - input.Robot.Z);
        return angle > WatchTurnDegrees ? Type05WatchStep.Turn : Type05WatchStep.Hold;
    }

    internal void CancelWatch()
    {
        Watching = false;
    }

    internal void Clear()
    {
        _considered.Clear();
        _queue.Clear();
        _failed.Clear();
        _taken = 0;
        AdmittedCount = 0;
        Watching = false;
        _watchUsed = false;
    }

    private bool ChooseWatch(in Type05SearchInput input)
    {
        _watchUsed = true;
        int best = -1;
        for (int i = 0; i < _considered.Count; i++)
        {
            Type05Lead lead = _considered[i];
            if (lead.Admitted && Type05Point.Distance(lead.Point, _origin) > ArriveMetres && (best < 0 || lead.Score > _considered[best].Score))
            {
                best = i;
            }
        }
        WatchUntil = Math.Min(input.Now + WatchSeconds, input.SearchUntil);
        if (best < 0 || WatchUntil <= input.Now)
        {
            return false;
        }
        WatchLook = Lift(_considered[best].Point, LookRise);
        WatchPoint = _world.Clear(input.Eye, WatchLook) ? input.Robot : _origin;
        Watching = true;
        return true;
    }

    private void Consider(in Type05SearchInput input, Type05LeadKind kind, Type05Point wanted, float score, int area, bool hasFocus = false, Type05Point focus = default)
    {
        var lead = new Type05Lead { Kind = kind, Point = wanted, HasFocus = hasFocus, Focus = focus, Order = _considered.Count };
        lead.Reject = Admit(wanted, out Type05Point point);
        if (lead.Reject == Type05LeadReject.None)
        {
            lead.Point = point;
            if (kind == Type05LeadKind.HidingSpot)
            {
                lead.HasHide = true;
                lead.Hide = HideOf(_world.HideRays(point, RoofStart, RoofReach, SideHeight, SideReach));
                score += lead.Hide switch { Type05HideKind.Under => 1f, Type05HideKind.Corner => 0.75f, Type05HideKind.Covered => 0.5f, _ => 0f };
            }
            lead.Reject = Refusal(in input, lead);
            if (input.SearchMemory)
            {
                score += _memory.Weight(point, area, input.Now);
            }
        }
        lead.Score = score - DistanceCost * Type05Point.Distance(lead.Point, input.Origin);
        lead.Admitted = lead.Reject == Type05LeadReject.None;
        _considered.Add(lead);
    }

    private Type05LeadReject Refusal(in Type05SearchInput input, in Type05Lead lead)
    {
        if (lead.HasHide && lead.Hide == Type05HideKind.Open)
        {
            return Type05LeadReject.NoFit;
        }
        if (Type05Point.Distance(lead.Point, input.Origin) < OriginMetres)
        {
            return Type05LeadReject.Origin;
        }
        if (Type05Point.Distance(lead.Point, input.Robot) < ArriveMetres)
        {
            return Type05LeadReject.Near;
        }
        foreach (Type05Lead other in _considered)
        {
            if (other.Admitted && Type05Point.Distance(other.Point, lead.Point) < DuplicateMetres)
            {
                return Type05LeadReject.Duplicate;
            }
        }
        return Avoided(lead.Point, input.SearchMemory, input.Now) ? Type05LeadReject.Penalty : Type05LeadReject.None;
    }

    private bool Avoided(Type05Point point, bool memory, double now)
    {
        foreach (Type05Point failed in _failed)
        {
            if (Type05Point.Distance(failed, point) <= Type05SearchMemory.MarkMetres)
            {
                return true;
            }
        }
        return memory && _memory.Avoids(point, now);
    }

    private Type05LeadReject Admit(Type05Point wanted, out Type05Point point)
    {
        return _world.Admit(wanted, Type05BodyTuning.Metres(SnapRadiusUnits), Type05BodyTuning.Metres(SnapShiftUnits), Type05BodyTuning.Metres(SnapRiseUnits), out point);
    }

    /// <summary>
    /// Reads <see cref="IType05SearchWorld.HideRays"/>: a roof makes Under, two blocked sides at
    /// right angles a Corner, any blocked side Covered.
    /// </summary>
    private static Type05HideKind HideOf(int rays)
    {
        if ((rays & 1) != 0)
        {
            return Type05HideKind.Under;
        }
        int sides = rays >> 1;
        for (int i = 0; i < 8; i++)
        {
            if ((sides >> i & 1) != 0 && (sides >> (i + 2) % 8 & 1) != 0)
            {
                return Type05HideKind.Corner;
            }
        }
        return sides != 0 ? Type05HideKind.Covered : Type05HideKind.Open;
    }

    private static bool Unit(ref float x, ref float z)
    {
        float length = MathF.Sqrt(x * x + z * z);
        if (length < 1e-4f)
        {
            return false;
        }
        x /= length;
        z /= length;
        return true;
    }

    private static Type05Point Offset(Type05Point from, float x, float z, float metres)
    {
        return new Type05Point(from.X + x * metres, from.Y, from.Z + z * metres);
    }

    private static Type05Point Lift(Type05Point point, float metres)
    {
        return new Type05Point(point.X, point.Y + metres, point.Z);
    }
}
