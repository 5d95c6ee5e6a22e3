using System;
using UnityEngine;

namespace BrataVex
{
    /// <summary>The clips a held victim is posed with, loaded once from the bundle.</summary>
    internal static class Type05VictimClips
    {
        private const string Folder = "Assets/ZENRIRIX/Type05/Animations/Victim/";

        /// <summary>By Type05CatchAction; None has no clip.</summary>
        public static AnimationClip[] Actions { get; } = new AnimationClip[(int)Type05CatchAction.Execute + 1];

        /// <summary>A missing clip is logged and stays null.</summary>
        public static void Load(AssetBundle bundle)
        {
            for (var action = Type05CatchAction.Throw; action <= Type05CatchAction.Execute; action++)
            {
                Actions[(int)action] = Clip(bundle, action.ToString());
            }
        }

        private static AnimationClip Clip(AssetBundle bundle, string name)
        {
            string path = Folder + "Victim_" + name + ".anim";
            AnimationClip clip = bundle.LoadAsset<AnimationClip>(path);
            if (clip == null)
            {
                Plugin.Log.LogWarning($"[Type05] victim clip {path} is not in the bundle.");
            }
            return clip;
        }
    }
}
