/*
 * Reports weapon and item noises to Type05AI. Shovel hits, shotgun shots and flashlight use go to
 * HearPlayer on Type05AI.NoiseMind at the holder's position, and large landmine explosions go to
 * HearExplosion on Type05AI.Listening. Nothing is reported when the listener is null or no player
 * holds the item. The shovel patch reads Netcode's private RPC execution stage by reflection;
 * Prepare resolves it once and leaves the patch unapplied if that fails.
 */
using System;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using BrataVex.World;

namespace BrataVex.Patches;

[HarmonyPatch(typeof(Shovel))]
internal static class Type05ShovelHearingPatches
{
    private const string StageField = "__rpc_exec_stage";
    private const string ExecuteStage = "Execute";

    /// <summary>
    /// Set after the first Prepare call, so the reflection and any warning happen only once even if
    /// Prepare is called again.
    /// </summary>
    private static bool _prepared;
    private static AccessTools.FieldRef<NetworkBehaviour, int>? _stage;
    /// <summary>
    /// Integer value of the Execute member of the stage enum, compared with the stage read on each
    /// call.
    /// </summary>
    private static int _execute;

    // The stage field and its enum type are resolved reflectively. When they cannot be
    // resolved, the patch is not applied and shovel hits stay unheard for the session.
    [HarmonyPrepare]
    private static bool Prepare()
    {
        if (_prepared)
        {
            return _stage != null;
        }

        _prepared = true;
        FieldInfo? field = typeof(NetworkBehaviour).GetField(
            StageField,
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        // A missing field and a non-enum field both fail here; the field must be an enum for
        // Enum.Parse to look up Execute.
        string? failure = field == null || !field.FieldType.IsEnum ? "no such enum field" : null;
        if (failure == null)
        {
            try
            {
                // Enum.Parse throws if Execute is not a member; the exception message becomes the
                // logged failure.
                _execute = Convert.ToInt32(Enum.Parse(field!.FieldType, ExecuteStage));
                _stage = AccessTools.FieldRefAccess<NetworkBehaviour, int>(field);
            }
            catch (Exception ex)
            {
                failure = ex.Message;
            }
        }

        if (_stage == null)
        {
            Plugin.Log.LogWarning($"[Type05] hearing: NetworkBehaviour.{StageField} cannot be read ({failure}); shovel hits are not heard this session.");
        }

        // Returning false tells Harmony not to apply any patch in this class.
        return _stage != null;
    }

    // The RPC method is entered both when the call is sent and when it executes; only the
    // execute stage counts as a hit.
    [HarmonyPatch("HitShovelServerRpc")]
    [HarmonyPrefix]
    private static void HitShovelServerRpcPrefix(Shovel __instance)
    {
        Type05AI? listener = Type05AI.NoiseMind;
        // _stage is non-null here because the prefix is only applied after Prepare returned true.
        if (listener == null || _stage!.Invoke(__instance) != _execute)
        {
            return;
        }

        PlayerControllerB? owner = __instance.playerHeldBy;
        if (owner != null)
        {
            // The noise is placed at the holder, not at whatever the shovel struck.
            listener.HearPlayer(
                Type05NoiseSource.ShovelHit,
                owner,
                owner.transform.position,
                false,
                false,
                0);
        }
    }
}

[HarmonyPatch(typeof(ShotgunItem))]
internal static class Type05ShotgunHearingPatches
{
    [HarmonyPatch("ShootGun")]
    [HarmonyPostfix]
    private static void ShootGunPostfix(ShotgunItem __instance)
    {
        Type05AI? listener = Type05AI.NoiseMind;
        if (listener == null)
        {
            return;
        }

        PlayerControllerB? owner = __instance.playerHeldBy;
        // Shots are skipped while isHeldByEnemy is set, even if playerHeldBy is still filled.
        if (owner != null && !__instance.isHeldByEnemy)
        {
            listener.HearPlayer(
                Type05NoiseSource.Shotgun,
                owner,
                owner.transform.position,
                false,
                false,
                0);
        }
    }
}

[HarmonyPatch(typeof(Landmine))]
internal static class Type05ExplosionHearingPatches
{
    [HarmonyPatch("SpawnExplosion")]
    [HarmonyPostfix]
    private static void SpawnExplosionPostfix(Vector3 explosionPosition, float damageRange)
    {
        // Explosions go to Type05AI.Listening, a different listener from the NoiseMind used for
        // player noises.
        Type05AI? listener = Type05AI.Listening;
        // Only explosions whose damageRange reaches Type05BodyTuning.Metres(64f) count; smaller
        // blasts are ignored.
        if (listener != null && damageRange >= Type05BodyTuning.Metres(64f))
        {
            listener.HearExplosion(explosionPosition);
        }
    }
}

[HarmonyPatch(typeof(FlashlightItem))]
internal static class Type05FlashlightHearingPatches
{
    [HarmonyPatch("ItemActivate")]
    [HarmonyPostfix]
    private static void ItemActivatePostfix(FlashlightItem __instance)
    {
        Type05AI? listener = Type05AI.NoiseMind;
        if (listener == null)
        {
            return;
        }

        PlayerControllerB? owner = __instance.playerHeldBy;
        // Each ItemActivate call is reported, with no check of the resulting light state.
        if (owner != null)
        {
            listener.HearPlayer(
                Type05NoiseSource.Flashlight,
                owner,
                owner.transform.position,
                false,
                false,
                0);
        }
    }
}
