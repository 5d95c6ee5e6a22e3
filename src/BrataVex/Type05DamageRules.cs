using System;

namespace BrataVex
{
    /// <summary>Hits on the plate and reactor, the hurt reactions and the timings that follow.</summary>
    internal static class Type05DamageRules
    {
        /// <summary>Whether the robot hears noise in this phase.</summary>
        public static bool Hears(Type05Phase phase)
        {
            throw new NotImplementedException();
        }

        /// <summary>How far the ray from origin along direction passes from target.</summary>
        public static float RayMiss(Type05Point origin, Type05Point direction, Type05Point target)
        {
            throw new NotImplementedException();
        }

        public static bool IsChest(float miss)
        {
            throw new NotImplementedException();
        }

        public static Type05Point ClosestOnRay(Type05Point origin, Type05Point direction, Type05Point target)
        {
            throw new NotImplementedException();
        }

        public static void ApplyHit(float plate, float reactor, int force, bool chest, float armour,
            out float nextPlate, out float nextReactor)
        {
            throw new NotImplementedException();
        }

        /// <summary>Null when a hurt reaction may play, otherwise why not.</summary>
        public static string HurtBlocked(bool hurtAnimations, Type05Phase phase, bool stunned, double now, double nextHurt)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Picks the hurt clip, or refuses. movingCycle rotates the moving variants from hit to hit.
        /// </summary>
        public static bool SelectHurt(bool plateHit, bool head, float speed, bool movementVariants, ref int movingCycle,
            Random random, float bodyDistance, float headDistance, float localY, float height, float localX,
            out Type05Clip clip)
        {
            throw new NotImplementedException();
        }

        public static float StumbleSpeed(Type05Clip clip, float speed)
        {
            throw new NotImplementedException();
        }

        public static double NextHurt(double now, float clipLength)
        {
            throw new NotImplementedException();
        }

        public static double RecoverAt(double now, float recoverySeconds)
        {
            throw new NotImplementedException();
        }

        public static double CorpseRemoveAt(double now, float lifetimeSeconds)
        {
            throw new NotImplementedException();
        }

        /// <summary>The health the game's enemyHP shows for a reactor pool.</summary>
        public static int ShownHealth(float reactor)
        {
            throw new NotImplementedException();
        }

        public static bool PlateBreaks(float previousPlate, float plate, int previousBody, int body, bool spawn)
        {
            throw new NotImplementedException();
        }

        /// <summary>The spark times within the clip, or null when it sparks none.</summary>
        public static float[] SparkTimes(Type05Phase phase, Type05Clip clip)
        {
            throw new NotImplementedException();
        }

        /// <summary>The index of the first spark after elapsed seconds.</summary>
        public static int FirstSpark(float[] sparks, float elapsed)
        {
            throw new NotImplementedException();
        }
    }
}
