/*
 * Abstract base for a banker or guild chest account. It holds the shared VaultSessionState, and
 * each subclass supplies the container, grid and balance and builds the outgoing messages for item
 * moves, gold transfers and balance refreshes. By default, item and gold actions are allowed only
 * once the grid is loaded, and bag management needs a session bag row for the container.
 * Subclasses may tighten these and explain why through PermissionReason.
 */
using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

/// <summary>The account a banker or guild chest serves.</summary>
internal abstract class VaultAccount
{
    private readonly VaultSessionState state;

    protected VaultAccount(VaultSessionState state) => this.state = state;

    protected VaultSessionState State => state;
    public abstract bool IsGuild { get; }
    public abstract string Container { get; }
    public abstract string GridSubject { get; }
    public abstract string Identity { get; }
    public abstract VaultGrid Grid { get; }
    public abstract int? Balance { get; }
    /// <summary>The account's grid is on hand.</summary>
    public virtual bool MayDepositItem => Grid is not null;
    public virtual bool MayWithdrawItem => Grid is not null;
    public virtual bool MayDepositGold => Grid is not null;
    public virtual bool MayWithdrawGold => Grid is not null;
    public virtual bool MayManageBags => state.BagRow(Container) is not null;
    public virtual string PermissionReason => "";
    public abstract OutgoingMessage Deposit(int slot, int quantity, int? destinationSlot);
    public abstract OutgoingMessage Withdraw(int slot, int quantity, int? destinationSlot);
    public abstract OutgoingMessage GoldTransfer(bool deposit, int amount);
    public abstract bool HasBalance(string subject, string content);
    public abstract OutgoingMessage RefreshBalance();
    public abstract string GoldConfirmation(bool deposit);
    /// <summary>
    /// Refusals are matched by exact text. "No banker" refuses either direction, the gold shortage
    /// text counts only for deposits, and the no-room text counts only for withdrawals.
    /// </summary>
    public virtual bool IsGoldRefusal(string content, bool deposit) =>
        content == "* There is no banker here!"
        || (deposit ? content == "* You don't have enough Gold to deposit!"
            : content == "* You don't have any room to carry this!");
}
