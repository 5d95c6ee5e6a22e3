using System;
using System.Collections.Generic;

namespace BrataVex
{
    /// <summary>Walk speed along a route: slowing for corners and for heading away from the path.</summary>
    internal static class Type05Gait
    {
        /// <summary>
        /// Room for a route that winds: the walk may take this many times the straight-line time,
        /// plus DeadlineMargin seconds for turning and settling.
        /// </summary>
        public const float DeadlineFactor = 2.5f;
        public const float DeadlineMargin = 5f;
        /// <summary>Turns up to this many degrees keep full speed.</summary>
        public const float FreeAngle = 20f;
        /// <summary>The corner factor at a turn of CornerFullAngle degrees or more.</summary>
        public const float CornerSlow = 0.45f;
        public const float CornerFullAngle = 100f;
        /// <summary>The heading factor when the body faces HeadingFullAngle degrees or more off the path.</summary>
        public const float HeadingSlow = 0.25f;
        public const float HeadingFullAngle = 90f;
        /// <summary>Within this many metres of the stop the walk slows toward it.</summary>
        public const float ArrivalMetres = 2f;
        /// <summary>The least share of the walk speed kept, so the agent never stalls.</summary>
        public const float MinShare = 0.25f;

        /// <summary>Seconds allowed to walk distance at speed.</summary>
        public static double ApproachDeadline(float distance, float speed)
        {
            return DeadlineFactor * distance / speed + DeadlineMargin;
        }

        /// <summary>The point distance along the polyline from its first point; its end when shorter.</summary>
        public static Type05Point PointAlong(IReadOnlyList<Type05Point> route, float distance)
        {
            for (int i = 1; i < route.Count; i++)
            {
                Type05Point a = route[i - 1], b = route[i];
                float length = Type05Point.Distance(a, b);
                if (distance <= length)
                {
                    float t = length > 0f ? Math.Max(0f, distance) / length : 0f;
                    return new Type05Point(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);
                }
                distance -= length;
            }
            return route[route.Count - 1];
        }

        /// <summary>How far ahead the far corner sample lies at speed: about 1.2 s of walking, 1.5 m at least.</summary>
        public static float FarSample(float speed)
        {
            return Math.Max(1.5f, speed * 1.2f);
        }

        /// <summary>The planar turn in degrees at near, from the heading from→near to near→far.</summary>
        public static float CornerAngle(Type05Point from, Type05Point near, Type05Point far)
        {
            return Type05Point.PlanarAngle(near.X - from.X, near.Z - from.Z, far.X - near.X, far.Z - near.Z);
        }

        public static float CornerFactor(float angle)
        {
            return Slow(angle, CornerFullAngle, CornerSlow);
        }

        public static float HeadingFactor(float angle)
        {
            return Slow(angle, HeadingFullAngle, HeadingSlow);
        }

        public static float TargetSpeed(float walkSpeed, float cornerFactor, float headingFactor, float remaining)
        {
            float arrival = Math.Min(1f, remaining / ArrivalMetres);
            return walkSpeed * Math.Max(MinShare, cornerFactor * headingFactor * arrival);
        }

        // 1 up to FreeAngle, falling linearly to slow at fullAngle and beyond.
        private static float Slow(float angle, float fullAngle, float slow)
        {
            float t = Math.Max(0f, Math.Min(1f, (angle - FreeAngle) / (fullAngle - FreeAngle)));
            return 1f - (1f - slow) * t;
        }
    }
}
