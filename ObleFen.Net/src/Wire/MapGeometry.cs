using System.Text.Json.Serialization;

namespace ObleFen.Net.Wire;

/// <summary>
/// Static tile data for a map.
///
/// <c>Layers</c> always holds at least four layers, each a row-of-rows grid of tile-id
/// strings (missing tile = <c>""</c>); <c>Cols</c>/<c>Rows</c> are the grid
/// dimensions. <see cref="WithSceneTiles"/> folds positional edits from a
/// <c>MapEditorScene</c> packet into the base grid.
/// </summary>
public sealed class MapGeometry
{
    private readonly IReadOnlyList<IReadOnlyList<bool>> _strict;
    private MapGeometry(int cols, int rows, IReadOnlyList<IReadOnlyList<IReadOnlyList<string>>> layers, IReadOnlyList<IReadOnlyList<bool>> strict)
    {
        Cols = cols;
        Rows = rows;
        Layers = layers;
        _strict = strict;
    }

    public int Cols { get; }
    public int Rows { get; }
    public IReadOnlyList<IReadOnlyList<IReadOnlyList<string>>> Layers { get; }

    /// <summary>
    /// Client-side movement-block preview for an instant bump, taken from the
    /// strict collision grid only. Never send — walking onto a tile the server
    /// allows but this says is blocked would put you out of sync.
    /// </summary>
    public bool IsBlocked(int col, int row) =>
        row >= 0 && row < _strict.Count && col >= 0 && col < _strict[row].Count && _strict[row][col];

    /// <summary>
    /// Applies positional tile edits (a <c>MapEditorScene</c> packet, 1-based
    /// layer, column and row), growing rows/columns as needed so an in-bounds
    /// edit always lands. Layers outside 1-4 and out-of-bounds edits are
    /// dropped. Returns <c>this</c> unchanged when there is nothing to apply.
    /// </summary>
    public MapGeometry WithSceneTiles(IEnumerable<SceneTile> tiles)
    {
        List<IReadOnlyList<IReadOnlyList<string>>>? edited = null;
        foreach (SceneTile t in tiles)
        {
            bool layerValid = t.Layer is >= 1 and <= 4;
            if (!layerValid || t.Col < 1 || t.Col > Cols || t.Row < 1 || t.Row > Rows)
            {
                continue;
            }
            // Copy the outer layer list only once an edit is accepted, so a batch where every edit
            // is dropped returns this.
            edited ??= [.. Layers];
            // Each edit copies its layer and row instead of mutating them, so the grids of this
            // instance stay unchanged and untouched rows stay shared.
            List<IReadOnlyList<string>> rows = [.. edited[t.Layer - 1]];
            // A layer may hold fewer rows or cells than Rows/Cols, so padding with empty rows and
            // "" cells lets an in-bounds edit land.
            while (rows.Count < t.Row)
            {
                rows.Add([]);
            }
            List<string> row = [.. rows[t.Row - 1]];
            while (row.Count < t.Col)
            {
                row.Add("");
            }
            row[t.Col - 1] = t.Tile;
            rows[t.Row - 1] = row;
            edited[t.Layer - 1] = rows;
        }
        // The strict grid is passed on as is, so tile edits never change the blocking preview.
        return edited == null ? this : new MapGeometry(Cols, Rows, edited, _strict);
    }

    public static MapGeometry Parse(string json)
    {
        Dto dto = System.Text.Json.JsonSerializer.Deserialize<Dto>(json) ?? new Dto();
        List<IReadOnlyList<IReadOnlyList<string>>> layers = [];
        foreach (List<List<string>> rows in dto.Layers ?? [])
        {
            List<IReadOnlyList<string>> grid = new(rows.Count);
            foreach (List<string> row in rows)
            {
                grid.Add([.. row.Select(cell => cell ?? "")]);
            }
            layers.Add(grid);
        }
        // Padding to four layers keeps layers[0] and the 1-4 layer indexes used by WithSceneTiles
        // valid.
        while (layers.Count < 4)
        {
            layers.Add([]);
        }
        List<IReadOnlyList<bool>> strict = [];
        foreach (List<bool> row in dto.Collision?.Strict ?? [])
        {
            strict.Add([.. row]);
        }
        // Missing or non-positive sizes fall back to layer 0. For example, 20 rows of 30 cells
        // give cols 30 and rows 20.
        int cols = dto.Cols > 0 ? dto.Cols : (layers[0].Count > 0 ? layers[0][0].Count : 0);
        int rows2 = dto.Rows > 0 ? dto.Rows : layers[0].Count;
        return new MapGeometry(cols, rows2, layers, strict);
    }

    private sealed record Dto
    {
        [JsonPropertyName("cols")] public int Cols { get; init; }
        [JsonPropertyName("rows")] public int Rows { get; init; }
        [JsonPropertyName("layers")] public List<List<List<string>>>? Layers { get; init; }
        [JsonPropertyName("collision")] public CollisionDto? Collision { get; init; }
    }

    private sealed record CollisionDto
    {
        [JsonPropertyName("strict")] public List<List<bool>>? Strict { get; init; }
    }
}
