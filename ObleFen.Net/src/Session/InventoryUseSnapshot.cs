/*
 * Records the item, details and party that Refresh last evaluated.
 */
using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

internal sealed record InventoryUseSnapshot(InventorySlot? Item, ItemInfo? Info, Hireling[] Party);
