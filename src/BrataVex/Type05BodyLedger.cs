using System;

namespace BrataVex
{
    /// <summary>The mind's record of every dormant body it may hand over to.</summary>
    internal sealed class Type05BodyLedger
    {
        private Type05BodyRecord[] _bodies = Array.Empty<Type05BodyRecord>();
        private float _reactor;

        /// <summary>False when Begin refused the body count; the ledger is then unused.</summary>
        public bool Ready { get; private set; }

        public int Count { get; private set; }

        /// <summary>The body the mind is in.</summary>
        public int Current { get; private set; }

        public int Generation { get; private set; }

        /// <summary>One body's record: Shown is what the body shows, Removed marks it gone.</summary>
        public ref readonly Type05BodyRecord this[int body] => ref _bodies[body];

        public Type05Point Position(int body)
        {
            ref readonly Type05BodyState shown = ref _bodies[body].Shown;
            return new Type05Point(shown.X, shown.Y, shown.Z);
        }

        /// <summary>Every body starts asleep with full pools; the mind's own body is active.</summary>
        public void Begin(int count, int current, float plate, float reactor)
        {
            Ready = count >= Type05DormantTuning.MinBodies && count <= Type05DormantTuning.MaxBodies
                && current >= 0 && current < count;
            if (!Ready)
            {
                return;
            }
            Count = count;
            Current = current;
            _reactor = reactor;
            _bodies = new Type05BodyRecord[count];
            for (int i = 0; i < count; i++)
            {
                _bodies[i].Shown = Type05BodyState.Initial;
                _bodies[i].Shown.Plate = plate;
                _bodies[i].Reactor = reactor;
            }
            _bodies[current].Shown.Mode = Type05BodyMode.Active;
        }

        public void SetPose(int body, Type05Point position, float yaw)
        {
            ref Type05BodyState shown = ref _bodies[body].Shown;
            shown.HasPose = true;
            shown.X = position.X;
            shown.Y = position.Y;
            shown.Z = position.Z;
            shown.Yaw = yaw;
        }

        public void SetBlood(int body, byte level)
        {
            _bodies[body].Shown.BloodLevel = level;
        }

        public void MarkRemoved(int body)
        {
            _bodies[body].Removed = true;
        }

        public bool Survives(int body)
        {
            return !_bodies[body].Removed && _bodies[body].Shown.Mode != Type05BodyMode.Destroyed;
        }

        /// <summary>
        /// Moves the mind to body to. The body left stays where the robot stood, in mode left, with
        /// the robot's pools and blood; a shut-down body gets its reactor back by recoverAt.
        /// Returns the new generation.
        /// </summary>
        public int Transfer(int to, Type05Point pose, float yaw, Type05BodyMode left, double clipNow,
            double recoverAt, float plate, float reactor, byte blood)
        {
            Generation++;
            ref Type05BodyRecord from = ref _bodies[Current];
            SetPose(Current, pose, yaw);
            from.Shown.Mode = left;
            from.Shown.ClipStart = clipNow;
            from.Shown.Generation = Generation;
            from.Shown.Plate = plate;
            from.Shown.BloodLevel = blood;
            from.Reactor = left == Type05BodyMode.Shutdown ? _reactor : reactor;
            from.RecoverAt = recoverAt;
            ref Type05BodyState next = ref _bodies[to].Shown;
            next.Mode = Type05BodyMode.Active;
            next.ClipStart = clipNow;
            next.Generation = Generation;
            Current = to;
            return Generation;
        }
    }
}
