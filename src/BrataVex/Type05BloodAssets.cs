using System;
using UnityEngine;

namespace BrataVex
{
    /// <summary>The blood textures and materials, loaded once from the bundle, and the composite coats made from them.</summary>
    internal static class Type05BloodAssets
    {
        public static bool PrintsReady { get; private set; }

        public static bool DripReady { get; private set; }

        /// <summary>Composite coat textures currently held.</summary>
        public static int CompositeCount { get; private set; }

        public static void Load(AssetBundle bundle)
        {
            throw new NotImplementedException();
        }

        public static void Release(RenderTexture coat)
        {
            throw new NotImplementedException();
        }
    }
}
