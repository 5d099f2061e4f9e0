/*
 * Exercises quests, hirelings, recruiting, adventure book storage and skill books against a
 * StandIn server, each test starting from a fresh sign-in. Each step sends one message built by
 * the world or by WorldFlow, then polls with StandIn.Until for the world state that message should
 * change. OpenOffer holds the shared walk to the quest giver. TurnInGreeting holds the sequence
 * that accepts a quest and hands it in.
 */
using Xunit;
using ObleFen.Game;
using ObleFen.Net.Session;

namespace ObleFen.Tests.Server;

public class PartyTests
{
    [Fact]
    public void AcceptedQuestIsInTheJournalUntilAbandoned()
    {
        using var standIn = new StandIn();
        var session = standIn.InWorld();
        var world = session.World!;
        OpenOffer(session);
        // Accept returns null when there is nothing to accept, which the null-forgiving operator
        // rules out here because the offer is open.
        session.Send(world.WindowFeatures.Get<QuestOfferFeature>().Accept("rats_cellar")!);
        // The offer clearing is the sign that the server has processed the accept.
        StandIn.Until(session, () => world.Offer == null);
        Assert.Equal("Rats in the Cellar", world.Journal.Selected!.Title);

        // Back on the spawn, south of which the rat stands; the kill shows in the journal at once.
        session.SendAll(world.BuildLocalStep(304, 192, 336, 192, 'E'));
        BattleTests.Win(session);
        StandIn.Until(session, () => world.Journal.Selected!.TurnInReady);
        // The journal shows a single objective: one Rat out of one.
        Assert.Equal(("Rat", 1, 1), world.Journal.Selected!.Objectives.Select(o => (o.Label, o.Progress, o.Count)).Single());

        // Abandoning takes two steps: RequestAbandon, then ConfirmAbandon builds the message to
        // send.
        world.Journal.RequestAbandon();
        session.Send(world.Journal.ConfirmAbandon()!);
        StandIn.Until(session, () => world.Journal.Entries.Count == 0);
    }

    [Fact]
    public void AcceptAfterWalkingAwayFromTheGiverIsRefused()
    {
        using var standIn = new StandIn();
        var session = standIn.InWorld();
        var world = session.World!;
        OpenOffer(session);
        // The player walks east, away from the giver, before accepting, and the server refuses
        // with too_far. The journal stays empty.
        session.SendAll(world.BuildLocalStep(304, 192, 400, 192, 'E'));
        session.Send(world.WindowFeatures.Get<QuestOfferFeature>().Accept("rats_cellar")!);
        StandIn.Until(session, () => world.OfferRefusal == "too_far");
        Assert.Empty(world.Journal.Entries);
    }

    [Fact]
    public void TurnInGivesTheChosenReward()
    {
        using var standIn = new StandIn();
        var session = standIn.InWorld();
        TurnInGreeting(session, "Mana Draught/2");
        var world = session.World!;
        Assert.Equal(2, world.Consumables.Single(c => c.Name == "Mana Draught").Count);
        Assert.Empty(world.Books);
        Assert.Equal(110, world.Gold);
        Assert.Empty(world.Journal.Entries);
    }

    [Fact]
    public void HirelingEquipsUnequipsAndAutoEquips()
    {
        using var standIn = new StandIn();
        var session = standIn.InWorld();
        var world = session.World!;
        StandIn.Until(session, () => world.Party.Count == 1);
        world.HirelingInspection.Show(1);
        string Weapon() => world.Party[0].Equip!.Weapon;

        session.Send(WorldFlow.BuildHirelingUnequip(1, 0));
        // An empty string, not null, marks an empty weapon slot.
        StandIn.Until(session, () => Weapon() == "");
        // Unequipping puts the sword in a bag slot. Equipping by that slot must remove it from the
        // bag again.
        var bagSlot = world.InventorySlots.Single(s => s?.Item == "Iron Sword").Slot;
        session.Send(WorldFlow.BuildHirelingEquip(1, bagSlot));
        StandIn.Until(session, () => Weapon() == "Iron Sword");
        Assert.DoesNotContain(world.InventorySlots, s => s?.Item == "Iron Sword");

        session.Send(WorldFlow.BuildHirelingUnequip(1, 0));
        StandIn.Until(session, () => Weapon() == "");
        // AutoEquip finds the sword in the bag and puts it back on without a slot being named.
        session.Send(world.HirelingInspection.AutoEquip()!);
        StandIn.Until(session, () => Weapon() == "Iron Sword");
    }

    [Fact]
    public void DismissedHirelingLeavesItsGearInTheBag()
    {
        using var standIn = new StandIn();
        var session = standIn.InWorld();
        var world = session.World!;
        StandIn.Until(session, () => world.Party.Count == 1);
        world.HirelingInspection.Show(1);
        // Dismissing takes two steps. Once the member leaves, the sword it held ends up in the
        // bag.
        world.HirelingInspection.RequestDismiss();
        session.Send(world.HirelingInspection.ConfirmDismiss()!);
        StandIn.Until(session, () => world.Party.Count == 0);
        Assert.Contains(world.InventorySlots, s => s?.Item == "Iron Sword");
    }

    [Fact]
    public void GroundSquireJoinsTheParty()
    {
        using var standIn = new StandIn();
        var session = standIn.InWorld();
        var world = session.World!;
        session.Send(world.BuildRecruit(world.RecruitCandidates.Single()));
        // Both counts are checked together: recruiting moves the squire from the ground list into
        // the party.
        StandIn.Until(session, () => world.Party.Count == 2 && world.GroundHirelings.Count == 0);
        Assert.Equal(("Squire", "Squire"), (world.Party[1].Class, world.Party[1].Name));
    }

    [Fact]
    public void AdventureBookKeepsAndReturnsAHireling()
    {
        using var standIn = new StandIn();
        var session = standIn.InWorld();
        var world = session.World!;
        session.Send(world.BuildOpenAdventureBook(3));
        StandIn.Until(session, () => world.Box != null && world.Party.Count == 1);

        session.Send(WorldFlow.BuildAdventureBookDeposit(1));
        // A deposit moves the member into the box and also sets a message, and both are awaited
        // before the withdrawal.
        StandIn.Until(session, () => world.Box!.Count == 1 && world.Party.Count == 0 && world.AdventureBookMessage.Length > 0);
        session.Send(WorldFlow.BuildAdventureBookWithdraw(1));
        StandIn.Until(session, () => world.Box!.Count == 0 && world.Party.Count == 1);
        Assert.Equal("Aldric", world.Party[0].Name);
    }

    [Fact]
    public void SkillBookTeachesTheKnightCleave()
    {
        using var standIn = new StandIn();
        var session = standIn.InWorld();
        TurnInGreeting(session, "Book of Cleave/1");
        var world = session.World!;
        var cleave = new SkillBookView(world.Party, world.Books).Sections[0].Skills.Single(s => s.State.Name == "Cleave");
        // Unlocked at level 0, Cleave reads its first band.
        Assert.Equal(HirelingSkills.Kit("Knight").Single(s => s.Name == "Cleave").TierBehaviors[0], cleave.Description);
        // Using the book raises Cleave to level 1 and consumes the book.
        session.Send(WorldFlow.BuildBookUse(cleave.Books.Single().InvSlot, 1));
        StandIn.Until(session, () => world.Party[0].Skills!.Single(s => s.Name == "Cleave").Level == 1);
        Assert.Empty(world.Books);
    }

    /// <summary>Steps up to the Old Guide and waits for his quest offer.</summary>
    private static void OpenOffer(NetSession session)
    {
        // The offer window opens only after the player has walked to the guide and asked for the
        // quest_giver service.
        StandIn.ToGuide(session);
        session.Send(session.World!.BuildOpenService(1, "quest_giver"));
        StandIn.Until(session, () => session.World.Offer != null);
    }

    /// <summary>Takes the Old Guide's greeting quest, which is ready at once, and hands it in with the
    /// choice reward <paramref name="pick"/>.</summary>
    private static void TurnInGreeting(NetSession session, string pick)
    {
        var world = session.World!;
        OpenOffer(session);
        session.Send(world.WindowFeatures.Get<QuestOfferFeature>().Accept("greet_guide")!);
        StandIn.Until(session, () => world.Journal.Entries.Count == 1);
        session.Send(world.BuildOpenService(1, "quest_ender"));
        StandIn.Until(session, () => world.TurnIn != null);
        var dialogue = world.TurnIn!;
        // Payload strings such as "Mana Draught/2" identify a reward. PickReward takes the Index
        // of the matching entry.
        dialogue.PickReward(dialogue.Quest!.Rewards.Single(r => r.Reward.Payload == pick).Index);
        session.Send(dialogue.Complete()!);
        // A non-empty TurnInMessage is the sign that the turn-in has been processed.
        StandIn.Until(session, () => world.TurnInMessage.Length > 0);
    }
}
