namespace BrataVex
{
    /// <summary>Both feet at one sample of a walk clip.</summary>
    internal readonly struct Type05FootSample
    {
        public readonly Type05Point Left;
        public readonly Type05Point Right;

        public Type05FootSample(Type05Point left, Type05Point right)
        {
            Left = left;
            Right = right;
        }
    }
}
