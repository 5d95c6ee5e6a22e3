using System;
using UnityEngine;

namespace BrataVex
{
    /// <summary>The clips a held victim is posed with, loaded once from the bundle.</summary>
    internal static class Type05VictimClips
    {
        public static void Load(AssetBundle bundle)
        {
            throw new NotImplementedException();
        }
    }
}
