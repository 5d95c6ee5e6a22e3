using System;
using GameNetcodeStuff;
using UnityEngine;

namespace BrataVex;

/// <summary>A player's body capsule, to test whether it fits at a point or can be swept along.</summary>
internal readonly struct Type05PlayerCapsule
{
    /// <summary>The layers that block the player.</summary>
    internal int Mask { get; }

    internal static Type05PlayerCapsule Of(PlayerControllerB player)
    {
        throw new NotImplementedException();
    }

    /// <summary>The capsule of the player standing, whatever their current pose.</summary>
    internal static Type05PlayerCapsule Standing(PlayerControllerB player)
    {
        throw new NotImplementedException();
    }

    internal static int MaskOf(PlayerControllerB player)
    {
        throw new NotImplementedException();
    }

    /// <summary>Whether the capsule placed with its root at <paramref name="root"/> overlaps something.</summary>
    internal bool Blocked(Vector3 root)
    {
        throw new NotImplementedException();
    }

    internal bool Sweep(Vector3 from, Vector3 to, out RaycastHit hit)
    {
        throw new NotImplementedException();
    }
}
