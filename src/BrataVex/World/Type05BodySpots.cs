using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace BrataVex.World;

/// <summary>
/// Spots for dormant bodies: the level's AI nodes, in an order drawn from the map seed, snapped to
/// the NavMesh, clear of doors and with room for a body of the measured height.
/// </summary>
internal sealed class Type05BodySpots : IType05SpotSource
{
    private const int Probes = 8;
    // How far from a node a wall is looked for, and the gap a body keeps from it.
    private const float WallReach = 3f;
    private const float WallGap = 0.05f;
    // A free-standing body leaves this much to walk around it.
    private const float Walkway = 1f;
    // The overlap test starts this far above the floor, so the floor itself is not counted.
    private const float FloorLift = 0.05f;

    private readonly float _height;
    private readonly float _radius;
    private readonly int _mask;
    private readonly List<Vector3> _nodes = new List<Vector3>();
    private readonly float[] _reach = new float[Probes];
    private readonly Vector3[] _normals = new Vector3[Probes];
    private readonly Collider[] _overlaps = new Collider[1];

    internal Type05BodySpots(GameObject[] nodes, float height, float radius, int seed)
    {
        _height = height;
        _radius = radius;
        _mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        var random = new System.Random(seed);
        foreach (GameObject node in nodes)
        {
            if (node != null)
            {
                _nodes.Insert(random.Next(_nodes.Count + 1), node.transform.position);
            }
        }
        Type05DoorMap.EnsureBuilt();
    }

    /// <summary>Each node gives at most one spot.</summary>
    public bool TryFindSpot(Type05PlacementRule rule, IReadOnlyCollection<int> excludedRooms, out Type05Spot spot)
    {
        for (int i = 0; i < _nodes.Count; i++)
        {
            if (!NavMesh.SamplePosition(_nodes[i], out NavMeshHit hit, 2f, NavMesh.AllAreas))
            {
                continue;
            }
            Vector3 floor = hit.position;
            int room = Type05LevelFacts.TileOf(floor + Vector3.up * (0.5f * _height));
            if (excludedRooms.Contains(room))
            {
                continue;
            }
            Probe(floor);
            if (!(rule == Type05PlacementRule.BackToWall ? BackToWall(floor, out Vector3 at, out float yaw) : FreeStanding(floor, out at, out yaw))
                || !Fits(at) || NearDoor(at))
            {
                continue;
            }
            _nodes.RemoveAt(i);
            spot = new Type05Spot { Position = new Type05Point(at.x, at.y, at.z), Yaw = yaw, Room = room };
            return true;
        }
        spot = default;
        return false;
    }

    private static Vector3 Direction(int probe) => Quaternion.Euler(0f, probe * 360f / Probes, 0f) * Vector3.forward;

    /// <summary>The distance to the nearest wall each way at half the body's height; WallReach where none.</summary>
    private void Probe(Vector3 floor)
    {
        Vector3 from = floor + Vector3.up * (0.5f * _height);
        for (int i = 0; i < Probes; i++)
        {
            bool hit = Physics.Raycast(from, Direction(i), out RaycastHit wall, WallReach, _mask, QueryTriggerInteraction.Ignore);
            _reach[i] = hit ? wall.distance : WallReach;
            _normals[i] = hit ? wall.normal : Vector3.zero;
        }
    }

    /// <summary>Against the nearest wall, facing away from it, at the floor height the NavMesh gives there.</summary>
    private bool BackToWall(Vector3 floor, out Vector3 at, out float yaw)
    {
        int nearest = 0;
        for (int i = 1; i < Probes; i++)
        {
            if (_reach[i] < _reach[nearest]) nearest = i;
        }
        Vector3 normal = new Vector3(_normals[nearest].x, 0f, _normals[nearest].z).normalized;
        at = floor + Direction(nearest) * _reach[nearest] + normal * (_radius + WallGap);
        yaw = Mathf.Atan2(normal.x, normal.z) * Mathf.Rad2Deg;
        if (_reach[nearest] >= WallReach || !NavMesh.SamplePosition(at, out NavMeshHit hit, _radius + Walkway, NavMesh.AllAreas))
        {
            return false;
        }
        at.y = hit.position.y;
        return true;
    }

    /// <summary>On the node itself with a walkway all round, facing the most open way.</summary>
    private bool FreeStanding(Vector3 floor, out Vector3 at, out float yaw)
    {
        int open = 0;
        for (int i = 0; i < Probes; i++)
        {
            if (_reach[i] < _radius + Walkway)
            {
                at = floor;
                yaw = 0f;
                return false;
            }
            if (_reach[i] > _reach[open]) open = i;
        }
        at = floor;
        yaw = open * 360f / Probes;
        return true;
    }

    /// <summary>Nothing solid inside the body's upright capsule.</summary>
    private bool Fits(Vector3 at)
    {
        Vector3 bottom = at + Vector3.up * (_radius + FloorLift);
        Vector3 top = at + Vector3.up * Mathf.Max(_radius + FloorLift, _height - _radius);
        return Physics.OverlapCapsuleNonAlloc(bottom, top, _radius, _overlaps, _mask, QueryTriggerInteraction.Ignore) == 0;
    }

    private static bool NearDoor(Vector3 at)
    {
        Type05DoorMap.NearestDoor(at, out float planar, out float vertical);
        return planar < Type05HandoverTuning.DoorPlanar && vertical < Type05HandoverTuning.DoorVertical;
    }
}
