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
            // A composite destroyed with its scene is still counted until released here.
            CompositeCount--;
            if (coat != null)
            {
                coat.Release();
                UnityEngine.Object.Destroy(coat);
            }
        }

        private static readonly int OverlayColorId = Shader.PropertyToID("_Color");

        // Alpha-blends the coat over what a composite already holds; UI/Default is always included in a player.
        private static Material _overlay;

        /// <summary>
        /// Paints a base map with the coat at a strength of 0 to 1 into a composite, a new one when
        /// none is given; null without the coat or the overlay shader.
        /// </summary>
        public static RenderTexture Composite(Texture baseMap, float strength, RenderTexture into)
        {
            if (_overlay == null && Shader.Find("UI/Default") is Shader shader)
            {
                _overlay = new Material(shader) { name = "Type05BloodOverlay" };
            }
            if (Coat == null || _overlay == null)
            {
                return null;
            }
            if (into == null)
            {
                into = new RenderTexture(baseMap.width, baseMap.height, 0, RenderTextureFormat.ARGB32) { name = "Type05BloodComposite" };
                into.Create();
                CompositeCount++;
            }
            Graphics.Blit(baseMap, into);
            _overlay.SetColor(OverlayColorId, new Color(1f, 1f, 1f, strength));
            Graphics.Blit(Coat, into, _overlay);
            return into;
        }
    }
}
