using System;
using System.Collections.Generic;

namespace BrataVex
{
    /// <summary>The patrol loop: a number of stops to reach and work at before it starts over.</summary>
    internal sealed class Type05WorkLoop
    {
        public int Done { get; private set; }

        public int Target { get; private set; }

        /// <summary>Seconds to idle when no stop is found; 0 or less ends the loop early.</summary>
        public float NoStopDelay { get; private set; }

        public bool Complete
        {
            get { throw new NotImplementedException(); }
        }

        public void Begin(Type05Point from, Random random)
        {
            throw new NotImplementedException();
        }

        /// <summary>The index of the chosen candidate, or -1 when none fits.</summary>
        public int Choose(IReadOnlyList<Type05StopCandidate> candidates, Type05Point from, float forwardX, float forwardZ,
            double now)
        {
            throw new NotImplementedException();
        }

        public void Reached(Type05Point point)
        {
            throw new NotImplementedException();
        }

        public void Skip(Type05Point point, double now)
        {
            throw new NotImplementedException();
        }

        /// <summary>Fills order with the indexes 0..count-1 to sample, in the order to try them.</summary>
        public static void SampleOrder(int count, Random random, List<int> order)
        {
            throw new NotImplementedException();
        }
    }
}
