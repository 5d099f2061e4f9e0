namespace ObleFen.Net.Session;

/// <summary>Bag-slot semantics of the player's class bag.</summary>
public static class Bag
{
    /// <summary>Removes the server's <c>"W-"</c> prefix from an item name;
    /// names without the prefix are returned unchanged.</summary>
    public static string BareName(string name)
    {
        // Removes only one prefix: "W-W-Axe" becomes "W-Axe".
        return !name.StartsWith("W-", StringComparison.Ordinal) ? name : name[2..];
    }

    /// <summary>The bag row at a server slot index, or <see langword="null"/>
    /// when that slot is empty or the list is too short.</summary>
    public static BagSlot? At(IReadOnlyList<string> names, IReadOnlyList<int> counts,
        int index, IReadOnlyList<string>? tiers = null)
    {
        if (index < 0 || index >= names.Count)
        {
            return null;
        }

        var name = names[index];
        // An empty name means an empty slot, whatever its count.
        if (name.Length == 0)
        {
            return null;
        }

        // If the counts or tiers list is shorter, the slot gets count 0 and an empty tier.
        var count = index < counts.Count ? counts[index] : 0;
        var tier = tiers is not null && index < tiers.Count ? tiers[index] : "";
        return new BagSlot(index, name, count, tier);
    }
}
