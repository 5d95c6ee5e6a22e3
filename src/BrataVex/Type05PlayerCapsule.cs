using GameNetcodeStuff;
using UnityEngine;

namespace BrataVex;

/// <summary>A player's body capsule, to test whether it fits at a point or can be swept along.</summary>
internal readonly struct Type05PlayerCapsule
{
    /// <summary>A crouching player's capsule stands up to this height.</summary>
    private const float StandingHeight = 2.4384f;

    private static readonly Collider[] Overlaps = new Collider[1];

    /// <summary>The lower and upper sphere centres above the root, and their radius.</summary>
    private readonly Vector3 _bottom;
    private readonly Vector3 _top;
    private readonly float _radius;

    private Type05PlayerCapsule(CharacterController controller, float height, int mask)
    {
        // The capsule sits on its base as the controller does, lifted by the skin so resting on
        // the floor is no overlap.
        float radius = controller.radius;
        float baseY = controller.center.y - controller.height * 0.5f + controller.skinWidth;
        _bottom = new Vector3(controller.center.x, baseY + radius, controller.center.z);
        _top = _bottom + Vector3.up * Mathf.Max(0f, height - controller.skinWidth - 2f * radius);
        _radius = radius;
        Mask = mask;
    }

    /// <summary>The layers that block the player.</summary>
    internal int Mask { get; }

    internal static Type05PlayerCapsule Of(PlayerControllerB player)
    {
        return new Type05PlayerCapsule(player.thisController, player.thisController.height, MaskOf(player));
    }

    /// <summary>The capsule of the player standing, whatever their current pose.</summary>
    internal static Type05PlayerCapsule Standing(PlayerControllerB player)
    {
        CharacterController controller = player.thisController;
        return new Type05PlayerCapsule(controller, player.isCrouching ? Mathf.Max(controller.height, StandingHeight) : controller.height, MaskOf(player));
    }

    /// <summary>The level's colliders, less the player's own layer.</summary>
    internal static int MaskOf(PlayerControllerB player)
    {
        return StartOfRound.Instance.collidersAndRoomMaskAndDefault & ~(1 << player.gameObject.layer);
    }

    /// <summary>Whether the capsule placed with its root at <paramref name="root"/> overlaps something.</summary>
    internal bool Blocked(Vector3 root)
    {
        return Physics.OverlapCapsuleNonAlloc(root + _bottom, root + _top, _radius, Overlaps, Mask, QueryTriggerInteraction.Ignore) > 0;
    }

    internal bool Sweep(Vector3 from, Vector3 to, out RaycastHit hit)
    {
        Vector3 path = to - from;
        return Physics.CapsuleCast(from + _bottom, from + _top, _radius, path.normalized, out hit, path.magnitude, Mask, QueryTriggerInteraction.Ignore);
    }
}
