using System;
using UnityEngine;

namespace BrataVex
{
    /// <summary>
    /// Server side of waking: tracks the round, the vent rolls and forced spawns for the enemy,
    /// and which robot holds the mind.
    /// </summary>
    internal static class Type05Wake
    {
        /// <summary>The round's body rules.</summary>
        public static Type05WakeRules Rules { get; private set; }

        /// <summary>The robot holding the mind, or null.</summary>
        public static Type05AI Mind { get; private set; }

        public static bool RoundActive { get; private set; }

        /// <summary>True while a spawn this class makes itself is running.</summary>
        public static bool OwnSpawn { get; private set; }

        /// <summary>True while a spawn decision waits for its robot.</summary>
        public static bool HasPending { get; private set; }

        public static void Tick(RoundManager round)
        {
            throw new NotImplementedException();
        }

        public static void OnRollPicked(RoundManager round, EnemyVent vent, float spawnTime)
        {
            throw new NotImplementedException();
        }

        public static void OnRollEmerged(RoundManager round, EnemyVent vent)
        {
            throw new NotImplementedException();
        }

        /// <summary>False cancels the spawn; true lets it run at the adjusted pose.</summary>
        public static bool OnForcedSpawn(ref Vector3 position, ref float yaw)
        {
            throw new NotImplementedException();
        }

        public static void OnTakeOrphan(RoundManager round)
        {
            throw new NotImplementedException();
        }

        public static bool TryTake(out Type05SpawnDecision decision)
        {
            throw new NotImplementedException();
        }

        public static Type05SpawnDecision OnUnannouncedSpawn()
        {
            throw new NotImplementedException();
        }

        public static void SetMind(Type05AI mind)
        {
            throw new NotImplementedException();
        }

        public static void OnMindRemoved(Type05AI mind, int body)
        {
            throw new NotImplementedException();
        }

        public static void OnBodyRemoved(int body)
        {
            throw new NotImplementedException();
        }

        public static void OnLanded()
        {
            throw new NotImplementedException();
        }

        public static void OnShipLeave()
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>The round's body rules as Type05Wake holds them.</summary>
    internal sealed class Type05WakeRules
    {
        public int BodyCount { get; private set; }

        /// <summary>True once the round no longer allows wakes or handovers.</summary>
        public bool Closed { get; private set; }

        public bool IsDormant(int body)
        {
            throw new NotImplementedException();
        }
    }
}
