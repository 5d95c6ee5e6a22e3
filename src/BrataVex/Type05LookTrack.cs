using System;

namespace BrataVex
{
    /// <summary>
    /// The point the head looks at, moving from where it pointed toward each new target. A
    /// default value has no target.
    /// </summary>
    internal struct Type05LookTrack
    {
        /// <summary>Seconds the look takes to move onto a new target.</summary>
        public const float MoveSeconds = 0.35f;

        private Type05Point _from;
        private Type05Point _to;
        private double _start;

        public bool HasTarget { get; private set; }

        public Type05Point Point(double now)
        {
            float t = (float)Math.Max(0d, Math.Min(1d, (now - _start) / MoveSeconds));
            t = t * t * (3f - 2f * t);
            return new Type05Point(_from.X + (_to.X - _from.X) * t, _from.Y + (_to.Y - _from.Y) * t,
                _from.Z + (_to.Z - _from.Z) * t);
        }

        /// <summary>The same target again keeps the move under way.</summary>
        public void Retarget(Type05Point target, Type05Point from, double now)
        {
            if (HasTarget && target.X == _to.X && target.Y == _to.Y && target.Z == _to.Z)
            {
                return;
            }
            HasTarget = true;
            _from = from;
            _to = target;
            _start = now;
        }
    }
}
