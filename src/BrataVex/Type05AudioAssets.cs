using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrataVex
{
    /// <summary>The cue catalogue and its audio clips, loaded once from the bundle.</summary>
    internal static class Type05AudioAssets
    {
        private const string CueDataPath = "Assets/ZENRIRIX/Type05/Audio/Type05Cues.json";

        /// <summary>Null until Load found the cue data.</summary>
        public static Type05CueCatalogue Catalogue { get; private set; }

        /// <summary>By file index of the cue data; a file missing from the bundle stays null.</summary>
        public static IReadOnlyList<AudioClip> Clips { get; private set; } = Array.Empty<AudioClip>();

        /// <summary>Without the cue data the robot and bodies stay silent; the load goes on.</summary>
        public static void Load(AssetBundle bundle)
        {
            Catalogue = null;
            Clips = Array.Empty<AudioClip>();
            TextAsset text = bundle.LoadAsset<TextAsset>(CueDataPath);
            if (text == null)
            {
                Plugin.Log.LogWarning($"[Type05] audio: {CueDataPath} is not in the bundle; no cues play.");
                return;
            }
            Type05CueCatalogue.Data data = JsonUtility.FromJson<Type05CueCatalogue.Data>(text.text);
            var clips = new AudioClip[data.Files.Length];
            for (int i = 0; i < clips.Length; i++)
            {
                clips[i] = bundle.LoadAsset<AudioClip>(data.Files[i]);
                if (clips[i] == null)
                {
                    Plugin.Log.LogWarning($"[Type05] audio: clip file '{data.Files[i]}' is not in the bundle; its leaves stay silent.");
                }
            }
            Clips = clips;
            Catalogue = new Type05CueCatalogue(data);
        }
    }
}
