using System;
using DunGen;
using UnityEngine;

namespace BrataVex.World;

/// <summary>The level's room tiles, each measured once by the solid colliders it holds.</summary>
internal static class Type05LevelFacts
{
    private static Tile[] _tiles = Array.Empty<Tile>();
    private static Bounds[] _bounds = Array.Empty<Bounds>();

    /// <summary>The index of the level tile that contains <paramref name="point"/>.</summary>
    /// <returns>-1 when no tile does.</returns>
    internal static int TileOf(Vector3 point)
    {
        // The tiles of a finished level are destroyed with it, which sends the next lookup to
        // measure the level now loaded.
        if (_tiles.Length == 0 || _tiles[0] == null)
        {
            Measure();
        }

        for (var index = 0; index < _tiles.Length; index++)
        {
            if (_bounds[index].Contains(point))
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>The index <see cref="TileOf"/> gives <paramref name="tile"/>, or -1.</summary>
    internal static int IndexOf(Tile tile)
    {
        return tile == null ? -1 : Array.IndexOf(_tiles, tile);
    }

    internal static void Measure()
    {
        _tiles = UnityEngine.Object.FindObjectsOfType<Tile>();
        _bounds = new Bounds[_tiles.Length];
        for (var index = 0; index < _tiles.Length; index++)
        {
            var any = false;
            foreach (var collider in _tiles[index].GetComponentsInChildren<Collider>())
            {
                if (!collider.enabled || collider.isTrigger)
                {
                    continue;
                }

                if (any)
                {
                    _bounds[index].Encapsulate(collider.bounds);
                }
                else
                {
                    _bounds[index] = collider.bounds;
                    any = true;
                }
            }
        }
    }
}
