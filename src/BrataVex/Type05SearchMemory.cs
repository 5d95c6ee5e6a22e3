using System;
using System.Collections.Generic;
using static BrataVex.Type05HuntTuning;

namespace BrataVex;

/// <summary>
/// What the robot remembers between searches: the last observation of a player, and the
/// evidence and failed points that weigh the search leads.
/// </summary>
internal sealed class Type05SearchMemory
{
    /// <summary>Marks older than this are forgotten.</summary>
    internal const double MemorySeconds = 180;

    /// <summary>A failed point keeps leads away this long.</summary>
    internal const double FailedSeconds = 60;

    /// <summary>Marks this near a point weigh it; marks of one kind this near merge.</summary>
    internal const float MarkMetres = 3f;

    private const float MergeMetres = 1f;
    private const int MaxMarks = 48;

    /// <summary>The area a mark is filed under: the nearest one within reach and a storey.</summary>
    internal const float AreaReach = 10f;
    internal const float AreaRise = 2.5f;

    private readonly List<Mark> _marks = new List<Mark>(MaxMarks);
    private Type05Point _motionPoint;
    private double _motionAt;
    private bool _hasMotion;
    private float _vx;
    private float _vz;

    internal enum MarkKind : byte
    {
        Evidence,
        Failed,
        Seen,
        Hide
    }

    internal struct Mark
    {
        public MarkKind Kind;
        public Type05Point Point;
        public int Area;
        public float Weight;
        public double Time;
        public ulong Client;
    }

    internal bool HasObservation { get; private set; }

    internal Type05Point ObservationPoint { get; private set; }

    internal double ObservationTime { get; private set; }

    internal int ObservedSlot { get; private set; } = -1;

    internal ulong ObservedClient { get; private set; }

    internal IReadOnlyList<Mark> Marks => _marks;

    /// <summary>
    /// Evidence of a player at a point: a sighting weighs 1, a verify 0.8, a sound its loudness,
    /// halved while extra noises make sounds common.
    /// </summary>
    internal void Observe(IType05SearchWorld world, Type05Point point, Type05Certainty certainty, float loudness, bool extraNoises, double now)
    {
        float weight = certainty switch
        {
            Type05Certainty.Sight => 1f,
            Type05Certainty.Verify => 0.8f,
            _ => Math.Clamp(loudness, 0f, 1f) * (extraNoises ? 0.5f : 1f)
        };
        Add(world, MarkKind.Evidence, point, weight, Type05SearchInput.NoClient, now);
    }

    /// <summary>
    /// The last sighting, with the player's motion sampled over at least a second (faster than a
    /// run counts as a jump and drops the motion), and a crouch remembered as a hiding place.
    /// </summary>
    internal void Sighted(IType05SearchWorld world, int slot, ulong clientId, Type05Point feet, bool crouching, bool hidingMemory, double now)
    {
        if (!HasObservation || slot != ObservedSlot || clientId != ObservedClient)
        {
            _hasMotion = false;
            _motionPoint = feet;
            _motionAt = now;
        }
        else if (now - _motionAt >= ObservationSeconds)
        {
            float seconds = (float)(now - _motionAt);
            _vx = (feet.X - _motionPoint.X) / seconds;
            _vz = (feet.Z - _motionPoint.Z) / seconds;
            _hasMotion = MathF.Sqrt(_vx * _vx + _vz * _vz) <= Type05BodyTuning.Metres(ObservationMaxSpeedUnits);
            _motionPoint = feet;
            _motionAt = now;
        }
        HasObservation = true;
        ObservationPoint = feet;
        ObservationTime = now;
        ObservedSlot = slot;
        ObservedClient = clientId;
        if (crouching && hidingMemory)
        {
            Add(world, MarkKind.Hide, feet, 1f, clientId, now);
        }
    }

    internal void Failed(IType05SearchWorld world, Type05Point point, double now)
    {
        Add(world, MarkKind.Failed, point, 1f, Type05SearchInput.NoClient, now);
    }

    /// <summary>A point seen empty during an inspection.</summary>
    internal void Seen(IType05SearchWorld world, Type05Point point, double now)
    {
        Add(world, MarkKind.Seen, point, 1f, Type05SearchInput.NoClient, now);
    }

    /// <summary>The observed player's last motion, when it belongs to the client and is known.</summary>
    internal bool TryMotion(ulong clientId, out float vx, out float vz)
    {
        vx = _vx;
        vz = _vz;
        return _hasMotion && HasObservation && clientId == ObservedClient;
    }

    /// <summary>
    /// How strongly memory points at a place: fresh evidence near it or in its area adds, points
    /// seen empty near it take away. Marks fade to nothing over <see cref="MemorySeconds"/>.
    /// </summary>
    internal float Weight(Type05Point point, int area, double now)
    {
        float weight = 0f;
        foreach (Mark mark in _marks)
        {
            float fresh = 1f - (float)((now - mark.Time) / MemorySeconds);
            if (fresh <= 0f)
            {
                continue;
            }
            bool near = Type05Point.Distance(mark.Point, point) <= MarkMetres;
            if (mark.Kind == MarkKind.Evidence && (near || area >= 0 && mark.Area == area))
            {
                weight += mark.Weight * fresh;
            }
            else if (mark.Kind == MarkKind.Seen && near)
            {
                weight -= 0.5f * fresh;
            }
        }
        return weight;
    }

    /// <summary>Whether an approach near the point failed within <see cref="FailedSeconds"/>.</summary>
    internal bool Avoids(Type05Point point, double now)
    {
        foreach (Mark mark in _marks)
        {
            if (mark.Kind == MarkKind.Failed && now - mark.Time < FailedSeconds && Type05Point.Distance(mark.Point, point) <= MarkMetres)
            {
                return true;
            }
        }
        return false;
    }

    internal void Clear()
    {
        _marks.Clear();
        HasObservation = false;
        ObservedSlot = -1;
        ObservedClient = 0;
        _hasMotion = false;
    }

    /// <summary>Merges with a mark of the same kind and client close by; else replaces the oldest when full.</summary>
    private void Add(IType05SearchWorld world, MarkKind kind, Type05Point point, float weight, ulong client, double now)
    {
        for (int i = 0; i < _marks.Count; i++)
        {
            Mark old = _marks[i];
            if (old.Kind == kind && old.Client == client && Type05Point.Distance(old.Point, point) <= MergeMetres)
            {
                old.Point = point;
                old.Weight = Math.Max(weight, old.Weight * (1f - (float)((now - old.Time) / MemorySeconds)));
                old.Time = now;
                _marks[i] = old;
                return;
            }
        }
        var mark = new Mark { Kind = kind, Point = point, Area = world.NearestArea(point, AreaReach, AreaRise), Weight = weight, Time = now, Client = client };
        if (_marks.Count < MaxMarks)
        {
            _marks.Add(mark);
            return;
        }
        int oldest = 0;
        for (int i = 1; i < _marks.Count; i++)
        {
            if (_marks[i].Time < _marks[oldest].Time)
            {
                oldest = i;
            }
        }
        _marks[oldest] = mark;
    }
}
