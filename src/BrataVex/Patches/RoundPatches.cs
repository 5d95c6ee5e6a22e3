/*
 * Hooks round and ship lifecycle points on the server into Type05Bodies and Type05Wake. An enemy
 * list refresh places bodies, an early unload or an end-of-round revive resets them, and each
 * RoundManager.Update ticks the wake logic. Vent spawns of Plugin.Type05EnemyType are handled in
 * stages: a successful vent roll is reported, and the vanilla vent spawn is replaced by
 * Type05Wake.OnRollEmerged. Any other SpawnEnemyGameObject call for that type is either allowed at
 * a place Type05Wake picks or cancelled. Type05RoundResets.Register must run for the revive and
 * session resets to fire.
 */
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using ObnoTec.Shared;
using BrataVex.World;

namespace BrataVex.Patches;

[HarmonyPatch(typeof(RoundManager))]
internal static class Type05RoundManagerPatches
{
    [HarmonyPatch("RefreshEnemiesList")]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void RefreshEnemiesListPostfix(RoundManager __instance)
    {
        Type05Bodies.Place(__instance);
    }

    [HarmonyPatch("UnloadSceneObjectsEarly")]
    [HarmonyPostfix]
    private static void UnloadSceneObjectsEarlyPostfix(RoundManager __instance)
    {
        if (__instance.IsServer)
        {
            Type05Bodies.Reset("unload", true, false);
        }
    }

    [HarmonyPatch("Update")]
    [HarmonyPostfix]
    private static void UpdatePostfix(RoundManager __instance)
    {
        if (__instance.IsServer)
        {
            Type05Wake.Tick(__instance);
        }
    }
}

[HarmonyPatch(typeof(RoundManager))]
internal static class Type05SpawnPatches
{
    [HarmonyPatch("AssignRandomEnemyToVent")]
    [HarmonyPostfix]
    private static void AssignRandomEnemyToVentPostfix(RoundManager __instance, EnemyVent vent, float spawnTime, bool __result)
    {
        // A false __result means no enemy was assigned, so only a successful roll of this enemy
        // type on the server is reported.
        if (__result
            && __instance.IsServer
            && vent != null
            && vent.enemyType == Plugin.Type05EnemyType)
        {
            Type05Wake.OnRollPicked(__instance, vent, spawnTime);
        }
    }

    [HarmonyPatch("SpawnEnemyFromVent")]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.Last)]
    private static bool SpawnEnemyFromVentPrefix(RoundManager __instance, EnemyVent vent, bool __runOriginal)
    {
        if (!__runOriginal
            || !__instance.IsServer
            || vent == null
            || vent.enemyType != Plugin.Type05EnemyType)
        {
            // Returning __runOriginal keeps whatever earlier prefixes decided for other enemies,
            // for clients and for already-skipped calls.
            return __runOriginal;
        }

        Type05Wake.OnRollEmerged(__instance, vent);
        // For this type on the server, the vanilla vent spawn never runs; the vent is handed to
        // Type05Wake instead.
        return false;
    }

    [HarmonyPatch("SpawnEnemyGameObject")]
    [HarmonyPrefix]
    private static bool SpawnEnemyGameObjectPrefix(
        RoundManager __instance,
        ref Vector3 spawnPosition,
        ref float yRot,
        int enemyNumber,
        EnemyType enemyType,
        ref NetworkObjectReference __result,
        bool __runOriginal)
    {
        if (!__runOriginal
            || !__instance.IsServer
            || Type05Wake.OwnSpawn
            || !IsType05(__instance, enemyNumber, enemyType))
        {
            return __runOriginal;
        }

        // OnForcedSpawn may rewrite the position and rotation through the refs; true lets the
        // original spawn there.
        if (Type05Wake.OnForcedSpawn(ref spawnPosition, ref yRot))
        {
            return true;
        }

        // Otherwise the spawn is cancelled and the caller gets an empty NetworkObjectReference
        // instead of a spawned object.
        __result = new NetworkObjectReference((NetworkObject?)null);
        return false;
    }

    [HarmonyPatch("SpawnEnemyGameObject")]
    [HarmonyFinalizer]
    private static void SpawnEnemyGameObjectFinalizer(RoundManager __instance)
    {
        if (Type05Wake.HasPending)
        {
            Type05Wake.OnTakeOrphan(__instance);
        }
    }

    private static bool IsType05(RoundManager round, int enemyNumber, EnemyType enemyType)
    {
        // A passed EnemyType wins; the index is only consulted when enemyType is null.
        if (enemyType != null)
        {
            return enemyType == Plugin.Type05EnemyType;
        }

        SelectableLevel? level = round.currentLevel;
        // Bounds-checks enemyNumber against the current level's list. For example, with 12 enemies
        // both -1 and 12 give false rather than throwing.
        return enemyNumber >= 0 && level != null && enemyNumber < level.Enemies.Count
               && level.Enemies[enemyNumber].enemyType == Plugin.Type05EnemyType;
    }
}

[HarmonyPatch(typeof(StartOfRound))]
internal static class Type05StartOfRoundPatches
{
    [HarmonyPatch("OnShipLandedMiscEvents")]
    [HarmonyPostfix]
    private static void OnShipLandedMiscEventsPostfix(StartOfRound __instance)
    {
        if (__instance.IsServer)
        {
            Type05Wake.OnLanded();
        }
    }

    [HarmonyPatch("ShipLeave")]
    [HarmonyPostfix]
    private static void ShipLeavePostfix(StartOfRound __instance)
    {
        if (__instance.IsServer)
        {
            Type05Wake.OnShipLeave();
        }
    }
}

internal static class Type05RoundResets
{
    internal static void Register()
    {
        // Both callbacks read RoundResetPatches.Raising, the StartOfRound raising the reset, which
        // can be null.
        RoundReset.Register(RoundPoint.PlayersRevived, "round", EndOfRoundRevive);
        RoundReset.Register(RoundPoint.SessionStarted, "session", SessionStart);
    }

    private static void EndOfRoundRevive()
    {
        StartOfRound? start = RoundResetPatches.Raising;
        RoundManager? instance = RoundManager.Instance;
        // Resets only on a revive raised while the ship is leaving and RoundManager.bakedNavMesh
        // is false; other revives leave bodies in place.
        if (start != null && start.shipIsLeaving && instance != null && !instance.bakedNavMesh)
        {
            Type05Bodies.Reset("revive", start.IsServer, false);
        }
    }

    private static void SessionStart()
    {
        StartOfRound? start = RoundResetPatches.Raising;
        // The spark is forgotten before the reset. With no StartOfRound raising the event, the
        // reset is run as non-server.
        Type05Body.ForgetSpark();
        Type05Bodies.Reset("session", start != null && start.IsServer, true);
    }
}
