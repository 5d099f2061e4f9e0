using System.Globalization;

namespace ObleFen.Net.Wire;

/// <summary>The server's own chat wire conventions.</summary>
public static class ChatWire
{
    /// <summary>The default message color; how legacy <c>!CMESSAGE:</c> traffic reads.</summary>
    public const int DefaultColor = 255;

    private const string SpeechSeparator = " says \"";

    /// <summary>Splits a rebroadcast speech line back into sender and text; null for anything else.</summary>
    public static (string Name, string Text)? ParseSpeech(string content)
    {
        var separator = content.IndexOf(SpeechSeparator, StringComparison.Ordinal);
        var textStart = separator + SpeechSeparator.Length;

        // The sender needs at least one character, and the closing quote must follow the
        // separator, so Bob says "" gives empty text.
        return separator < 1 || content.Length <= textStart || !content.EndsWith('"')
            ? null
            : (content[..separator], content[textStart..^1]);
    }

    /// <summary>A <c>!SERVERMSG:</c> answer's body: an optional <c>{color}&lt;</c> prefix, then the text itself.</summary>
    public static (int Color, string Text) ParseBroadcast(string content)
    {
        var close = content.IndexOf('<');

        // Only plain digits count as a color: "12<hi" gives (12, "hi"), while "<hi", "-1<hi" or an
        // overflowing number keep the whole line in the default color.
        return close > 0 && int.TryParse(content[..close], NumberStyles.None, CultureInfo.InvariantCulture, out var color)
            ? (color, content[(close + 1)..])
            : (DefaultColor, content);
    }
}
