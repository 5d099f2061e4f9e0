/*
 * Renders the market panel and turns clicks into market requests. It works from the listing
 * snapshot held by the window feature. Update and Draw each build a MarketLayout from the window's
 * own state (tab, search text, category and tier filters, scroll), so hit-testing and drawing use
 * the same rectangles. Clicks either change that local state or return an OutgoingMessage that
 * WorldFlow builds and `_feature.Submit` passes on. Update clamps the buy and sell selections
 * against the current listings, cash and inventory before each layout, and the sell composer reads
 * from the bag list that Sellable builds.
 */
using System;
using System.Collections.Generic;
using System.Collections.Frozen;
using System.Globalization;
using System.Linq;
using ObleFen.Game.WorldSim;
using ObleFen.Net.Session;
using ObleFen.Net.Wire;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace ObleFen.Game.Ui;

/// <summary>
/// The market exchange: split Browse/My Listings tabs with search and category/tier filters in
/// Browse.
/// </summary>
public sealed class MarketWindow : IServerWindow, IWindow, IKeyboardTarget
{
    private const int PanelWidth = 580;
    private const int PanelHeight = 620;
    /// <summary>
    /// Pixels scrolled per unit of wheel delta, applied in Update.
    /// </summary>
    private const int RowScroll = 26;

    private readonly UiContext _ui;
    private readonly WorldFlow _flow;
    private readonly MarketFeature _feature;

    public MarketWindow(UiContext ui, WorldFlow flow)
    {
        _ui = ui;
        _flow = flow;
        // The feature is looked up once; Open, Snapshot and Npc all read through it, so
        // open/closed state lives there rather than in this window.
        _feature = flow.WindowFeatures.Get<MarketFeature>();
    }

    /// <summary>
    /// Back is read in Update to delete the last search character; the set is frozen once per
    /// window.
    /// </summary>
    public IReadOnlySet<Keys> BoundKeys { get; } = new[] { Keys.Escape, Keys.Back }.ToFrozenSet();

    public Point Position { get; set; } = new(254, 74);
    public bool Open => _feature.Open;
    public string Key => "market";
    public Point Size => new(PanelWidth, PanelHeight);
    public Rectangle Bounds => new(Position.X, Position.Y, PanelWidth, PanelHeight);
    public WindowTitleBar TitleChrome => WindowTitleBar.ForWindow(Bounds);
    public Rectangle TitleBar => TitleChrome.TitleBounds;
    public Rectangle CloseButton => TitleChrome.CloseButton;

    public void Show() => _feature.Show();
    public void Close()
    {
        _feature.Close();
        // Search focus is dropped on close so a hidden field keeps no hold on typing.
        SearchFocused = false;
    }

    /// <summary>
    /// A point far outside the usual panel area, so no button or row reads as hovered.
    /// </summary>
    public void ClearHover() => _mouse = new Point(-1, -1);

    public void DrawTitleBar(IUiCanvas canvas)
    {
        if (!Open)
            return;
        TitleChrome.Draw(canvas, _ui.Font, "MARKET", _mouse);
    }

    /// <summary>
    /// Focuses the seller composer on the listed inventory slot.
    /// </summary>
    public void PrepareListing(WorldFlow flow, int inventorySlot)
    {
        // The bag list is built before the Open check; a slot that is empty, weapon gear or has
        // zero count has no entry, and the call then does nothing.
        var sellable = Sellable(flow);
        var at = sellable.FindIndex(item => item.Slot == inventorySlot);
        if (!Open || at < 0)
            return;
        // Switches to My Listings and preloads the whole stack, e.g. a slot holding 12 sets units
        // to 12.
        _mineTab = true;
        _sellIndex = at;
        _sellUnits = sellable[at].Count;
        SearchFocused = false;
    }

    /// <summary>Builds the list request for the currently selected sellable item.</summary>
    public OutgoingMessage? ListSelected(WorldFlow flow)
    {
        var sellable = Sellable(flow);
        if (!Open || sellable.Count == 0)
            return null;
        // Index and units are clamped and price is at least 1, e.g. stored units 0 on a stack of 5
        // submits 1 unit.
        var item = sellable[Math.Clamp(_sellIndex, 0, sellable.Count - 1)];
        return _feature.Submit(WorldFlow.BuildMarketList(_feature.Npc, item.Name, Math.Clamp(_sellUnits, 1, item.Count), Math.Max(1, _sellPrice)));
    }

    /// <summary>Whether keyboard typing belongs to the market search field.</summary>
    public bool TextFocused => SearchFocused;
    public bool SearchFocused { get; private set; }

    /// <summary>Focuses the search field when the window is open.</summary>
    public void FocusSearch()
    {
        if (Open)
            SearchFocused = true;
    }

    /// <summary>Appends one printable character to the search query.</summary>
    public void OnTextInput(char character)
    {
        // Control characters are rejected here; deleting is handled by the Back key in Update
        // instead.
        if (!Open || !SearchFocused || char.IsControl(character))
            return;
        // The query is capped at 24 characters; further input is dropped.
        if (_search.Length < 24)
            _search += character;
    }

    public MarketLayout Layout(WorldFlow flow)
    {
        // With no snapshot the layout is still built from an empty list, so tabs and chrome remain
        // clickable.
        var listings = _feature.Snapshot?.Listings ?? Array.Empty<MarketListing>();
        var browse = new MarketBrowse(flow.ItemInfoFor) { Search = _search, Category = _category, Tier = _tier };
        // My Listings matches by user name only and ignores search, category and tier; Browse
        // applies all three.
        var visible = _mineTab
            ? MarketBrowse.Mine(listings, flow.UserName)
            : browse.Apply(listings);
        return new MarketLayout(
            Bounds, _mineTab, visible,
            browse.Categories(listings), browse.Tiers(listings),
            text => _ui.Font.Measure(text), _scroll);
    }

    public OutgoingMessage? Update(PointerTracker pointer, KeyTracker keys, WorldFlow flow)
    {
        if (!Open)
            return null;
        // The pointer position is cached for hover and all later hit tests in this call.
        _mouse = pointer.Inside ? new Point(pointer.X, pointer.Y) : new Point(-1, -1);

        if (pointer.Clicked)
        {
            // Close is tested before anything else so a close click does no other work.
            if (TitleChrome.HitClose(_mouse))
            {
                Close();
                return null;
            }
        }

        if (SearchFocused && keys.Pressed(Keys.Back) && _search.Length > 0)
            _search = _search[..^1];

        // Any click drops focus; a click on the search field focuses it again further down in the
        // same call.
        if (pointer.Clicked)
            SearchFocused = false;

        // Selections are clamped before the layout is built so rows and steppers reflect valid
        // values.
        NormalizeSelection(flow);
        var layout = Layout(flow);

        // The layout's clamped value is the one to remember.
        _scroll = layout.Scroll;

        // Outside the panel, wheel and clicks are ignored, though backspace and focus changes
        // above have already applied.
        if (!Bounds.Contains(_mouse))
            return null;
        if (pointer.ScrollDelta != 0)
        {
            // Positive delta scrolls toward the top, e.g. scroll 52 with delta 1 becomes 26; the
            // layout is rebuilt so rows match the new offset before hit-testing.
            _scroll = Math.Clamp(_scroll - (pointer.ScrollDelta * RowScroll), 0, layout.MaxScroll);
            layout = Layout(flow);
        }
        if (!pointer.Clicked)
            return null;

        if (layout.BrowseTab.Contains(_mouse))
        {
            // Switching tabs resets scroll, since the two lists have different heights.
            _mineTab = false;
            _scroll = 0;
            return null;
        }
        if (layout.OwnTab.Contains(_mouse))
        {
            _mineTab = true;
            _scroll = 0;
            return null;
        }
        // Without a snapshot the search field, chips, composer and rows take no clicks.
        if (_feature.Snapshot == null)
            return null;

        if (!_mineTab)
        {
            if (layout.Search.Contains(_mouse))
            {
                FocusSearch();
                return null;
            }
            foreach (var chip in layout.Filters)
                if (chip.Bounds.Contains(_mouse))
                {
                    // Chips toggle: clicking the active value resets it to empty, and any other
                    // value replaces it.
                    if (chip.IsTier)
                        _tier = _tier == chip.Value ? "" : chip.Value;
                    else
                        _category = _category == chip.Value ? "" : chip.Value;
                    _scroll = 0;
                    return null;
                }
        }
        else if (layout.Composer.Contains(_mouse))
            return UpdateComposer(layout, flow);

        // In My Listings only the row's Cancel button sends anything; Browse rows go to the
        // two-stage buy flow.
        foreach (var (listing, card) in layout.Rows)
            if (card.Contains(_mouse))
            {
                if (_mineTab)
                    return MarketLayout.Cancel(card).Contains(_mouse)
                        ? _feature.Submit(WorldFlow.BuildMarketCancel(_feature.Npc, listing.Id))
                        : null;
                return UpdateBuy(card, listing, flow);
            }
        return null;
    }

    /// <summary>
    /// A selected listing that vanished from the snapshot clears the buy selection; otherwise its
    /// quantity is re-clamped against current cash.
    /// </summary>
    private void NormalizeSelection(WorldFlow flow)
    {
        var listings = _feature.Snapshot?.Listings;
        var selected = listings?.FirstOrDefault(listing => listing.Id == _buyId);
        if (selected == null)
        {
            _buyId = -1;
            _buyQty = 1;
        }
        else
            _buyQty = MarketBrowse.ClampBuyQty(_buyQty, selected, flow.Cash);

        var sellable = Sellable(flow);
        // Index clamps into the bag list, e.g. list shrinking from 3 to 2 with index 2 gives 1; an
        // empty list gives 0.
        _sellIndex = Math.Clamp(_sellIndex, 0, Math.Max(0, sellable.Count - 1));
        // Units stay within the selected stack, and are forced to 1 when there is nothing to sell.
        _sellUnits = Math.Clamp(_sellUnits, 1, sellable.Count == 0 ? 1 : Math.Max(1, sellable[_sellIndex].Count));
        _sellPrice = Math.Max(1, _sellPrice);
    }

    private OutgoingMessage? UpdateBuy(Rectangle card, MarketListing listing, WorldFlow flow)
    {
        // When MaxBuy is 0, every button in the row is inert.
        var quantity = MarketBrowse.MaxBuy(listing, flow.Cash);
        if (quantity == 0)
            return null;
        // The first click on Buy only selects the row with quantity 1; the stepper and confirm
        // buttons act on later clicks.
        if (_buyId != listing.Id)
        {
            if (MarketLayout.Buy(card).Contains(_mouse))
            {
                _buyId = listing.Id;
                _buyQty = 1;
            }
            return null;
        }
        if (MarketLayout.BuyMinus(card).Contains(_mouse))
            _buyQty = Math.Max(1, _buyQty - 1);
        else if (MarketLayout.BuyPlus(card).Contains(_mouse))
            _buyQty = Math.Min(quantity, _buyQty + 1);
        else if (MarketLayout.BuyConfirm(card).Contains(_mouse))
            return _feature.Submit(WorldFlow.BuildMarketBuy(_feature.Npc, listing.Id, _buyQty));
        return null;
    }

    private OutgoingMessage? UpdateComposer(MarketLayout layout, WorldFlow flow)
    {
        var sellable = Sellable(flow);
        if (sellable.Count == 0)
            return null;
        // The index is valid here because Update clamped it before calling in.
        var selected = sellable[_sellIndex];
        if (sellable.Count > 1 && layout.SellPrevious.Contains(_mouse))
        {
            // Adding Count keeps the modulo non-negative, e.g. index 0 of 3 wraps to 2.
            _sellIndex = (_sellIndex + sellable.Count - 1) % sellable.Count;
            // Units reset to 1 whenever the chosen item changes.
            _sellUnits = 1;
        }
        else if (sellable.Count > 1 && layout.SellNext.Contains(_mouse))
        {
            _sellIndex = (_sellIndex + 1) % sellable.Count;
            _sellUnits = 1;
        }
        else if (layout.UnitsMinus.Contains(_mouse))
            _sellUnits = Math.Max(1, _sellUnits - 1);
        else if (layout.UnitsPlus.Contains(_mouse))
            _sellUnits = Math.Min(selected.Count, _sellUnits + 1);
        else if (layout.PriceMinus.Contains(_mouse))
            _sellPrice = Math.Max(1, _sellPrice - 1);
        else if (layout.PricePlus.Contains(_mouse))
            _sellPrice = Math.Min(int.MaxValue - 1, _sellPrice) + 1;
        else if (layout.List.Contains(_mouse))
            return ListSelected(flow);
        return null;
    }

    /// <summary>
    /// When unfocused, the window neither tracks the pointer nor handles input.
    /// </summary>
    OutgoingMessage? IServerWindow.Update(PointerTracker pointer, KeyTracker keys, bool focused)
        => focused ? Update(pointer, keys, _flow) : null;

    /// <summary>
    /// Drawing does not depend on focus.
    /// </summary>
    void IServerWindow.Draw(SpriteBatch batch, bool focused) => Draw(batch, _flow);

    public void Draw(SpriteBatch batch, WorldFlow flow) => Draw(new SpriteBatchUiCanvas(_ui, batch), flow);

    public void Draw(IUiCanvas canvas, WorldFlow flow)
    {
        if (!Open)
            return;
        var layout = Layout(flow);
        canvas.DrawNineSlice("ui.panel", Bounds);

        DrawTitleBar(canvas);
        var r = TitleChrome.Bounds;
        var cash = $"Cash {flow.Cash}";
        // Cash text is right-aligned 10 px inside the title bar, with its 16 px icon 22 px to its
        // left.
        var cashX = TitleBar.Right - 10 - _ui.Font.Measure(cash);
        canvas.DrawIcon("ui.icon.currency.cash", new Rectangle(cashX - 22, r.Center.Y - 8, 16, 16), Color.White, TitleBar);
        canvas.TextClipped(cash, cashX, r.Y + 8, UiTheme.GoldTint, TitleBar);

        UiChrome.Tab(canvas, _ui.Font, layout.BrowseTab, "Browse", !_mineTab);
        UiChrome.Tab(canvas, _ui.Font, layout.OwnTab, "My Listings", _mineTab);

        if (_feature.Snapshot == null)
        {
            canvas.Text("Listings unavailable.", layout.Body.X, layout.Body.Y, UiChrome.Muted);
            return;
        }
        if (_mineTab)
            DrawSellComposer(canvas, flow, layout);
        else
        {
            // The placeholder shows only when the query is empty and the field is not focused.
            var placeholder = _search.Length == 0 && !SearchFocused;
            TextField.Draw(canvas, _ui.Font, layout.Search,
                          placeholder ? "search name…" : _search, SearchFocused,
                          placeholder ? UiChrome.Muted : Color.White);
            foreach (var chip in layout.Filters)
            {
                // A chip is highlighted when its value equals the current tier or category filter.
                var chosen = chip.IsTier ? _tier == chip.Value : _category == chip.Value;
                canvas.DrawNineSlice("ui.button.normal", chip.Bounds, Color.White);
                if (chosen)
                    canvas.DrawNineSlice("ui.slot.highlight", chip.Bounds, Color.White);
                canvas.TextCentered(chip.Text, chip.Bounds.Center.X, chip.Bounds.Center.Y - 6,
                                    chosen ? Color.White : UiChrome.Muted);
            }
        }

        foreach (var (listing, card) in layout.Rows)
        {
            if (_mineTab)
                DrawMineRow(canvas, flow, card, listing);
            else
                DrawBrowseRow(canvas, flow, card, listing);
        }
        // The empty message is only for My Listings; an empty Browse result draws no text.
        if (_mineTab && layout.ContentHeight == 0)
            canvas.Text("You have no active listings.", layout.Body.X, layout.Body.Y, UiChrome.Muted);
        // The scrollbar appears only when content exceeds the body height.
        if (layout.MaxScroll > 0)
        {
            canvas.DrawNineSlice("ui.scrollbar.track", layout.ScrollTrack);
            canvas.DrawNineSlice("ui.scrollbar.thumb", layout.ScrollThumb);
        }
    }

    private void DrawBrowseRow(IUiCanvas canvas, WorldFlow flow, Rectangle card, MarketListing listing)
    {
        // A selected row draws a quantity stepper and confirm button in place of the plain Buy
        // button.
        var selected = _buyId == listing.Id;
        UiChrome.DataWell(canvas, card, selected);

        // Item info falls back to a flow lookup and may still be null, in which case the category
        // shows as "?".
        var item = listing.Info ?? flow.ItemInfoFor(listing.Item);
        var tier = ItemSprites.RarityLabel(item?.Catalog);
        var textX = DrawListingItem(canvas, card, listing.Item, item?.Catalog);
        // A weight that is empty or "na" is left out entirely.
        var weight = string.IsNullOrEmpty(item?.Weight) || item.Weight == "na" ? "" : " · " + item.Weight;
        // The trailing separator is added only when a tier label follows.
        var meta = (item?.Category ?? "?") + weight + (tier.Length > 0 ? " · " : "");
        canvas.Text(meta, textX, card.Y + 20, UiChrome.Muted);
        // Tier text is drawn right after the meta text in its own color, and the seller name
        // follows the tier.
        var tierX = textX + _ui.Font.Measure(meta);
        canvas.Text(tier, tierX, card.Y + 20, ItemPresentation.TierColor(tier));
        canvas.Text($" · {listing.Seller}", tierX + _ui.Font.Measure(tier), card.Y + 20, UiChrome.Muted);

        // The right edge of the price column depends on whether the stepper is shown.
        var right = MarketLayout.PriceRight(card, selected);

        var price = $"{listing.Price} Cash";
        canvas.Text(price, right - _ui.Font.Measure(price), card.Y + 4, UiTheme.GoldTint);
        var units = $"x{listing.Units}";
        canvas.Text(units, right - _ui.Font.Measure(units), card.Y + 20, UiTheme.GoldTint);

        var quantity = MarketBrowse.MaxBuy(listing, flow.Cash);
        if (selected)
        {
            // The displayed quantity is clamped again, so it stays within current cash and stock
            // even if the stored value is higher.
            var selectedQuantity = MarketBrowse.ClampBuyQty(_buyQty, listing, flow.Cash);
            DrawSmall(canvas, MarketLayout.BuyMinus(card), "-", quantity > 0);
            canvas.TextCentered(selectedQuantity.ToString(CultureInfo.InvariantCulture),
                                MarketLayout.BuyMinus(card).Right + 20, card.Y + 12, Color.White);
            DrawSmall(canvas, MarketLayout.BuyPlus(card), "+", selectedQuantity < quantity);
            DrawButton(canvas, MarketLayout.BuyConfirm(card), $"Buy {selectedQuantity}", quantity > 0);
        }
        else
            DrawButton(canvas, MarketLayout.Buy(card), "Buy", quantity > 0);
    }

    private void DrawMineRow(IUiCanvas canvas, WorldFlow flow, Rectangle card, MarketListing listing)
    {
        UiChrome.DataWell(canvas, card, selected: false);
        var item = listing.Info ?? flow.ItemInfoFor(listing.Item);
        var textX = DrawListingItem(canvas, card, listing.Item, item?.Catalog);
        var units = $"x{listing.Units}";
        canvas.Text(units, textX, card.Y + 20, UiTheme.GoldTint);
        canvas.Text($" · {listing.Price} Cash each · awaiting", textX + _ui.Font.Measure(units), card.Y + 20, UiChrome.Muted);
        DrawButton(canvas, MarketLayout.Cancel(card), "Cancel", true);
    }

    /// <summary>The listing's icon, with the item name beside it; returns the text column.</summary>
    private static int DrawListingItem(IUiCanvas canvas, Rectangle card, string item, ItemCatalogData? catalog)
    {
        // The icon is a 28 px square at a 6 px inset; if it fails to draw, the name's first
        // character stands in, and an empty name draws nothing.
        var icon = new Rectangle(card.X + 6, card.Y + 6, 28, 28);
        if (!UiTheme.DrawItemIcon(canvas, ItemSprites.Key(catalog), ItemSprites.FrameTier(catalog), icon)
            && item.Length > 0)
        {
            canvas.Text(item[..1], icon.X + 10, icon.Y + 8, Color.White);
        }
        var textX = icon.Right + 8;
        canvas.Text(item, textX, card.Y + 4, Color.White);
        return textX;
    }

    private void DrawSellComposer(IUiCanvas canvas, WorldFlow flow, MarketLayout layout)
    {
        var sellable = Sellable(flow);
        var composer = layout.Composer;
        canvas.DrawNineSlice("ui.inset", composer);
        if (sellable.Count == 0)
        {
            canvas.Text("Nothing in your bag to list.", composer.X + 6, composer.Y + 5, UiChrome.Muted);
            return;
        }
        // These clamps match ListSelected, so the values drawn are the ones List would submit.
        var selected = sellable[Math.Clamp(_sellIndex, 0, sellable.Count - 1)];
        var units = Math.Clamp(_sellUnits, 1, Math.Max(1, selected.Count));
        var price = Math.Max(1, _sellPrice);
        DrawSmall(canvas, layout.SellPrevious, "<", sellable.Count > 1);
        canvas.Text($"{selected.Name} (x{selected.Count})", composer.X + 30, composer.Y + 5, Color.White);
        DrawSmall(canvas, layout.SellNext, ">", sellable.Count > 1);
        canvas.Text("Units", composer.X + 232, composer.Y + 5, UiChrome.Muted);
        DrawSmall(canvas, layout.UnitsMinus, "-", units > 1);
        canvas.Text(units.ToString(CultureInfo.InvariantCulture), composer.X + 296, composer.Y + 5, Color.White);
        DrawSmall(canvas, layout.UnitsPlus, "+", units < selected.Count);
        canvas.Text("Price", composer.X + 344, composer.Y + 5, UiChrome.Muted);
        DrawSmall(canvas, layout.PriceMinus, "-", price > 1);
        canvas.Text(price.ToString(CultureInfo.InvariantCulture), composer.X + 408, composer.Y + 5, UiTheme.GoldTint);
        // Plus is always enabled because the click handler itself caps the price.
        DrawSmall(canvas, layout.PricePlus, "+", true);
        DrawButton(canvas, layout.List, "List", true);
    }

    /// <summary>Bag slot → name from the held inventory, excluding weapon gear (names starting with "W-").</summary>
    private static List<(int Slot, string Name, int Count, string Tier)> Sellable(WorldFlow flow)
    {
        // Counts and tiers may be shorter than the name list: a missing count reads as 0 and the
        // slot is skipped, and a missing tier reads as empty. Slots are kept so PrepareListing can
        // match them.
        var names = flow.InventoryNames;
        var counts = flow.InventoryCounts;
        var tiers = flow.InventoryTiers;
        var result = new List<(int Slot, string Name, int Count, string Tier)>();
        for (var slot = 0; slot < names.Count; slot++)
        {
            var name = names[slot];
            if (name.Length == 0 || name.StartsWith("W-", StringComparison.Ordinal))
                continue;
            var count = slot < counts.Count ? counts[slot] : 0;
            if (count > 0)
                result.Add((slot, name, count, slot < tiers.Count ? tiers[slot] : ""));
        }
        return result;
    }

    private void DrawButton(IUiCanvas canvas, Rectangle rect, string text, bool enabled)
    {
        // The cached mouse position drives the button's hover look.
        UiChrome.Button(canvas, _ui.Font, rect, text, _mouse, enabled, UiTheme.GoldTint);
    }

    private static void DrawSmall(IUiCanvas canvas, Rectangle rect, string glyph, bool enabled)
    {
        // Disabled buttons use a separate sprite and a muted glyph.
        canvas.DrawNineSlice(enabled ? "ui.button.normal" : "ui.button.disabled", rect);
        canvas.TextCentered(glyph, rect.Center.X, rect.Center.Y - 6, enabled ? Color.White : UiChrome.Muted);
    }

    private Point _mouse;
    private bool _mineTab;
    private string _search = "";
    private string _category = "";
    private string _tier = "";
    private int _scroll;
    /// <summary>
    /// -1 means no listing is selected for buying.
    /// </summary>
    private int _buyId = -1;
    private int _buyQty = 1;
    /// <summary>
    /// Index into the Sellable list, not an inventory slot.
    /// </summary>
    private int _sellIndex;
    private int _sellUnits = 1;
    private int _sellPrice = 1;
}
