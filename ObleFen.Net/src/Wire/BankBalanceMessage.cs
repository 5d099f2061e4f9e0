/*
 * Extracts the gold amount from the banker's balance line and returns null for any other text.
 */
using System.Globalization;

namespace ObleFen.Net.Wire;

internal static class BankBalanceMessage
{
    public static int? Parse(string content)
    {
        if (!content.StartsWith("The Banker says \"You have ", StringComparison.Ordinal) ||
            !content.EndsWith(" Gold in the bank.\"", StringComparison.Ordinal))
        {
            return null;
        }
        // Rejects text that holds the prefix and suffix with nothing between them, so the slice
        // below is never empty or inverted.
        if (content.Length <= "The Banker says \"You have ".Length +
            " Gold in the bank.\"".Length)
        {
            return null;
        }
        // NumberStyles.None accepts digits only, so "1250" gives 1250 but "1,250", "-5" or values
        // beyond int range give null.
        return int.TryParse(
            content[
                "The Banker says \"You have ".Length..
                (content.Length - " Gold in the bank.\"".Length)],
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var gold)
            ? gold
            : null;
    }
}
