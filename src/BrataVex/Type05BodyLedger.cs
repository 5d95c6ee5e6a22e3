using System;

namespace BrataVex
{
    /// <summary>The mind's record of every dormant body it may hand over to.</summary>
    internal sealed class Type05BodyLedger
    {
        /// <summary>False when Begin refused the body count; the ledger is then unused.</summary>
        public bool Ready { get; private set; }

        public int Count { get; private set; }

        /// <summary>The body the mind is in.</summary>
        public int Current { get; private set; }

        public int Generation { get; private set; }

        public void Begin(int count, int current, float plate, float reactor)
        {
            throw new NotImplementedException();
        }

        public void SetPose(int body, Type05Point position, float yaw)
        {
            throw new NotImplementedException();
        }

        public void SetBlood(int body, byte level)
        {
            throw new NotImplementedException();
        }

        public void MarkRemoved(int body)
        {
            throw new NotImplementedException();
        }

        public bool Survives(int body)
        {
            throw new NotImplementedException();
        }
    }
}
