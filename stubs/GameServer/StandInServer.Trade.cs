// Stand-in for the game's server: the Trade subjects: the NPC shop (gold), the
// server-wide market (cash), actions on carried items and bags, and item details.
using System.Globalization;
using System.Text.Json;
using ObleFen.Net.Wire;

namespace ObleFen.GameServer;

public sealed partial class StandInServer
{
    private const string NoRoom = "Your bag is full.", NoTrader = "* Nobody here trades with you.";
    /// <summary>The market board, one for the whole server, seeded with another seller's listings.</summary>
    private readonly List<Listing> _listings = [new(1, "Vera", "Iron Ore", 5, 3), new(2, "Vera", "Mana Draught", 2, 6)];
    private int _lastListing = 2;

    /// <summary>True when the subject is one of this area's.</summary>
    private bool Trade(Link link, Character self, string subject, string content)
    {
        var fields = content.Split(':');
        int Number(int i) => int.TryParse(fields.ElementAtOrDefault(i), NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0;
        List<(Link To, string Subject, string Text)> replies = [];
        void Reply(string reply, string text) => replies.Add((link, reply, text));
        lock (_gate)
        {
            switch (subject)
            {
                // map-slot-kind of an NPC offering the service.
                case "world/openService" when content.LastIndexOf('-') is > 0 and var dash && content[(dash + 1)..] is "vendor" or "market":
                    var (key, kind) = (content[..dash], content[(dash + 1)..]);
                    if (ServiceNpc(self, kind, key) is not { } npc) Reply("sqa", NoTrader);
                    else if (kind == "vendor") Reply("zShop", Shop(self, key, npc));
                    else Reply("zMarket", Market());
                    break;
                // vendorKey:item:qty
                case "economy/mobBuy" or "economy/mobSell":
                    var buying = subject == "economy/mobBuy";
                    var (item, qty) = (fields.ElementAtOrDefault(1) ?? "", Number(2));
                    var def = StandInItems.Def(item);
                    var total = (buying ? def.Price : SellPrice(item)) * qty;
                    var refusal = ServiceNpc(self, "vendor", fields[0]) == null ? NoTrader
                        : qty is < 1 or > 999 || (buying ? !Stocked(item) : SellPrice(item) == 0) ? $"I don't trade in {item}."
                        : buying && total > self.Gold ? "You don't have enough gold."
                        : buying ? (self.Items.Give(item, qty) ? null : NoRoom)
                        : self.Items.Take(item, qty) ? null : $"You don't have {qty} {item}.";
                    if (refusal == null) self.Gold += buying ? -total : total;
                    Reply("zCurrency", Currency(self));
                    Reply("zInventory", self.Items.Json());
                    Reply("zShopResult", JsonSerializer.Serialize(new
                    {
                        vendor = fields[0],
                        message = refusal ?? (buying ? $"You bought {qty} {item} for {total} gold." : $"You sold {qty} {item} for {total} gold."),
                    }));
                    break;
                // key:item:units:price, key:id:qty, key:id
                case "economy/marketList" or "economy/marketBuy" or "economy/marketCancel":
                    var listing = _listings.Find(l => l.Id == Number(1));
                    var seller = _online.GetValueOrDefault(listing?.Seller ?? "");
                    var notice = ServiceNpc(self, "market", fields[0]) == null ? NoTrader
                        : subject == "economy/marketList" ? List(self, fields.ElementAtOrDefault(1) ?? "", Number(2), Number(3))
                        : listing == null ? "* That listing is gone."
                        : subject == "economy/marketBuy" ? Buy(self, listing, Number(2))
                        : listing.Seller != self.Name ? "* That is not your listing."
                        : !self.Items.Give(listing.Item, listing.Units) ? "* " + NoRoom
                        : null;
                    if (notice == null && subject == "economy/marketCancel") _listings.Remove(listing!);
                    if (notice == null && subject == "economy/marketBuy" && seller?.Character is { } paid && paid != self)
                        replies.Add((seller, "zCurrency", Currency(paid)));
                    if (notice != null) Reply("sqa", notice);
                    else
                    {
                        Reply("zCurrency", Currency(self));
                        Reply("zInventory", self.Items.Json());
                        Reply("zMarket", Market());
                    }
                    break;
                case "items/swapSlots" or "items/split" or "items/trash" or "items/resort":
                    var result = Result(subject, "inventory", subject switch
                    {
                        "items/swapSlots" => Swap(self.Items, Number(0), Number(1)),
                        "items/split" => Split(self.Items, Number(0), Number(1)),
                        "items/trash" => Trash(self.Items, Number(0), Number(1)),
                        _ => Resort(self.Items),
                    });
                    Reply("zInventory", self.Items.Json());
                    Reply("zInventoryActionResult", result);
                    break;
                // invSlot:hirelingSlot; only consumables here (skill books and class tickets are other areas').
                case "items/use" when self.Items.Slots.TryGetValue(Number(0), out var used) && StandInItems.Def(used.Item) is { Category: "consumable" } potion:
                    var drinker = self.Hirelings.ElementAtOrDefault(Number(1) - 1);
                    if (drinker != null)
                    {
                        TakeOne(self.Items, Number(0));
                        if (potion.EffectKind == "hp_restore") drinker.Hp = Math.Min(drinker.Stats[0], drinker.Hp + potion.EffectAmount);
                        Reply("zHirelings", PartyJson(self.Hirelings));
                    }
                    Reply("zInventory", self.Items.Json());
                    Reply("zInventoryActionResult", Result(subject, "inventory", drinker == null ? "* There is no such hireling." : null));
                    break;
                // name:0
                case "items/info2":
                    Reply("zItemInfo", JsonSerializer.Serialize(Info(content[..Math.Max(0, content.LastIndexOf(':'))])));
                    break;
                // container:slot — an inventory slot to fit, or a bag slot to unfit.
                case "bank/bagFit" or "bank/bagUnfit":
                    var bagRefusal = Container(self, fields[0]) is not { } container ? "* Unknown bag container."
                        : fields[0] != "inventory" && !Banker(self) ? NoBanker
                        : fields[0] == "guild_vault" && !GuildOf(self)!.Members[self.Name] ? OfficersOnly
                        : subject == "bank/bagFit" ? Fit(self.Items, container.Store, container.Bags, Number(1))
                        : Unfit(self.Items, container.Store, container.Bags, Number(1));
                    Reply("zInventory", self.Items.Json());
                    Reply("zBags", BagsJson(self));
                    Reply("zInventoryActionResult", Result(subject, fields[0], bagRefusal));
                    break;
                default:
                    return false;
            }
        }
        foreach (var (to, reply, text) in replies) Push(to, reply, text);
        return true;
    }

    /// <summary>Vendors sell every common item of the table that has a price.</summary>
    private static bool Stocked(string item) => StandInItems.ByName.TryGetValue(item, out var def) && def.Tier == "common" && def.Price > 0;

    /// <summary>A vendor pays half the price; 0 when it does not buy the item.</summary>
    private static int SellPrice(string item) => StandInItems.ByName.TryGetValue(item, out var def) ? def.Price / 2 : 0;

    private static string Shop(Character self, string key, MapNpc npc) => JsonSerializer.Serialize(new
    {
        vendor = key, map = self.Map, h = npc.X, v = npc.Y, name = npc.DisplayName, title = "Trader", sprite = npc.Sprite,
        currency = "gold", gold = self.Gold,
        sells = StandInItems.ByName.Keys.Where(Stocked).Select(item =>
        {
            var def = StandInItems.Def(item);
            var free = self.Items.Capacity - self.Items.Slots.Count;
            var room = def.Stackable && (free > 0 || self.Items.CountOf(item) > 0) ? 999 : def.Stackable ? 0 : free;
            var maximum = Math.Min(self.Gold / def.Price, room);
            var reason = maximum > 0 ? "" : room == 0 ? NoRoom : "You don't have enough gold.";
            return new { item, price = def.Price, maximum, held = self.Items.CountOf(item), reason, info = Info(item) };
        }),
        buys = self.Items.Slots.Values.Select(s => s.Item).Distinct().Where(item => SellPrice(item) > 0).Select(item => new
        {
            item, price = SellPrice(item), maximum = self.Items.CountOf(item), held = self.Items.CountOf(item), reason = "", info = Info(item),
        }),
    });

    private string Market() => JsonSerializer.Serialize(new
    {
        listings = _listings.Select(l => new { id = l.Id, seller = l.Seller, item = l.Item, units = l.Units, price = l.Price, info = Info(l.Item) }),
    });

    /// <summary>Moves <paramref name="units"/> of the item into a new listing at <paramref name="price"/> cash
    /// each; the refusal, or null.</summary>
    private string? List(Character self, string item, int units, int price)
    {
        if (units < 1 || price < 1) return "* Name at least one unit and a price.";
        if (!self.Items.Take(item, units)) return $"* You don't have {units} {item}.";
        _listings.Add(new(++_lastListing, self.Name, item, units, price));
        return null;
    }

    /// <summary>Buys <paramref name="qty"/> units: the cash goes to the seller, the items to the buyer.</summary>
    private string? Buy(Character self, Listing listing, int qty)
    {
        if (listing.Seller == self.Name) return "* That is your own listing.";
        if (qty < 1 || qty > listing.Units) return $"* Only {listing.Units} {listing.Item} are listed.";
        if ((long)listing.Price * qty > self.Cash) return "* You don't have enough cash.";
        if (!self.Items.Give(listing.Item, qty)) return "* " + NoRoom;
        self.Cash -= listing.Price * qty;
        if (_accounts.SelectMany(a => a.Characters).FirstOrDefault(c => c.Name == listing.Seller) is { } seller)
            seller.Cash += listing.Price * qty;
        listing.Units -= qty;
        if (listing.Units == 0) _listings.Remove(listing);
        return null;
    }

    /// <summary>Moves a slot's stack onto another slot; what was there takes its place.</summary>
    private static string? Swap(Inventory items, int from, int to)
    {
        if (!items.Slots.TryGetValue(from, out var moved) || to < 1 || to > items.Capacity) return "That item is not there any more.";
        if (items.Slots.Remove(to, out var other)) items.Slots[from] = other;
        else items.Slots.Remove(from);
        items.Slots[to] = moved;
        return null;
    }

    /// <summary>Moves <paramref name="count"/> of a stack to the first free slot.</summary>
    private static string? Split(Inventory items, int slot, int count)
    {
        if (!items.Slots.TryGetValue(slot, out var held) || count < 1 || count >= held.Count) return "That stack cannot be split so.";
        if (items.FreeSlot() is not { } free) return NoRoom;
        items.Slots[slot] = (held.Item, held.Count - count);
        items.Slots[free] = (held.Item, count);
        return null;
    }

    private static string? Trash(Inventory items, int slot, int count)
    {
        if (!items.Slots.TryGetValue(slot, out var held) || count < 1 || count > held.Count) return "That item is not there any more.";
        // The can_discard rule of Inventory.Entry.
        if (StandInItems.Def(held.Item).Category == "quest") return "This item cannot be discarded.";
        if (count == held.Count) items.Slots.Remove(slot);
        else items.Slots[slot] = (held.Item, held.Count - count);
        return null;
    }

    /// <summary>Merges the stacks of each stackable item and packs everything from slot 1, by category
    /// then name.</summary>
    private static string? Resort(Inventory items)
    {
        var sorted = items.Slots.Values.GroupBy(s => s.Item)
            .SelectMany(g => StandInItems.Def(g.Key).Stackable ? [(g.Key, g.Sum(s => s.Count))] : g.ToArray())
            .OrderBy(s => StandInItems.Def(s.Item).Category, StringComparer.Ordinal).ThenBy(s => s.Item, StringComparer.Ordinal).ToList();
        items.Slots.Clear();
        for (var i = 0; i < sorted.Count; i++) items.Slots[i + 1] = sorted[i];
        return null;
    }

    /// <summary>Fits the bag carried in <paramref name="slot"/> to the first free bag slot of a container,
    /// which grows by the bag's capacity.</summary>
    private static string? Fit(Inventory carried, Inventory store, List<EquippedBag> bags, int slot)
    {
        var size = carried.Slots.TryGetValue(slot, out var held) ? StandInItems.Def(held.Item).BagCapacity : 0;
        if (size == 0) return "* That is not a bag.";
        // The client's inventory holds at most 80 slots.
        if (bags.Count >= 4 || store == carried && store.Capacity + size > 80) return "* There is no room for another bag.";
        carried.Take(held.Item, 1);
        bags.Add(new(Enumerable.Range(1, 4).First(b => bags.All(bag => bag.BagSlot != b)), size, held.Item));
        store.Capacity += size;
        return null;
    }

    /// <summary>Takes the bag off <paramref name="bagSlot"/> back into the carried items; the slots it
    /// added must be empty.</summary>
    private static string? Unfit(Inventory carried, Inventory store, List<EquippedBag> bags, int bagSlot)
    {
        if (bags.Find(b => b.BagSlot == bagSlot) is not { } bag) return "* There is no bag in that slot.";
        if (store.Slots.Keys.Any(s => s > store.Capacity - bag.Tier)) return "* Empty the bag's slots first.";
        store.Capacity -= bag.Tier;
        if (!carried.Give(bag.Item, 1))
        {
            store.Capacity += bag.Tier;
            return "* " + NoRoom;
        }
        bags.Remove(bag);
        return null;
    }

    /// <summary>The zInventoryActionResult payload; <paramref name="refusal"/> null when the action was done.</summary>
    private static string Result(string action, string container, string? refusal) => JsonSerializer.Serialize(new
    {
        action, container, ok = refusal == null, message = refusal ?? "",
    });

    /// <summary>An item's details, as zItemInfo and the shop's and market's <c>info</c> objects carry them.</summary>
    private static Dictionary<string, object> Info(string item)
    {
        var def = StandInItems.Def(item);
        var info = Inventory.Entry(0, item, 1);
        info.Remove("slot");
        info["equip_slot"] = def.EquipSlot;
        info["bag_capacity"] = def.BagCapacity;
        info["description"] = def switch
        {
            { EffectKind: "hp_restore" } => $"Restores {def.EffectAmount} HP.",
            { EffectKind: "sp_restore" } => $"Restores {def.EffectAmount} SP.",
            { TargetSkill.Length: > 0 } => $"Teaches {def.TargetSkill} to a hireling.",
            { EquipSlot.Length: > 0 } => $"Worn in the {def.EquipSlot} slot.",
            { BagCapacity: > 0 } => $"A bag of {def.BagCapacity} slots.",
            _ => $"A {def.Tier} {def.Category} item.",
        };
        return info;
    }

    /// <summary>One market listing of <paramref name="Units"/> at <paramref name="Price"/> cash each.</summary>
    private sealed record Listing(int Id, string Seller, string Item, int Units, int Price)
    {
        public int Units { get; set; } = Units;
    }
}
