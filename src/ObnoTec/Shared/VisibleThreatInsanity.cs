/*
 * Called with an enemy, the point to look at and a frame's delta time. If every guard passes and
 * the local player can see the point, insanity rises by 0.5 per second of delta, capped at the
 * maximum, so a delta of 0.02 adds 0.01.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace ObnoTec.Shared;

// Raises the local player's insanity while a live enemy on the same side of the
// facility is in sight.
internal static class VisibleThreatInsanity
{
    private const float InsanityPerSecond = 0.5f;

    private const float SightWidth = 80f;

    private const int SightRange = 20;

    internal static void Tick(EnemyAI enemy, Vector3 sightPoint, float deltaTime)
    {
        // The negated comparison rejects zero, negative and NaN deltas; infinity is rejected
        // separately.
        if (enemy == null || !enemy.IsSpawned || !enemy.isActiveAndEnabled ||
            enemy.isEnemyDead || !(deltaTime > 0f) || float.IsInfinity(deltaTime))
        {
            return;
        }

        var ship = StartOfRound.Instance;
        var time = TimeOfDay.Instance;
        if (ship == null || time == null || !ship.shipHasLanded || ship.inShipPhase ||
            ship.shipIsLeaving || ship.newGameIsLoading || ship.allPlayersDead ||
            !time.currentDayTimeStarted)
        {
            return;
        }

        var gameNetwork = GameNetworkManager.Instance;
        var local = gameNetwork != null ? gameNetwork.localPlayerController : null;
        // isInsideFactory equal to the enemy's isOutside means they are on opposite sides; on the
        // server only the host's own player object counts.
        if (local == null || !local.IsOwner || !local.isPlayerControlled || local.isPlayerDead ||
            local.IsServer && !local.isHostPlayerObject ||
            local.playerEye == null || local.isInsideFactory == enemy.isOutside ||
            local.insanityLevel >= local.maxInsanityLevel)
        {
            return;
        }

        if (!local.HasLineOfSightToPosition(sightPoint, SightWidth, SightRange, -1f, -1))
        {
            return;
        }

        local.insanityLevel = Mathf.Min(local.maxInsanityLevel, local.insanityLevel + InsanityPerSecond * deltaTime);
    }
}
