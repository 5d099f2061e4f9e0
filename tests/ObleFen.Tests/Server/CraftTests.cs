using Xunit;
using Microsoft.Xna.Framework.Input;
using ObleFen.Game;
using ObleFen.Game.Ui;
using ObleFen.Net.Session;

namespace ObleFen.Tests.Server;

public class CraftTests
{
    /// <summary>Steps tile by tile as the world scene reports them.</summary>
    private static void Walk(NetSession session, params (int X, int Y)[] path)
    {
        var world = session.World!;
        foreach (var (x, y) in path) session.SendAll(world.BuildLocalStep(world.SelfX, world.SelfY, x, y, 'S'));
    }

    // From the spawn to tile (6,8), two tiles from the Blacksmith bench.
    private static void WalkToForge(NetSession session) => Walk(session, (240, 192), (240, 224), (240, 256), (208, 256));

    [Fact]
    public void CraftsIronSwordsAtTheForgeUntilTheOreRunsOut()
    {
        using var standIn = new StandIn();
        var session = standIn.InWorld();
        var world = session.World!;
        // Waiting for the recipe list first keeps the later craft from racing the session's start.
        StandIn.Until(session, () => world.Crafting is { Profession: "Smith", Recipes.Count: 1 });
        WalkToForge(session);
        session.Send(WorldFlow.BuildCraft("Iron Sword"));
        // The character starts with 100 gold and 4 ore, so one sword leaves 90 gold, 2 ore and 25
        // craft xp.
        StandIn.Until(session, () => world.Gold == 90);
        Assert.Equal((1, 2, 25), (world.CountOf("Iron Sword"), world.CountOf("Iron Ore"), world.Crafting!.XpTotal));

        session.Send(WorldFlow.BuildCraft("Iron Sword"));
        session.Send(WorldFlow.BuildCraft("Iron Sword"));
        // Two more crafts are sent and the second one finds no ore left, so it is refused with a
        // message that starts with "You need" and changes nothing.
        StandIn.Until(session, () => world.CraftNotice.StartsWith("You need", StringComparison.Ordinal));
        // Only one of the two extra crafts is paid for: 2 swords, 0 ore and 90 − 10 = 80 gold.
        Assert.Equal((2, 0, 80), (world.CountOf("Iron Sword"), world.CountOf("Iron Ore"), world.Gold));
    }

    [Fact]
    public void EnhancesTheSwordAtTheAnvil()
    {
        using var standIn = new StandIn();
        var session = standIn.InWorld();
        var world = session.World!;
        WalkToForge(session);
        session.Send(WorldFlow.BuildCraft("Iron Sword"));
        // Tile (10,8), two tiles from the Enhancement bench.
        Walk(session, (240, 256), (272, 256), (304, 256), (336, 256));
        session.Send(WorldFlow.BuildEnhancementRefresh());
        // The sword at grade 0 is quoted as going to "Iron Sword +1" at a 100 percent chance.
        StandIn.Until(session, () => world.Enhancement is { Items: [{ Item: "Iron Sword", Target: "Iron Sword +1" }] });

        session.Send(world.WindowFeatures.Get<EnhancementFeature>().Submit(world.Enhancement.Items[0])!);
        // A success at full chance turns the sword into +1 and spends 20 gold (90 → 70) and one of
        // the 2 ore.
        StandIn.Until(session, () => world.Gold == 70);
        Assert.True(world.LastEnhancementResult!.Success);
        Assert.Equal((0, 1, 1), (world.CountOf("Iron Sword"), world.CountOf("Iron Sword +1"), world.CountOf("Iron Ore")));

        // A +1 item has no chance left: the failure spends the ore and gold and the item stays.
        StandIn.Until(session, () => world.Enhancement is { Items: [{ Item: "Iron Sword +1", Chance: 0 }] });
        session.Send(world.WindowFeatures.Get<EnhancementFeature>().Submit(world.Enhancement.Items[0])!);
        // A +1 item has a chance of 100 − 100 = 0, so the failure still takes gold down from 70 to
        // 50 and uses the last ore.
        StandIn.Until(session, () => world.Gold == 50);
        Assert.False(world.LastEnhancementResult!.Success);
        Assert.Equal((1, 0), (world.CountOf("Iron Sword +1"), world.CountOf("Iron Ore")));
    }

    [Fact]
    public void ReadsAndClaimsTheWelcomeMailOnce()
    {
        using var standIn = new StandIn();
        var session = standIn.InWorld();
        var world = session.World!;
        session.Send(world.BuildOpenMailbox(1));
        StandIn.Until(session, () => world.Inbox is [{ Subject: "Welcome", Gold: 20, Items: [{ Name: "Mana Draught", Count: 1 }] }]);

        session.Send(WorldFlow.BuildClaimMail(world.Inbox![0].Id));
        // Claiming adds the letter's 20 gold (100 → 120) and its draught, and the letter stays in
        // the inbox with nothing attached.
        StandIn.Until(session, () => world.Inbox is [{ HasAttachment: false }] && world.Gold == 120);
        Assert.Equal(1, world.CountOf("Mana Draught"));

        session.Send(WorldFlow.BuildClaimMail(world.Inbox![0].Id));
        // The same id again finds no gold and no item left on the letter, so the gold stays at
        // 120.
        StandIn.Until(session, () => world.MailboxMessage == "There is nothing to claim.");
        Assert.Equal(120, world.Gold);
    }

    [Fact]
    public void SendsMailToTheSecondCharacter()
    {
        using var standIn = new StandIn();
        var hero = standIn.InWorld();
        var vera = standIn.InWorld("vera@example.com", "vera");
        hero.Send(WorldFlow.BuildSendMail("Nobody", "Ore", "For you", "Iron Ore", 2, 5));
        // A name that matches no character is refused before anything leaves the sender.
        StandIn.Until(hero, () => hero.World!.MailboxMessage == "No one is called Nobody.");

        hero.Send(WorldFlow.BuildSendMail("Vera", "Ore", "For you", "Iron Ore", 2, 5));
        // 5 gold sent and the 10 gold fee.
        StandIn.Until(hero, () => hero.World!.Gold == 85);
        Assert.Equal(2, hero.World!.CountOf("Iron Ore"));
        // Vera's count is her welcome letter plus the new one, pushed to her because she is
        // online.
        StandIn.Until(vera, () => vera.World!.MailCount == 2);
        vera.Send(vera.World!.BuildOpenMailbox(1));
        StandIn.Until(vera, () => vera.World.Inbox is [_, { Sender: "Hero", Recipient: "Vera", Gold: 5, SentAt: not "", Items: [{ Name: "Iron Ore", Count: 2 }] }]);

        hero.Send(WorldFlow.BuildSendMail("Vera", "Gold", "All of it", "", 0, 80));
        // Sending 80 gold plus the 10 gold fee needs 90, but only 85 is left, so the letter is
        // refused and the gold does not change.
        StandIn.Until(hero, () => hero.World!.MailboxMessage == "You can't pay the 10 gold fee.");
        Assert.Equal(85, hero.World!.Gold);

        // A letter keeps its chosen item when an item listed before it leaves the bag.
        var world = hero.World!;
        var panel = new MailboxPanel(null!);
        hero.Send(world.BuildOpenMailbox(1));
        StandIn.Until(hero, () => world.Inbox is not null);
        // C opens the compose view, and the ore is attached by its position in the inventory list
        // at that moment.
        panel.Update(default(KeyTracker).Next(new KeyboardState(Keys.C)), world);
        panel.AttachFromInventory(world, world.InventoryNames.ToList().IndexOf("Iron Ore"));
        hero.Send(WorldFlow.BuildSendMail("Vera", "Potions", "", "Healing Potion", 3, 0));
        StandIn.Until(hero, () => world.CountOf("Healing Potion") == 0);
        // After the potions are sent and leave the bag, Enter still builds a letter carrying the 2
        // Iron Ore and not the item that moved into the ore's old position.
        Assert.Equal([WorldFlow.BuildSendMail("", "", "", "Iron Ore", 2, 0)],
            panel.Update(default(KeyTracker).Next(new KeyboardState(Keys.Enter)), world));
    }
}
