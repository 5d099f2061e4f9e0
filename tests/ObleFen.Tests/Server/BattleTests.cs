/*
 * Drives battles end to end through a session hosted by StandIn. A test engages the rat at the
 * spawn, sends actions, and pumps the battle flow each step until control returns to the party.
 * Engage and Act are the shared steps, and Win is also used by quest tests to score a kill.
 * Assertions read the flow's log and state, and the world's mob list and stats once the server's
 * updates have arrived.
 */
using Xunit;
using ObleFen.Game;
using ObleFen.Net.Session;
using ObleFen.Net.Wire;

namespace ObleFen.Tests.Server;

public class BattleTests
{
    /// <summary>The engage key at the spawn, facing south onto the rat, as WorldScene does; the battle
    /// screen then waits for the party's first turn.</summary>
    private static BattleFlow Engage(NetSession session)
    {
        // Engaging waits for the one-member party. The target is taken from the point 32 units
        // below the player's position, which is south.
        var world = session.World!;
        StandIn.Until(session, () => world.Party.Count == 1);
        var (col, row) = WorldAnchor.TileOf(world.SelfX, world.SelfY + 32);
        session.EnterBattle(world.Map.MapId, world.Interactions.BattleTargetAt(col, row)!.Value);
        var flow = session.Battle!;
        // Act with a null message sends nothing and only pumps the flow until the party's first
        // turn or the end of the battle.
        Act(session, null);
        return flow;
    }

    /// <summary>Sends an action, then runs BattleScene's frame (playback, walk steps, a pending action)
    /// until the party may act again or the battle is gone.</summary>
    private static void Act(NetSession session, OutgoingMessage? message)
    {
        var flow = session.Battle!;
        if (message != null) session.Send(message);
        StandIn.Until(session, () =>
        {
            // Playback is drained completely on each pass before walk steps and any pending action
            // are sent.
            while (flow.TryAdvancePlayback(out _)) { }
            session.SendAll(flow.ContinueWalk());
            if (flow.ContinueAction() is { } click) session.Send(click.Message);
            // CompleteBattleIfDrained may clear session.Battle, and the predicate treats that as
            // finished.
            session.CompleteBattleIfDrained();
            // Because && binds tighter than ||, this stops when the battle is gone, or when it
            // awaits a local action with nothing in flight and nothing pending.
            return session.Battle == null || flow.AwaitingLocalAction && flow.InFlightAction == null && !flow.HasPendingAction;
        });
    }

    private static (int Col, int Row) Cell(Combatant combatant) => BattleState.CellOf(combatant.X, combatant.Y);

    /// <summary>Engages the rat south of the player and attacks it until the battle is over.</summary>
    internal static BattleFlow Win(NetSession session)
    {
        var flow = Engage(session);
        // Slot 1 holds the rat, and each turn clicks its cell. The 10-turn cap turns a battle that
        // never ends into a failure instead of an endless loop.
        for (var turn = 0; session.Battle != null; turn++)
        {
            Assert.True(turn < 10, "the battle never ended");
            var (col, row) = Cell(flow.State.At(1));
            // ClickTile may return null; Act then only pumps the flow.
            Act(session, flow.ClickTile(col, row)?.Message);
        }
        return flow;
    }

    [Fact]
    public void AttacksWinTheBattleAndTheRatLeavesTheMap()
    {
        using var standIn = new StandIn();
        var session = standIn.InWorld();
        var world = session.World!;
        var log = Win(session).Log;
        Assert.Contains("Hero attacked Rat for 10 damage.", log);
        Assert.Contains("Rat attacked Hero for 2 damage.", log);
        // The log must end with the defeat line followed by the end line, in that order.
        Assert.Equal(["Rat was defeated.", "Battle ended."], log.TakeLast(2));
        // Mob removal and kill stats arrive after the battle closes, so the test waits for them.
        StandIn.Until(session, () => world.Mobs.Count == 0 && world.PlayerStats.MobKills == 1);
        Assert.Equal(("Rat", 1L), (world.PlayerStats.ByMob.Single().Mob, world.PlayerStats.ByMob.Single().Kills));
        StandIn.Until(session, () => world.Party.Single().Exp == 40);
        // A second player signing in afterwards sees no mobs either, so the rat's removal is held
        // by the server, not only by this session.
        Assert.Empty(standIn.InWorld("vera@example.com", "vera").World!.Mobs);
    }

    [Fact]
    public void AStepThenAnAttackEndsTheTurn()
    {
        using var standIn = new StandIn();
        var session = standIn.InWorld();
        var flow = Engage(session);
        var (col, row) = Cell(flow.State.Active);
        // The arrow key: one cell east (BattleKeyboardInput).
        Act(session, flow.ClickTile(col + 1, row, false)?.Message);
        Assert.Equal((col + 1, row), Cell(flow.State.Active));
        Assert.Equal(2, flow.State.Moves);

        var rat = Cell(flow.State.At(1));
        Act(session, flow.ClickTile(rat.Col, rat.Row)?.Message);
        // The rat's cell is not adjacent, so the attack first walks the party member to the cell
        // just west of the rat.
        Assert.Equal((rat.Col - 1, rat.Row), Cell(flow.State.At(BattleState.FirstPartySlot)));
        // The rat starts at 40 HP, and the 10-damage hit leaves 40 - 10 = 30. The turn then passes
        // to Aldric with 3 moves.
        Assert.Equal(30, flow.State.At(1).CurHp);
        Assert.Equal("Aldric", flow.State.Active.Name);
        Assert.Equal(3, flow.State.Moves);
    }

    [Fact]
    public void FleeingReturnsToTheWorldWithTheRatStillThere()
    {
        using var standIn = new StandIn();
        var session = standIn.InWorld();
        var flow = Engage(session);
        // Fleeing clears session.Battle and leaves the rat on the map.
        Act(session, flow.RequestAction(BattleFlow.BuildFlee()));
        Assert.Null(session.Battle);
        Assert.Single(session.World!.Mobs);
    }

    [Fact]
    public void APotionIsUsedUpAndAStrikeSkillHitsHard()
    {
        using var standIn = new StandIn();
        var session = standIn.InWorld();
        var world = session.World!;
        var flow = Engage(session);
        var potion = new BattleMenu(flow, world.Party, world.Consumables).Items.Single(i => i.Name == "Healing Potion");
        var (col, row) = Cell(flow.State.Active);
        Act(session, flow.RequestAction(BattleFlow.BuildItem(col, row, potion.Slot)));
        // The potion is used up when the count drops by exactly one from the count the menu
        // showed.
        StandIn.Until(session, () => world.Consumables.Single(c => c.Name == "Healing Potion").Count == potion.Count - 1);

        // Aldric's turn: Cleave is unlocked but not learned, so the server refuses it; Shield Bash lands.
        var rat = Cell(flow.State.At(1));
        var skills = new BattleMenu(flow, world.Party, world.Consumables).Skills;
        Assert.True(skills.Single(s => s.Name == "Cleave").Enabled);
        // The menu shows Cleave as enabled, but the server refuses it. The rat stays at 40 HP and
        // it is still Aldric's turn.
        Act(session, flow.RequestAction(BattleFlow.BuildSkill(rat.Col, rat.Row, "Cleave")));
        Assert.Equal(40, flow.State.At(1).CurHp);
        Assert.Equal("Aldric", flow.State.Active.Name);
        Act(session, flow.RequestAction(BattleFlow.BuildSkill(rat.Col, rat.Row, "Shield Bash")));
        // The expected HP works out to 40 - 2 × 16 = 8.
        Assert.Equal(40 - 2 * (18 - 2), flow.State.At(1).CurHp);
    }
}
