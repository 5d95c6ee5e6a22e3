using System;
using UnityEngine;

namespace BrataVex
{
    /// <summary>The blood textures and materials, loaded once from the bundle, and the composite coats made from them.</summary>
    internal static class Type05BloodAssets
    {
        private const string CoatPath = "Assets/ZENRIRIX/Type05/Blood/Type05BloodCoat.png";
        private const string PrintPath = "Assets/ZENRIRIX/Type05/Blood/Type05BloodPrint.mat";
        private const string DripPath = "Assets/ZENRIRIX/Type05/Blood/Type05BloodDrip.mat";

        /// <summary>The blood layer a coat lays over a body's base map.</summary>
        public static Texture Coat { get; private set; }

        public static Material Print { get; private set; }

        public static Material Drip { get; private set; }

        public static bool PrintsReady { get; private set; }

        public static bool DripReady { get; private set; }

        /// <summary>Composite coat textures currently held.</summary>
        public static int CompositeCount { get; private set; }

        /// <summary>Missing assets are logged; prints and drips without theirs stay off.</summary>
        public static void Load(AssetBundle bundle)
        {
            Coat = bundle.LoadAsset<Texture>(CoatPath);
            Print = bundle.LoadAsset<Material>(PrintPath);
            Drip = bundle.LoadAsset<Material>(DripPath);
            PrintsReady = Print != null;
            DripReady = Drip != null;
            CompositeCount = 0;
            if (Coat == null || Print == null || Drip == null)
            {
                Plugin.Log.LogWarning($"[Type05] blood assets missing: {CoatPath}={Coat != null}, " +
                                      $"{PrintPath}={Print != null}, {DripPath}={Drip != null}.");
            }
        }

        public static void Release(RenderTexture coat)
        {
            throw new NotImplementedException();
        }
    }
}
