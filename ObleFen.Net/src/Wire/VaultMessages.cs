using System.Text.Json;

namespace ObleFen.Net.Wire;

/// <summary>
/// Slots is the grid's capacity; Items holds only occupied slots, so Items.Count can be lower than
/// Slots.
/// </summary>
public sealed record VaultGrid(int Slots, IReadOnlyList<VaultSlot> Items)
{
    // Item at a given slot, or null when that slot is empty.
    public VaultSlot? At(int slot)
    {
        // The first row with a matching Slot wins, so a duplicate slot number in the payload hides
        // later rows with that number.
        foreach (var item in Items)
            if (item.Slot == slot)
                return item;
        return null;
    }
}

// Decodes the vault payload. Defensive by design: missing or retyped keys must not throw,
// so an unreadable payload collapses to the empty 20-slot grid.
public static class VaultPayload
{
    private const int FallbackSlots = 20;

    private static VaultGrid Empty() => new(FallbackSlots, Array.Empty<VaultSlot>());

    public static VaultGrid Parse(string? json)
    {
        if (string.IsNullOrEmpty(json))
            return Empty();
        try
        {
            using var doc = JsonDocument.Parse(json);
            return Read(doc.RootElement);
        }
        catch (JsonException)
        {
            return Empty();
        }
    }

    public static VaultGrid Read(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
            return Empty();

        // Zero, negative, fractional or out-of-Int32 values all fall back to 20: TryGetInt32 fails
        // on 2.5 or 3000000000.
        var slots = root.TryGetProperty("slots", out var s)
                    && s.ValueKind == JsonValueKind.Number
                    && s.TryGetInt32(out var n) && n > 0
            ? n
            : FallbackSlots;

        var items = new List<VaultSlot>();
        if (root.TryGetProperty("items", out var list) && list.ValueKind == JsonValueKind.Array)
            foreach (var row in list.EnumerateArray())
                if (row.ValueKind == JsonValueKind.Object)
                    items.Add(new VaultSlot(
                        Slot: Int(row, "slot"),
                        Item: Str(row, "item"),
                        Count: Int(row, "count"),
                        Tradeable: Bool(row, "tradeable"),
                        QuestKey: Str(row, "quest_key")) { Catalog = ItemCatalogData.Read(row) });

        return new VaultGrid(slots, items);
    }

    /// <summary>
    /// A row without a usable "slot" lands at slot 0.
    /// </summary>
    private static int Int(JsonElement o, string name)
        => o.TryGetProperty(name, out var v)
           && v.ValueKind == JsonValueKind.Number
           && v.TryGetInt32(out var n)
            ? n
            : 0;

    private static string Str(JsonElement o, string name)
        => o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";

    /// <summary>
    /// Only a JSON true counts; the string "true" or the number 1 reads as false.
    /// </summary>
    private static bool Bool(JsonElement o, string name)
        => o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
}

// One occupied slot. `Catalog` carries the item catalog metadata when the JSON supplies it;
// it takes part in the record's equality alongside the five positional fields.
public sealed record VaultSlot(int Slot, string Item, int Count, bool Tradeable, string QuestKey = "")
{
    public ItemCatalogData Catalog { get; init; } = ItemCatalogData.Empty;
}
