/*
 * Parses a JSON object whose trails array holds caster and target slots, cells given as [col, row]
 * pairs, and an optional extra_step flag. Each entry becomes one BattleTrail record, in array
 * order.
 */
using System.Text.Json;

namespace ObleFen.Net.Session;

/// <summary>Server-provided animation between a caster and Target.</summary>
public sealed record BattleTrail(
    int CasterSlot,
    int TargetSlot,
    IReadOnlyList<(int Col, int Row)> Cells,
    bool ExtraStep)
{
    public static IReadOnlyList<BattleTrail> Parse(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        var result = new List<BattleTrail>();
        // A missing trails or cells property makes GetProperty throw; it does not yield an empty
        // list.
        foreach (JsonElement item in document.RootElement
            .GetProperty("trails")
            .EnumerateArray())
        {
            var cells = new List<(int, int)>();
            foreach (JsonElement cell in item.GetProperty("cells")
                .EnumerateArray())
            {
                // Each cell must be a two-element array, so [3] or [3,4,5] throws JsonException.
                if (cell.GetArrayLength() != 2)
                    throw new JsonException(
                        "Trail cells require column and row.");
                int col = cell[0].GetInt32();
                int row = cell[1].GetInt32();
                // Coordinates are 1-based: [1,2] is kept and [0,2] is rejected.
                if (col < 1 || row < 1)
                    throw new JsonException("Trail cells must be 1-based.");
                cells.Add((col, row));
            }
            result.Add(new BattleTrail(
                item.GetProperty("caster_slot").GetInt32(),
                item.GetProperty("target_slot").GetInt32(),
                cells,
                item.TryGetProperty("extra_step", out JsonElement extra) &&
                    extra.GetBoolean()));
        }
        return result;
    }
}
