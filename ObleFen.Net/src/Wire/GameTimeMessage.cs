using System.Globalization;

namespace ObleFen.Net.Wire;

// The in-game clock the server sends as its own message.
public static class GameTimeMessage
{
    // The current hour, 1..27.
    public static int? Parse(string content) =>
        int.TryParse(content, NumberStyles.Integer, CultureInfo.InvariantCulture, out int hour) &&
        hour is >= 1 and <= 27
            ? hour
            : null;
}
