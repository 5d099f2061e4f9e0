/*
 * Checks that world state syncs between sessions from StandIn: steps, queued moves, map exits,
 * edge corrections, chat, whispers, a sign and NPC dialogue. Both logs in Hero and then Vera and
 * waits until each lists the other as a peer, so peer assertions don't race the logins. Most tests
 * send a built message from one session and poll StandIn.Until on the session that should observe
 * the change. One test calls World.Handle directly to apply a pushed position without a server
 * round trip.
 */
using Xunit;
using ObleFen.Game;
using ObleFen.Net.Session;
using ObleFen.Net.Wire;

namespace ObleFen.Tests.Server;

public class WorldTests
{
    /// <summary>Hero, then Vera, in the town, each knowing the other.</summary>
    private static (NetSession Hero, NetSession Vera) Both(StandIn standIn)
    {
        var hero = standIn.InWorld();
        var vera = standIn.InWorld("vera@example.com", "vera");
        // Each side is awaited on its own session, because seeing the peer on one does not mean
        // the other has caught up.
        StandIn.Until(hero, () => hero.World!.Peers.Any(p => p.Name == "Vera"));
        StandIn.Until(vera, () => vera.World!.Peers.Any(p => p.Name == "Hero"));
        return (hero, vera);
    }

    [Fact]
    public void AStepReachesThePeer()
    {
        using var standIn = new StandIn();
        var (hero, vera) = Both(standIn);
        // A 32-unit step east from (272, 192) to (304, 192); Vera should see Hero at the end
        // point.
        hero.SendAll(hero.World!.BuildLocalStep(272, 192, 304, 192, 'E'));
        StandIn.Until(vera, () => vera.World!.Peers.Any(p => p is { Name: "Hero", X: 304, Y: 192 }));
    }

    [Fact]
    public void QueuedStepsReachThePeerInOrder()
    {
        using var standIn = new StandIn();
        var (hero, vera) = Both(standIn);
        // Sends two raw moveQueue steps on map x5y5: north to (272, 160), then west to (240, 160).
        hero.Send(new OutgoingMessage("world/moveQueue", "system.script", MoveWire.BuildStep("x5y5", "Hero", 272, 192, 272, 160)));
        hero.Send(new OutgoingMessage("world/moveQueue", "system.script", MoveWire.BuildStep("x5y5", "Hero", 272, 160, 240, 160)));
        StandIn.Until(vera, () => vera.World!.Peers.Any(p => p is { Name: "Hero", X: 240, Y: 160 }));
        // Checks that both queued targets are kept in send order, not just the final position.
        Assert.Equal([(272, 160), (240, 160)], vera.World!.Peers.Single(p => p.Name == "Hero").PendingSteps.Select(s => (s.NewX, s.NewY)));
    }

    [Fact]
    public void ExitsToTheFieldsAndWalksBackOverTheEdge()
    {
        using var standIn = new StandIn();
        var (hero, vera) = Both(standIn);
        var world = hero.World!;
        // Object 4 leads to map x6y5. AwaitingGeometry going false shows the new map has finished
        // loading.
        hero.Send(world.BuildObjectExit(4));
        StandIn.Until(hero, () => world is { Map.MapId: "x6y5", AwaitingGeometry: false });
        // Vera stops listing Hero once he is on another map.
        StandIn.Until(vera, () => vera.World!.Peers.All(p => p.Name != "Hero"));

        hero.SendAll(world.BuildLocalStep(48, 192, 48, 160, 'N'));
        hero.SendAll(world.BuildLocalStep(48, 160, 16, 160, 'W'));
        // After walking to the west edge at (16, 160), the edge exit returns Hero to x5y5 at x 528
        // with y unchanged.
        hero.Send(WorldFlow.BuildEdgeExit('W', 16, 160));
        StandIn.Until(hero, () => world is { Map.MapId: "x5y5", AwaitingGeometry: false });
        Assert.Equal((528, 160), (world.SelfX, world.SelfY));
        StandIn.Until(vera, () => vera.World!.Peers.Any(p => p is { Name: "Hero", X: 528 }));
    }

    [Fact]
    public void WalkingOffTheGridWithoutANeighbourIsCorrected()
    {
        using var standIn = new StandIn();
        var session = standIn.InWorld();
        var world = session.World!;
        var version = world.SelfPositionVersion;
        // Leaving north from x5y5 has no neighbouring map, so the server pushes a corrected
        // position. The version bump shows when it has arrived.
        session.Send(WorldFlow.BuildEdgeExit('N', 272, 0));
        StandIn.Until(session, () => world.SelfPositionVersion > version);
        Assert.Equal(("x5y5", 336, 192), (world.Map.MapId, world.SelfX, world.SelfY));
        // A pushed point past a tile's middle goes to the nearest tile centre.
        world.Handle("nMp", "system.script", "x5y5-360-200");
        // (360, 200) ends at (368, 192), both coordinates moving 8 to the nearest centre. Handle
        // applies it at once, so no wait is needed.
        Assert.Equal((368, 192), (world.SelfX, world.SelfY));
    }

    [Fact]
    public void SpeechReachesTheMapAndAWhisperOnlyItsTwoParties()
    {
        using var standIn = new StandIn();
        var (hero, vera) = Both(standIn);
        // Both arrival notices for Vera must appear, in the Global and Guild tabs, before Hero
        // speaks.
        StandIn.Until(hero, () => hero.World!.Chat.Lines(ChatTab.Global).Any(l => l.Text == "Vera has entered the world.")
            && hero.World.Chat.Lines(ChatTab.Guild).Any(l => l.Text == "Vera is online."));
        hero.Send(WorldFlow.BuildSay("hello"));
        StandIn.Until(vera, () => vera.World!.Chat.Lines(ChatTab.Local).Any(l => l.Text == "Hero says \"hello\""));

        // The lowercase name still reaches Vera. The sender gets only the "You tell" line, never
        // the recipient's form.
        hero.Send(WorldFlow.BuildTell("vera", "psst"));
        StandIn.Until(vera, () => vera.World!.Chat.Lines(ChatTab.Local).Any(l => l.Text == "> Hero tells you \"psst\""));
        StandIn.Until(hero, () => hero.World!.Chat.Lines(ChatTab.Local).Any(l => l.Text == "* You tell Vera \"psst\""));
        Assert.DoesNotContain(hero.World!.Chat.Lines(ChatTab.Local), l => l.Text.Contains("tells you"));
    }

    [Fact]
    public void AWhisperToNobodyOnlineIsRefused()
    {
        using var standIn = new StandIn();
        var session = standIn.InWorld();
        // Only one session is logged in, so Vera is offline and the refusal arrives in the System
        // tab.
        session.Send(WorldFlow.BuildTell("Vera", "psst"));
        StandIn.Until(session, () => session.World!.Chat.Lines(ChatTab.System).Any(l => l.Text == "Vera is not online."));
    }

    [Fact]
    public void ReadsTheSignAndHearsTheGuide()
    {
        using var standIn = new StandIn();
        var session = standIn.InWorld();
        var world = session.World!;
        // The sign's slot is looked up by name rather than fixed.
        session.Send(world.BuildReadSign(world.MapObjects.Single(o => o.Name == "sign").Slot));
        StandIn.Until(session, () => world.Speech is { IsSign: true, Text: "Town. The Fields lie east." });

        StandIn.ToGuide(session);
        // Single() requires exactly one NPC on the map. Because the dialogue text is not fixed,
        // the check below matches the chat line against whatever Speech holds.
        session.Send(world.BuildOpenService(world.MapNpcs.Single().Slot, "dialogue"));
        StandIn.Until(session, () => world.Speech is { Name: "Old Guide", IsSign: false });
        Assert.Contains(world.Chat.Lines(ChatTab.Local), l => l.Text == $"Old Guide says \"{world.Speech!.Text}\"");
    }
}
