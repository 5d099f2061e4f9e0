using System.Text.Json;

namespace ObleFen.Net.Wire;

public static partial class InventoryPayload
{
    /// <summary>
    /// The <c>items</c> array: one object per occupied slot, keys matched case-insensitively —
    /// <c>slot, item, count, equipped, tier, category, target_skill, stackable, can_discard,
    /// discard_reason, use_kind, effect_kind, effect_amount, effect_hp_amount, effect_sp_amount</c>
    /// and the catalog keys of <see cref="ItemCatalogData"/>. A missing list, a non-object entry or a
    /// value of the wrong JSON type invalidates the whole list.
    /// </summary>
    private static IReadOnlyList<InventorySlot> ReadItems(JsonElement items, out InventoryProtocolError? error)
    {
        error = null;
        if (items.ValueKind != JsonValueKind.Array)
        {
            error = new("Expected an inventory items array.");
            return [];
        }
        var slots = new List<InventorySlot>();
        try
        {
            foreach (var entry in items.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.Object)
                {
                    error = new("Expected an inventory item object.");
                    return [];
                }
                var fields = JsonObjectFields.Read(entry, StringComparer.OrdinalIgnoreCase);
                slots.Add(new InventorySlot(
                    GetInt32("slot", fields),
                    GetString("item", fields),
                    GetInt32("count", fields),
                    GetBool("equipped", false, fields),
                    GetString("tier", fields),
                    GetString("category", fields),
                    GetString("target_skill", fields),
                    GetBool("stackable", false, fields),
                    GetBool("can_discard", true, fields),
                    GetString("discard_reason", fields))
                {
                    Catalog = ItemCatalogData.Read(fields),
                    Effect = new(GetString("effect_kind", fields), GetInt32("effect_amount", fields),
                        GetInt32("effect_hp_amount", fields), GetInt32("effect_sp_amount", fields)),
                    UseKind = GetString("use_kind", fields),
                });
            }
        }
        catch (Exception wrongType) when (wrongType is InvalidOperationException or FormatException)
        {
            // The getters throw on a value of another JSON type, or a number that is not an Int32.
            error = new("Invalid inventory item: " + wrongType.Message);
            return [];
        }
        return slots;
    }
}
