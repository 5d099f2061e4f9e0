/*
 * Computes every hit and draw rectangle of the market window once, from the window bounds, the
 * current tab, the listings, the filter values, a text-width function and the wanted scroll. The
 * constructor places the tabs and the search or composer row. On the browse tab it also flows
 * filter chips in wrapping rows. It then sizes the listing body, clamps the scroll, keeps only
 * whole visible cards and derives a scrollbar. Static helpers place per-card buttons from a card
 * rectangle, and instance properties place the composer controls.
 */
using ObleFen.Net.Wire;
using Microsoft.Xna.Framework;

namespace ObleFen.Game.Ui;

/// <summary>
/// Value is empty for the "All" chips. IsTier tells tier chips from category chips.
/// </summary>
public sealed record MarketFilterChip(Rectangle Bounds, string Text, string Value, bool IsTier);

public sealed class MarketLayout
{
    public const int RowHeight = 40;
    /// <summary>
    /// Each card takes 40 px plus an 8 px gap, so listing i starts i × 48 px into the body.
    /// </summary>
    public const int RowStride = RowHeight + 8;
    private const int FilterRowHeight = 24;
    private const int ChipGap = 6;
    private const int ScrollbarSpace = 12;
    private const int ActionGap = 12;

    public MarketLayout(
        Rectangle bounds,
        bool mine,
        IReadOnlyList<MarketListing> listings,
        IReadOnlyList<string> categories,
        IReadOnlyList<string> tiers,
        Func<string, int> measure,
        int scroll)
    {
        var titleBar = WindowTitleBar.ForWindow(bounds);
        var left = bounds.X + 14;
        var width = bounds.Width - 28;
        var tabY = titleBar.Bounds.Bottom + 8;
        BrowseTab = new Rectangle(left, tabY, 90, 22);
        OwnTab = new Rectangle(left + 96, tabY, 110, 22);
        Search = new Rectangle(left, tabY + FilterRowHeight + ChipGap, 200, 20);
        // Search and Composer share the same row position, directly below the tab row.
        Composer = new Rectangle(left, tabY + FilterRowHeight + ChipGap, width, FilterRowHeight);
        var bodyY = tabY + 92;
        var filters = new List<MarketFilterChip>();
        // On the own-listings tab no chips are built, and the body stays at tabY + 92.
        if (!mine)
        {
            var chipX = left;
            var chipY = Search.Y + 26;

            // Lays out one chip as text width plus 14 px padding. When the chip would pass the
            // right edge, it wraps to a new row 24 px lower.
            void Add(string text, string value, bool tier)
            {
                var chipWidth = measure(text) + 14;
                if (chipX + chipWidth > left + width)
                {
                    chipX = left;
                    chipY += FilterRowHeight;
                }

                filters.Add(new MarketFilterChip(
                    new Rectangle(chipX, chipY, chipWidth, 20),
                    text,
                    value,
                    tier));
                chipX += chipWidth + ChipGap;
            }

            Add("All cat", "", false);
            foreach (var category in categories)
            {
                Add(category, category, false);
            }

            // Tier chips always start a fresh row, 26 px below the last category row.
            chipX = left;
            chipY += 26;
            Add("All tier", "", true);
            foreach (var tier in tiers)
            {
                Add(tier, tier, true);
            }

            // Wrapped chip rows can push the body down, but never up past tabY + 92.
            bodyY = Math.Max(bodyY, chipY + 28);
        }

        Filters = filters;

        var rows = new Rectangle(
            left,
            bodyY,
            width,
            Math.Max(1, bounds.Bottom - 14 - bodyY));
        Body = rows;
        ContentHeight = listings.Count * RowStride;
        MaxScroll = Math.Max(0, ContentHeight - rows.Height);
        // Example: a 200 px body with 10 listings gives 480 px of content, so MaxScroll is 280.
        // When everything fits, MaxScroll is 0 and the scroll is forced to 0.
        Scroll = Math.Clamp(scroll, 0, MaxScroll);
        var visible = new List<(MarketListing Listing, Rectangle Card)>();
        for (var i = 0; i < listings.Count; i++)
        {
            var card = new Rectangle(
                left,
                rows.Y + (i * RowStride) - Scroll,
                width - (MaxScroll > 0 ? ScrollbarSpace : 0),
                RowHeight);
            // Contains needs the card to lie fully inside the body, so partly scrolled-out cards
            // are dropped instead of clipped.
            if (rows.Contains(card))
            {
                visible.Add((listings[i], card));
            }
        }

        Rows = visible;
        // Without overflow, ScrollTrack and ScrollThumb keep their default empty rectangles.
        if (MaxScroll > 0)
        {
            ScrollTrack = new Rectangle(rows.Right - 8, rows.Y, 8, rows.Height);
            // The thumb is proportional but at least 24 px. With the numbers above it is 40000 /
            // 480 = 83 px, and scroll 140 places it (200 - 83) × 140 / 280 = 58 px down the track.
            var thumbHeight = Math.Max(FilterRowHeight, rows.Height * rows.Height / ContentHeight);
            ScrollThumb = new Rectangle(
                ScrollTrack.X,
                ScrollTrack.Y + ((rows.Height - thumbHeight) * Scroll / MaxScroll),
                8,
                thumbHeight);
        }
    }

    public Rectangle BrowseTab { get; }
    public Rectangle OwnTab { get; }
    public Rectangle Search { get; }
    public Rectangle Composer { get; }
    public Rectangle Body { get; }
    public IReadOnlyList<MarketFilterChip> Filters { get; }
    public IReadOnlyList<(MarketListing Listing, Rectangle Card)> Rows { get; }
    public int ContentHeight { get; }
    public int MaxScroll { get; }
    public int Scroll { get; }
    public Rectangle ScrollTrack { get; }
    public Rectangle ScrollThumb { get; }

    public static Rectangle Buy(Rectangle card) => new(card.Right - 80, card.Y + 8, 70, 22);

    public static Rectangle BuyMinus(Rectangle card) => new(card.Right - 186, card.Y + 8, 22, 22);

    public static Rectangle BuyPlus(Rectangle card) => new(BuyMinus(card).Right + 34, card.Y + 8, 22, 22);

    /// <summary>
    /// From a card's right edge: minus at -186, plus at -130, confirm at -102 running to -18. The
    /// 34 px between minus and plus leaves room for the quantity.
    /// </summary>
    public static Rectangle BuyConfirm(Rectangle card) => new(BuyPlus(card).Right + 6, card.Y + 8, 84, 22);

    /// <summary>
    /// The price ends 12 px before the first action, at right - 198 with the buy controls and right
    /// - 92 otherwise.
    /// </summary>
    public static int PriceRight(Rectangle card, bool selected) =>
        (selected ? BuyMinus(card) : Buy(card)).Left - ActionGap;

    public static Rectangle Cancel(Rectangle card) => new(card.Right - 84, card.Y + 8, 74, 22);

    /// <summary>
    /// The composer controls use fixed offsets from the composer's left edge. List is the exception
    /// and is anchored to its right edge.
    /// </summary>
    public Rectangle SellPrevious => new(Composer.X + 4, Composer.Y + 2, 20, 20);

    public Rectangle SellNext => new(Composer.X + 200, Composer.Y + 2, 20, 20);

    public Rectangle UnitsMinus => new(Composer.X + 272, Composer.Y + 2, 20, 20);

    public Rectangle UnitsPlus => new(Composer.X + 316, Composer.Y + 2, 20, 20);

    public Rectangle PriceMinus => new(Composer.X + 384, Composer.Y + 2, 20, 20);

    public Rectangle PricePlus => new(Composer.X + 436, Composer.Y + 2, 20, 20);

    public Rectangle List => new(Composer.Right - 62, Composer.Y + 1, 60, 22);
}
