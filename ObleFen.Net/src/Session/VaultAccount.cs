using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

/// <summary>One of the bank's two accounts: the keeper's ledger and holdings by default,
/// the operative's vault when the director names one. All mutation and balance requests
/// go through this seam, which is why the ready, payer, and ledger invariants hold for both
/// containers without parallel session fields.</summary>
internal abstract class VaultAccount(VaultSessionState state)
{
    /// <summary>
    /// Subclasses read their grid, balance and map from this shared state rather than keeping
    /// copies.
    /// </summary>
    protected VaultSessionState State { get; } = state;

    /// <summary>True for the guild bank, whose balance is withdraw-only.</summary>
    public abstract bool IsGuild { get; }
    /// <summary>The wire container word: <c>vault</c> or <c>guild</c>.</summary>
    public abstract string Container { get; }
    /// <summary>The reply subject this container's grid arrives on: <c>zVault</c> or <c>zGuild</c>.</summary>
    public abstract string GridSubject { get; }
    /// <summary>This account's own snapshot, never its counterpart's.</summary>
    public abstract VaultGrid Grid { get; }
    /// <summary>The standing, or null while the guild bank is sealed by the score rule.</summary>
    public abstract int? Balance { get; }

    /// <summary>The identity this account's ledger is keyed by. A guild ledger needs the operative's
    /// membership to be known before it can open on the right guild.</summary>
    public abstract string Identity { get; }

    /// <summary>
    /// Item moves take a source slot and an optional destination slot. Each call builds a fresh
    /// message, and this base class keeps no request state.
    /// </summary>
    public abstract OutgoingMessage Deposit(int slot, int quantity, int? destinationSlot);
    public abstract OutgoingMessage Withdraw(int slot, int quantity, int? destinationSlot);
    /// <param name="deposit">True to bring gold in; false to take it out of the account.</param>
    public abstract OutgoingMessage GoldTransfer(bool deposit, int amount);
    /// <summary>
    /// Gold refusals are matched on the exact server text, including the prefix from Phrases. Any
    /// other wording is not treated as a refusal.
    /// </summary>
    public abstract OutgoingMessage RefreshBalance();

    /// <summary>True when <paramref name="content"/> is the named refusal of this account's own
    /// gold transfer. A guild withdrawal is bounded by the balance, so only deposits share a
    /// refusal across containers; the server's vault withdrawal names the shortfall.</summary>
    public virtual bool IsGoldRefusal(string content, bool deposit) =>
        deposit && content == Phrases.ServerErrorWithPrefix("Not enough cash");

    /// <summary>The prose the keeper speaks once this container's transfer has finished.</summary>
    public abstract string GoldConfirmation(bool deposit);
}
