using System;

namespace BrataVex
{
    /// <summary>Turning in place: by clip for wide turns, with a glance first when wide enough.</summary>
    internal static class Type05TurnPlan
    {
        public const float GlanceDegrees = 60f;
        /// <summary>Below this the turn is smooth rather than a clip.</summary>
        public const float ClipDegrees = 30f;
        /// <summary>The most one turn clip covers; a wider turn chains clips.</summary>
        public const float MaxClipDegrees = 90f;

        public static bool NeedsGlance(float turn)
        {
            return Math.Abs(turn) >= GlanceDegrees;
        }

        public static bool NeedsClip(float remaining)
        {
            return Math.Abs(remaining) >= ClipDegrees;
        }

        /// <summary>The signed yaw one turn clip covers toward the remaining turn.</summary>
        public static float Step(float remaining)
        {
            return Math.Max(-MaxClipDegrees, Math.Min(MaxClipDegrees, remaining));
        }

        /// <summary>Yaw grows clockwise seen from above, so a positive step turns right.</summary>
        public static Type05Clip ClipFor(float step)
        {
            return step > 0f ? Type05Clip.RotateRight : Type05Clip.RotateLeft;
        }

        /// <summary>The yaw shown elapsed seconds into a turn clip of clipLength, easing in and out.</summary>
        public static float YawAt(float yaw, float step, float elapsed, float clipLength)
        {
            float t = clipLength > 0f ? Math.Max(0f, Math.Min(1f, elapsed / clipLength)) : 1f;
            return yaw + step * t * t * (3f - 2f * t);
        }
    }
}
