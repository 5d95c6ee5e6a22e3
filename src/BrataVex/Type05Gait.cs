using System;
using System.Collections.Generic;

namespace BrataVex
{
    /// <summary>Walk speed along a route: slowing for corners and for heading away from the path.</summary>
    internal static class Type05Gait
    {
        /// <summary>Seconds allowed to walk distance at speed.</summary>
        public static double ApproachDeadline(float distance, float speed)
        {
            throw new NotImplementedException();
        }

        /// <summary>The point distance along the polyline from its first point.</summary>
        public static Type05Point PointAlong(IReadOnlyList<Type05Point> route, float distance)
        {
            throw new NotImplementedException();
        }

        /// <summary>How far ahead the far corner sample lies at speed.</summary>
        public static float FarSample(float speed)
        {
            throw new NotImplementedException();
        }

        public static float CornerAngle(Type05Point from, Type05Point near, Type05Point far)
        {
            throw new NotImplementedException();
        }

        public static float CornerFactor(float angle)
        {
            throw new NotImplementedException();
        }

        public static float HeadingFactor(float angle)
        {
            throw new NotImplementedException();
        }

        public static float TargetSpeed(float walkSpeed, float cornerFactor, float headingFactor, float remaining)
        {
            throw new NotImplementedException();
        }
    }
}
