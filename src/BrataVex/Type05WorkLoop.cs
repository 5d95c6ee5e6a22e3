using System;
using System.Collections.Generic;

namespace BrataVex
{
    /// <summary>The patrol loop: a number of stops to reach and work at before it starts over.</summary>
    internal sealed class Type05WorkLoop
    {
        public const int MinStops = 3;
        public const int MaxStops = 5;
        /// <summary>The most nodes one pick samples; the pick's path pools hold this many.</summary>
        public const int MaxSamples = 12;
        /// <summary>A stop closer than this to the robot, or to a stop of this loop, is no walk.</summary>
        public const float MinLeg = 3f;
        /// <summary>A skipped stop keeps nearby candidates out for this long, within SkipRadius.</summary>
        public const double SkipSeconds = 30;
        public const float SkipRadius = 2f;
        /// <summary>Stops within this planar angle of the robot's forward are tried first.</summary>
        public const float AheadDegrees = 120f;
        /// <summary>With no stop on a loop just begun, restarting would find none either: idle this long first.</summary>
        public const float RetryDelay = 0.5f;

        private readonly List<Type05Point> _visited = new List<Type05Point>();
        private readonly List<Type05Point> _skipped = new List<Type05Point>();
        private readonly List<double> _skippedAt = new List<double>();

        public int Done { get; private set; }

        public int Target { get; private set; }

        /// <summary>Seconds to idle when no stop is found; 0 or less ends the loop early.</summary>
        public float NoStopDelay { get; private set; }

        public bool Complete
        {
            get { return Done >= Target; }
        }

        /// <summary>The loop's start counts as visited, so it is not walked back to at once.</summary>
        public void Begin(Type05Point from, Random random)
        {
            Done = 0;
            Target = random.Next(MinStops, MaxStops + 1);
            NoStopDelay = 0f;
            _visited.Clear();
            _visited.Add(from);
        }

        /// <summary>
        /// The index of the chosen candidate, or -1 when none fits. Candidates come in the random
        /// sample order, so the first that fits ahead of the robot is taken, else the first that fits.
        /// </summary>
        public int Choose(IReadOnlyList<Type05StopCandidate> candidates, Type05Point from, float forwardX, float forwardZ,
            double now)
        {
            int fallback = -1;
            for (int i = 0; i < candidates.Count; i++)
            {
                Type05Point point = candidates[i].Point;
                if (float.IsNaN(candidates[i].PathLength) || Type05Point.PlanarDistance(point, from) < MinLeg
                    || Near(_visited, point, MinLeg) || SkippedNear(point, now))
                {
                    continue;
                }
                if (Type05Point.PlanarAngle(forwardX, forwardZ, point.X - from.X, point.Z - from.Z) <= AheadDegrees)
                {
                    return i;
                }
                if (fallback < 0)
                {
                    fallback = i;
                }
            }
            if (fallback < 0)
            {
                NoStopDelay = Done > 0 ? 0f : RetryDelay;
            }
            return fallback;
        }

        public void Reached(Type05Point point)
        {
            Done++;
            _visited.Add(point);
        }

        public void Skip(Type05Point point, double now)
        {
            _skipped.Add(point);
            _skippedAt.Add(now);
        }

        /// <summary>Fills order with the indexes 0..count-1 to sample, in the order to try them.</summary>
        public static void SampleOrder(int count, Random random, List<int> order)
        {
            order.Clear();
            for (int i = 0; i < count; i++)
            {
                order.Add(i);
            }
            // A partial shuffle: the first MaxSamples places take a random pick of the rest.
            int samples = Math.Min(count, MaxSamples);
            for (int i = 0; i < samples; i++)
            {
                int j = random.Next(i, count);
                (order[i], order[j]) = (order[j], order[i]);
            }
            order.RemoveRange(samples, count - samples);
        }

        private bool SkippedNear(Type05Point point, double now)
        {
            // Skips past their time are dropped here, oldest first.
            while (_skippedAt.Count > 0 && now - _skippedAt[0] >= SkipSeconds)
            {
                _skipped.RemoveAt(0);
                _skippedAt.RemoveAt(0);
            }
            return Near(_skipped, point, SkipRadius);
        }

        private static bool Near(List<Type05Point> points, Type05Point point, float radius)
        {
            foreach (Type05Point other in points)
            {
                if (Type05Point.PlanarDistance(other, point) < radius)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
