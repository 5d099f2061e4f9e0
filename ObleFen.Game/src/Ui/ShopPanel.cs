/*
 * Runs a shop window each frame. Update syncs a ShopModel with the flow's current shop snapshot
 * and its session and result counters, applies keyboard and pointer input, and returns at most one
 * outgoing request: a refresh, a sell or a buy. Draw renders only from the model and this panel's
 * fields, and draws nothing until Update has given the model a snapshot. After a request is sent
 * the panel waits; a new snapshot, a new result version or a ten-second timeout ends the wait.
 */
using ObleFen.Net.Session;
using ObleFen.Net.Wire;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Collections.Frozen;
using System.Globalization;

namespace ObleFen.Game.Ui;

public sealed class ShopPanel : IKeyboardTarget
{
    public ShopPanel(UiContext ui, TimeProvider? timeProvider = null)
    {
        _ui = ui;
        // These are exactly the nine keys that Update reads.
        BoundKeys = new[] { Keys.Escape, Keys.Enter, Keys.Tab, Keys.Up, Keys.Down, Keys.Left, Keys.Right, Keys.PageUp, Keys.PageDown }.ToFrozenSet();
        _time = timeProvider ?? TimeProvider.System;
        _descriptionRows = new List<WrappedTextRow>();
        _mouse = new Point(-1, -1);
        _titleMouse = new Point(-1, -1);
        Model = new ShopModel();
        Layout = new ShopLayout();
    }

    public IReadOnlySet<Keys> BoundKeys { get; }
    public ShopModel Model { get; }
    public ShopLayout Layout { get; }
    public WindowTitleBar TitleChrome => Layout.Chrome;

    public void ClearHover() => _titleMouse = new Point(-1, -1);

    public IReadOnlyList<OutgoingMessage> Update(KeyTracker keys, PointerTracker pointer, WorldFlow flow)
    {
        if (flow.ShopView is not { } shop) return [];
        // Reset sets the model's Shop to null, so the reference check below then calls Refresh
        // with the current snapshot.
        if (_sessionVersion != flow.ShopSessionVersion)
        {
            // A closed or reopened shop deliberately discards all its local interaction state.
            _sessionVersion = flow.ShopSessionVersion;
            Model.Reset();
            _firstRow = 0;
            _detailItem = null;
            _detailScroll = 0;
            _descriptionRows = [];
        }

        // A new snapshot counts as an answer, so any wait ends, and the list scrolls to keep the
        // kept selection visible.
        if (!ReferenceEquals(Model.Shop, shop))
        {
            Model.Refresh(shop);
            _pending = false;
            _needsRefresh = false;
            _replyTimedOut = false;
            RevealSelection();
        }

        // A result ends the wait. Whether the confirm button then asks for a refresh comes from
        // the flow's ShopNeedsRefresh.
        if (_resultVersion != flow.ShopResultVersion)
        {
            _resultVersion = flow.ShopResultVersion;
            _pending = false;
            _needsRefresh = flow.ShopNeedsRefresh;
            _replyTimedOut = false;
        }

        _mouse = pointer.Inside ? new Point(pointer.X, pointer.Y) : new Point(-1, -1);
        _titleMouse = _mouse;
        // Closing is checked before the pending gate, so Escape and the close button still work
        // while a request is outstanding.
        if (keys.Pressed(Keys.Escape) || (pointer.Clicked && TitleChrome.HitClose(_titleMouse)))
        {
            flow.DismissShop();
            return [];
        }
        // A missing reply must not leave the panel frozen.
        if (_pending && _time.GetElapsedTime(_requestStarted) >= ReplyTimeout)
        {
            _pending = false;
            _needsRefresh = true;
            _replyTimedOut = true;
        }
        // While waiting on a trade reply, every further input is ignored. Once a refresh is
        // needed, navigation works again, but confirming still requires that no request be
        // pending.
        if (_pending && !_needsRefresh) return [];
        if (keys.Pressed(Keys.Tab))
        {
            Model.Switch(!Model.Selling);
            _firstRow = 0;
        }

        if (keys.Pressed(Keys.Up)) { Model.MoveSelection(-1); RevealSelection(); }
        if (keys.Pressed(Keys.Down)) { Model.MoveSelection(1); RevealSelection(); }
        if (keys.Pressed(Keys.Left)) Model.ChangeQuantity(-1);
        if (keys.Pressed(Keys.Right)) Model.ChangeQuantity(1);
        // A positive wheel delta scrolls toward the top. The top row is clamped to the listing
        // count minus the visible rows, e.g. 12 listings allow 0 to 4, and 8 or fewer listings pin
        // it at 0.
        if (Layout.List.Contains(_mouse) && pointer.ScrollDelta != 0)
            _firstRow = Math.Clamp(_firstRow - pointer.ScrollDelta, 0, Math.Max(0, Model.Listings.Count - ShopLayout.VisibleRows));
        // Several targets can act on one click. The row loop only tests rows that hold a listing,
        // e.g. 10 listings with top row 4 test 6 rows.
        if (pointer.Clicked)
        {
            if (Layout.Buy.Contains(_mouse)) { Model.Switch(false); _firstRow = 0; }
            if (Layout.Sell.Contains(_mouse)) { Model.Switch(true); _firstRow = 0; }
            if (Layout.Minus.Contains(_mouse)) Model.ChangeQuantity(-1);
            if (Layout.Plus.Contains(_mouse)) Model.ChangeQuantity(1);
            for (var row = 0; row < Math.Min(ShopLayout.VisibleRows, Model.Listings.Count - _firstRow); row++)
                if (Layout.Row(row).Contains(_mouse)) Model.Select(_firstRow + row);
        }
        // The wrapped description is rebuilt only when the selected item reference changes. Its
        // scroll resets only when the item name differs, so a new snapshot of the same item keeps
        // the reader's place.
        if (!ReferenceEquals(_detailItem, Model.Selected))
        {
            if (_detailItem?.Item != Model.Selected?.Item) _detailScroll = 0;
            _detailItem = Model.Selected;
            _descriptionRows = TextWrap.SourceRows(Description(), value => _ui.Font.Measure(value), Layout.Description.Width);
        }
        // PageDown and PageUp move four rows, and the wheel moves one per unit over the
        // description. The upper limit is the wrapped rows minus the rows that fit, e.g. 12 rows
        // with 5 fitting allow offsets 0 to 7.
        var scrolled = (keys.Pressed(Keys.PageDown) ? 4 : 0) - (keys.Pressed(Keys.PageUp) ? 4 : 0);
        if (Layout.Description.Contains(_mouse)) scrolled -= pointer.ScrollDelta;
        _detailScroll = Math.Clamp(_detailScroll + scrolled, 0, Math.Max(0, _descriptionRows.Count - Layout.Description.Height / _ui.Font.LineHeight));
        // A needed refresh takes precedence over a trade. The null-forgiving selections hold
        // because CanConfirm needs Maximum above zero, which only a selection gives.
        if (!_pending && (Model.CanConfirm || _needsRefresh) && (keys.Pressed(Keys.Enter) || (pointer.Clicked && Layout.Confirm.Contains(_mouse))))
        {
            _pending = true;
            _requestStarted = _time.GetTimestamp();
            return [_needsRefresh
                ? WorldFlow.BuildRefreshShop(shop.Vendor)
                : Model.Selling
                ? WorldFlow.BuildSell(shop.Vendor, Model.Selected!.Item, Model.Quantity)
                : WorldFlow.BuildBuy(shop.Vendor, Model.Selected!.Item, Model.Quantity)];
        }
        return [];
    }

    /// <summary>
    /// Clamps the top row into the valid range first, then scrolls only as far as needed, e.g.
    /// index 10 with top row 0 and 8 visible rows gives top row 3.
    /// </summary>
    private void RevealSelection()
    {
        _firstRow = Math.Clamp(_firstRow, 0, Math.Max(0, Model.Listings.Count - ShopLayout.VisibleRows));
        if (Model.Index < _firstRow) _firstRow = Model.Index;
        if (Model.Index >= _firstRow + ShopLayout.VisibleRows) _firstRow = Model.Index - ShopLayout.VisibleRows + 1;
    }

    public void Draw(SpriteBatch batch, WorldFlow flow)
    {
        if (flow.ShopView is null) return;
        Draw(new SpriteBatchUiCanvas(_ui, batch), flow);
    }

    public void Draw(IUiCanvas canvas, WorldFlow flow)
    {
        if (flow.ShopView is null || Model.Shop is not { } shop) return;
        var currency = CurrencyPresentation(shop);
        canvas.DrawNineSlice("ui.panel", Layout.Bounds);
        TitleChrome.Draw(canvas, _ui.Font, "SHOP", _titleMouse);
        canvas.DrawNineSlice("ui.inset", Layout.Header);
        canvas.DrawNineSlice("ui.slot.filled", Layout.Portrait);
        Text(canvas, shop.Name, Layout.Identity, Color.White, true, 2);
        Text(canvas, shop.Title, new Rectangle(Layout.Identity.X, Layout.Identity.Y + 30, Layout.Identity.Width, 24), UiTheme.GoldTint, scale: 1);
        UiChrome.Tab(canvas, _ui.Font, Layout.Buy, "Buy", !Model.Selling);
        UiChrome.Tab(canvas, _ui.Font, Layout.Sell, "Sell", Model.Selling);
        canvas.DrawNineSlice("ui.inset", Layout.List);
        Text(canvas, "ITEM", new Rectangle(Layout.List.X + 12, Layout.List.Y, 300, 24), UiChrome.Muted);
        Text(canvas, "PRICE", new Rectangle(Layout.List.Right - 76, Layout.List.Y, 68, 24), UiChrome.Muted);
        for (var row = 0; row < Math.Min(ShopLayout.VisibleRows, Model.Listings.Count - _firstRow); row++)
        {
            var item = Model.Listings[_firstRow + row];
            var rect = Layout.Row(row);
            if (_firstRow + row == Model.Index)
            {
                canvas.DrawNineSlice("ui.button.pressed", rect);
                canvas.DrawNineSlice("ui.slot.highlight", rect);
            }
            DrawItemIcon(canvas, item, new Rectangle(rect.X + 8, rect.Y + 4, 32, 32));
            var label = item.Item + (Model.Selling ? $" ({item.Held})" : "");
            Text(canvas, label, new Rectangle(rect.X + 48, rect.Y, rect.Width - 160, rect.Height), Color.White);
            canvas.DrawIcon(currency.Sprite, new Rectangle(rect.Right - 104, rect.Center.Y - 8, 16, 16));
            Right(canvas, Format(item.Price), new Rectangle(rect.Right - 82, rect.Y, 74, rect.Height), UiTheme.GoldTint);
        }
        if (Model.Listings.Count == 0) Text(canvas, Model.DisabledReason, Layout.Row(0), UiChrome.Muted);
        canvas.DrawNineSlice("ui.inset", Layout.Detail);
        canvas.DrawNineSlice("ui.slot.filled", Layout.ItemIcon);
        if (Model.Selected is { } selected) DrawItemIcon(canvas, selected, Layout.ItemIcon);
        Text(canvas, Model.Selected?.Item ?? "Select an item", Layout.ItemName, Color.White, true);
        canvas.DrawIcon(currency.Sprite, new Rectangle(Layout.ItemName.X, Layout.ItemName.Bottom + 2, 16, 16));
        Text(canvas, $"{Format(Model.Selected?.Price ?? 0)} {shop.Currency.ToLowerInvariant()} each", new Rectangle(Layout.ItemName.X + 22, Layout.ItemName.Bottom, Layout.ItemName.Width - 22, 20), UiChrome.Muted);
        // Description rows are drawn from the scroll offset onward, as many as both remain and fit
        // the box height.
        var described = _descriptionRows.Count - _detailScroll;
        for (var row = 0; row < Math.Min(described, Layout.Description.Height / _ui.Font.LineHeight); row++)
            canvas.TextClipped(_descriptionRows[_detailScroll + row].Text, Layout.Description.X, Layout.Description.Y + row * _ui.Font.LineHeight, UiChrome.Muted, Layout.Description);
        if (_descriptionRows.Count > Layout.Description.Height / _ui.Font.LineHeight)
            Text(canvas, "Wheel / PgUp PgDn: details", new Rectangle(Layout.Description.X, Layout.Description.Bottom, Layout.Description.Width, 16), UiChrome.Muted);
        Text(canvas, "QUANTITY", new Rectangle(Layout.Detail.X + 8, Layout.Minus.Y, 180, 30), UiChrome.Muted);
        // Minus is enabled above quantity 1 and plus below Maximum, matching the clamp in
        // ChangeQuantity.
        Button(canvas, Layout.Minus, "-", Model.CanConfirm && Model.Quantity > 1);
        canvas.TextCentered(Model.Quantity.ToString(CultureInfo.InvariantCulture), Layout.Quantity.Center.X, Layout.Quantity.Center.Y - _ui.Font.LineHeight / 2, Color.White);
        Button(canvas, Layout.Plus, "+", Model.CanConfirm && Model.Quantity < Model.Maximum);
        canvas.DrawNineSlice("ui.tooltip", Layout.Summary);
        Summary(canvas, 0, currency.Tooltip, Format(shop.Gold), Color.White);
        Summary(canvas, 1, Model.Selling ? "You receive" : "Cost", (Model.Selling ? "+" : "-") + Format(Model.Total), Model.Selling ? Color.LightGreen : UiTheme.HpTint);
        Summary(canvas, 2, "After", Format(Model.After), UiTheme.GoldTint);
        // The label is chosen in this order: Refreshing… while a refresh is pending, Trading… for
        // a pending trade, Refresh shop when one is needed, otherwise the model's label. Enabling
        // uses the same test as Update's confirm check.
        Button(canvas, Layout.Confirm, _pending ? _needsRefresh ? "Refreshing…" : "Trading…" : _needsRefresh ? "Refresh shop" : Model.ConfirmLabel, (Model.CanConfirm || _needsRefresh) && !_pending, true);
        // The prompt gives the refresh state when a refresh is needed, otherwise the reason
        // confirming is unavailable, and nothing when a trade can go ahead.
        var prompt = _needsRefresh ? _replyTimedOut ? "No reply received. Refresh the shop." : "Refreshing shop…" : Model.CanConfirm ? "" : Model.DisabledReason;
        // A non-empty flow message is appended, after a middle-dot separator when the prompt
        // already has text.
        if (flow.ShopMessage.Length > 0) prompt += (prompt.Length > 0 ? " · " : "") + flow.ShopMessage;
        Prose(canvas, prompt, Layout.Message, Color.White);
        UiChrome.Hints(canvas, _ui.Font, Layout.Footer, "TAB Buy / Sell · UP/DOWN Select · LEFT/RIGHT Quantity · ENTER Confirm · ESC Close");
        canvas.DrawPortrait(shop.Sprite + "-F1-S", Layout.Portrait, Color.White);
    }

    /// <summary>
    /// Only the exact currency name Cash gets the cash icon; any other value falls back to the gold
    /// presentation.
    /// </summary>
    private static (string Sprite, string Tooltip) CurrencyPresentation(ShopSnapshot shop) => shop.Currency == "Cash"
        ? ("ui.icon.currency.cash", "Your Cash")
        : ("ui.icon.currency.gold", "Your gold");

    private void DrawItemIcon(IUiCanvas canvas, ShopItem item, Rectangle box)
    {
        // When no icon is drawn, the item name's first character stands in, and an empty name
        // leaves the box blank.
        if (!canvas.DrawItemIcon(ItemSprites.Key(item.Info?.Catalog), ItemSprites.FrameTier(item.Info?.Catalog), box))
            if (item.Item.Length > 0) canvas.TextCentered(item.Item[..1], box.Center.X, box.Center.Y - _ui.Font.LineHeight / 2, Color.White);
    }

    private string Description()
    {
        var info = Model.Selected?.Info;
        if (info is null) return "";
        var fields = ItemEffects.Fields(info);
        // Effects go on their own line after the description, each as label and value, joined by
        // middle dots.
        return info.Description + (fields.Count > 0 ? "\n" + string.Join(" · ", fields.Select(effect => effect.Label + " " + effect.Value)) : "");
    }

    private void Summary(IUiCanvas canvas, int row, string label, string value, Color color)
    {
        // Summary rows are 22 pixels tall below a 6-pixel inset, so row 2 starts 50 pixels into
        // the box.
        var box = new Rectangle(Layout.Summary.X + 8, Layout.Summary.Y + 6 + row * 22, Layout.Summary.Width - 16, 22);
        Text(canvas, label, box, UiChrome.Muted);
        Right(canvas, value, box, color);
    }

    private void Button(IUiCanvas canvas, Rectangle box, string label, bool enabled, bool accent = false) =>
        UiChrome.Button(canvas, _ui.Font, box, label, _mouse, enabled, accent ? UiTheme.GoldTint : null);
    private void Text(IUiCanvas canvas, string text, Rectangle box, Color color, bool top = false, int scale = 1) =>
        canvas.TextClipped(UiTextLayout.Fit(text, box.Width, _ui.Font.Measure, scale), box.X, top ? box.Y : box.Center.Y - _ui.Font.LineHeight * scale / 2, color, box, scale);

    private void Right(IUiCanvas canvas, string text, Rectangle box, Color color) =>
        canvas.TextClipped(text, box.Right - _ui.Font.Measure(text), box.Center.Y - _ui.Font.LineHeight / 2, color, box);

    private void Prose(IUiCanvas canvas, string text, Rectangle box, Color color)
    {
        var rows = TextWrap.SourceRows(text, value => _ui.Font.Measure(value), box.Width);
        for (var row = 0; row < Math.Min(rows.Count, box.Height / _ui.Font.LineHeight); row++)
            canvas.TextClipped(rows[row].Text, box.X, box.Y + row * _ui.Font.LineHeight, color, box);
    }
    /// <summary>
    /// Uses invariant grouping, e.g. 1234567 gives 1,234,567, and a negative After keeps its minus
    /// sign.
    /// </summary>
    private static string Format(long number) => number.ToString("N0", CultureInfo.InvariantCulture);
    private readonly UiContext _ui;
    private int _firstRow;
    private readonly TimeProvider _time;
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// _pending marks an outstanding request, _needsRefresh makes confirm send a refresh instead of
    /// a trade, and _replyTimedOut only chooses the prompt text.
    /// </summary>
    private bool _pending, _needsRefresh, _replyTimedOut;
    private long _requestStarted, _resultVersion, _sessionVersion;
    private ShopItem? _detailItem;
    private List<WrappedTextRow> _descriptionRows;
    private int _detailScroll;
    private Point _mouse, _titleMouse;
}
