/*
 * Wraps PlayerControllerB.TeleportPlayer so Type05VictimHold sees each teleport begin and end. The
 * value BeginTeleport returns travels as Harmony state to the finalizer, which runs even if the
 * teleport throws.
 */
using GameNetcodeStuff;
using HarmonyLib;
using BrataVex.World;

namespace BrataVex.Patches;

[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.TeleportPlayer))]
internal static class Type05TeleportPatches
{
    [HarmonyPrefix]
    private static void TeleportPlayerPrefix(PlayerControllerB __instance, out PlayerControllerB? __state)
    {
        __state = Type05VictimHold.BeginTeleport(__instance);
    }

    [HarmonyFinalizer]
    private static void TeleportPlayerFinalizer(PlayerControllerB? __state)
    {
        Type05VictimHold.EndTeleport(__state);
    }
}
