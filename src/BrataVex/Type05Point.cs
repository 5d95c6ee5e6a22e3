using System;

namespace BrataVex
{
    /// <summary>A world position in metres, kept free of Unity types so the rules can use it.</summary>
    internal readonly struct Type05Point
    {
        public readonly float X;
        public readonly float Y;
        public readonly float Z;

        public Type05Point(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static float Distance(Type05Point a, Type05Point b)
        {
            throw new NotImplementedException();
        }

        public static float PlanarDistance(Type05Point a, Type05Point b)
        {
            throw new NotImplementedException();
        }

        /// <summary>Unsigned angle in degrees between two directions on the ground plane.</summary>
        public static float PlanarAngle(float ax, float az, float bx, float bz)
        {
            throw new NotImplementedException();
        }
    }
}
