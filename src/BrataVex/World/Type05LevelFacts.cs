using System;
using UnityEngine;

namespace BrataVex.World;

internal static class Type05LevelFacts
{
    /// <summary>The index of the level tile that contains <paramref name="point"/>.</summary>
    internal static int TileOf(Vector3 point)
    {
        throw new NotImplementedException();
    }
}
