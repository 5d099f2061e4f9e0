/*
 * Turns a roster JSON document into a list of Hireling records in two stages: it deserializes into
 * the private wire records, then maps each one into the public model types. Parse drives the flow.
 * It deserializes the outer object, fills defaults for missing strings, and converts each stat
 * block through Stats. It decodes the raw skills element through Skills and the raw equip_info
 * element through EquipmentInfo, which hands each entry to ItemInfoPayload.Parse. All
 * deserialization shares the static case-insensitive Options, and a missing EV value is filled
 * with the shared Zero stats.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObleFen.Net.Wire;

/// <summary>
/// Decodes the signed-in account's hireling roster. <see cref="Parse"/> takes
/// an already-unwrapped <c>{"hirelings":[...]}</c> document; an empty roster
/// or malformed JSON is an empty list.
/// </summary>
public static class HirelingRosterPayload
{
    public const int Slots = 5;

    // ---- wire DTOs ----

    private sealed record RosterDto(
        [property: JsonPropertyName("hirelings")] List<HirelingDto>? Hirelings);

    /// <summary>
    /// Nullable members let Parse tell an absent field from a zero one; non-nullable int members
    /// silently become 0 when the field is missing. Skills is kept as a raw element, so a missing
    /// field arrives as a default element whose kind is Undefined.
    /// </summary>
    private sealed record HirelingDto(
        [property: JsonPropertyName("slot")] int Slot,
        [property: JsonPropertyName("class")] string? Class,
        [property: JsonPropertyName("name")] string? Name,
        [property: JsonPropertyName("level")] int Level,
        [property: JsonPropertyName("xp")] int Xp,
        [property: JsonPropertyName("xp_needed")] int XpNeeded,
        [property: JsonPropertyName("hp")] int Hp,
        [property: JsonPropertyName("sp")] int Sp,
        [property: JsonPropertyName("sp_max")] int SpMax,
        [property: JsonPropertyName("speed")] int? Speed,
        [property: JsonPropertyName("xp_remaining")] int? XpRemaining,
        [property: JsonPropertyName("quest_key")] string? QuestKey,
        [property: JsonPropertyName("next_level")] int? NextLevel,
        [property: JsonPropertyName("max_level")] bool? MaxLevel,
        [property: JsonPropertyName("stat_roles")] Dictionary<string, string>? StatRoles,
        [property: JsonPropertyName("equipped_stats")] StatsDto? EquippedStats,
        [property: JsonPropertyName("effective")] StatsDto? Effective,
        [property: JsonPropertyName("iv")] StatsDto? Iv,
        [property: JsonPropertyName("ev")] EvDto? Ev,
        [property: JsonPropertyName("skills")] JsonElement Skills,
        [property: JsonPropertyName("equip")] EquipDto? Equip,
        // Equipment info for this hireling's worn gear. Decoded as the raw
        // element so a missing or JSON-null map yields an empty map.
        [property: JsonPropertyName("equip_info")] JsonElement EquipInfo);

    /// <summary>
    /// Parse turns each missing slot string into "", but a missing equip object stays null on the
    /// model.
    /// </summary>
    private sealed record EquipDto(
        [property: JsonPropertyName("weapon")] string? Weapon,
        [property: JsonPropertyName("shield")] string? Shield,
        [property: JsonPropertyName("helm")] string? Helm,
        [property: JsonPropertyName("armor")] string? Armor,
        [property: JsonPropertyName("boots")] string? Boots,
        [property: JsonPropertyName("misc")] string? Misc);

    /// <summary>
    /// Missing ints and bools here read as 0 and false; only the nullable SP cost fields keep the
    /// difference between absent and zero.
    /// </summary>
    private sealed record SkillStateDto(
        [property: JsonPropertyName("slot")] int Slot,
        [property: JsonPropertyName("name")] string? Name,
        [property: JsonPropertyName("activation")] string? Activation,
        [property: JsonPropertyName("active_use")] bool ActiveUse,
        [property: JsonPropertyName("unlock_level")] int UnlockLevel,
        [property: JsonPropertyName("unlocked")] bool Unlocked,
        [property: JsonPropertyName("level")] int Level,
        [property: JsonPropertyName("tier")] int Tier,
        [property: JsonPropertyName("level_cap")] int LevelCap,
        [property: JsonPropertyName("bands")] List<SkillBandDto>? Bands,
        [property: JsonPropertyName("targeting")] SkillTargeting Targeting,
        [property: JsonPropertyName("description")] string? Description,
        [property: JsonPropertyName("book_cost")] int BookCost,
        [property: JsonPropertyName("book_rarity")] string? BookRarity,
        [property: JsonPropertyName("next_level_requirement")] int NextLevelRequirement,
        [property: JsonPropertyName("can_train")] bool CanTrain,
        [property: JsonPropertyName("sp_cost")] int? SpCost,
        [property: JsonPropertyName("resource_kind")] string? ResourceKind,
        [property: JsonPropertyName("next_sp_cost")] int? NextSpCost,
        [property: JsonPropertyName("effective_sp_cost")] int? EffectiveSpCost,
        [property: JsonPropertyName("next_effective_sp_cost")] int? NextEffectiveSpCost);

    /// <summary>
    /// A band covers the skill levels from MinLevel to MaxLevel, and a missing description becomes
    /// "" in Skills.
    /// </summary>
    private sealed record SkillBandDto(
        [property: JsonPropertyName("min_level")] int MinLevel,
        [property: JsonPropertyName("max_level")] int MaxLevel,
        [property: JsonPropertyName("description")] string? Description);

    /// <summary>
    /// Any stat field absent from the JSON reads as 0.
    /// </summary>
    private sealed record StatsDto(
        [property: JsonPropertyName("hp")] int Hp,
        [property: JsonPropertyName("strength")] int Strength,
        [property: JsonPropertyName("intelligence")] int Intelligence,
        [property: JsonPropertyName("aim")] int Aim,
        [property: JsonPropertyName("defense")] int Defense,
        [property: JsonPropertyName("magic_defense")] int MagicDefense,
        [property: JsonPropertyName("evasion")] int Evasion);

    /// <summary>
    /// Value can still come back null from JSON despite its type, which is why Parse substitutes
    /// Zero.
    /// </summary>
    private sealed record EvDto(
        [property: JsonPropertyName("value")] StatsDto Value,
        [property: JsonPropertyName("stat_cap")] int StatCap,
        [property: JsonPropertyName("total_cap")] int TotalCap);

    /// <summary>
    /// The hireling roster decoded from a <c>hirelings</c> object. Returns an
    /// empty list for empty or malformed input.
    /// </summary>
    public static IReadOnlyList<Hireling> Parse(string json)
    {
        // A null string would make Deserialize throw ArgumentNullException, which the catch below
        // does not handle.
        if (string.IsNullOrEmpty(json))
            return Array.Empty<Hireling>();
        RosterDto? dto;
        // A JSON literal null deserializes to a null dto without throwing; the null-coalescing in
        // the loop turns that into an empty roster.
        try { dto = JsonSerializer.Deserialize<RosterDto>(json, Options); }
        catch (JsonException) { return Array.Empty<Hireling>(); }

        var hirelings = new List<Hireling>();
        // The argument after h.Hp is the effective block's hp, falling back to the base value. For
        // example, hp 40 with effective hp 55 passes 40 and 55, while hp 40 with no effective
        // block passes 40 and 40. Strength, intelligence and aim come only from the effective
        // block and default to 0. An ev object without a value still yields training data, using
        // Zero stats.
        foreach (var h in dto?.Hirelings ?? new List<HirelingDto>())
            hirelings.Add(new Hireling(
                h.Slot, h.Class ?? "", h.Name ?? "", h.Level, h.Hp,
                h.Effective?.Hp ?? h.Hp, h.Sp, h.SpMax,
                h.Xp, h.XpNeeded,
                h.Effective?.Strength ?? 0, h.Effective?.Intelligence ?? 0, h.Effective?.Aim ?? 0,
                Stats(h.Effective), Stats(h.Iv),
                h.Ev is { } ev ? new HirelingTraining(Stats(ev.Value) ?? Zero, ev.StatCap, ev.TotalCap) : null,
                Skills(h.Skills),
                h.Equip is { } eq ? new HirelingEquip(eq.Weapon ?? "", eq.Shield ?? "", eq.Helm ?? "", eq.Armor ?? "", eq.Boots ?? "", eq.Misc ?? "") : null,
                h.Speed, h.XpRemaining, h.NextLevel, h.MaxLevel ?? false, h.StatRoles,
                Stats(h.EquippedStats)) { EquipInfo = EquipmentInfo(h.EquipInfo), QuestKey = h.QuestKey ?? "" });
        return hirelings;
    }

    /// <summary>
    /// Absence is preserved: a missing stat block becomes null rather than all zeros.
    /// </summary>
    private static HirelingStats? Stats(StatsDto? s) => s is null
        ? null
        : new HirelingStats(s.Hp, s.Strength, s.Intelligence, s.Aim, s.Defense, s.MagicDefense, s.Evasion);

    /// <summary>
    /// Case-insensitive matching lets fields such as "Hirelings" or "HP" bind as well as the
    /// lower-case wire names.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };
    private static readonly HirelingStats Zero = new(0, 0, 0, 0, 0, 0, 0);

    /// <summary>
    /// The per-skill state. Null when <c>skills</c> is absent, not an array,
    /// or holds no skills.
    /// </summary>
    private static List<HirelingSkillState>? Skills(JsonElement el)
    {
        // This also covers a JSON null or an object, so callers see null for every shape that is
        // not a list.
        if (el.ValueKind != JsonValueKind.Array)
            return null;
        var skills = new List<HirelingSkillState>();
        foreach (var d in el.EnumerateArray())
        {
            // Each element is deserialized on its own; an element that is JSON null yields null
            // and is skipped.
            var sk = JsonSerializer.Deserialize<SkillStateDto>(d, Options);
            // A missing activation defaults to "active". The bands list is copied into an array,
            // while missing bands stay null.
            if (sk is not null)
                skills.Add(new HirelingSkillState(
                    sk.Slot, sk.Name ?? "", sk.Activation ?? "active", sk.UnlockLevel, sk.Unlocked, sk.Level,
                    sk.Tier, sk.LevelCap,
                    (IReadOnlyList<HirelingSkillBand>?)sk.Bands?.Select(b => new HirelingSkillBand(b.MinLevel, b.MaxLevel, b.Description ?? "")).ToArray(),
                    sk.Targeting, sk.ActiveUse, sk.Description, sk.BookCost,
                    sk.BookRarity, sk.NextLevelRequirement, sk.CanTrain,
                    sk.SpCost, sk.ResourceKind, sk.NextSpCost, sk.EffectiveSpCost,
                    sk.NextEffectiveSpCost));
        }
        // An empty array is reported as null, so callers have one "no skills" state instead of
        // two.
        return skills.Count > 0 ? skills : null;
    }

    private static Dictionary<string, ItemInfo> EquipmentInfo(JsonElement value)
    {
        // Keys match case-sensitively; if a name repeats in the JSON, the later entry overwrites
        // the earlier one.
        var result = new Dictionary<string, ItemInfo>(StringComparer.Ordinal);
        if (value.ValueKind != JsonValueKind.Object)
            return result;
        foreach (var entry in value.EnumerateObject())
        {
            // The entry is re-serialized to text so the item parser sees the same input shape it
            // accepts elsewhere; entries it rejects with null are dropped rather than stored.
            ItemInfo? info = ItemInfoPayload.Parse(entry.Value.GetRawText());
            if (info is not null)
                result[entry.Name] = info;
        }
        // The result is empty, never null, when equip_info is missing, JSON null or not an object.
        return result;
    }
}
