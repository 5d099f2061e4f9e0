using System.Collections.Generic;
using System.Text.Json;

namespace ObleFen.Net.Wire;

/// <summary>
/// The item_info catalog sub-object of the wire protocol: a game-canon wire
/// concept, not a UI shape, so the wire value (Wire/ItemInfo) can carry it
/// directly. Read via the shared Wire/JsonObjectFields envelope walk.
/// </summary>
public sealed record ItemCatalogData
{
    public string SpriteKey { get; init; } = "";
    public string CatalogTier { get; init; } = "";
    public bool ShowRarityFrame { get; init; }

    /// <summary>Equipment-icon frame grade (1 to 3); 0 when absent or out of range.</summary>
    public int Grade { get; init; }

    /// <summary>Cell budget for a bag-like container.</summary>
    public int BagCapacity { get; init; }

    public static ItemCatalogData Empty { get; } = new();

    /// <summary>
    /// A JSON null, array, string or number yields the shared Empty instance instead of throwing.
    /// </summary>
    public static ItemCatalogData Read(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            return Empty;
        }

        // Field names match case-sensitively, so "Grade" or "SPRITE_KEY" are not read.
        return Read(JsonObjectFields.Read(value, StringComparer.Ordinal));
    }

    /// <summary>
    /// Field-read authority — takes the already-walked fields map so the
    /// envelope is walked once rather than per concept.
    /// </summary>
    public static ItemCatalogData Read(
        IReadOnlyDictionary<string, JsonElement> fields)
    {
        // A null map also yields Empty. Grade keeps only whole numbers 1 to 3; 4, 0, 2.5 or "2"
        // become 0. BagCapacity has no range check, so zero or negative integers pass through,
        // while fractions and values beyond Int32 become 0.
        return fields is null
            ? Empty
            : new ItemCatalogData
            {
                SpriteKey = Text(fields, "sprite_key"),
                CatalogTier = Text(fields, "catalog_tier"),
                Grade = fields.TryGetValue("grade", out var grade)
                    && grade.ValueKind == JsonValueKind.Number
                    && grade.TryGetInt32(out var gradeValue)
                    && gradeValue >= 1
                    && gradeValue <= 3
                        ? gradeValue
                        : 0,
                ShowRarityFrame = Boolean(fields, "show_rarity_frame"),
                BagCapacity = fields.TryGetValue("bag_capacity", out var capacity)
                    && capacity.ValueKind == JsonValueKind.Number
                    && capacity.TryGetInt32(out var capacityValue)
                        ? capacityValue
                        : 0,
            };
    }

    // Envelope text-field helper: empty when missing or not a string.
    private static string Text(IReadOnlyDictionary<string, JsonElement> fields, string key)
    {
        // Only a JSON string counts; null, numbers and missing keys all give empty text.
        return fields.TryGetValue(key, out var value)
            && value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? ""
                : "";
    }

    // Envelope boolean-field helper: true only for a JSON true.
    private static bool Boolean(IReadOnlyDictionary<string, JsonElement> fields, string key)
    {
        // A JSON false, the string "true" or the number 1 all read as false.
        return fields.TryGetValue(key, out var value)
            && value.ValueKind == JsonValueKind.True;
    }
}
