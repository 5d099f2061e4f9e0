// Stand-in for the game's server: the items it knows, and a character's carried items, written as the
// zInventory JSON the client reads (ObleFen.Net/src/Wire/InventoryPayload.Items.cs keys).
using System.Text.Json;

namespace ObleFen.GameServer;

/// <param name="Price">What a vendor asks; it pays half.</param>
/// <param name="BagCapacity">The slots a bag (category container) adds to the container it is fitted to.</param>
public sealed record ItemDef(string Name, string Category, string Tier, bool Stackable, int Price,
    string EffectKind = "", int EffectAmount = 0, string TargetSkill = "", string EquipSlot = "", int BagCapacity = 0);

public static class StandInItems
{
    public static readonly IReadOnlyDictionary<string, ItemDef> ByName = new ItemDef[]
    {
        new("Healing Potion", "consumable", "common", true, 5, "hp_restore", 50),
        new("Mana Draught", "consumable", "common", true, 8, "sp_restore", 30),
        new("Iron Ore", "material", "common", true, 3),
        new("Oak Log", "material", "common", true, 2),
        new("Rat Tail", "quest", "common", true, 0),
        new("Iron Sword", "weapon", "common", false, 40, EquipSlot: "weapon"),
        new("Iron Sword +1", "weapon", "uncommon", false, 80, EquipSlot: "weapon"),
        new("Iron Sword +2", "weapon", "rare", false, 160, EquipSlot: "weapon"),
        new("Leather Armor", "armor", "common", false, 30, EquipSlot: "armor"),
        new("Book of Cleave", "book", "common", false, 60, TargetSkill: "Cleave"),
        new("Rucksack", "container", "common", false, 25, BagCapacity: 10),
    }.ToDictionary(d => d.Name);

    public static ItemDef Def(string item) => ByName.TryGetValue(item, out var def) ? def : new(item, "misc", "common", true, 1);
}

/// <summary>Carried items by 1-based slot.</summary>
public sealed class Inventory(int capacity = 30)
{
    public int Capacity { get; set; } = capacity;
    public SortedDictionary<int, (string Item, int Count)> Slots { get; } = [];

    public int CountOf(string item) => Slots.Values.Where(s => s.Item == item).Sum(s => s.Count);

    /// <summary>Stacks onto a stack of the same item where the item stacks, else takes free slots; false
    /// (and nothing changes) when there is no room.</summary>
    public bool Give(string item, int count)
    {
        if (count <= 0) return true;
        if (StandInItems.Def(item).Stackable)
        {
            foreach (var (slot, held) in Slots)
                if (held.Item == item)
                {
                    Slots[slot] = (item, held.Count + count);
                    return true;
                }
            if (FreeSlot() is not { } free) return false;
            Slots[free] = (item, count);
            return true;
        }
        if (Capacity - Slots.Count < count) return false;
        for (var i = 0; i < count; i++) Slots[FreeSlot()!.Value] = (item, 1);
        return true;
    }

    /// <summary>Takes <paramref name="count"/> of an item from any slots; false (and nothing changes)
    /// when fewer are held.</summary>
    public bool Take(string item, int count)
    {
        if (CountOf(item) < count) return false;
        foreach (var slot in Slots.Keys.ToList())
        {
            if (count == 0) break;
            var held = Slots[slot];
            if (held.Item != item) continue;
            var taken = Math.Min(count, held.Count);
            count -= taken;
            if (held.Count == taken) Slots.Remove(slot);
            else Slots[slot] = (item, held.Count - taken);
        }
        return true;
    }

    public int? FreeSlot() => Enumerable.Range(1, Capacity).Cast<int?>().FirstOrDefault(s => !Slots.ContainsKey(s!.Value));

    /// <summary>One item object of the zInventory/zVault lists.</summary>
    public static Dictionary<string, object> Entry(int slot, string item, int count)
    {
        var def = StandInItems.Def(item);
        return new()
        {
            ["slot"] = slot, ["item"] = item, ["count"] = count, ["equipped"] = false, ["tier"] = def.Tier,
            ["category"] = def.Category, ["stackable"] = def.Stackable, ["can_discard"] = def.Category != "quest",
            ["target_skill"] = def.TargetSkill, ["effect_kind"] = def.EffectKind, ["effect_amount"] = def.EffectAmount,
            ["effect_hp_amount"] = def.EffectKind == "hp_restore" ? def.EffectAmount : 0,
            ["effect_sp_amount"] = def.EffectKind == "sp_restore" ? def.EffectAmount : 0,
        };
    }

    /// <summary>The zInventory payload.</summary>
    public string Json() => JsonSerializer.Serialize(new
    {
        capacity = Capacity,
        items = Slots.Select(s => Entry(s.Key, s.Value.Item, s.Value.Count)),
    });
}
