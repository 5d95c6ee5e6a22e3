using System;
using GameNetcodeStuff;
using UnityEngine;

namespace BrataVex;

/// <summary>
/// On the robot prefab: holds the caught player at the grab socket on every peer, applies the
/// catch effects the server sends, and lets go on release, cancel or teleport.
/// </summary>
internal sealed class Type05VictimHold : MonoBehaviour
{
    /// <summary>Whether this player is inside a teleport begun by <see cref="BeginTeleport"/>.</summary>
    internal static bool Teleporting(PlayerControllerB player)
    {
        throw new NotImplementedException();
    }

    /// <summary>The player's head height above their feet.</summary>
    internal static float HeadHeight(PlayerControllerB player)
    {
        throw new NotImplementedException();
    }

    /// <summary>Where a held player's root goes for the socket at <paramref name="socket"/>.</summary>
    internal static Vector3 HeldRoot(Vector3 socket, float headHeight, float floor)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Marks a teleport of the player as running. Returns the player to hand to
    /// <see cref="EndTeleport"/>, or null when nothing was marked.
    /// </summary>
    internal static PlayerControllerB BeginTeleport(PlayerControllerB player)
    {
        throw new NotImplementedException();
    }

    internal static void EndTeleport(PlayerControllerB player)
    {
        throw new NotImplementedException();
    }

    internal void Bind(Type05AI owner, Transform socket)
    {
        throw new NotImplementedException();
    }

    internal void OnControl(int serial, int slot, ulong clientId)
    {
        throw new NotImplementedException();
    }

    internal void OnEffect(
        int serial,
        int slot,
        ulong clientId,
        Type05CatchEffect effect,
        Vector3 origin,
        float yaw,
        float speed,
        float lift,
        double launchTime,
        int damage,
        float slowSeconds)
    {
        throw new NotImplementedException();
    }

    /// <summary>Drops the local hold without telling the server.</summary>
    internal void CancelLocal()
    {
        throw new NotImplementedException();
    }

    internal void Release(string reason)
    {
        throw new NotImplementedException();
    }
}
