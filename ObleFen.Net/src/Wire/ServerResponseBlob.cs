using System.Globalization;

namespace ObleFen.Net.Wire;

/// <summary>Reads the server's textual <c>player_action</c> responses.</summary>
/// <remarks>
/// Some responses are fixed words (probing a name); the boot response is a "!!!" blob of at least five ':'-separated
/// fields: a leading name; an unused field; a name joined to a token by '-'; the position as
/// "&lt;name&gt;-x&lt;X&gt;y&lt;Y&gt;" (the map name ends at the LAST '-'); and HP/MP/SP each as Current/Max, joined
/// by '#'.
/// </remarks>
public static class ServerResponseBlob
{
    /// <summary>Classifies a response's content.</summary>
    /// <param name="content">The response content.</param>
    /// <returns>Which kind of response it is.</returns>
    public static ServerResponseKind Classify(string content) => content switch
    {
        _ when content.StartsWith("!!!", StringComparison.Ordinal) => ServerResponseKind.Boot,
        "Nonexistant" => ServerResponseKind.Nonexistant,
        "Character Created" => ServerResponseKind.CharacterCreated,
        "Cannot Create" => ServerResponseKind.CannotCreate,
        _ => ServerResponseKind.Other,
    };

    /// <summary>Parses a boot blob into its fields.</summary>
    /// <param name="content">The blob's content.</param>
    /// <returns>The parsed boot response.</returns>
    public static CharacterBoot ParseBoot(string content)
    {
        // Classify matches the "!!!" prefix ordinally, so any fixed-word response is rejected
        // here.
        if (Classify(content) != ServerResponseKind.Boot)
        {
            throw new FormatException("Not a \"!!!\" boot blob.");
        }

        // Dropping the 3-char "!!!" prefix leaves only the fields. Fields past the fifth are
        // ignored.
        var fields = content[3..].Split(':');
        if (fields.Length < 5)
        {
            throw new FormatException($"Boot blob has {fields.Length} character fields, expected 5.");
        }

        // This splits at the first '-'. With no '-', the whole field is the left part and the
        // right part is "".
        var (body, head) = SplitPair(fields[2], '-');
        // Splitting at the last '-' keeps '-' inside map names. For example, "Old-Town-x12y7"
        // gives "Old-Town" and "x12y7".
        var (mapId, posPart) = SplitMapField(fields[3]);
        var (x, y) = ParseXy(posPart);
        var bars = fields[4].Split('#');
        // There must be exactly three bars (HP, MP, SP). Two or four parts are rejected rather
        // than guessed.
        if (bars.Length != 3)
        {
            throw new FormatException($"Hearts field '{fields[4]}' must have 3 '#' parts.");
        }

        var (hpCur, hpMax) = ParseOverMax(bars[0]);
        var (mpCur, mpMax) = ParseOverMax(bars[1]);
        var (spCur, spMax) = ParseOverMax(bars[2]);

        return new CharacterBoot(
            fields[0],
            body,
            head,
            mapId,
            x,
            y,
            hpCur,
            hpMax,
            mpCur,
            mpMax,
            spCur,
            spMax);
    }

    private static (string Left, string Right) SplitPair(string value, char sep)
    {
        var index = value.IndexOf(sep, StringComparison.Ordinal);
        return index < 0 ? (value, "") : (value[..index], value[(index + 1)..]);
    }

    private static (string Left, string Right) SplitMapField(string value)
    {
        var index = value.LastIndexOf('-');
        return index < 0
            ? throw new FormatException($"Map field '{value}' has no position part.")
            : (value[..index], value[(index + 1)..]);
    }

    private static (int X, int Y) ParseXy(string pos)
    {
        if (pos.Length < 2 || pos[0] != 'x')
        {
            throw new FormatException($"Position '{pos}' is not x<X>y<Y>.");
        }

        // The search for 'y' starts after the leading 'x'. For "x12y7", 'y' is at 3, so X=12 and
        // Y=7. Empty digits, as in "xy7", make ParseInt throw.
        var y = pos.IndexOf('y', 1);
        return y < 0 ? throw new FormatException($"Position '{pos}' is not x<X>y<Y>.") : (ParseInt(pos[1..y]), ParseInt(pos[(y + 1)..]));
    }

    private static (int Current, int Max) ParseOverMax(string value)
    {
        var parts = value.Split('/');
        return parts.Length != 2 ? throw new FormatException($"'{value}' is not cur/max.") : (ParseInt(parts[0]), ParseInt(parts[1]));
    }

    /// <summary>
    /// A sign is allowed ("-3"), but whitespace and group separators are rejected. Overflow throws
    /// OverflowException, not FormatException.
    /// </summary>
    private static int ParseInt(string value) =>
        int.Parse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
}
