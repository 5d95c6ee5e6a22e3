using System;
using UnityEngine;

namespace BrataVex.World;

/// <summary>
/// One door of the level as the Type05 works it: the primary leaf, its twin when the door has
/// two leaves, and the measured doorway.
/// </summary>
internal sealed class Type05DoorGroup
{
    internal DoorLock Primary { get; private set; }

    /// <summary>The second leaf of a double door, or null.</summary>
    internal DoorLock Twin { get; private set; }

    /// <summary>The network object id of the primary leaf; door records are keyed by it.</summary>
    internal ulong Id { get; private set; }

    internal Vector3 Centre { get; private set; }

    /// <summary>Unit normal of the door plane, pointing into the room of <see cref="RoomTile"/>.</summary>
    internal Vector3 RoomNormal { get; private set; }

    internal float HalfThickness { get; private set; }

    internal int RoomTile { get; private set; }

    internal bool HasGeometry { get; private set; }

    internal bool Spawned => throw new NotImplementedException();

    internal bool LeafPresent => throw new NotImplementedException();

    internal bool LeafMoving => throw new NotImplementedException();

    internal bool Shut => throw new NotImplementedException();

    internal bool Locked => throw new NotImplementedException();

    internal bool Welded => throw new NotImplementedException();

    /// <summary>Whether the door's animated picture shows it open.</summary>
    internal bool OpenPicture => throw new NotImplementedException();

    /// <summary>Signed distance of <paramref name="point"/> from the door plane along <see cref="RoomNormal"/>.</summary>
    internal float Depth(Vector3 point)
    {
        throw new NotImplementedException();
    }

    /// <summary>The weld seam's anchor in the primary leaf's local space, at the given floor height.</summary>
    internal Vector3 SeamAnchor(float floorY)
    {
        throw new NotImplementedException();
    }

    internal bool Contains(DoorLock door)
    {
        throw new NotImplementedException();
    }

    internal void Open()
    {
        throw new NotImplementedException();
    }

    internal void Close()
    {
        throw new NotImplementedException();
    }
}
