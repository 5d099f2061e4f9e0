using System.Globalization;

namespace ObleFen.Net.Wire;

/// <summary>
/// The <c>REGISTER</c> command's species-data blob. The server persists it verbatim, the client adds a
/// trailing <c>Map|X|Y|OwnId</c> segment, and every older client echoes the blob back on logoff instead
/// of re-sending one, so the stored string still carries that segment when it gets here.
/// </summary>
public sealed record Bench(IReadOnlyList<string> Crafts, int X, int Y)
{
    public const string EnhancementCraft = "Enhancement";

    public bool IsEnhancement => Crafts.Contains(EnhancementCraft, StringComparer.OrdinalIgnoreCase);
}

public static class BenchesBlob
{
    public static IReadOnlyList<Bench> Parse(string blob)
    {
        var benches = new List<Bench>();

        // A null blob reads as empty and yields no benches.
        foreach (var segment in (blob ?? "").Split('|'))
        {
            if (segment.Length == 0)
            {
                continue; // A still-empty bench.
            }

            var fields = segment.Split(':');

            // The self-stamp's pieces carry no colons, so each one lands here as a single field.
            if (fields.Length < 3 || fields[0].Length == 0)
            {
                // Nothing crafts here, or it's the trailing self-stamp.
                continue;
            }

            // Blank names drop out, so a segment whose craft list is only commas and spaces adds
            // no bench.
            var crafts = fields[0].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            if (crafts.Length > 0)
            {
                benches.Add(new Bench(crafts, ParseInt(fields[1]), ParseInt(fields[2])));
            }
        }

        return benches;
    }

    /// <summary>
    /// Only an optional sign and digits parse; anything else, such as "4.5", becomes zero rather
    /// than dropping the bench.
    /// </summary>
    private static int ParseInt(string value) =>
        int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var result) ? result : 0;
}
