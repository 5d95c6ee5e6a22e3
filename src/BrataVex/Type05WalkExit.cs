namespace BrataVex
{
    /// <summary>
    /// Where a shown walk was left: the time the next clip started, the walk clip (a Type05Clip
    /// value) and the walk phase at that moment. A default value records no exit.
    /// </summary>
    internal readonly struct Type05WalkExit
    {
        public readonly double At;
        public readonly int Clip;
        public readonly float Phase;

        public Type05WalkExit(double at, int clip, float phase)
        {
            At = at;
            Clip = clip;
            Phase = phase;
        }
    }
}
