using System;

namespace BrataVex
{
    /// <summary>When each effect of one catch action happens, in seconds from the catch clip's start.</summary>
    internal sealed class Type05CatchTimeline
    {
        public float TimeOf(Type05CatchEffect effect)
        {
            throw new NotImplementedException();
        }
    }
}
