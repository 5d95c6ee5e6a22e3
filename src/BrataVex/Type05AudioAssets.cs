using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrataVex
{
    /// <summary>The cue catalogue and its audio clips, loaded once from the bundle.</summary>
    internal static class Type05AudioAssets
    {
        /// <summary>Null until Load found the cue data.</summary>
        public static Type05CueCatalogue Catalogue { get; private set; }

        public static IReadOnlyList<AudioClip> Clips { get; private set; }

        public static void Load(AssetBundle bundle)
        {
            throw new NotImplementedException();
        }
    }
}
