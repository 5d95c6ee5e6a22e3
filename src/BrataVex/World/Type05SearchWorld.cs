/*
 * Answers spatial questions for one robot's search rules from Unity's NavMesh and physics: which
 * AI node lies nearest a point, which nodes neighbour a node, whether a wanted point fits the
 * NavMesh, how long a route is, what geometry surrounds a spot, which props offer a hiding point,
 * and whether a straight line is unobstructed. An area is an index into the allAINodes array of
 * the agent's EnemyAI, fetched anew on each access, so an index means the same node only while
 * that array is unchanged. Route and neighbour queries reuse one NavMeshPath, one corner buffer
 * and one distance buffer, so each call overwrites what the last one left there.
 */
using System;
using UnityEngine;
using UnityEngine.AI;

namespace BrataVex.World;

/// <summary>
/// The facility as the search rules see it, answered from the NavMesh and physics around one
/// robot. Its areas are the level's AI nodes.
/// </summary>
internal sealed class Type05SearchWorld : IType05SearchWorld
{
    /// <summary>How far a start point may lie off the NavMesh, as the robot's own routes allow.</summary>
    private static readonly float StartSnap = Type05BodyTuning.Metres(64f);
    /// <summary>Nodes this near, within a storey, joined by a route no longer than this factor, neighbour each other.</summary>
    private const float NeighbourReach = 12f;
    /// <summary>
    /// Largest height difference, in metres, between two nodes that still count as neighbours on
    /// one storey.
    /// </summary>
    private const float NeighbourRise = 2.5f;
    /// <summary>
    /// A route between neighbours may be at most this times their planar distance plus one metre;
    /// nodes 8 m apart allow a route of up to 13 m.
    /// </summary>
    private const float NeighbourDetour = 1.5f;
    /// <summary>Colliders of this size are props a player can hide behind; walls and floors are larger.</summary>
    private const float PropMinHeight = 0.3f;
    /// <summary>
    /// Colliders taller than this are taken as walls rather than cover.
    /// </summary>
    private const float PropMaxHeight = 2.2f;
    /// <summary>
    /// Compared with the larger of a collider's X and Z sizes.
    /// </summary>
    private const float PropMaxWidth = 3f;
    /// <summary>
    /// Distance beyond a prop's half width at which its hiding point is placed, and also the radius
    /// within which that point must find the NavMesh.
    /// </summary>
    private const float CoverGap = 0.6f;

    /// <summary>
    /// Supplies the NavMesh area mask for every NavMesh query and the EnemyAI that holds the
    /// level's nodes.
    /// </summary>
    private readonly NavMeshAgent _agent;
    private readonly NavMeshPath _path = new NavMeshPath();
    /// <summary>
    /// GetCornersNonAlloc copies at most this many corners, so a route with more corners is
    /// measured over the first 64 only.
    /// </summary>
    private readonly Vector3[] _corners = new Vector3[64];
    /// <summary>
    /// OverlapSphereNonAlloc fills at most 32 colliders, so Covers looks at no more than 32 props
    /// per call.
    /// </summary>
    private readonly Collider[] _hits = new Collider[32];
    /// <summary>
    /// Planar distances kept in step with the indices Neighbours writes, sorted nearest first; its
    /// length caps a neighbour list at 16.
    /// </summary>
    private readonly float[] _spans = new float[16];

    internal Type05SearchWorld(NavMeshAgent agent, ulong robotId)
    {
        _agent = agent;
    }

    /// <summary>
    /// The layer mask used by every ray, sphere and line query below.
    /// </summary>
    private static int Mask => StartOfRound.Instance.collidersAndRoomMaskAndDefault;

    /// <summary>
    /// Null when the agent's GameObject has no EnemyAI component.
    /// </summary>
    private GameObject[] Nodes
    {
        get
        {
            EnemyAI ai = _agent.GetComponent<EnemyAI>();
            return ai != null ? ai.allAINodes : null;
        }
    }

    /// <summary>
    /// Returns the node with the smallest planar distance to the point, no further than radius and
    /// within maxRise in height, or -1 when none qualifies or there are no nodes; with `&lt;=`, a
    /// later node at an equal distance replaces an earlier one. With radius 10 and nodes 4 m and 6
    /// m away, the 4 m node wins.
    /// </summary>
    public int NearestArea(Type05Point point, float radius, float maxRise)
    {
        GameObject[] nodes = Nodes;
        int best = -1;
        float bestMetres = radius;
        for (int i = 0; nodes != null && i < nodes.Length; i++)
        {
            if (nodes[i] == null)
            {
                continue;
            }
            Type05Point node = ToPoint(nodes[i].transform.position);
            float metres = Type05Point.PlanarDistance(node, point);
            if (Math.Abs(node.Y - point.Y) <= maxRise && metres <= bestMetres)
            {
                best = i;
                bestMetres = metres;
            }
        }
        return best;
    }

    public Type05Point AreaPoint(int area)
    {
        // The area must be a valid index into the current node array.
        return ToPoint(Nodes[area].transform.position);
    }

    /// <summary>The nearest nodes first, each joined to the area by a route with little detour.</summary>
    public int Neighbours(int area, int[] into)
    {
        GameObject[] nodes = Nodes;
        Type05Point from = AreaPoint(area);
        int count = 0;
        // The list can hold no more than the caller's array or the distance buffer allows.
        int room = Math.Min(into.Length, _spans.Length);
        for (int i = 0; i < nodes.Length; i++)
        {
            if (i == area || nodes[i] == null)
            {
                continue;
            }
            Type05Point to = ToPoint(nodes[i].transform.position);
            float metres = Type05Point.PlanarDistance(from, to);
            // Cheap tests come first and the path query last: a node is dropped when it is too
            // far, too high or low, when the list is full and it is no nearer than the current
            // farthest entry, when no complete route exists, or when the route detours too much.
            // Nodes 10 m apart with a 16.5 m route fail, since the limit is 1.5 × 10 + 1 = 16.
            if (metres > NeighbourReach || Math.Abs(to.Y - from.Y) > NeighbourRise
                || count == room && metres >= _spans[count - 1]
                || !PathLength(from, to, out float route) || route > NeighbourDetour * metres + 1f)
            {
                continue;
            }
            // Insertion sort: when the list is full, the new node starts at the last slot and so
            // replaces the farthest entry.
            int slot = Math.Min(count, room - 1);
            // Each entry farther than the new node moves one slot back, keeping both arrays sorted
            // nearest first.
            while (slot > 0 && _spans[slot - 1] > metres)
            {
                _spans[slot] = _spans[slot - 1];
                into[slot] = into[slot - 1];
                slot--;
            }
            _spans[slot] = metres;
            into[slot] = i;
            count = Math.Min(count + 1, room);
        }
        return count;
    }

    /// <summary>
    /// Returns NoSnap, with snapped left equal to wanted, when no NavMesh lies within radius;
    /// NoFit, with snapped set to the NavMesh point, when that point moved more than maxShift
    /// across or maxRise up or down; otherwise None.
    /// </summary>
    public Type05LeadReject Admit(Type05Point wanted, float radius, float maxShift, float maxRise, out Type05Point snapped)
    {
        snapped = wanted;
        if (!NavMesh.SamplePosition(ToVector(wanted), out NavMeshHit hit, radius, _agent.areaMask))
        {
            return Type05LeadReject.NoSnap;
        }
        snapped = ToPoint(hit.position);
        return Type05Point.PlanarDistance(wanted, snapped) > maxShift || Math.Abs(snapped.Y - wanted.Y) > maxRise
            ? Type05LeadReject.NoFit
            : Type05LeadReject.None;
    }

    /// <summary>The length of a complete route from the start, snapped to the NavMesh, to the goal.</summary>
    public bool PathLength(Type05Point from, Type05Point to, out float metres)
    {
        metres = 0f;
        int mask = _agent.areaMask;
        if (!NavMesh.SamplePosition(ToVector(from), out NavMeshHit start, StartSnap, mask)
            || !NavMesh.CalculatePath(start.position, ToVector(to), mask, _path)
            || _path.status != NavMeshPathStatus.PathComplete)
        {
            return false;
        }
        int count = _path.GetCornersNonAlloc(_corners);
        for (int i = 1; i < count; i++)
        {
            metres += Vector3.Distance(_corners[i - 1], _corners[i]);
        }
        return true;
    }

    /// <summary>
    /// Bit 0 is set when a ray cast upward from upStart above the point hits something within
    /// upLength. Bits 1 to 8 are set by eight level rays cast at sideHeight, 45° apart, starting
    /// toward +Z and turning toward +X. A hit above plus a hit toward +X (i = 2) gives 1 | 8 = 9.
    /// </summary>
    public int HideRays(Type05Point point, float upStart, float upLength, float sideHeight, float sideLength)
    {
        Vector3 foot = ToVector(point);
        int rays = Physics.Raycast(foot + Vector3.up * upStart, Vector3.up, upLength, Mask, QueryTriggerInteraction.Ignore) ? 1 : 0;
        for (int i = 0; i < 8; i++)
        {
            float angle = i * Mathf.PI / 4f;
            if (Physics.Raycast(foot + Vector3.up * sideHeight, new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)), sideLength, Mask, QueryTriggerInteraction.Ignore))
            {
                rays |= 2 << i;
            }
        }
        return rays;
    }

    /// <summary>Props around the origin, each with a NavMesh point on its far side from the origin.</summary>
    public int Covers(Type05Point origin, float radius, Type05Cover[] into)
    {
        Vector3 centre = ToVector(origin);
        int hits = Physics.OverlapSphereNonAlloc(centre, radius, _hits, Mask, QueryTriggerInteraction.Ignore);
        int count = 0;
        for (int i = 0; i < hits && count < into.Length; i++)
        {
            Collider prop = _hits[i];
            if (prop.transform.IsChildOf(_agent.transform))
            {
                continue;
            }
            Bounds bounds = prop.bounds;
            Vector3 away = bounds.center - centre;
            away.y = 0f;
            float width = Mathf.Max(bounds.size.x, bounds.size.z);
            if (bounds.size.y < PropMinHeight || bounds.size.y > PropMaxHeight || width > PropMaxWidth || away.sqrMagnitude < 1e-4f)
            {
                continue;
            }
            Vector3 behind = bounds.center + away.normalized * (width * 0.5f + CoverGap);
            behind.y = bounds.min.y;
            if (NavMesh.SamplePosition(behind, out NavMeshHit hit, CoverGap, _agent.areaMask))
            {
                into[count++] = new Type05Cover { Point = ToPoint(hit.position), Focus = ToPoint(bounds.center) };
            }
        }
        return count;
    }

    /// <summary>
    /// True when no collider in Mask lies on the segment; trigger colliders are ignored.
    /// </summary>
    public bool Clear(Type05Point from, Type05Point to)
    {
        return !Physics.Linecast(ToVector(from), ToVector(to), Mask, QueryTriggerInteraction.Ignore);
    }

    private static Type05Point ToPoint(Vector3 v)
    {
        return new Type05Point(v.x, v.y, v.z);
    }

    private static Vector3 ToVector(Type05Point p)
    {
        return new Vector3(p.X, p.Y, p.Z);
    }
}
