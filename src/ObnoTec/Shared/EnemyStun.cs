using UnityEngine;
using UnityEngine.AI;

namespace ObnoTec.Shared
{
    /// <summary>An enemy's stun as the game keeps it, and holding its agent still.</summary>
    internal static class EnemyStun
    {
        /// <summary>The game counts the stun timer down to zero; above zero the enemy is stunned.</summary>
        internal static bool IsStunned(EnemyAI enemy)
        {
            return enemy.stunNormalizedTimer > 0f;
        }

        /// <summary>Compares the stun now with wasStunned, updates it and names the edge crossed.</summary>
        internal static StunEdge TrackStun(EnemyAI enemy, ref bool wasStunned)
        {
            bool stunned = IsStunned(enemy);
            StunEdge edge = stunned == wasStunned ? StunEdge.None : stunned ? StunEdge.Started : StunEdge.Ended;
            wasStunned = stunned;
            return edge;
        }

        /// <summary>Stops the agent where it stands; its path is kept for the release.</summary>
        internal static void HoldAgent(EnemyAI enemy)
        {
            NavMeshAgent agent = enemy.agent;
            if (agent != null && agent.isOnNavMesh)
            {
                agent.isStopped = true;
                agent.velocity = Vector3.zero;
            }
        }

        internal static void ReleaseAgent(EnemyAI enemy)
        {
            NavMeshAgent agent = enemy.agent;
            if (agent != null && agent.isOnNavMesh)
            {
                agent.isStopped = false;
            }
        }
    }
}
