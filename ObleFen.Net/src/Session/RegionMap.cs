namespace ObleFen.Net.Session;

/// <summary>
/// Deterministic map-id to abstract-region mapping for the World Map
/// panel's provisional marker. <b>Not map coordinates</b>: the view is a
/// decorative grid, so the cell is a pure FNV-1a hash of the id (constant
/// across runs and targets, unlike string hashing) into a 4x3 cell space -
/// nothing claims to locate the player.
/// </summary>
public static class RegionMap
{
    public const int Columns = 4;
    public const int Rows = 3;

    public readonly record struct RegionCell(int Col, int Row);

    /// <summary>The map's provisional cell; an absent or blank id lands on a fixed cell.</summary>
    public static RegionCell Cell(string mapId)
    {
        if (string.IsNullOrWhiteSpace(mapId)) return new RegionCell(2, 1);
        var hash = Fnv1a(mapId);
        // The column comes from the hash modulo 4, and the row from the quotient modulo 3. For
        // example, a hash of 10 gives column 2, row 2.
        return new RegionCell((int)(hash % Columns), (int)(hash / Columns % Rows));
    }

    /// <summary>Normalized marker position: the cell's center.</summary>
    public static (float X, float Y) Marker(string mapId)
    {
        var cell = Cell(mapId);
        // Returns the cell's centre in 0..1 units. The blank-id cell (2,1) gives (0.625, 0.5).
        return ((cell.Col + .5f) / Columns, (cell.Row + .5f) / Rows);
    }

    /// <summary>FNV-1a over the id's UTF-16 code units.</summary>
    private static uint Fnv1a(string text)
    {
        // These are the 32-bit FNV-1a offset basis and prime. The uint multiply wraps modulo 2^32.
        var hash = 2166136261u;
        foreach (var unit in text)
        {
            // Each whole UTF-16 code unit is hashed, not UTF-8 bytes, so non-ASCII ids hash
            // differently from byte-wise FNV-1a.
            hash ^= unit;
            hash *= 16777619u;
        }
        return hash;
    }
}
