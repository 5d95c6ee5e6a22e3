using System;

namespace BrataVex
{
    /// <summary>Turning in place: by clip for wide turns, with a glance first when wide enough.</summary>
    internal static class Type05TurnPlan
    {
        public static bool NeedsGlance(float turn)
        {
            throw new NotImplementedException();
        }

        public static bool NeedsClip(float remaining)
        {
            throw new NotImplementedException();
        }

        /// <summary>The signed yaw one turn clip covers toward the remaining turn.</summary>
        public static float Step(float remaining)
        {
            throw new NotImplementedException();
        }

        public static Type05Clip ClipFor(float step)
        {
            throw new NotImplementedException();
        }

        /// <summary>The yaw shown elapsed seconds into a turn clip of clipLength.</summary>
        public static float YawAt(float yaw, float step, float elapsed, float clipLength)
        {
            throw new NotImplementedException();
        }
    }
}
