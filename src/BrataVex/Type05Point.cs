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
            float dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public static float PlanarDistance(Type05Point a, Type05Point b)
        {
            float dx = a.X - b.X, dz = a.Z - b.Z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>Unsigned angle in degrees between two directions on the ground plane.</summary>
        public static float PlanarAngle(float ax, float az, float bx, float bz)
        {
            double lengths = Math.Sqrt((ax * ax + az * az) * (bx * bx + bz * bz));
            if (lengths < 1e-12)
            {
                return 0f;
            }
            double cos = Math.Max(-1.0, Math.Min(1.0, (ax * bx + az * bz) / lengths));
            return (float)(Math.Acos(cos) * 180.0 / Math.PI);
        }
    }
}
