/*
 * Turns the JSON reply of the bag_slots op into records. Parse walks the "containers" array, and
 * ReadContainer builds one BagContainer per object together with its EquippedBag list. Int and Str
 * read fields leniently, so malformed input becomes an empty list, zero or an empty string instead
 * of an exception. For finds a container by kind and BagContainer.At finds a bag by slot, and each
 * returns the first match of a linear scan.
 */
using System.Text.Json;

namespace ObleFen.Net.Wire;

/// <summary>One bag occupying a slot inside a container.</summary>
public sealed record EquippedBag(int BagSlot, int Tier, string Item)
{
    /// <summary>
    /// Defaults to ItemCatalogData.Empty; ReadContainer sets it from the same JSON object the bag
    /// is read from.
    /// </summary>
    public ItemCatalogData Catalog { get; init; } = ItemCatalogData.Empty;
}

/// <summary>A bag container as reported by the server's bag_slots op.</summary>
public sealed record BagContainer(
    string Kind,
    int Capacity,
    int MaxBags,
    IReadOnlyList<EquippedBag> Bags,
    string Guild = "",
    bool Officer = false)
{
    /// <summary>
    /// Returns the first bag with a matching slot, or null when none matches; duplicate slots are
    /// not detected.
    /// </summary>
    public EquippedBag? At(int bagSlot)
    {
        foreach (var b in Bags)
        {
            if (b.BagSlot == bagSlot)
            {
                return b;
            }
        }
        return null;
    }

    /// <summary>
    /// A container parsed without max_bags gets 0 here and so counts as full even with no bags.
    /// </summary>
    public bool IsFull => Bags.Count >= MaxBags;
}

/// <summary>Decodes the JSON payload of the server's bag_slots reply.</summary>
public static class BagSlotsPayload
{
    public static IReadOnlyList<BagContainer> Parse(string? json)
    {
        if (string.IsNullOrEmpty(json))
        {
            return Array.Empty<BagContainer>();
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A root that is not an object, or that lacks a "containers" array, gives an empty
            // list rather than null.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("containers", out var containers) ||
                containers.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<BagContainer>();
            }

            var result = new List<BagContainer>();
            foreach (var c in containers.EnumerateArray())
            {
                // Entries in "containers" that are not objects are skipped.
                if (c.ValueKind == JsonValueKind.Object)
                {
                    result.Add(ReadContainer(c));
                }
            }
            return result;
        }
        catch (JsonException)
        {
            // Malformed JSON also yields an empty list; only JsonException is caught.
            return Array.Empty<BagContainer>();
        }
    }

    public static BagContainer? For(IReadOnlyList<BagContainer> containers, string kind)
    {
        foreach (var c in containers)
        {
            // Kind matching is ordinal and case-sensitive.
            if (string.Equals(c.Kind, kind, StringComparison.Ordinal))
            {
                return c;
            }
        }
        return null;
    }

    private static BagContainer ReadContainer(JsonElement c)
    {
        var bags = new List<EquippedBag>();
        if (c.TryGetProperty("bags", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var b in arr.EnumerateArray())
            {
                if (b.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                // Each field is read with the lenient helpers, so a bag with a missing slot lands
                // at slot 0.
                bags.Add(new EquippedBag(Int(b, "bag_slot"), Int(b, "tier"), Str(b, "item"))
                {
                    Catalog = ItemCatalogData.Read(b)
                });
            }
        }

        // "officer" is true only for the JSON literal true; a string "true" or the number 1 gives
        // false.
        return new BagContainer(
            Str(c, "kind"),
            Int(c, "capacity"),
            Int(c, "max_bags"),
            bags,
            Str(c, "guild"),
            c.TryGetProperty("officer", out var officer) && officer.ValueKind == JsonValueKind.True);
    }

    private static int Int(JsonElement o, string name)
    {
        // Missing, non-numeric, fractional or out-of-range values become 0, e.g. 2.5 or 3000000000
        // both read as 0.
        return o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number &&
               v.TryGetInt32(out var i)
            ? i
            : 0;
    }

    private static string Str(JsonElement o, string name)
    {
        // Missing or non-string values, including numbers, become an empty string.
        return o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";
    }
}
