using DunGen;
using UnityEngine;

namespace BrataVex.World;

/// <summary>
/// One door of the level as the Type05 works it: the primary leaf, its twin when the door has
/// two leaves, and the measured doorway.
/// </summary>
internal sealed class Type05DoorGroup
{
    private readonly Type05WeldHold _hold;
    private readonly Type05WeldHold _twinHold;

    /// <summary>Measures the doorway from the leaves' weld holds, in the door's own frame.</summary>
    internal Type05DoorGroup(DoorLock primary, DoorLock twin)
    {
        Primary = primary;
        Twin = twin;
        Id = primary.NetworkObjectId;
        _hold = Type05WeldHold.Of(primary);
        _twinHold = twin != null ? Type05WeldHold.Of(twin) : null;
        HasGeometry = _hold.HasLeafBox && _hold.Frame != null;
        Centre = primary.transform.position;
        RoomNormal = primary.transform.forward;
        RoomTile = -1;
        if (!HasGeometry)
        {
            return;
        }

        var box = _hold.GroupBox(_twinHold);
        var axis = _hold.ThicknessAxis;
        var across = Vector3.zero;
        across[axis] = 1f;
        var normal = _hold.Frame.TransformDirection(across);
        normal.y = 0f;
        normal.Normalize();
        Centre = _hold.Frame.TransformPoint(box.center);
        HalfThickness = box.extents[axis] * _hold.AxisScale(axis);
        // The room is the tile the door belongs to, else whichever side has a tile; the normal is
        // turned to point into it.
        var probe = HalfThickness + Type05DoorTuning.ObservationPlaneMin;
        var ahead = Type05LevelFacts.TileOf(Centre + normal * probe);
        var behind = Type05LevelFacts.TileOf(Centre - normal * probe);
        var home = Type05LevelFacts.IndexOf(primary.GetComponentInParent<Tile>());
        var flip = home >= 0 ? home == behind && home != ahead : ahead < 0 && behind >= 0;
        RoomNormal = flip ? -normal : normal;
        RoomTile = flip ? behind : home >= 0 ? home : ahead;
    }

    internal DoorLock Primary { get; }

    /// <summary>The second leaf of a double door, or null.</summary>
    internal DoorLock Twin { get; }

    /// <summary>The network object id of the primary leaf; door records are keyed by it.</summary>
    internal ulong Id { get; }

    internal Vector3 Centre { get; }

    /// <summary>Unit normal of the door plane, pointing into the room of <see cref="RoomTile"/>.</summary>
    internal Vector3 RoomNormal { get; }

    internal float HalfThickness { get; }

    internal int RoomTile { get; }

    internal bool HasGeometry { get; }

    internal bool Spawned => Primary != null && Primary.IsSpawned && (Twin == null || Twin.IsSpawned);

    internal bool LeafPresent => _hold.LeafPresent && (_twinHold == null || _twinHold.LeafPresent);

    internal bool LeafMoving => _hold.LeafMoving || _twinHold != null && _twinHold.LeafMoving;

    /// <summary>Shut when no leaf is open, by its picture or by the door's own open state.</summary>
    internal bool Shut => !OpenPicture && !_hold.DoorOpened && (_twinHold == null || !_twinHold.DoorOpened);

    internal bool Locked => Primary.isLocked || Twin != null && Twin.isLocked;

    /// <summary>Whether any Type05's door ledger holds this door welded.</summary>
    internal bool Welded
    {
        get
        {
            var round = RoundManager.Instance;
            if (round == null)
            {
                return false;
            }

            foreach (var enemy in round.SpawnedEnemies)
            {
                if (enemy is Type05AI robot && robot.Welded(Primary))
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>Whether the door's animated picture shows it open.</summary>
    internal bool OpenPicture => Opened(_hold) || Opened(_twinHold);

    private static bool Opened(Type05WeldHold hold) =>
        hold != null && hold.Picture != null && hold.Picture.boolValue;

    /// <summary>Signed distance of <paramref name="point"/> from the door plane along <see cref="RoomNormal"/>.</summary>
    internal float Depth(Vector3 point)
    {
        return Vector3.Dot(point - Centre, RoomNormal);
    }

    /// <summary>The weld seam's anchor in the primary leaf's local space, at the given floor height.</summary>
    /// <remarks>A lone leaf is welded on its latch edge, away from the hinge; a pair at the joint between its leaves.</remarks>
    internal Vector3 SeamAnchor(float floorY)
    {
        var box = _hold.GroupBox(_twinHold);
        var anchor = box.center;
        var along = 2 - _hold.ThicknessAxis;
        if (_twinHold == null && !_hold.PairedLeaves)
        {
            anchor[along] = _hold.Hinge[along] <= box.center[along] ? box.max[along] : box.min[along];
        }

        var world = _hold.Frame.TransformPoint(anchor);
        world.y = floorY;
        return _hold.Frame.InverseTransformPoint(world);
    }

    internal bool Contains(DoorLock door)
    {
        return door != null && (door == Primary || door == Twin);
    }

    internal void Open()
    {
        _hold.OpenNetworked();
        _twinHold?.OpenNetworked();
    }

    internal void Close()
    {
        _hold.CloseNetworked();
        _twinHold?.CloseNetworked();
    }
}
