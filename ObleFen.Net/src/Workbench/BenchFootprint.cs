using System.Collections.Frozen;
using ObleFen.Net.Wire;

namespace ObleFen.Net.Workbench;

/// <summary>
/// How the server sees a player stand at a bench.
/// </summary>
public static class BenchFootprint
{
    /// <summary>Every seeded station art is this wide.</summary>
    public const int Columns = 3;

    /// <summary>The station sprite name and its height in rows, resolved from the bench's first listed craft.</summary>
    public static (string Name, int Rows) Station(Bench bench) =>
        bench.Crafts.Count > 0 && _stations.TryGetValue(bench.Crafts[0], out var station)
            ? station
            : _stations["Blacksmith"];

    public static int Rows(Bench bench) => Station(bench).Rows;

    /// <summary>Every tile the station occupies, bottom row first.</summary>
    public static IEnumerable<(int Col, int Row)> Cells(Bench bench)
    {
        var (col, row) = WorldAnchor.TileOf(bench.X, bench.Y);

        // A three-row station whose anchor tile is (10, 20) covers rows 18 to 20 across columns 9
        // to 11.
        for (var dy = 1 - Rows(bench); dy <= 0; dy++)
        {
            // Three columns centred on the anchor column, matching Columns.
            for (var dx = -1; dx <= 1; dx++)
            {
                yield return (col + dx, row + dy);
            }
        }
    }

    // Station height tracks art: three rows for every full-body station, two for the squat ones.
    private static readonly FrozenDictionary<string, (string Name, int Rows)> _stations =
        new Dictionary<string, (string, int)>
        {
            // Keep this entry: any unlisted or missing first craft resolves to it, and without it
            // Station throws.
            ["Blacksmith"]    = ("Forge", 3),
            ["Leatherworker"] = ("TanningRack", 3),
            ["Jeweler"]       = ("JewelerBench", 2),
            ["Alchemist"]     = ("AlchemyTable", 3),
            ["Enhancement"]   = ("EnhancementAnvil", 2),
        }.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
}
