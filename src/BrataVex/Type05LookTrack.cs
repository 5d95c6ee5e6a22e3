using System;

namespace BrataVex
{
    /// <summary>
    /// The point the head looks at, moving from where it pointed toward each new target. A
    /// default value has no target.
    /// </summary>
    internal struct Type05LookTrack
    {
        public bool HasTarget { get; private set; }

        public Type05Point Point(double now)
        {
            throw new NotImplementedException();
        }

        public void Retarget(Type05Point target, Type05Point from, double now)
        {
            throw new NotImplementedException();
        }
    }
}
