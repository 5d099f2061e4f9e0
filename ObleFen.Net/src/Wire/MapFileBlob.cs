using System.Globalization;

namespace ObleFen.Net.Wire;

/// <summary>
/// Parses the <c>MapFile:</c> blob the map replies with: eleven <c>`</c>-separated fields,
/// of which field 8 lists the items laid out here and field 9 the players standing here.
/// </summary>
public static class MapFileBlob
{
    /// <summary>Parses the raw blob body (the text after the <c>MapFile:</c> command and its trailing space).</summary>
    public static MapSnapshot Parse(string blob)
    {
        // None keeps empty fields so indexes stay positional. Extra fields beyond eleven are
        // ignored.
        var fields = blob.Split('`', StringSplitOptions.None);
        if (fields.Length < 11)
            throw new FormatException($"MapFile blob has {fields.Length} fields, expected 11.");

        // Only the text before the first '~' is kept.
        var env = fields[6].Split('~', StringSplitOptions.None)[0];
        var items = new List<MapItem>();
        // Field 8 holds a '|' between entries; each entry is name:x:y.
        var slots = fields[8].Split('|', StringSplitOptions.None);
        for (var i = 0; i < slots.Length; i++)
        {
            if (slots[i].Length == 0) continue;
            var entry = slots[i].Split(':', StringSplitOptions.None);
            if (entry.Length < 3) continue;
            // The slot number is the 1-based position counting empty slots, so "|sword:3:4" gives
            // sword slot 2. A non-numeric coordinate throws and fails the whole blob.
            items.Add(new MapItem(entry[0], ParseInt(entry[1]), ParseInt(entry[2]), i + 1));
        }

        var players = new List<PresentPlayer>();
        foreach (var raw in fields[9].Split('[', StringSplitOptions.RemoveEmptyEntries))
        {
            // Anything before the first '*' is discarded.
            var sp = raw.IndexOf('*', StringComparison.Ordinal);
            if (sp < 0) continue;
            var d = raw.Substring(sp + 1).Split(':', StringSplitOptions.None);
            if (d.Length < 15) continue;
            players.Add(new PresentPlayer(d[10], d[0], ParseInt(d[1]), ParseInt(d[2]), d[3], d[14]));
        }

        return new MapSnapshot(fields[0], env, fields[7], items, players);
    }

    /// <summary>
    /// Only a leading sign is allowed, so " 3" or "1,000" throws.
    /// </summary>
    private static int ParseInt(string value) =>
        int.Parse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
}
