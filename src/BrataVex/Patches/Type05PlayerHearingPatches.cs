/*
 * Reports player noises to the current Type05AI.NoiseMind and does nothing when none is set.
 * Postfixes on footsteps, hard landings and item drops pass HearPlayer the noise kind, the player,
 * a world position and crouch and sprint flags. Only item drops pass a nonzero object id.
 */
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using BrataVex.World;

namespace BrataVex.Patches;

[HarmonyPatch(typeof(PlayerControllerB))]
internal static class Type05PlayerHearingPatches
{
    [HarmonyPatch("PlayFootstepSound")]
    [HarmonyPostfix]
    private static void PlayFootstepSoundPostfix(PlayerControllerB __instance)
    {
        Type05AI listener = Type05AI.NoiseMind;
        if (listener == null)
        {
            return;
        }

        // The owner reads isSprinting directly. For other players, sprinting is taken from whether
        // the body animator's layer 0 state is tagged Sprinting.
        bool sprinting = __instance.IsOwner
            ? __instance.isSprinting
            : __instance.playerBodyAnimator.GetCurrentAnimatorStateInfo(0).IsTag("Sprinting");
        listener.HearPlayer(
            Type05NoiseSource.Footstep,
            __instance,
            __instance.transform.position,
            __instance.isCrouching,
            sprinting,
            0);
    }

    [HarmonyPatch("PlayHitGroundAudio")]
    [HarmonyPostfix]
    private static void PlayHitGroundAudioPostfix(PlayerControllerB __instance, bool hitHard)
    {
        Type05AI listener = Type05AI.NoiseMind;
        // Soft landings make no noise; only landings with hitHard set are reported.
        if (listener == null || !hitHard)
        {
            return;
        }

        listener.HearPlayer(
            Type05NoiseSource.HardLanding,
            __instance,
            __instance.transform.position,
            __instance.isCrouching,
            false,
            0);
    }

    [HarmonyPatch("SetObjectAsNoLongerHeld")]
    [HarmonyPostfix]
    private static void SetObjectAsNoLongerHeldPostfix(PlayerControllerB __instance, GrabbableObject dropObject)
    {
        Type05AI listener = Type05AI.NoiseMind;
        if (listener == null
            || dropObject == null
            || dropObject.itemProperties == null
            || dropObject.itemProperties.dropSFX == null)
        {
            // Items with no drop sound are silent to the listener, as are missing items or item
            // properties.
            return;
        }

        // With a parent, targetFloorPosition is local to that parent and is converted to world
        // space; without one, it is used as is.
        Vector3 hitPoint = dropObject.transform.parent != null
            ? dropObject.transform.parent.TransformPoint(dropObject.targetFloorPosition)
            : dropObject.targetFloorPosition;
        listener.HearPlayer(
            Type05NoiseSource.DroppedItem,
            __instance,
            hitPoint,
            false,
            false,
            dropObject.NetworkObjectId);
    }
}
