/*
 * Parses an inventory JSON object into an InventorySnapshot, reporting problems through an
 * InventoryProtocolError rather than exceptions. Empty, non-object or malformed input yields no
 * capacity, no items and an error that marks the items invalid. Root keys are matched
 * case-insensitively, capacity is validated on its own, and the item list is read by ReadItems,
 * whose error takes precedence over a capacity error.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObleFen.Net.Wire;

public sealed record InventorySlot(
    int Slot,
    string Item,
    int Count,
    bool Equipped,
    string Tier,
    string Category = "",
    string TargetSkill = "",
    bool Stackable = false,
    bool CanDiscard = true,
    string DiscardReason = "")
{
    public ItemCatalogData Catalog { get; init; } = ItemCatalogData.Empty;
    public ConsumableEffect Effect { get; init; } = new("", 0, 0, 0);
    public string UseKind { get; init; } = "";
}

public sealed record InventorySnapshot(
    int? Capacity,
    IReadOnlyList<InventorySlot> Items,
    InventoryProtocolError? Error = null)
{
    /// <summary>
    /// False only when an error says the items are unusable; a capacity-only error leaves this
    /// true.
    /// </summary>
    public bool HasValidItems => Error is not { ItemsInvalid: true };
}

public sealed record InventoryProtocolError(string Message, bool ItemsInvalid = true);

public static partial class InventoryPayload
{
    internal const int MinimumCapacity = 30;
    internal const int MaximumCapacity = 80;

    /// <summary>
    /// Drops capacity and any error, so an empty or malformed payload simply gives an empty list.
    /// </summary>
    public static IReadOnlyList<InventorySlot> Parse(string json) => ParseSnapshot(json).Items;

    public static InventorySnapshot ParseSnapshot(string json)
    {
        if (string.IsNullOrEmpty(json))
            return new(null, [], new("Missing inventory payload."));
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return new(null, [], new("Expected an inventory object."));
            var fields = JsonObjectFields.Read(doc.RootElement, StringComparer.OrdinalIgnoreCase);
            int? capacity = null;
            InventoryProtocolError? protocolError = null;
            if (fields.TryGetValue("capacity", out var capacityElement))
            {
                // A value outside 30 to 80, such as 25 or 81, or a non-integer, leaves capacity
                // null and records an error with ItemsInvalid false, so the items are still
                // treated as valid.
                if (capacityElement.ValueKind == JsonValueKind.Number &&
                    capacityElement.TryGetInt32(out int parsedCapacity) &&
                    parsedCapacity is >= MinimumCapacity and <= MaximumCapacity)
                {
                    capacity = parsedCapacity;
                }
                else
                {
                    protocolError = new("Invalid inventory capacity.", false);
                }
            }
            var items = ReadItems(fields.GetValueOrDefault("items"), out var itemError);
            // When both checks fail only the item error is kept, since it is the more severe.
            return new(capacity, items, itemError ?? protocolError);
        }
        catch (JsonException)
        {
            return new(null, [], new("Malformed inventory JSON."));
        }
    }

    /// <summary>
    /// A missing key falls back to 0 here, to an empty string in GetString and to the caller's
    /// fallback in GetBool.
    /// </summary>
    private static int GetInt32(string key, Dictionary<string, JsonElement> fields) =>
        fields.TryGetValue(key, out var element) ? element.GetInt32() : 0;

    private static string GetString(string key, Dictionary<string, JsonElement> fields) =>
        fields.TryGetValue(key, out var element) ? element.GetString() ?? "" : "";

    private static bool GetBool(string key, bool fallback, Dictionary<string, JsonElement> fields) =>
        fields.TryGetValue(key, out var element) ? element.GetBoolean() : fallback;
}
