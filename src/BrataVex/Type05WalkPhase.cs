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
        /// <summary>Drift, in cycles either way round, that makes the shared anchor stale.</summary>
        public const float StaleDrift = 0.1f;
        /// <summary>Turning this far on the spot steps one whole cycle.</summary>
        public const float TurnDegreesPerCycle = 180f;
        /// <summary>
        /// The fastest a frame may move the cycle, in times the clip's own speed, so a warp or
        /// handover jump does not spin the legs.
        /// </summary>
        public const float MaxPlayback = 6f;

        /// <summary>The phase reached from the anchor phase at rate strides per second by now.</summary>
        public static float Predict(float phase, double anchorTime, float rate, double now, bool looping)
        {
            return Advance(phase, (float)(rate * Math.Max(0d, now - anchorTime)), looping);
        }

        /// <summary>Whether the shown phase has drifted far enough from the prediction to re-anchor.</summary>
        public static bool AnchorStale(float shown, float predicted)
        {
            float drift = Math.Abs(shown - predicted) % 1f;
            return Math.Min(drift, 1f - drift) > StaleDrift;
        }

        /// <summary>The phase step for one frame's movement and turning.</summary>
        public static float Step(float moved, float stride, float turned, float deltaTime, float clipLength)
        {
            float step = moved / stride + Math.Abs(turned) / TurnDegreesPerCycle;
            return clipLength > 0f ? Math.Min(step, MaxPlayback * deltaTime / clipLength) : 0f;
        }

        public static float Advance(float phase, float step, bool looping)
        {
            float next = phase + step;
            return looping ? next - (float)Math.Floor(next) : Math.Min(Math.Max(next, 0f), 1f);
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
