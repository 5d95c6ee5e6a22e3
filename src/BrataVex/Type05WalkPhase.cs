using System;
using System.Collections.Generic;

namespace BrataVex
{
    /// <summary>
    /// The walk phase: the fraction of one walk cycle shown, moved by the distance walked
    /// rather than by time.
    /// </summary>
    internal static class Type05WalkPhase
    {
        /// <summary>The phase reached from the anchor phase at rate strides per second by now.</summary>
        public static float Predict(float phase, double anchorTime, float rate, double now, bool looping)
        {
            throw new NotImplementedException();
        }

        /// <summary>Whether the shown phase has drifted far enough from the prediction to re-anchor.</summary>
        public static bool AnchorStale(float shown, float predicted)
        {
            throw new NotImplementedException();
        }

        /// <summary>The phase step for one frame's movement and turning.</summary>
        public static float Step(float moved, float stride, float turned, float deltaTime, float clipLength)
        {
            throw new NotImplementedException();
        }

        public static float Advance(float phase, float step, bool looping)
        {
            throw new NotImplementedException();
        }

        /// <summary>The stride length in metres from foot samples taken across one clip.</summary>
        public static float MeasureStride(IReadOnlyList<Type05FootSample> samples)
        {
            // The lower foot is planted, and under an in-place clip it slides back as far as the
            // body walks. Each step between samples counts the planar travel of the foot lower
            // over that step (its heights at both samples summed), so a cycle adds up to the
            // ground covered.
            float stride = 0f;
            for (int i = 1; i < samples.Count; i++)
            {
                Type05FootSample a = samples[i - 1], b = samples[i];
                bool left = a.Left.Y + b.Left.Y <= a.Right.Y + b.Right.Y;
                stride += left
                    ? Type05Point.PlanarDistance(a.Left, b.Left)
                    : Type05Point.PlanarDistance(a.Right, b.Right);
            }
            return stride;
        }
    }
}
