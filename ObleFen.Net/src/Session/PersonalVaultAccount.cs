/*
 * Supplies the personal bank account. Item moves are built by WorldFlow, while gold transfers and
 * balance queries go through BankRequests for the current map id. The balance shown is the
 * session's BankedGold, and the identity is the container word "vault".
 */
using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

internal sealed class PersonalVaultAccount : VaultAccount
{
    public PersonalVaultAccount(VaultSessionState state) : base(state) { }

    public override bool IsGuild => false;
    public override string Container => "vault";
    public override string GridSubject => "zVault";
    public override string Identity => Container;
    /// <summary>
    /// Only the personal snapshot is read here, never the guild one.
    /// </summary>
    public override VaultGrid Grid => State.Personal.Snapshot;
    public override int? Balance => State.BankedGold;

    /// <summary>
    /// The destination slot is passed through unchanged; null leaves the choice to the builder.
    /// </summary>
    public override OutgoingMessage Deposit(int slot, int quantity, int? destinationSlot) =>
        WorldFlow.BuildVaultDeposit(slot, quantity, destinationSlot);
    public override OutgoingMessage Withdraw(int slot, int quantity, int? destinationSlot) =>
        WorldFlow.BuildVaultWithdraw(slot, quantity, destinationSlot);
    public override OutgoingMessage GoldTransfer(bool deposit, int amount) =>
        deposit ? BankRequests.Deposit(State.MapId, amount) : BankRequests.Withdraw(State.MapId, amount);
    public override OutgoingMessage RefreshBalance() => BankRequests.Balance(State.MapId);
    /// <summary>
    /// A balance is the banker's spoken answer to RefreshBalance, or the BalanceReturned figure
    /// sent when the bank opens.
    /// </summary>
    public override bool HasBalance(string subject, string content) => subject switch
    {
        "sqa" => BankBalanceMessage.Parse(content) is not null,
        "BalanceReturned" => int.TryParse(content, out _),
        _ => false,
    };

    /// <summary>
    /// A refusal is either the shared deposit refusal from the base class or one of two exact vault
    /// lines, one for each direction. The string that is matched depends on the deposit flag.
    /// </summary>
    public override bool IsGoldRefusal(string content, bool deposit) =>
        base.IsGoldRefusal(content, deposit) ||
        (deposit
            ? content == "* You have no Gold to deposit!"
            : content == "* You don't have that much in your account!");

    /// <summary>
    /// The spoken text is chosen by direction. Each string is a fixed literal with no amount in it.
    /// </summary>
    public override string GoldConfirmation(bool deposit) =>
        deposit ? "The Banker says \"Thanks for your deposit.\"" : "The Banker says \"Thanks for your withdrawl.\"";
}
