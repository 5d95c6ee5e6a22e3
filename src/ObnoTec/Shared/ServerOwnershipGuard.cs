using BepInEx.Logging;
using Unity.Netcode;

namespace ObnoTec.Shared;

// Monster logic is server-only. If a NetworkObject's owner moves to a client, the server
// reclaims it.
internal sealed class ServerOwnershipGuard
{
    // Owner 0 is the server. Report each external owner once, then reclaim.
    private ulong _reportedForeignOwner = ulong.MaxValue;

    internal void Ensure(EnemyAI enemy, ManualLogSource log)
    {
        // Only the server can change ownership, and only on a spawned object.
        if (!enemy.IsServer || !enemy.IsSpawned)
        {
            return;
        }

        var owner = enemy.OwnerClientId;
        if (owner == NetworkManager.ServerClientId)
        {
            // Reset here so that a later move to the same client is reported and reclaimed again.
            _reportedForeignOwner = ulong.MaxValue;
            return;
        }

        // While the same foreign owner stays, later calls neither log nor call ChangeOwnership
        // again.
        if (_reportedForeignOwner == owner)
        {
            return;
        }

        _reportedForeignOwner = owner;
        log?.LogWarning($"[{enemy.GetType().Name}] NetworkObject owner moved to client {owner}; restoring server ownership.");

        enemy.NetworkObject.ChangeOwnership(NetworkManager.ServerClientId);

        // Point the enemy's owner index at the server's player as well.
        if (StartOfRound.Instance != null &&
            StartOfRound.Instance.ClientPlayerList.TryGetValue(
                NetworkManager.ServerClientId, out var controllerIndex))
        {
            enemy.currentOwnershipOnThisClient = controllerIndex;
            enemy.ChangeEnemyOwnerClientRpc(controllerIndex);
        }
    }
}
