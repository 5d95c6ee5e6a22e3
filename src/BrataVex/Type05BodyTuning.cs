namespace BrataVex
{
    internal static class Type05BodyTuning
    {
        /// <summary>Game units to metres, at 39.37008 units per metre.</summary>
        public static float Metres(float units)
        {
            return units / 39.37008f;
        }
    }
}
