namespace BrataVex
{
    /// <summary>
    /// One animator write: the To clip at ToTime, or a crossfade into it from the From clip at
    /// FromTime when Blending is set.
    /// </summary>
    internal struct Type05ClipSample
    {
        public bool Blending;
        public Type05Clip From;
        public float FromTime;
        public Type05Clip To;
        public float ToTime;
        public float BlendSeconds;
        public float BlendProgress;
    }
}
