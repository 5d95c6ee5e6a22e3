/*
 * Ties door behaviour to Type05WeldHold. Every DoorLock gets it attached on Awake. Prefixes on
 * enemy door opening and on AnimatedObjectTrigger animation calls skip the original method when
 * Type05WeldHold.RefusesOpen says the door must stay shut. Where the patched method takes an
 * open/close flag, a close always runs. The server RPC prefix does more than skip: after a refused
 * open it asks Type05WeldHold to resync.
 */
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using BrataVex.World;

namespace BrataVex.Patches;

[HarmonyPatch(typeof(DoorLock), "Awake")]
internal static class Type05DoorAwakePatch
{
	[HarmonyPostfix]
	private static void AwakePostfix(DoorLock __instance)
	{
		Type05WeldHold.Attach(__instance);
	}
}

[HarmonyPatch(typeof(DoorLock), "OpenDoorAsEnemyServerRpc")]
internal static class Type05DoorEnemyOpenRpcPatch
{
	[HarmonyPrefix]
	private static bool OpenDoorAsEnemyServerRpcPrefix(DoorLock __instance)
	{
		// On clients the call goes through unchanged; only the server checks the weld before the
		// RPC runs.
		return !__instance.IsServer || !Type05WeldHold.RefusesOpen(__instance);
	}
}

[HarmonyPatch(typeof(DoorLock), "OpenDoorAsEnemy")]
internal static class Type05DoorEnemyOpenPatch
{
	[HarmonyPrefix]
	private static bool OpenDoorAsEnemyPrefix(DoorLock __instance, bool setOpen)
	{
		return !setOpen || !Type05WeldHold.RefusesOpen(__instance);
	}
}

[HarmonyPatch(typeof(AnimatedObjectTrigger), "TriggerAnimation")]
internal static class Type05DoorPicturePlayerPatch
{
	[HarmonyPrefix]
	private static bool TriggerAnimationPrefix(AnimatedObjectTrigger __instance)
	{
		// TriggerAnimation has no open/close flag, so a refused door blocks the toggle in either
		// direction.
		return !Type05WeldHold.RefusesOpen(__instance);
	}
}

[HarmonyPatch(typeof(AnimatedObjectTrigger), "TriggerAnimationNonPlayer")]
internal static class Type05DoorPictureNonPlayerPatch
{
	[HarmonyPrefix]
	private static bool TriggerAnimationNonPlayerPrefix(AnimatedObjectTrigger __instance)
	{
		// Same as the player path: with no flag to inspect, any non-player trigger on a refused
		// door is skipped.
		return !Type05WeldHold.RefusesOpen(__instance);
	}
}

[HarmonyPatch(typeof(AnimatedObjectTrigger), "SetBoolOnClientOnly")]
internal static class Type05DoorPictureLocalPatch
{
	[HarmonyPrefix]
	private static bool SetBoolOnClientOnlyPrefix(AnimatedObjectTrigger __instance, bool setTo)
	{
		return !setTo || !Type05WeldHold.RefusesOpen(__instance);
	}
}

[HarmonyPatch(typeof(AnimatedObjectTrigger), "UpdateAnimServerRpc")]
internal static class Type05DoorPictureRpcPatch
{
	[HarmonyPrefix]
	private static bool UpdateAnimServerRpcPrefix(AnimatedObjectTrigger __instance, bool setBool)
	{
		// The original runs for any close, on clients, or when the door is not held. Only a
		// refused open on the server falls through.
		if (!setBool || !__instance.IsServer || !Type05WeldHold.RefusesOpen(__instance))
		{
			return true;
		}

		// Instead of running the RPC body, the server hands the refused open to ResyncRefusedOpen
		// and then skips the original.
		Type05WeldHold.ResyncRefusedOpen(__instance);
		return false;
	}
}
