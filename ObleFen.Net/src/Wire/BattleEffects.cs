/*
 * Reads per-combatant effect lists from a JSON document into immutable records and builds tooltip
 * text for each effect. Parse walks the "combatants" entries and builds one BattleEffect per item
 * of each "effects" list through the small field readers below. It then sorts that list and stores
 * it under the combatant's slot. Missing or wrongly typed required fields make parsing throw,
 * while optional text falls back to "" and optional numbers to null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObleFen.Net.Wire;

/// <summary>
/// One currently active combat effect. Names and descriptions are server-generated display
/// labels, not live condition names, so records from older data revisions remain representable.
/// </summary>
public sealed record BattleEffect(
    string Name,
    string Category,
    string Source,
    string Skill,
    string Description,
    int? TurnsLeft = null,
    IReadOnlyDictionary<string, double>? Parameters = null,
    string ExpiresAt = "")
{
    private const string StartOfBearerTurn = "start";

    /// <summary>Tooltip-ready text sanitised by the renderer's ordinary text cleaner.</summary>
    public string Tooltip => Name
        + (Source.Length > 0 ? " · from " + Source : "")
        + (Description.Length > 0 ? " · " + Description : "")
        + RemainingText();

    /// <summary>
    /// Example: TurnsLeft 3 gives " · 3 turns left", while TurnsLeft 1 gives " · 1 turn left". A
    /// null TurnsLeft adds nothing.
    /// </summary>
    private string RemainingText()
    {
        if (TurnsLeft is not int turns)
            return "";
        // Only a single remaining turn that expires at "start" reads "until next turn", so Name
        // "Ward" from "Priest" with no description shows "Ward · from Priest · until next turn".
        if (turns == 1 && ExpiresAt == StartOfBearerTurn)
            return " · until next turn";
        string unit = turns == 1 ? " turn left" : " turns left";
        // Invariant culture keeps the digits free of locale formatting.
        return " · " + turns.ToString(CultureInfo.InvariantCulture) + unit;
    }
}

/// <summary>
/// Immutable effect list. Effect behaviour remains the server's job; this type normalises,
/// validates and sorts presentation data only.
/// </summary>
public sealed record BattleEffects(IReadOnlyDictionary<int, IReadOnlyList<BattleEffect>> Combatants)
{
    public static BattleEffects Parse(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        Dictionary<int, IReadOnlyList<BattleEffect>> combatants = new();
        foreach (JsonElement combatant in Entries(document.RootElement.GetProperty("combatants")))
        {
            // A repeated slot overwrites the list stored for the earlier entry with that slot.
            int slot = combatant.GetProperty("slot").GetInt32();
            List<BattleEffect> effects = new();
            foreach (JsonElement item in Entries(combatant.GetProperty("effects")))
                effects.Add(new BattleEffect(
                    RequiredText(item, "name"), RequiredText(item, "category"),
                    Text(item, "source"), Text(item, "skill"), RequiredText(item, "description"),
                    TurnsLeft(item), Parameters(item), Text(item, "expires_at")));
            // Auras sort first, then buffs, then every other category, each group ordered by Name
            // with ordinal comparison. For example, a debuff "Burn", a buff "Haste" and an aura
            // "Zeal" end up as Zeal, Haste, Burn.
            combatants[slot] = effects
                .OrderBy(static effect => effect.Category switch { "aura" => 0, "buff" => 1, _ => 2 })
                .ThenBy(static effect => effect.Name, StringComparer.Ordinal).ToArray();
        }
        return new BattleEffects(combatants);
    }

    /// <summary>
    /// An empty JSON object counts as an empty list. Every other value is enumerated as an array.
    /// </summary>
    private static List<JsonElement> Entries(JsonElement value) =>
        value.ValueKind != JsonValueKind.Object || value.EnumerateObject().Any()
            ? value.EnumerateArray().ToList() : new List<JsonElement>();

    /// <summary>
    /// Text yields "" both when the key is missing and when its value is JSON null.
    /// </summary>
    private static string Text(JsonElement value, string key) =>
        value.TryGetProperty(key, out JsonElement item) ? item.GetString() ?? "" : "";

    /// <summary>
    /// Only a JSON null reaches this JsonException. A missing key or a non-string value already
    /// throws from GetProperty or GetString.
    /// </summary>
    private static string RequiredText(JsonElement value, string key) =>
        value.GetProperty(key).GetString() ?? throw new JsonException("Effect '" + key + "' must be a string.");

    /// <summary>
    /// A missing or null "turns_left" means no turn count. Any other value must read as an Int32.
    /// </summary>
    private static int? TurnsLeft(JsonElement value) =>
        value.TryGetProperty("turns_left", out JsonElement item) && item.ValueKind != JsonValueKind.Null
            ? item.GetInt32() : null;

    private static Dictionary<string, double>? Parameters(JsonElement value)
    {
        if (!value.TryGetProperty("parameters", out JsonElement item) || item.ValueKind == JsonValueKind.Null)
            return null;
        var result = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (JsonProperty property in item.EnumerateObject())
        {
            // Each parameter must be a JSON number that converts to a finite double. Strings,
            // booleans and nested values make the whole parse throw.
            if (property.Value.ValueKind != JsonValueKind.Number ||
                !property.Value.TryGetDouble(out double number) || !double.IsFinite(number))
                throw new JsonException("Effect parameter '" + property.Name + "' must be a finite number.");
            // EnumerateObject yields repeated keys, so TryAdd is what detects a name that appears
            // twice.
            if (!result.TryAdd(property.Name, number))
                throw new JsonException("Effect parameter '" + property.Name + "' is duplicated.");
        }
        return result;
    }
}
