/*
 * Turns an item-info JSON object into an ItemInfo record. Parse deserializes the text into private
 * DTO records and rejects input that is empty, malformed or has no item name. It replaces absent
 * text, list or stats values with empty strings, empty lists or zero stats. Properties the DTO
 * does not declare are set aside and passed to ItemCatalogData.Read. ReadProperty takes a nested
 * object out of a larger document and sends its raw text through Parse.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObleFen.Net.Wire;

public static class ItemInfoPayload
{
    /// <summary>
    /// Case-insensitive matching lets "Item" or "ITEM" bind to the same property as "item"; this
    /// single instance is reused for every call.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private sealed record ItemInfoDto
    {
        /// <summary>
        /// Collects every JSON property that no declared property below matches, so
        /// {"item":"axe","rarity":"rare"} leaves only "rarity" here.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement>? CatalogFields { get; init; }

        [JsonPropertyName("item")] public string? Item { get; init; }
        /// <summary>
        /// Defaults to 1 when the JSON has no count, so {"item":"axe"} yields Count 1, while an
        /// explicit 0 stays 0.
        /// </summary>
        [JsonPropertyName("count")] public int Count { get; init; } = 1;
        [JsonPropertyName("description")] public string? Description { get; init; }
        [JsonPropertyName("category")] public string? Category { get; init; }
        [JsonPropertyName("weight")] public string? Weight { get; init; }
        [JsonPropertyName("tier")] public string? Tier { get; init; }
        [JsonPropertyName("stats")] public StatsDto? Stats { get; init; }
        [JsonPropertyName("allowed_classes")] public List<string>? AllowedClasses { get; init; }
        [JsonPropertyName("grip")] public string? Grip { get; init; }
        [JsonPropertyName("is_bow")] public bool IsBow { get; init; }
        [JsonPropertyName("is_arrow")] public bool IsArrow { get; init; }
        [JsonPropertyName("two_handed")] public bool TwoHanded { get; init; }
        [JsonPropertyName("equip_slot")] public string? EquipSlot { get; init; }
        [JsonPropertyName("effect_kind")] public string? EffectKind { get; init; }
        [JsonPropertyName("effect_amount")] public int EffectAmount { get; init; }
        [JsonPropertyName("effect_hp_amount")] public int EffectHpAmount { get; init; }
        [JsonPropertyName("effect_sp_amount")] public int EffectSpAmount { get; init; }
        [JsonPropertyName("special_modifiers")] public List<ModifierDto>? SpecialModifiers { get; init; }
        [JsonPropertyName("target_skill")] public string? TargetSkill { get; init; }
    }

    private sealed record StatsDto
    {
        [JsonPropertyName("hp")] public int Hp { get; init; }
        [JsonPropertyName("strength")] public int Strength { get; init; }
        [JsonPropertyName("intelligence")] public int Intelligence { get; init; }
        [JsonPropertyName("aim")] public int Aim { get; init; }
        [JsonPropertyName("defense")] public int Defense { get; init; }
        [JsonPropertyName("magic_defense")] public int MagicDefense { get; init; }
        [JsonPropertyName("evasion")] public int Evasion { get; init; }
    }

    private sealed record ModifierDto
    {
        [JsonPropertyName("kind")] public string? Kind { get; init; }
        [JsonPropertyName("amount")] public int Amount { get; init; }
    }

    public static ItemInfo? Parse(string json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }

        ItemInfoDto? dto;
        try
        {
            // Malformed JSON, or a value of the wrong type such as "count":"3", raises
            // JsonException, which becomes a null result instead of propagating.
            dto = JsonSerializer.Deserialize<ItemInfoDto>(json, Options);
        }
        catch (JsonException)
        {
            return null;
        }

        // The literal JSON null deserializes to a null dto, and an object whose item name is
        // missing or empty is also treated as no item.
        if (dto is null || string.IsNullOrEmpty(dto.Item))
        {
            return null;
        }

        var stats = dto.Stats;
        // Missing strings become "", missing lists become empty lists, missing stats become
        // all-zero HirelingStats, and a modifier with no kind gets "", so none of these
        // constructor arguments is null.
        return new ItemInfo(
            Item: dto.Item,
            Description: dto.Description ?? "",
            Category: dto.Category ?? "",
            Weight: dto.Weight ?? "",
            Tier: dto.Tier ?? "",
            Stats: stats is null
                ? new HirelingStats(0, 0, 0, 0, 0, 0, 0)
                : new HirelingStats(
                    stats.Hp,
                    stats.Strength,
                    stats.Intelligence,
                    stats.Aim,
                    stats.Defense,
                    stats.MagicDefense,
                    stats.Evasion),
            AllowedClasses: dto.AllowedClasses ?? [],
            Grip: dto.Grip ?? "",
            SpecialModifiers: dto.SpecialModifiers?.Select(m => new SpecialModifier(m.Kind ?? "", m.Amount)).ToList() ?? [],
            TargetSkill: dto.TargetSkill ?? "",
            IsBow: dto.IsBow,
            IsArrow: dto.IsArrow,
            TwoHanded: dto.TwoHanded,
            EquipSlot: dto.EquipSlot ?? "",
            EffectKind: dto.EffectKind ?? "",
            EffectAmount: dto.EffectAmount,
            EffectHpAmount: dto.EffectHpAmount,
            EffectSpAmount: dto.EffectSpAmount)
        {
            // Catalog and Count are set in the initializer after construction, and Catalog is
            // built from the leftover extension fields.
            Catalog = ItemCatalogData.Read(dto.CatalogFields),
            Count = dto.Count,
        };
    }

    /// <summary>
    /// Returns null when key is absent or its value is not an object, such as a string or an array;
    /// parent must itself be a JSON object, because TryGetProperty throws otherwise.
    /// </summary>
    internal static ItemInfo? ReadProperty(JsonElement parent, string key)
    {
        if (!parent.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // The object's original text goes to Parse, so the same rejection rules and defaults
        // apply.
        return Parse(value.GetRawText());
    }
}
