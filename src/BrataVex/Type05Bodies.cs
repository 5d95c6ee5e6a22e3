using System;
using UnityEngine;

namespace BrataVex
{
    /// <summary>Places the round's dormant bodies and remembers their poses.</summary>
    internal static class Type05Bodies
    {
        private static float _height;
        private static float _diameter;

        /// <summary>Takes the shared body height and diameter measured at load.</summary>
        public static void Configure(float height, float diameter)
        {
            _height = height;
            _diameter = diameter;
        }

        public static void Place(RoundManager round)
        {
            throw new NotImplementedException();
        }

        public static void Reset(string reason, bool server, bool session)
        {
            throw new NotImplementedException();
        }

        public static bool TryGetPose(int body, out Vector3 position, out float yaw)
        {
            throw new NotImplementedException();
        }
    }
}
