namespace BrataVex
{
    internal enum Type05SpawnOutcome : byte
    {
        /// <summary>The robot is not wanted and removes itself.</summary>
        Decline,
        WakeNow,
        Hold,
        RiseInPlace
    }

    internal enum Type05SpawnSource : byte
    {
        Roll,
        Forced,
        Unannounced
    }

    /// <summary>How a spawning robot starts: its outcome, the body it takes (-1 for none) and why it spawned.</summary>
    internal struct Type05SpawnDecision
    {
        public Type05SpawnOutcome Outcome;
        public int Body;
        public Type05SpawnSource Source;
    }
}
