namespace BrataVex
{
    /// <summary>A patrol stop tried by the pick, with its route length (NaN when unreachable).</summary>
    internal readonly struct Type05StopCandidate
    {
        public readonly Type05Point Point;
        public readonly float PathLength;

        public Type05StopCandidate(Type05Point point, float pathLength)
        {
            Point = point;
            PathLength = pathLength;
        }
    }
}
