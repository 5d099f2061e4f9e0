/*
 * Builds guild-vault permissions and messages. GuildVaultAccess turns the presence of the guild
 * vault view and its bag row, plus the officer flag, into permissions. GuildVaultAccount
 * recomputes those permissions on each read to gate item, gold and bag actions. Transfers go
 * through WorldFlow and BankRequests, and server text is matched exactly to tell gold refusals
 * from confirmations.
 */
using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

public readonly record struct GuildVaultAccess(bool HasGrid, bool HasBagRow, bool IsOfficer)
{
    /// <summary>
    /// A null view makes both HasGrid and IsOfficer false, so every permission is false.
    /// </summary>
    public static GuildVaultAccess Of(GuildVaultView? view, BagContainer? bagRow)
        => new(view is not null, bagRow is not null, view?.Officer is true);
    public bool MayDepositItem => HasGrid;
    public bool MayWithdrawItem => HasGrid && IsOfficer;
    public bool MayManageBags => HasBagRow && IsOfficer;
    public bool MayDepositGold => HasGrid;
    public bool MayWithdrawGold => HasGrid && IsOfficer;
    public bool MayReadBalance => HasGrid;
    /// <summary>
    /// Depends only on the officer flag: a non-officer gets this text even when a missing grid is
    /// what blocks the action.
    /// </summary>
    public string PermissionReason => IsOfficer ? "" : "Only guild officers may withdraw or change vault bags.";
}

internal sealed class GuildVaultAccount(VaultSessionState state) : VaultAccount(state)
{
    /// <summary>
    /// Recomputed from current session state on every read, so permissions follow vault and bag-row
    /// updates without caching.
    /// </summary>
    private GuildVaultAccess Access => GuildVaultAccess.Of(State.GuildVault, State.BagRow(Container));
    public override bool IsGuild => true;
    public override string Container => "guild_vault";
    public override string GridSubject => "zGuildVault";
    public override string? Identity => State.GuildVault?.Guild;
    public override VaultGrid? Grid => State.GuildVault?.Grid;
    /// <summary>
    /// Null rather than zero when there is no guild vault grid.
    /// </summary>
    public override int? Balance => Access.MayReadBalance ? State.GuildGold : null;
    public override bool MayDepositItem => Access.MayDepositItem;
    public override bool MayWithdrawItem => Access.MayWithdrawItem;
    public override bool MayDepositGold => Access.MayDepositGold;
    public override bool MayWithdrawGold => Access.MayWithdrawGold;
    public override bool MayManageBags => Access.MayManageBags;
    public override string PermissionReason => Access.PermissionReason;
    public override OutgoingMessage Deposit(int slot, int quantity, int? destinationSlot) =>
        WorldFlow.BuildGuildVaultDeposit(slot, quantity, destinationSlot);
    public override OutgoingMessage Withdraw(int slot, int quantity, int? destinationSlot) =>
        WorldFlow.BuildGuildVaultWithdraw(slot, quantity, destinationSlot);
    public override OutgoingMessage GoldTransfer(bool deposit, int amount) =>
        deposit ? BankRequests.GuildDeposit(State.MapId, amount) : BankRequests.GuildWithdraw(State.MapId, amount);
    /// <summary>
    /// A zGuildBank payload counts only when its guild equals the current vault's guild.
    /// </summary>
    public override bool HasBalance(string subject, string content) =>
        subject == "zGuildBank" && GuildBankPayload.Parse(content) is { } balance && balance.Guild == Identity;
    /// <summary>
    /// The guild balance has no refresh message of its own.
    /// </summary>
    public override OutgoingMessage? RefreshBalance() => null;
    /// <summary>
    /// Adds guild-specific texts to the base refusals; the officer refusal counts only for
    /// withdrawals.
    /// </summary>
    public override bool IsGoldRefusal(string content, bool deposit) =>
        base.IsGoldRefusal(content, deposit) || content == "* You must be in a guild to use the guild bank!"
        || (deposit
            ? content == "* Your guild has no bank to deposit into!"
            : content == "* The guild bank doesn't have that much!"
              || content == "* Only guild officers (a General or the Lord) can do that!");
    public override string GoldConfirmation(bool deposit) =>
        deposit
            ? "The Banker says \"Thanks for your guild deposit.\""
            : "The Banker says \"Thanks for your guild withdrawl.\"";
}
