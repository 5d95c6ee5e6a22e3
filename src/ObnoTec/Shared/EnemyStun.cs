using System;

namespace ObnoTec.Shared
{
    /// <summary>An enemy's stun as the game keeps it, and holding its agent still.</summary>
    internal static class EnemyStun
    {
        internal static bool IsStunned(EnemyAI enemy)
        {
            throw new NotImplementedException();
        }

        /// <summary>Compares the stun now with wasStunned, updates it and names the edge crossed.</summary>
        internal static StunEdge TrackStun(EnemyAI enemy, ref bool wasStunned)
        {
            throw new NotImplementedException();
        }

        internal static void HoldAgent(EnemyAI enemy)
        {
            throw new NotImplementedException();
        }

        internal static void ReleaseAgent(EnemyAI enemy)
        {
            throw new NotImplementedException();
        }
    }
}
