using System;

namespace BrataVex
{
    /// <summary>The head's look over the animated pose.</summary>
    internal static class Type05HeadLook
    {
        /// <summary>Whether a target at this planar angle from forward may be looked at.</summary>
        public static bool TargetAllowed(float angle)
        {
            throw new NotImplementedException();
        }

        /// <summary>Whether the stored look point has drifted enough from the wanted one to rewrite it.</summary>
        public static bool WriteStale(Type05Point eye, Type05Point stored, Type05Point wanted)
        {
            throw new NotImplementedException();
        }

        public static bool ClipAllowsLook(Type05Clip clip)
        {
            throw new NotImplementedException();
        }

        public static float StepWeight(float weight, bool looking, float deltaTime)
        {
            throw new NotImplementedException();
        }

        public static float CorrectionAngle(float angle, float weight)
        {
            throw new NotImplementedException();
        }
    }
}
