using System.Globalization;

namespace ObleFen.Net.Session;

/// <summary>Wire messages for the banker (the <c>bank/*</c> subject
/// family): bank balance, deposits and withdrawals.</summary>
public static class BankRequests
{
    /// <summary>Ask the banker for the personal balance (<c>bank/balance</c>).</summary>
    public static OutgoingMessage Balance(string map)
    {
        // The balance content is the map followed by the fixed ":X" field.
        return new("bank/balance", "system.script", map + ":X");
    }

    /// <summary>Deposit gold from cash on hand into the bank (<c>bank/deposit</c>).</summary>
    public static OutgoingMessage Deposit(string map, int amount)
    {
        return Transfer("bank/deposit", map, amount, ":Gold");
    }

    /// <summary>Withdraw gold from the bank into cash on hand (<c>bank/withdraw</c>).</summary>
    public static OutgoingMessage Withdraw(string map, int amount)
    {
        return Transfer("bank/withdraw", map, amount, ":Gold");
    }

    /// <summary>Deposit into the guild account (<c>bank/guildDeposit</c>).</summary>
    public static OutgoingMessage GuildDeposit(string map, int amount)
    {
        return Transfer("bank/guildDeposit", map, amount, suffix: "");
    }

    /// <summary>Withdraw from the guild account (<c>bank/guildWithdraw</c>).</summary>
    public static OutgoingMessage GuildWithdraw(string map, int amount)
    {
        return Transfer("bank/guildWithdraw", map, amount, suffix: "");
    }

    private static OutgoingMessage Transfer(string subject, string map, int amount, string suffix = "")
    {
        // Invariant culture keeps group separators out of the amount. Map "town" and 1500 give
        // "town:1500:Gold", or "town:1500" for guild transfers. The amount is not checked, so zero
        // or negative values are sent as given.
        return new(subject, "system.script",
            map + ":" + amount.ToString(CultureInfo.InvariantCulture) + suffix);
    }
}
