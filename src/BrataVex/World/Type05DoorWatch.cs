using Unity.Netcode;
using UnityEngine;

namespace BrataVex.World;

/// <summary>
/// Sits on the robot's Collision child and reports the doors it touches to
/// <see cref="Type05AI.DoorContact"/> and <see cref="Type05AI.DoorContactEnded"/>.
/// </summary>
internal sealed class Type05DoorWatch : MonoBehaviour
{
    private Type05AI _robot;

    /// <summary>The door whose wait is running, and how many of its colliders the robot touches.</summary>
    private DoorLock _contact;
    private int _touching;

    private void OnTriggerEnter(Collider other)
    {
        var door = DoorOf(other);
        if (door == null)
        {
            return;
        }

        if (_contact != null)
        {
            // One door at a time; more colliders of it only keep the contact.
            if (Same(door))
            {
                _touching++;
            }

            return;
        }

        if (_robot == null)
        {
            _robot = GetComponentInParent<Type05AI>();
        }

        if (_robot != null && _robot.DoorContact(door))
        {
            _contact = door;
            _touching = 1;
        }
    }

    private void OnTriggerExit(Collider other)
    {
        var door = DoorOf(other);
        if (_contact == null || door == null || !Same(door) || --_touching > 0)
        {
            return;
        }

        var left = _contact;
        _contact = null;
        _robot.DoorContactEnded(left);
    }

    /// <summary>Forgets the contact with <paramref name="door"/>, or any contact when it is null.</summary>
    internal void ClearContact(DoorLock door)
    {
        if (door == null || door == _contact)
        {
            _contact = null;
            _touching = 0;
        }
    }

    private bool Same(DoorLock door) => door == _contact || door == _contact.twinDoor;

    /// <summary>The door a collider belongs to: a leaf, its frame or one of its triggers.</summary>
    private static DoorLock DoorOf(Collider other)
    {
        var door = other.GetComponentInParent<DoorLock>();
        if (door == null && other.GetComponentInParent<NetworkObject>() is { } network)
        {
            door = network.GetComponentInChildren<DoorLock>();
        }

        return door;
    }
}
