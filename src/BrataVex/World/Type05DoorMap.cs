using System.Collections.Generic;
using UnityEngine;

namespace BrataVex.World;

/// <summary>The level's doors, grouped by primary leaf. Built on the host.</summary>
internal static class Type05DoorMap
{
    private static readonly List<Type05DoorGroup> Groups = new();
    private static int _seed;

    /// <summary>Builds the map of the level now loaded, once; a new level drops every weld hold of the last.</summary>
    internal static void EnsureBuilt()
    {
        var round = StartOfRound.Instance;
        var seed = round != null ? round.randomMapSeed : 0;
        // A level whose every door is gone has been unloaded, even when its seed came round again.
        if (Groups.Count > 0 && seed == _seed && Groups.Exists(group => group.Primary != null))
        {
            return;
        }

        if (Groups.Count > 0)
        {
            Type05WeldHold.ReleaseEvery("level");
            Groups.Clear();
        }

        _seed = seed;
        Type05LevelFacts.Measure();
        foreach (var door in Object.FindObjectsOfType<DoorLock>())
        {
            if (Of(door) != null)
            {
                continue;
            }

            // Only leaves that name each other are one door; the lower network id leads.
            var twin = door.twinDoor != null && door.twinDoor.twinDoor == door ? door.twinDoor : null;
            Groups.Add(twin != null && twin.NetworkObjectId < door.NetworkObjectId
                ? new Type05DoorGroup(twin, door)
                : new Type05DoorGroup(door, twin));
        }

        Plugin.Log.LogInfo($"[Type05] door-map seed={seed} groups={Groups.Count}");
    }

    /// <summary>The group whose <see cref="Type05DoorGroup.Id"/> is <paramref name="id"/>, or null.</summary>
    internal static Type05DoorGroup Find(ulong id)
    {
        foreach (var group in Groups)
        {
            if (group.Id == id)
            {
                return group;
            }
        }

        return null;
    }

    /// <summary>The group holding <paramref name="door"/> as either leaf, or null.</summary>
    internal static Type05DoorGroup Of(DoorLock door)
    {
        foreach (var group in Groups)
        {
            if (group.Contains(door))
            {
                return group;
            }
        }

        return null;
    }

    /// <summary>
    /// The planar distance to the nearest door and how far that door stands above or below;
    /// both infinite on a level without doors.
    /// </summary>
    internal static void NearestDoor(Vector3 position, out float doorDistance, out float peerDistance)
    {
        doorDistance = float.PositiveInfinity;
        peerDistance = float.PositiveInfinity;
        foreach (var group in Groups)
        {
            var offset = group.Centre - position;
            var planar = new Vector2(offset.x, offset.z).magnitude;
            if (planar < doorDistance)
            {
                doorDistance = planar;
                peerDistance = Mathf.Abs(offset.y);
            }
        }
    }

    /// <summary>
    /// The locked or welded door that blocks a route ending at <paramref name="end"/>, or null.
    /// <paramref name="current"/> is the trapped door's id, 0 when there is none.
    /// </summary>
    /// <remarks>
    /// The end must lie in front of the doorway: within reach of its plane, across no more than
    /// the doorway's width and on its floor. The trapped door is left to its trap.
    /// </remarks>
    internal static Type05DoorGroup RouteDoor(Vector3 end, ulong current)
    {
        Type05DoorGroup best = null;
        var bestDepth = float.PositiveInfinity;
        foreach (var group in Groups)
        {
            if (group.Id == current || !group.HasGeometry || !group.Spawned)
            {
                continue;
            }

            var offset = end - group.Centre;
            var depth = Mathf.Abs(group.Depth(end));
            var across = new Vector3(offset.x, 0f, offset.z) - group.RoomNormal * group.Depth(end);
            if (depth > Type05DoorTuning.RouteDoorReach
                || across.magnitude > Type05DoorTuning.DoorwayMatchHorizontal
                || Mathf.Abs(offset.y) > Type05DoorTuning.DoorwayMatchVertical
                || depth >= bestDepth
                || !group.Locked && !group.Welded)
            {
                continue;
            }

            best = group;
            bestDepth = depth;
        }

        return best;
    }

    /// <summary>Fills <paramref name="results"/> with the doors near <paramref name="robot"/> and returns how many.</summary>
    /// <remarks>Nearest first, within the seal radius; only spawned, measured, present doors that are neither locked nor welded.</remarks>
    internal static int SealCandidates(Vector3 robot, Type05DoorGroup[] results)
    {
        var count = 0;
        foreach (var group in Groups)
        {
            var distance = Vector3.Distance(robot, group.Centre);
            if (distance > Type05DoorTuning.SealRadius
                || !group.HasGeometry
                || !group.Spawned
                || !group.LeafPresent
                || group.Locked
                || group.Welded)
            {
                continue;
            }

            // Insertion into the sorted results; a door farther than every kept one drops off.
            var slot = count;
            while (slot > 0 && Vector3.Distance(robot, results[slot - 1].Centre) > distance)
            {
                if (slot < results.Length)
                {
                    results[slot] = results[slot - 1];
                }

                slot--;
            }

            if (slot < results.Length)
            {
                results[slot] = group;
                count = Mathf.Min(count + 1, results.Length);
            }
        }

        return count;
    }
}
