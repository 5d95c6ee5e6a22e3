using System;

namespace BrataVex
{
    /// <summary>Hits on the plate and reactor, the hurt reactions and the timings that follow.</summary>
    internal static class Type05DamageRules
    {
        /// <summary>An aim passing this close to the core hits the chest.</summary>
        public const float ChestRadius = 0.35f;
        /// <summary>Seconds after a hurt clip ends before another may play.</summary>
        public const float HurtCooldown = 1.5f;
        /// <summary>At this planar speed or more a hit catches the robot mid-stride.</summary>
        public const float MovingSpeed = 0.5f;
        /// <summary>A hit this close to the head bone, and nearer it than the body, is a head hit.</summary>
        public const float HeadReach = 0.45f;
        /// <summary>Hits below this share of the height are leg hits.</summary>
        public const float LegShare = 0.4f;
        /// <summary>Hits further than this to a side of the centre line are side hits.</summary>
        public const float SideOffset = 0.15f;
        /// <summary>A stumble carries on at this share of the speed it was hit at, up to MaxStumbleSpeed.</summary>
        public const float StumbleCarry = 0.6f;
        public const float MaxStumbleSpeed = 1.5f;

        private static readonly Type05Clip[] MovingHurts =
            { Type05Clip.HitStumbleWalk, Type05Clip.HitStumbleWalk1, Type05Clip.HitStumbleWalk2 };
        private static readonly float[] ShutdownSparks = { 0.15f, 0.6f, 1.1f };
        private static readonly float[] FallStartSparks = { 0.1f, 0.45f };
        private static readonly float[] FallEndSparks = { 0.2f };
        private static readonly float[] HurtSparks = { 0.05f };

        /// <summary>Whether the robot hears noise in this phase.</summary>
        public static bool Hears(Type05Phase phase)
        {
            return phase != Type05Phase.Dormant && phase != Type05Phase.Shutdown
                && phase != Type05Phase.Dying && phase != Type05Phase.Dead;
        }

        /// <summary>How far the ray from origin along direction passes from target.</summary>
        public static float RayMiss(Type05Point origin, Type05Point direction, Type05Point target)
        {
            return Type05Point.Distance(ClosestOnRay(origin, direction, target), target);
        }

        public static bool IsChest(float miss)
        {
            return miss <= ChestRadius;
        }

        /// <summary>A target behind the origin is nearest the origin itself.</summary>
        public static Type05Point ClosestOnRay(Type05Point origin, Type05Point direction, Type05Point target)
        {
            float lengthSq = direction.X * direction.X + direction.Y * direction.Y + direction.Z * direction.Z;
            float along = (target.X - origin.X) * direction.X + (target.Y - origin.Y) * direction.Y
                + (target.Z - origin.Z) * direction.Z;
            float t = lengthSq > 0f ? Math.Max(0f, along / lengthSq) : 0f;
            return new Type05Point(origin.X + direction.X * t, origin.Y + direction.Y * t, origin.Z + direction.Z * t);
        }

        /// <summary>
        /// A chest hit on a plate with health lands wholly on the plate; one on a bare chest
        /// strikes the reactor at full force; a hit elsewhere reaches the reactor less the
        /// armour share (0..1).
        /// </summary>
        public static void ApplyHit(float plate, float reactor, int force, bool chest, float armour,
            out float nextPlate, out float nextReactor)
        {
            nextPlate = plate;
            nextReactor = reactor;
            if (chest && plate > 0f)
            {
                nextPlate = Math.Max(0f, plate - force);
                return;
            }
            float share = chest ? 1f : 1f - Math.Max(0f, Math.Min(1f, armour));
            nextReactor = Math.Max(0f, reactor - force * share);
        }

        /// <summary>Null when a hurt reaction may play, otherwise why not.</summary>
        public static string HurtBlocked(bool hurtAnimations, Type05Phase phase, bool stunned, double now, double nextHurt)
        {
            if (!hurtAnimations)
            {
                return "config";
            }
            if (!Hears(phase) || phase == Type05Phase.Waking)
            {
                return "phase";
            }
            if (stunned)
            {
                return "stun";
            }
            return now < nextHurt ? "cooldown" : null;
        }

        /// <summary>
        /// Picks the hurt clip, or refuses. movingCycle rotates the moving variants from hit to hit.
        /// A hit on the bared core plays none; a robot hit mid-stride stumbles on when the moving
        /// variants are on; a plate hit rocks the body, now and then into a stumble; any other hit
        /// reacts where it landed: head, leg, left, right or centre.
        /// </summary>
        public static bool SelectHurt(bool plateHit, bool head, float speed, bool movementVariants, ref int movingCycle,
            Random random, float bodyDistance, float headDistance, float localY, float height, float localX,
            out Type05Clip clip)
        {
            clip = Type05Clip.HitBodyCenter;
            if (head)
            {
                return false;
            }
            if (movementVariants && speed >= MovingSpeed)
            {
                clip = MovingHurts[movingCycle % MovingHurts.Length];
                movingCycle = (movingCycle + 1) % MovingHurts.Length;
            }
            else if (plateHit)
            {
                clip = random.Next(3) == 0 ? Type05Clip.HitStumbleIdle : Type05Clip.HitBodyCenter;
            }
            else if (headDistance <= HeadReach && headDistance < bodyDistance)
            {
                clip = Type05Clip.HitHead;
            }
            else if (localY < height * LegShare)
            {
                clip = Type05Clip.HitLeg;
            }
            else if (Math.Abs(localX) > SideOffset)
            {
                clip = localX < 0f ? Type05Clip.HitBodyLeft : Type05Clip.HitBodyRight;
            }
            return true;
        }

        public static float StumbleSpeed(Type05Clip clip, float speed)
        {
            return Array.IndexOf(MovingHurts, clip) >= 0 ? Math.Min(speed * StumbleCarry, MaxStumbleSpeed) : 0f;
        }

        public static double NextHurt(double now, float clipLength)
        {
            return now + clipLength + HurtCooldown;
        }

        public static double RecoverAt(double now, float recoverySeconds)
        {
            return now + Math.Max(0f, recoverySeconds);
        }

        /// <summary>A lifetime of 0 or less keeps the corpse for the rest of the round.</summary>
        public static double CorpseRemoveAt(double now, float lifetimeSeconds)
        {
            return lifetimeSeconds > 0f ? now + lifetimeSeconds : double.PositiveInfinity;
        }

        /// <summary>The health the game's enemyHP shows for a reactor pool: any charge left counts as 1.</summary>
        public static int ShownHealth(float reactor)
        {
            return Math.Max(0, (int)Math.Ceiling(reactor));
        }

        /// <summary>Only a plate lost on the same body breaks; a join, or a move to a bare body, does not.</summary>
        public static bool PlateBreaks(float previousPlate, float plate, int previousBody, int body, bool spawn)
        {
            return !spawn && previousBody == body && previousPlate > 0f && plate <= 0f;
        }

        /// <summary>The spark times within the clip, or null when it sparks none.</summary>
        public static float[] SparkTimes(Type05Phase phase, Type05Clip clip)
        {
            switch (phase)
            {
                case Type05Phase.Shutdown:
                    return ShutdownSparks;
                case Type05Phase.Dying:
                    return clip == Type05Clip.FallStart ? FallStartSparks : FallEndSparks;
                case Type05Phase.Hurt:
                    return HurtSparks;
                default:
                    return null;
            }
        }

        /// <summary>The index of the first spark after elapsed seconds.</summary>
        public static int FirstSpark(float[] sparks, float elapsed)
        {
            int index = 0;
            while (index < sparks.Length && sparks[index] <= elapsed)
            {
                index++;
            }
            return index;
        }
    }
}
