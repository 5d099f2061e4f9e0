using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

/// <summary>How the auction list is narrowed and ordered for display. The filters
/// view the board; they do not change it, so the folder holds one of these per session.</summary>
public sealed class MarketBrowse(Func<string, ItemInfo> catalog)
{
    /// <summary>
    /// An empty string means no filter. Search, Category and Tier combine, and each compares
    /// without regard to case.
    /// </summary>
    public string Search { get; set; } = "";
    public string Category { get; set; } = "";
    public string Tier { get; set; } = "";

    /// <summary>Every category on the board, for the filter chips.</summary>
    public IReadOnlyList<string> Categories(IReadOnlyList<MarketListing> listings) =>
        [.. listings.Select(l => (l.Info ?? catalog(l.Item))?.Category ?? "")
                    .Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
                    .Order(StringComparer.OrdinalIgnoreCase)];

    /// <summary>
    /// Rarity labels found on the board, for the tier chips. Listings whose label is empty add no
    /// chip, and labels differing only in case become one chip.
    /// </summary>
    public IReadOnlyList<string> Tiers(IReadOnlyList<MarketListing> listings) =>
        [.. listings.Select(l => ItemSprites.RarityLabel((l.Info ?? catalog(l.Item))?.Catalog))
                    .Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
                    .Order(StringComparer.OrdinalIgnoreCase)];

    /// <summary>
    /// Sorted by item name ignoring case, then cheapest first. For example "axe" at 30 and "Axe" at
    /// 10 share a group, so the 10 comes first.
    /// </summary>
    public IReadOnlyList<MarketListing> Apply(IReadOnlyList<MarketListing> listings) =>
        [.. listings.Where(Matches)
                    .OrderBy(l => l.Item, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(l => l.Price)];

    bool Matches(MarketListing l)
    {
        // Search matches any substring of the item name, not only its start.
        if (Search.Length > 0 && !l.Item.Contains(Search, StringComparison.OrdinalIgnoreCase))
            return false;
        // The listing's own info wins over the catalog lookup. A null result counts as no category
        // and an empty tier.
        var info = l.Info ?? catalog(l.Item);
        if (Category.Length > 0 && !string.Equals(info?.Category ?? "", Category, StringComparison.OrdinalIgnoreCase))
            return false;
        if (Tier.Length > 0 && !string.Equals(ItemSprites.RarityLabel(info?.Catalog), Tier, StringComparison.OrdinalIgnoreCase))
            return false;
        return true;
    }

    /// <summary>The player's own listings, for keeping track of what they have posted.</summary>
    public static IReadOnlyList<MarketListing> Mine(IReadOnlyList<MarketListing> listings, string me) =>
        [.. listings.Where(l => string.Equals(l.Seller, me, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(l => l.Item, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(l => l.Price)];

    /// <summary>The most of a listing the purse can pay for.</summary>
    public static int MaxBuy(MarketListing listing, int cash) =>
        listing.Price <= 0 ? 0 : Math.Min(listing.Units, Math.Max(0, cash) / listing.Price);

    /// <summary>A purchase quantity, held inside what the bundle and the purse afford.</summary>
    public static int ClampBuyQty(int desired, MarketListing listing, int cash)
    {
        // For example, price 30, cash 100 and 5 units allow 3. A price of zero or less, or
        // negative cash, allows 0.
        int max = MaxBuy(listing, cash);
        // Clamp is reached only when max is at least 1, because Math.Clamp throws when its minimum
        // exceeds its maximum. A desire below 1 buys 1.
        return max <= 0 ? 0 : Math.Clamp(desired, 1, max);
    }
}
