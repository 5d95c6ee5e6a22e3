namespace BrataVex
{
    /// <summary>What the mind does first after waking in a new body.</summary>
    internal enum Type05WakeNext
    {
        Idle,
        Hunt,
        Search,
        Investigate,
        Ambush
    }
}
