/*
 * Gathers every item the world flow currently exposes: party equipment, market listings, quest
 * rewards, vaults, bags, inventory, shop, mail, crafting recipes and map objects. For each one it
 * sends an item-info request and asks the atlas to warm the matching sprite. Three ordinal sets
 * remember what has already been requested or warmed, so Warm can run repeatedly and only names or
 * keys not seen before produce work. Empty names and empty sprite keys are skipped throughout.
 */
using ObleFen.Net.Session;
using ObleFen.Net.Wire;

namespace ObleFen.Game.Ui;

/// <summary>Requests item info and warms item-sprite atlas entries for the items the world state shows.</summary>
public sealed class ItemArtWarmer
{
    private readonly WorldFlow _flow;
    private readonly Action<OutgoingMessage> _send;
    /// <summary>
    /// Nothing is ever removed from these sets, so a name requested once stays requested for the
    /// lifetime of this instance.
    /// </summary>
    private readonly HashSet<string> _requestedItemInfo = new(StringComparer.Ordinal);
    private readonly HashSet<string> _warmedSprites = new(StringComparer.Ordinal);
    private readonly HashSet<string> _warmedMapObjects = new(StringComparer.Ordinal);
    private readonly Action<IEnumerable<string>, IEnumerable<string>> _warmAtlas;

    public ItemArtWarmer(UiContext ui, WorldFlow flow, Action<OutgoingMessage> send,
        Action<IEnumerable<string>, IEnumerable<string>>? warmAtlas = null)
    {
        _flow = flow;
        _send = send;
        // A caller-supplied callback replaces the default, which forwards to the UI atlas and does
        // nothing while no atlas exists.
        _warmAtlas = warmAtlas ?? ((sprites, overheads) => ui.Atlas?.Warm(sprites, overheads));
    }

    /// <summary>Each item name and sprite is requested or warmed at most once.</summary>
    public void Warm(bool journalOpen = false)
    {
        foreach (var hireling in _flow.Party)
            for (int col = 0; col < 6; col++)
            {
                var name = hireling.Equip?.At(col) ?? "";
                RequestItemInfo(name);
                WarmItemSprite(hireling.EquipmentInfoAt(col)?.Catalog);
            }
        foreach (var listing in _flow.Market?.Listings ?? [])
        {
            RequestItemInfo(listing.Item);
            // When the listing carries no info of its own, the flow's cached info for that item is
            // used to find the catalog.
            WarmItemSprite((listing.Info ?? _flow.ItemInfoFor(listing.Item))?.Catalog);
        }
        // Journal rewards are only warmed while the caller reports the journal as open.
        if (journalOpen && _flow.Journal.Selected is { } selected)
            foreach (var reward in selected.Rewards) WarmReward(reward);
        foreach (var quest in _flow.Offer ?? [])
            foreach (var reward in quest.Rewards) WarmReward(reward);
        if (_flow.TurnIn is { } turnIn)
            foreach (var quest in turnIn.Quests)
                foreach (var reward in quest.Rewards) WarmReward(reward.Reward);
        WarmGrid(_flow.Vault);
        WarmGrid(_flow.GuildVault?.Grid);
        foreach (var container in _flow.BagContainers)
            foreach (var bag in container.Bags) WarmItemSprite(bag.Catalog);
        foreach (var slot in _flow.InventorySlots)
            if (slot is not null) WarmItemSprite(slot.Catalog);
        foreach (var item in _flow.ShopView?.Sells ?? [])
            WarmItemSprite(item.Info?.Catalog);
        foreach (var item in _flow.ShopView?.Buys ?? [])
            WarmItemSprite(item.Info?.Catalog);
        foreach (var message in _flow.Inbox ?? [])
            foreach (var item in message.Items) WarmItemSprite(item.Catalog);
        foreach (var message in _flow.Sent ?? [])
            foreach (var item in message.Items) WarmItemSprite(item.Catalog);
        foreach (var recipe in _flow.Crafting?.Recipes ?? [])
        {
            WarmItemSprite(recipe.Catalog);
            foreach (var input in recipe.Inputs) WarmItemSprite(input.Catalog);
        }
        foreach (var entry in _flow.MapObjects)
        {
            string spriteName = entry.Name;
            // Add returns false for a repeated name, so each map object is warmed once, with four
            // variant names; "Tree" warms "Tree", "Tree-1", "TreeTop" and "Tree Top".
            if (spriteName.Length == 0 || !_warmedMapObjects.Add(spriteName)) continue;
            _warmAtlas([spriteName, spriteName + "-1", spriteName + "Top", spriteName + " Top"], []);
        }
    }

    private void WarmReward(QuestReward reward)
    {
        // Only item rewards have art; the item name is taken from the split payload.
        if (reward.Kind != "item") return;
        string name = reward.SplitPayload().Name;
        RequestItemInfo(name);
        WarmItemSprite((reward.ItemInfo ?? _flow.ItemInfoFor(name))?.Catalog);
    }

    private void WarmGrid(VaultGrid? grid)
    {
        foreach (var slot in grid?.Items ?? [])
        {
            RequestItemInfo(slot.Item);
            WarmItemSprite(slot.Catalog);
        }
    }

    private void RequestItemInfo(string name)
    {
        // The request is sent only for a non-empty name that has not been requested before.
        if (name.Length > 0 && _requestedItemInfo.Add(name))
            _send(WorldFlow.BuildItemInfoRequest(name));
    }

    private void WarmItemSprite(ItemCatalogData? catalog)
    {
        string key = ItemSprites.Key(catalog);
        // Each non-empty sprite key reaches the atlas once, as a single-sprite batch with no
        // overheads.
        if (key.Length > 0 && _warmedSprites.Add(key)) _warmAtlas([key], []);
    }
}
