/*
 * Drives the banker vault over sessions from StandIn. AtBanker walks a session to the Old Guide,
 * opens the banker service and returns the VaultSessionState the session keeps updated. Each test
 * then sends a request built from that state and polls until Pending clears before asserting. The
 * tests cover item moves both ways, gold banking with a refused overdraw, and a guild deposit that
 * a second member sees.
 */
using Xunit;
using ObleFen.Game;
using ObleFen.Net.Session;

namespace ObleFen.Tests.Server;

public class VaultTests
{
    /// <summary>Clicks the Old Guide's banker button and waits for the vault window.</summary>
    private static VaultSessionState AtBanker(NetSession session)
    {
        var vaults = session.World!.WindowFeatures.Get<VaultSessionState>();
        StandIn.ToGuide(session);
        session.Send(session.World.BuildOpenService(1, "banker"));
        // Waiting for both Open and loaded Bags keeps callers from reading the grid or inventory
        // before it arrives.
        StandIn.Until(session, () => vaults.Personal.Open && vaults.Bags.Count > 0);
        return vaults;
    }

    [Fact]
    public void BankerOpensTheVaultAndItemsMoveBothWays()
    {
        using var standIn = new StandIn();
        var session = standIn.InWorld();
        var vaults = AtBanker(session);
        Assert.Equal(("Oak Log", 5), (vaults.Personal.VaultGrid!.At(1)!.Item, vaults.Personal.VaultGrid.At(1)!.Count));
        Assert.Equal(150, vaults.Personal.BankedGold);

        // Deposit takes a one-based slot: Deposit(2) empties Slots[1], which is what the wait
        // below checks.
        session.Send(vaults.Personal.Deposit(2)!); // the 4 Iron Ore
        StandIn.Until(session, () => !vaults.Personal.Pending && vaults.Inventory.Slots[1] == null);
        Assert.Equal(4, vaults.Personal.VaultGrid!.Items.Single(i => i.Item == "Iron Ore").Count);

        // Takes 2 of the 5 Oak Logs in vault slot 1, leaving 3.
        session.Send(vaults.Personal.Withdraw(1, 2)!);
        StandIn.Until(session, () => !vaults.Personal.Pending && vaults.Inventory.Slots.Any(s => s is { Item: "Oak Log", Count: 2 }));
        Assert.Equal(3, vaults.Personal.VaultGrid!.At(1)!.Count);
    }

    [Fact]
    public void GoldIsBankedAndAWithdrawOfMoreThanBankedIsRefused()
    {
        using var standIn = new StandIn();
        var session = standIn.InWorld();
        var vaults = AtBanker(session);

        session.Send(vaults.Personal.DepositGold(60)!);
        StandIn.Until(session, () => !vaults.Personal.Pending);
        // Moving 60 takes banked gold from 150 to 210 and carried gold from 100 to 40.
        Assert.Equal((40, 210), (vaults.Gold, vaults.BankedGold));

        // 500 exceeds the 210 banked, so the server refuses and both totals stay as they were.
        session.Send(vaults.Personal.WithdrawGold(500)!);
        StandIn.Until(session, () => !vaults.Personal.Pending);
        Assert.Equal("* You don't have that much in your account!", vaults.Personal.Notice);
        Assert.Equal((40, 210), (vaults.Gold, vaults.BankedGold));
    }

    [Fact]
    public void GuildVaultDepositIsSeenByAnotherMember()
    {
        using var standIn = new StandIn();
        var hero = standIn.InWorld();
        var vaults = AtBanker(hero);
        // AtBanker's wait does not cover the guild vault or guild gold, so this waits for them
        // separately.
        StandIn.Until(hero, () => vaults.GuildVault != null && vaults.GuildGold != null);
        Assert.True(vaults.GuildVault!.Officer);

        hero.Send(vaults.Guild.Deposit(2)!);
        StandIn.Until(hero, () => !vaults.Guild.Pending);
        hero.Send(vaults.Guild.DepositGold(100)!);
        // Waiting on the exact total, not just on Pending, makes sure the 100 gold deposit is
        // reflected.
        StandIn.Until(hero, () => !vaults.Guild.Pending && vaults.GuildGold == 1334);

        var vera = standIn.InWorld("vera@example.com", "vera");
        var seen = AtBanker(vera);
        StandIn.Until(vera, () => seen.GuildVault != null && seen.GuildGold != null);
        // Vera sees Hero's 4 Iron Ore in guild slot 1 and the same gold total, but she is not an
        // officer.
        Assert.Equal(("Oak Guard", "Iron Ore", 4, 1334), (seen.GuildVault!.Guild, seen.GuildVault.Grid.At(1)!.Item, seen.GuildVault.Grid.At(1)!.Count, seen.GuildGold));
        Assert.False(seen.GuildVault.Officer);
    }
}
