/*
 * Converts each parsed layer, a grid of rows of string tokens, into a list of (token, pixel X,
 * pixel Y) decals. There is one output list per input layer, kept in the same order. Tokens in the
 * fixed sentinel set or matching the battle-marker pattern are dropped. Every other token is
 * placed at its column and row times the 32-pixel tile size.
 */
using Microsoft.Xna.Framework;

namespace ObleFen.Game.Scenes;

/// <summary>
/// Turns parsed map layers into positioned decals, skipping sentinel tokens and battle
/// position markers.
/// </summary>
public static class TileLayers
{
    public const int TileSize = 32;

    /// <summary>
    /// Matching is ordinal and case-sensitive, so "q" is kept while "Q" is skipped. The empty
    /// string is listed so blank cells yield no decal.
    /// </summary>
    private static readonly HashSet<string> Sentinels = new(StringComparer.Ordinal)
    {
        "G3", "MMM", "NNN", "Q", "",
    };

    public static List<IReadOnlyList<(string Token, int X, int Y)>> Build(
        IReadOnlyList<IReadOnlyList<IReadOnlyList<string>>> parsedLayers)
    {
        var result = new List<IReadOnlyList<(string, int, int)>>(parsedLayers.Count);
        foreach (var layer in parsedLayers)
        {
            var decals = new List<(string, int, int)>();
            for (var y = 0; y < layer.Count; y++)
            {
                // Each row uses its own length, so ragged rows are read without indexing past
                // their end.
                for (var x = 0; x < layer[y].Count; x++)
                {
                    var token = layer[y][x];
                    if (!Sentinels.Contains(token) && !IsBattlePositionMarker(token))
                    {
                        // A token in row 2, column 5 lands at (160, 64).
                        decals.Add((token, x * TileSize, y * TileSize));
                    }
                }
            }

            result.Add(decals);
        }

        return result;
    }

    private static bool IsBattlePositionMarker(string key)
    {
        // A lone "Z" or any key not starting with Z or z is never a marker.
        if (key.Length <= 1 || (key[0] != 'Z' && key[0] != 'z'))
        {
            return false;
        }

        // The rest must parse as an integer from 417 to 456. "Z417" and "z456" are dropped, while
        // "Z416", "Z457" and "Zab" are kept as decals.
        return int.TryParse(key.AsSpan(1), out var n) && n is >= 417 and <= 456;
    }
}
