using System;
using UnityEngine;

namespace BrataVex.World;

/// <summary>The level's doors, grouped by primary leaf. Built on the host.</summary>
internal static class Type05DoorMap
{
    internal static void EnsureBuilt()
    {
        throw new NotImplementedException();
    }

    /// <summary>The group whose <see cref="Type05DoorGroup.Id"/> is <paramref name="id"/>, or null.</summary>
    internal static Type05DoorGroup Find(ulong id)
    {
        throw new NotImplementedException();
    }

    /// <summary>The group holding <paramref name="door"/> as either leaf, or null.</summary>
    internal static Type05DoorGroup Of(DoorLock door)
    {
        throw new NotImplementedException();
    }

    internal static void NearestDoor(Vector3 position, out float doorDistance, out float peerDistance)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// The locked or welded door that blocks a route ending at <paramref name="end"/>, or null.
    /// <paramref name="current"/> is the trapped door's id, 0 when there is none.
    /// </summary>
    internal static Type05DoorGroup RouteDoor(Vector3 end, ulong current)
    {
        throw new NotImplementedException();
    }

    /// <summary>Fills <paramref name="results"/> with the doors near <paramref name="robot"/> and returns how many.</summary>
    internal static int SealCandidates(Vector3 robot, Type05DoorGroup[] results)
    {
        throw new NotImplementedException();
    }
}
