using System;

namespace BrataVex
{
    /// Light intensity at a distance: 1 - (d/range)^4 attenuation,
    /// squared, applied to candela over the clamped squared distance.
    /// Non-positive or non-finite candela yields no light.
    internal static class Type05AmbientLight
    {
        public const float FullLux = 10f;
        public const float TraceShare = 0.01f;
        public const float FixtureClearance = 0.2f;
        private const float MinDistanceSquared = 0.0001f;

        public static float TraceLux => FullLux * TraceShare;

        /// Candela over the clamped squared distance, then attenuation,
        /// then its square.
        public static float Point(float candela, float distance, float range)
        {
            if (!float.IsFinite(candela) || !float.IsFinite(distance)
                || !float.IsFinite(range) || candela <= 0f || distance >= range)
            {
                return 0f;
            }
            float ratio = distance / range;
            // At half range the ratio is 0.5, attenuation 0.9375, squared 0.879; 100 cd at 5 m
            // gives 4 × 0.879 = 3.52.
            float attenuation = Math.Clamp(1f - ratio * ratio * ratio * ratio, 0f, 1f);
            // The clamp keeps the divisor at least 0.0001, so distance 0 gives candela × 10000
            // instead of a division by zero.
            return candela / Math.Max(distance * distance, MinDistanceSquared)
                   * attenuation * attenuation;
        }

        /// Point attenuation gated by the spot cone: the off-axis angle
        /// must fall inside half the spot angle.
        public static float Spot(float candela, float distance, float range,
                                 float offAxis, float spotAngle)
        {
            // spotAngle is the full cone; an angle exactly at half still passes.
            if (!float.IsFinite(offAxis) || !float.IsFinite(spotAngle)
                || offAxis > spotAngle / 2f)
            {
                return 0f;
            }
            return Point(candela, distance, range);
        }

        /// Illuminance as a share of full light, clamped into [0, 1].
        public static float Normalize(float lux) => Math.Clamp(lux / FullLux, 0f, 1f);
    }
}
