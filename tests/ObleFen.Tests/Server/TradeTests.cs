/*
 * Tests the shop, the player market, inventory actions and bag fitting through the Old Guide's
 * services against a StandIn server. Each helper walks to the guide, opens one service and waits
 * for its view. Trade waits until ShopResultVersion passes the value read before sending, so it
 * sees this trade's result and not an earlier one. It also waits until ShopNeedsRefresh is false,
 * so the shop view is current. Inventory steps wait on InventoryRevision the same way.
 */
using Xunit;
using ObleFen.Game;
using ObleFen.Net.Session;

namespace ObleFen.Tests.Server;

public class TradeTests
{
    /// <summary>Clicks the Old Guide's vendor button and waits for the shop.</summary>
    private static WorldFlow AtShop(NetSession session)
    {
        var world = session.World!;
        StandIn.ToGuide(session);
        session.Send(world.BuildOpenService(1, "vendor"));
        StandIn.Until(session, () => world.ShopView != null);
        return world;
    }

    /// <summary>Sends a trade and waits for its result and the refreshed shop.</summary>
    private static void Trade(NetSession session, OutgoingMessage trade)
    {
        var world = session.World!;
        // The version must be read before sending, so a reply that arrives quickly still counts as
        // newer.
        var version = world.ShopResultVersion;
        session.Send(trade);
        StandIn.Until(session, () => world.ShopResultVersion > version && !world.ShopNeedsRefresh);
    }

    /// <summary>Clicks the Old Guide's market button and waits for the board.</summary>
    private static MarketFeature AtMarket(NetSession session)
    {
        // The feature is fetched before the service is opened, so its Snapshot can be watched for
        // the board arriving.
        var market = session.World!.WindowFeatures.Get<MarketFeature>();
        StandIn.ToGuide(session);
        session.Send(session.World.BuildOpenService(1, "market"));
        StandIn.Until(session, () => market.Snapshot != null);
        return market;
    }

    [Fact]
    public void ShopSellsForGoldAndBuysBackAtHalfPrice()
    {
        using var standIn = new StandIn();
        var session = standIn.InWorld();
        var world = AtShop(session);
        Assert.Equal(("x5y5-1", 100), (world.ShopView!.Vendor, world.ShopView.Gold));

        // Two potions bring gold from 100 to 90, which is 5 each, and the same gold shows on the
        // shop view.
        Trade(session, WorldFlow.BuildBuy(world.ShopView.Vendor, "Healing Potion", 2));
        Assert.Equal((90, 5), (world.Gold, world.CountOf("Healing Potion")));
        Assert.Equal(90, world.ShopView!.Gold);

        // Selling all 4 ore brings gold from 90 to 94, which is 1 each. After that, ore no longer
        // appears among the shop's buy rows.
        Trade(session, WorldFlow.BuildSell(world.ShopView.Vendor, "Iron Ore", 4));
        Assert.Equal((94, 0), (world.Gold, world.CountOf("Iron Ore")));
        Assert.DoesNotContain(world.ShopView!.Buys, row => row.Item == "Iron Ore");
    }

    [Fact]
    public void BuyingWithTooLittleGoldIsRefused()
    {
        using var standIn = new StandIn();
        var session = standIn.InWorld();
        var world = AtShop(session);
        // With 100 gold the shop caps the sword at 2. Asking for 3 is refused and leaves gold and
        // bag unchanged.
        Assert.Equal(2, world.ShopView!.Sells.Single(row => row.Item == "Iron Sword").Maximum);

        Trade(session, WorldFlow.BuildBuy(world.ShopView.Vendor, "Iron Sword", 3));
        Assert.Equal("You don't have enough gold.", world.ShopMessage);
        Assert.Equal((100, 0), (world.Gold, world.CountOf("Iron Sword")));
    }

    [Fact]
    public void MarketListingIsBoughtByAnotherPlayerAndTheRestCancelled()
    {
        using var standIn = new StandIn();
        var hero = standIn.InWorld();
        var heroMarket = AtMarket(hero);
        Assert.Contains(heroMarket.Snapshot!.Listings, l => l.Seller == "Vera");

        // Listing all 4 ore removes them from the bag at once.
        hero.Send(heroMarket.Submit(WorldFlow.BuildMarketList(heroMarket.Npc, "Iron Ore", 4, 2))!);
        StandIn.Until(hero, () => !heroMarket.Pending);
        var listing = heroMarket.Snapshot!.Listings.Single(l => l.Seller == "Hero");
        Assert.Equal(0, hero.World!.CountOf("Iron Ore"));

        var vera = standIn.InWorld("vera@example.com", "vera");
        var veraMarket = AtMarket(vera);
        // The other player's cancel is sent first. The buy that follows still finds the listing.
        vera.Send(veraMarket.Submit(WorldFlow.BuildMarketCancel(veraMarket.Npc, listing.Id))!);
        StandIn.Until(vera, () => !veraMarket.Pending);
        vera.Send(veraMarket.Submit(WorldFlow.BuildMarketBuy(veraMarket.Npc, listing.Id, 3))!);
        StandIn.Until(vera, () => !veraMarket.Pending);
        Assert.Equal((44, 7), (vera.World!.Cash, vera.World.CountOf("Iron Ore")));
        // The seller's Cash is updated by the buyer's purchase, so the test polls the seller's own
        // session.
        StandIn.Until(hero, () => hero.World.Cash == 56);

        hero.Send(heroMarket.Submit(WorldFlow.BuildMarketCancel(heroMarket.Npc, listing.Id))!);
        StandIn.Until(hero, () => !heroMarket.Pending);
        Assert.DoesNotContain(heroMarket.Snapshot!.Listings, l => l.Seller == "Hero");
        // Buying 3 of the 4 leaves 1 ore on the listing, and the seller's cancel returns that 1 to
        // the bag.
        Assert.Equal(1, hero.World.CountOf("Iron Ore"));
    }

    [Fact]
    public void InventorySplitSwapTrashResortAndPotion()
    {
        using var standIn = new StandIn();
        var session = standIn.InWorld();
        var world = session.World!;
        var inventory = new InventoryViewModel(world);
        long revision;
        void Await(OutgoingMessage? request)
        {
            revision = world.InventoryRevision;
            session.Send(request!);
            StandIn.Until(session, () => world.InventoryRevision > revision);
        }

        // The split halves 4 ore into 2 and 2 in the next slot.
        inventory.Select(1); // 4 Iron Ore
        inventory.RequestSplit();
        Await(inventory.Confirm());
        Assert.Equal((2, 2), (world.InventorySlots[1]!.Count, world.InventorySlots[2]!.Count));

        // The swap is sent as a raw message instead of through the view model.
        Await(new OutgoingMessage("items/swapSlots", "system.script", "1:6"));
        Assert.Equal("Healing Potion", world.InventorySlots[5]!.Item);

        inventory.Select(2);
        inventory.RequestDiscard();
        // Discarding slot 2 drops its 2 ore and leaves the other 2.
        Await(inventory.Confirm());
        Assert.Equal(2, world.CountOf("Iron Ore"));

        // The resort puts the potion first and the ore second.
        Await(new OutgoingMessage("items/resort", "system.script", "X"));
        Assert.Equal(("Healing Potion", "Iron Ore"), (world.InventorySlots[0]!.Item, world.InventorySlots[1]!.Item));

        session.Send(WorldFlow.BuildItemInfoRequest("Healing Potion"));
        StandIn.Until(session, () => world.ItemInfoFor("Healing Potion") != null);
        Assert.Equal(("Restores 50 HP.", 50), (world.ItemInfoFor("Healing Potion")!.Description, world.ItemInfoFor("Healing Potion")!.EffectHpAmount));
        inventory.Select(0);
        // RequestPrimary returns null because the potion first needs a target. UseOn then uses it
        // on the Knight, which restores full HP and spends one potion.
        Assert.Null(inventory.RequestPrimary()); // the party's Knight is offered as the target
        Await(inventory.UseOn(1));
        Assert.Equal(2, world.CountOf("Healing Potion"));
        Assert.Equal(world.Party[0].MaxHp, world.Party[0].CurHp);
    }

    [Fact]
    public void BagFittedToTheInventoryRowAddsSlotsAndComesOff()
    {
        using var standIn = new StandIn();
        var session = standIn.InWorld();
        var world = AtShop(session);
        Trade(session, WorldFlow.BuildBuy(world.ShopView!.Vendor, "Rucksack", 1));
        session.Send(WorldFlow.BuildBagView());
        StandIn.Until(session, () => world.BagRow("inventory") != null);

        // BeginInventoryBagChange is called before each fit or unfit is sent, with that command's
        // subject.
        world.BeginInventoryBagChange("inventory", "bank/bagFit");
        session.Send(WorldFlow.BuildBagFit("inventory", 3));
        StandIn.Until(session, () => world.BagRow("inventory")!.Bags.Count == 1);
        // With the bag fitted, capacity is 40 and the Rucksack has left the bag. Removing it
        // brings capacity back to 30 and returns the Rucksack.
        Assert.Equal(("Rucksack", 10, 0, 40), (world.BagRow("inventory")!.At(1)!.Item, world.BagRow("inventory")!.At(1)!.Tier, world.CountOf("Rucksack"), world.InventoryCapacity));

        world.BeginInventoryBagChange("inventory", "bank/bagUnfit");
        session.Send(WorldFlow.BuildBagUnfit("inventory", 1));
        StandIn.Until(session, () => world.BagRow("inventory")!.Bags.Count == 0);
        Assert.Equal((30, 1), (world.InventoryCapacity, world.CountOf("Rucksack")));
    }
}
