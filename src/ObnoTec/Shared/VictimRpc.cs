using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace ObnoTec.Shared;

// Server→victim effect messages are ClientRpcs narrowed to one player; every effect
// message needs a non-null Send.TargetClientIds.
internal static class VictimRpc
{
    // Targets the victim's actualClientId.
    internal static ClientRpcParams TargetOnly(PlayerControllerB victim)
    {
        // SingleTarget is one static array reused by both targeting helpers. The returned params
        // still reference it, so the next call retargets them.
        SingleTarget[0] = victim.actualClientId;
        return new ClientRpcParams
        {
            Send = new ClientRpcSendParams
            {
                TargetClientIds = SingleTarget
            }
        };
    }

    // True when the local player's controller has this actualClientId.
    internal static bool IsLocalVictim(ulong actualClientId)
    {
        // False when there is no GameNetworkManager or no local controller.
        var local = GameNetworkManager.Instance?.localPlayerController;
        return local != null && local.actualClientId == actualClientId;
    }

    // The controller in this allPlayerScripts slot, or null when the slot is out of range.
    internal static PlayerControllerB FromSlot(int playerSlot)
    {
        var all = StartOfRound.Instance?.allPlayerScripts;
        if (all == null || playerSlot < 0 || playerSlot >= all.Length)
        {
            return null;
        }

        return all[playerSlot];
    }

    // The controlled or dead player with this actualClientId.
    internal static PlayerControllerB FromActualClientId(ulong actualClientId)
    {
        var all = StartOfRound.Instance?.allPlayerScripts;
        if (all == null)
        {
            return null;
        }

        for (var index = 0; index < all.Length; index++)
        {
            var player = all[index];
            if (player != null &&
                player.actualClientId == actualClientId &&
                (player.isPlayerControlled || player.isPlayerDead))
            {
                return player;
            }
        }

        return null;
    }

    // A controlled player owned on the server that is not the local controller.
    internal static bool IsHostDummy(PlayerControllerB player)
    {
        if (player == null)
        {
            return false;
        }

        var manager = NetworkManager.Singleton;
        // Only on the server: a controlled player the server owns that is not the local controller
        // counts as the host dummy.
        if (manager == null || !manager.IsServer || !player.IsOwner || !player.isPlayerControlled)
        {
            return false;
        }

        var local = GameNetworkManager.Instance;
        return local != null && local.localPlayerController != null && player != local.localPlayerController;
    }

    // The local controller, or the host dummy.
    internal static bool IsVictimLocal(PlayerControllerB player)
    {
        if (player == null)
        {
            return false;
        }

        var local = GameNetworkManager.Instance;
        return (local != null && player == local.localPlayerController) || IsHostDummy(player);
    }

    // Targets the victim's OwnerClientId. The target array is shared, so the params must
    // be used before the next call.
    internal static ClientRpcParams TargetOwner(PlayerControllerB victim)
    {
        SingleTarget[0] = victim.OwnerClientId;
        return new ClientRpcParams
        {
            Send = new ClientRpcSendParams
            {
                TargetClientIds = SingleTarget
            }
        };
    }

    // The slot's player, only when it is local here.
    internal static PlayerControllerB LocalVictimFromSlot(ulong playerSlot)
    {
        // A value above int.MaxValue would become negative when cast. FromSlot rejects every other
        // out-of-range slot.
        if (playerSlot > int.MaxValue)
        {
            return null;
        }

        var victim = FromSlot((int)playerSlot);
        return IsVictimLocal(victim) ? victim : null;
    }

    // True when the sender owns this player's object.
    internal static bool SenderOwnsSlot(ulong senderClientId, PlayerControllerB player)
    {
        // A null player never matches.
        return player != null && player.OwnerClientId == senderClientId;
    }

    // One-element target array shared by the targeting helpers.
    private static readonly ulong[] SingleTarget = new ulong[1];
}
