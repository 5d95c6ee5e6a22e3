using System;

namespace BrataVex
{
    /// <summary>The head's look over the animated pose.</summary>
    internal static class Type05HeadLook
    {
        /// <summary>The widest the head turns from the body's forward.</summary>
        public const float MaxAngle = 80f;
        /// <summary>Drift in degrees, seen from the eye, before a stored look point is rewritten.</summary>
        public const float StaleDegrees = 5f;
        /// <summary>Seconds for the look weight to go from none to full, or back.</summary>
        public const float FadeSeconds = 0.4f;

        /// <summary>Whether a target at this planar angle from forward may be looked at.</summary>
        public static bool TargetAllowed(float angle)
        {
            return angle <= MaxAngle;
        }

        /// <summary>Whether the stored look point has drifted enough from the wanted one to rewrite it.</summary>
        public static bool WriteStale(Type05Point eye, Type05Point stored, Type05Point wanted)
        {
            float ax = stored.X - eye.X, ay = stored.Y - eye.Y, az = stored.Z - eye.Z;
            float bx = wanted.X - eye.X, by = wanted.Y - eye.Y, bz = wanted.Z - eye.Z;
            double lengths = Math.Sqrt((ax * ax + ay * ay + az * az) * (bx * bx + by * by + bz * bz));
            if (lengths < 1e-12)
            {
                return true;
            }
            double cos = Math.Max(-1.0, Math.Min(1.0, (ax * bx + ay * by + az * bz) / lengths));
            return Math.Acos(cos) * 180.0 / Math.PI > StaleDegrees;
        }

        /// <summary>The clips that leave the head free: standing, walking, turning, chase starts and inspections.</summary>
        public static bool ClipAllowsLook(Type05Clip clip)
        {
            return clip == Type05Clip.Idle || (clip >= Type05Clip.Walk && clip <= Type05Clip.RotateRight)
                || clip == Type05Clip.ChaseStart1 || clip == Type05Clip.ChaseStart2
                || (clip >= Type05Clip.Inspect1 && clip <= Type05Clip.Inspect3);
        }

        public static float StepWeight(float weight, bool looking, float deltaTime)
        {
            float step = deltaTime / FadeSeconds;
            return looking ? Math.Min(1f, weight + step) : Math.Max(0f, weight - step);
        }

        public static float CorrectionAngle(float angle, float weight)
        {
            return Math.Min(angle, MaxAngle) * weight;
        }
    }
}
