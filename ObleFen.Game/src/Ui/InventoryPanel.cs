/*
 * Runs the inventory window: a scrollable six-column slot grid, an optional bag row, a toolbar
 * with gold and slot count, a detail pane for the selected item, three action buttons and a hover
 * tooltip. Each frame Update takes the capacity and bags, refreshes the cached detail, counter and
 * tooltip text, and recomputes the hovered slots. HandleInput then applies clicks, wheel scrolling
 * and arrow keys, and may return an OutgoingMessage for the caller to send. All layout comes from
 * Position and the constants through computed rectangles, so hit tests and drawing share one
 * geometry. Item state lives in the InventoryViewModel, and the panel rebuilds wrapped text only
 * when the item, info reference or width changes.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using ObleFen.Net.Session;
using ObleFen.Net.Wire;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace ObleFen.Game.Ui;

public sealed class InventoryPanel : IWindow, IKeyboardTarget
{
    private readonly UiContext _context;
    private readonly InventoryViewModel _inventory;
    private const int Columns = 6;
    private const int Cell = 44;
    private const int Padding = 14;
    private const int Gap = 8;
    /// <summary>
    /// Set whenever a slot is selected, so arrow keys keep moving the selection after the pointer
    /// leaves the window; a click outside the window clears it.
    /// </summary>
    private bool _gridKeyboardFocus;
    /// <summary>
    /// Slot count from the latest Update, never negative; it limits CellRect, keyboard moves and
    /// the scroll range.
    /// </summary>
    private int _capacity;
    /// <summary>
    /// Together with _usedSlots, records what the counter text was last built from, so the text is
    /// re-measured only when one of them changes.
    /// </summary>
    private int _counterCapacity;
    private int _usedSlots;
    private string _slotCounter = "";
    /// <summary>
    /// Stays -1 until RefreshSlotCounter first measures the text; a first refresh with zero used
    /// slots and zero capacity returns early and keeps it.
    /// </summary>
    private int _slotCounterWidth = -1;
    private BagContainer? _bags;
    /// <summary>
    /// Index of the first visible grid row, kept within 0..MaxScrollRow by every writer.
    /// </summary>
    private int _scrollRow;
    private const int PaneGap = 16;
    private const int ToolbarTop = 40;
    private const int ToolbarRowHeight = 26;
    private const int ToolbarHeight = 26;
    private const int ToolbarButtonWidth = 40;
    private const int ButtonGap = 6;
    private const int CurrencyIconSize = 16;
    private const int CurrencyIconGap = 4;
    private const int ButtonHeight = 28, FooterHeight = 24, ActionGap = 12, DetailIconSize = 48, DetailHeaderGap = 10;
    /// <summary>
    /// 20 px per metadata row; the name block below is 38 px, enough for DetailNameLineCount lines
    /// of 18 px.
    /// </summary>
    private const int DetailMetadataRowHeight = LineHeight + 2;
    private const int DetailNameHeight = LineHeight * 2 + 2;
    private const int DetailNameLineCount = 2;
    private const int LineHeight = 18, TargetRowHeight = LineHeight + 6;
    private const int TooltipWidth = 240;
    private const int ConfirmationButtonWidth = 80;
    private const int ConfirmationPromptHeight = 86;
    /// <summary>
    /// _detailScroll counts text lines; both hover fields hold -1 when nothing is under the
    /// pointer.
    /// </summary>
    private int _detailScroll, _hoverSlot = -1, _hoverBagSlot = -1;
    /// <summary>
    /// Item and info that the tooltip was last built from, compared by reference to skip
    /// rebuilding.
    /// </summary>
    private InventorySlot? _tooltipItem;
    private ItemInfo? _tooltipInfo;
    private InventorySlot? _detailHeaderItem;
    private string? _detailName;
    private int _detailNameWidth;
    private IReadOnlyList<string> _tooltipLines = [];
    /// <summary>
    /// Holds the lines from _tooltipLines after wrapping to the tooltip's inner width; these are
    /// what DrawTooltip draws.
    /// </summary>
    private IReadOnlyList<string> _wrappedTooltipLines = [];
    private string _tooltipReason = "";
    private ItemInfo? _detailInfo;
    private int _detailWidth;
    private bool _canUse;
    /// <summary>
    /// A copy of the view model's targets, replaced only when the sequence differs, so the target
    /// buttons keep their indices between refreshes.
    /// </summary>
    private IReadOnlyList<Hireling> _targetOptions = [];
    private Point _mouse;
    /// <summary>
    /// (-1, -1) means no pointer over the title chrome, so no close-button hover is drawn.
    /// </summary>
    private Point _titleMouse = new(-1, -1);
    private PointerTracker _pointer = new();
    private readonly InventoryPreferences _preferences;
    private IReadOnlyList<ItemDetailRow> _detailRows = [];
    /// <summary>
    /// Claims the arrow keys only when ConsumesArrows would take them, assuming focus and no text
    /// entry; otherwise only Escape.
    /// </summary>
    public IReadOnlySet<Keys> BoundKeys => _context.Settings.Keybinds.OwnedKeys("inventory", ConsumesArrows(_pointer, focused: true, textActive: false) ? GridKeys : WindowKeys);
    public IReadOnlySet<Keys> KeysForFrame(KeyTracker keys) => _context.Settings.Keybinds.OwnedKeys("inventory", ConsumesArrows(_pointer, focused: true, textActive: false) ? GridKeys : WindowKeys, keys);
    /// <summary>
    /// With two metadata rows this is 8 + 48 + 10 + 40 = 106 px; an equipped item adds the
    /// "Equipped" row, giving 126.
    /// </summary>
    private int DetailTextTop => 8 + DetailIconSize + DetailHeaderGap + DetailMetadataRowHeight * (_inventory.SelectedEquipped ? 3 : 2);
    public IReadOnlyList<string> DetailLines { get; private set; } = [];
    public string DetailTierCategory { get; private set; } = "";
    public IReadOnlyList<string> DetailNameLines { get; private set; } = [];

    /// <summary>Without its own preferences the panel uses the saved ones, so the bag row persists.</summary>
    public InventoryPanel(UiContext context, InventoryViewModel inventory, InventoryPreferences? preferences = null)
    { _context = context; _inventory = inventory; _preferences = preferences ?? context.InventoryPreferences; }

    public string Key => "inventory";
    public bool Open { get; private set; }
    public bool BagsVisible => _preferences.BagsVisible;
    public Point Size => new(620, 500);
    public Point Position { get; set; } = new(60, 40);
    public Rectangle Bounds => new(Position, Size);
    public WindowTitleBar TitleChrome => WindowTitleBar.ForWindow(Bounds);
    public Rectangle TitleBar => TitleChrome.TitleBounds;
    /// <summary>
    /// Without bags the grid starts 40 + 26 + 8 = 74 px down; showing the bag row pushes it to 142.
    /// </summary>
    private int GridTop => ToolbarTop + ToolbarHeight + 8 + (BagsVisible ? 68 : 0);
    private int ActionsTop => Size.Y - FooterHeight - ButtonHeight;
    private static int DetailLeft => Padding + Cell * Columns + PaneGap;
    /// <summary>
    /// The width 264 equals Columns × Cell, 6 × 44.
    /// </summary>
    public Rectangle GridBounds => new(Position.X + Padding, Position.Y + GridTop, 264, VisibleRows * Cell);
    /// <summary>
    /// DetailLeft is 14 + 264 + 16 = 294, so the pane is 620 − 294 − 14 = 312 wide; ActionsTop is
    /// 448, so it is 448 − 12 − 40 = 396 tall.
    /// </summary>
    public Rectangle DetailBounds => new(Position.X + DetailLeft, Position.Y + ToolbarTop, Size.X - DetailLeft - Padding, ActionsTop - ActionGap - ToolbarTop);
    public Rectangle ActionBounds => new(DetailBounds.X, Position.Y + ActionsTop, DetailBounds.Width, ButtonHeight);
    /// <summary>
    /// (312 − 12) / 3 = 100 px; with two 6 px gaps the Discard button takes the remaining 100 px.
    /// </summary>
    private int ActionButtonWidth => (ActionBounds.Width - ActionGap) / 3;
    public Rectangle PrimaryButton => new(ActionBounds.Location, new(ActionButtonWidth, ButtonHeight));
    public Rectangle SplitButton => new(PrimaryButton.Right + 6, ActionBounds.Y, ActionButtonWidth, ButtonHeight);
    public Rectangle DiscardButton => new(SplitButton.Right + 6, ActionBounds.Y, ActionBounds.Right - SplitButton.Right - 6, ButtonHeight);
    public Rectangle SortButton => new(GridBounds.Right - ToolbarButtonWidth, Position.Y + ToolbarTop, ToolbarButtonWidth, ToolbarHeight);
    public Rectangle BagsButton => new(SortButton.X - ToolbarButtonWidth - ButtonGap, SortButton.Y, ToolbarButtonWidth, ToolbarHeight);
    public string SlotCounter => _slotCounter;
    /// <summary>
    /// Right-aligned against the Bags button, using the width measured in RefreshSlotCounter.
    /// </summary>
    public Rectangle SlotCounterBounds => new(BagsButton.X - ButtonGap - _slotCounterWidth, Position.Y + ToolbarTop, _slotCounterWidth, ToolbarRowHeight);
    /// <summary>
    /// The gold readout fills whatever toolbar space is left of the slot counter.
    /// </summary>
    public Rectangle GoldBounds => new(GridBounds.X, SlotCounterBounds.Y, SlotCounterBounds.X - GridBounds.X - Gap, ToolbarRowHeight);
    public Rectangle ConfirmButton => new(CancelButton.X - 6 - ConfirmationButtonWidth, CancelButton.Y, ConfirmationButtonWidth, 26);
    /// <summary>
    /// Cancel sits in the detail pane's bottom-right corner, and Confirm, Minus and Plus are laid
    /// out leftward from it.
    /// </summary>
    public Rectangle CancelButton => new(DetailBounds.Right - 8 - ConfirmationButtonWidth, DetailBounds.Bottom - 8 - 26, ConfirmationButtonWidth, 26);
    private Rectangle MinusButton => new(DetailBounds.X + 8, ConfirmButton.Y, 26, 26);
    private Rectangle PlusButton => new(ConfirmButton.X - 6 - 26, ConfirmButton.Y, 26, 26);
    private Rectangle DetailIconBounds => new(DetailBounds.X + 8, DetailBounds.Y + 8, DetailIconSize, DetailIconSize);
    private Rectangle DetailNameBounds => new(DetailIconBounds.Right + 8, DetailIconBounds.Y, DetailBounds.Right - 8 - DetailIconBounds.Right - 8, DetailNameHeight);
    public Rectangle CloseButton => TitleChrome.CloseButton;
    /// <summary>
    /// The bag row occupies the spot where the grid starts when bags are hidden.
    /// </summary>
    private Point BagOrigin => new(Position.X + Padding, Position.Y + ToolbarTop + ToolbarHeight + 8);
    /// <summary>
    /// Without bags this is (448 − 12 − 74) / 44 = 8 rows; with bags it is (448 − 12 − 142) / 44 =
    /// 6.
    /// </summary>
    private int VisibleRows => (ActionsTop - ActionGap - GridTop) / Cell;
    /// <summary>
    /// Rounds the slot count up to whole rows; for example, 60 slots make 10 rows, and with 8
    /// visible the scroll goes up to 2.
    /// </summary>
    private int MaxScrollRow => Math.Max(0, (_capacity + Columns - 1) / Columns - VisibleRows);
    public int HoverSlot => _hoverSlot;
    public string? SelectedName => Open ? _inventory.Selected?.Item : null;

    public void Toggle()
    {
        if (Open) Close();
        else Show();
    }
    public void Show() { Open = true; }
    public void ClearHover() => _titleMouse = new(-1, -1);

    /// <summary>
    /// Besides hiding, this drops keyboard focus and cancels any pending split, discard or target
    /// prompt in the view model.
    /// </summary>
    public void Close()
    {
        Open = false;
        _gridKeyboardFocus = false;
        _inventory.Cancel();
        _inventory.ClearNotice();
    }

    public void Update(PointerTracker pointer, WorldFlow flow) => Update(pointer, flow.InventoryCapacity, flow.BagRow("inventory"));

    /// <summary>
    /// Capacity is stored before the counter refresh and the scroll clamp, because a smaller
    /// capacity can shrink MaxScrollRow. Bags are stored before BagSlotAt reads them, and hover is
    /// recomputed before the tooltip is rebuilt from it.
    /// </summary>
    public void Update(PointerTracker pointer, int capacity, BagContainer? bags)
    {
        _pointer = pointer;
        ReleaseGridFocus(pointer);
        RefreshDetailLines();
        _capacity = Math.Max(0, capacity);
        RefreshSlotCounter();
        _bags = bags;
        _scrollRow = Math.Clamp(_scrollRow, 0, MaxScrollRow);
        _mouse = new(pointer.X, pointer.Y);
        _hoverSlot = SlotAt(pointer.X, pointer.Y);
        _hoverBagSlot = BagSlotAt(pointer.X, pointer.Y);
        RefreshTooltipLines();
    }

    /// <summary>
    /// Returns -1 when the window is closed, the bag row is hidden or no bag container was
    /// supplied.
    /// </summary>
    public int BagSlotAt(int x, int y) => Open && BagsVisible && _bags is not null
        ? BagSlotRow.SlotAt(BagOrigin, x, y, _bags.MaxBags)
        : -1;

    public bool OverBagRow(int x, int y) => Open && BagsVisible && _bags is not null
        && BagSlotRow.Bounds(BagOrigin, _bags.MaxBags).Contains(x, y);

    public bool OverGrid(int x, int y) => SlotAt(x, y) >= 0;

    /// <summary>
    /// Returns null for slots outside capacity or scrolled out of view. For example, with
    /// _scrollRow 2, slot 15 is on visible row 0 in column 3, at X + 132. Cells are 42 px, which
    /// leaves a 2 px gutter.
    /// </summary>
    public Rectangle? CellRect(int slot)
    {
        int row = slot / Columns - _scrollRow;
        if (slot < 0 || slot >= _capacity || row < 0 || row >= VisibleRows) return null;
        return new(GridBounds.X + slot % Columns * Cell, GridBounds.Y + row * Cell, Cell - 2, Cell - 2);
    }

    /// <summary>
    /// For example, with _scrollRow 1 and the pointer 100 px right of and 50 px below the grid
    /// origin, this gives (1 + 1) × 6 + 2 = 14. CellRect then rejects gutters and slots past
    /// capacity.
    /// </summary>
    public int SlotAt(int x, int y)
    {
        if (!Open || !GridBounds.Contains(x, y)) return -1;
        int slot = (_scrollRow + (y - GridBounds.Y) / Cell) * Columns + (x - GridBounds.X) / Cell;
        return CellRect(slot) is { } cell && cell.Contains(x, y) ? slot : -1;
    }

    private void ReleaseGridFocus(PointerTracker pointer)
    {
        if (pointer.Clicked && !Bounds.Contains(pointer.X, pointer.Y)) _gridKeyboardFocus = false;
    }

    /// <summary>
    /// Arrows belong to the panel while the pointer is inside it, or while grid focus survives from
    /// an earlier selection, but not in a frame with a click.
    /// </summary>
    public bool ConsumesArrows(PointerTracker pointer, bool focused, bool textActive)
        => Open && focused && !textActive && (Bounds.Contains(pointer.X, pointer.Y) || _gridKeyboardFocus && !pointer.Clicked);

    public OutgoingMessage? HandleInput(PointerTracker pointer, KeyTracker keys, bool focused, bool textActive = false)
    {
        // Title hover is set before the early return, so it resets to none whenever the window is
        // closed, unfocused or text entry is active.
        _titleMouse = Open && focused && !textActive && pointer.Inside ? new(pointer.X, pointer.Y) : new(-1, -1);
        if (!Open || !focused || textActive) return null;
        _pointer = pointer;
        ReleaseGridFocus(pointer);
        _mouse = new(pointer.X, pointer.Y);
        // Toggling the bag row changes VisibleRows between 8 and 6, so the scroll is clamped
        // again.
        if (_context.Settings.Keybinds.Pressed("inventory.bags", keys) || pointer.Clicked && BagsButton.Contains(_mouse))
        {
            _preferences.BagsVisible = !BagsVisible;
            _scrollRow = Math.Clamp(_scrollRow, 0, MaxScrollRow);
        }
        // Each wheel unit moves the grid one row; the detail text moves three lines per unit.
        if (pointer.ScrollDelta != 0 && GridBounds.Contains(_mouse)) _scrollRow = Math.Clamp(_scrollRow - pointer.ScrollDelta, 0, MaxScrollRow);
        if (pointer.ScrollDelta != 0 && ContentBounds.Contains(_mouse)) _detailScroll = Math.Clamp(_detailScroll - pointer.ScrollDelta * 3, 0, MaxDetailScroll);
        _hoverSlot = SlotAt(pointer.X, pointer.Y);
        _hoverBagSlot = BagSlotAt(pointer.X, pointer.Y);
        RefreshTooltipLines();

        // Left and Right step one slot and Up and Down step one row of six; when several are
        // pressed, the first in this order wins.
        int direction = keys.Pressed(Keys.Left) ? -1 : keys.Pressed(Keys.Right) ? 1 : keys.Pressed(Keys.Up) ? -Columns : keys.Pressed(Keys.Down) ? Columns : 0;
        if (direction != 0 && _capacity > 0 && ConsumesArrows(pointer, focused, textActive))
        {
            // With nothing selected, any arrow picks slot 0; otherwise the move is clamped to the
            // grid, so Right from slot 5 wraps to slot 6.
            Select(_inventory.SelectedSlot < 0 ? 0 : Math.Clamp(_inventory.SelectedSlot + direction, 0, _capacity - 1));
            int selectedRow = _inventory.SelectedSlot / Columns;
            // Scrolls just enough to keep the selected row visible. For example, with 8 visible
            // rows, selecting row 9 from scroll 0 forces the scroll to 2.
            _scrollRow = Math.Clamp(_scrollRow, Math.Max(0, selectedRow - VisibleRows + 1), Math.Min(selectedRow, MaxScrollRow));
        }
        if (!pointer.Clicked) return null;
        if (TitleChrome.HitClose(_mouse)) { Close(); return null; }

        // Sorting cancels any open prompt before sending the resort request.
        if (SortButton.Contains(_mouse))
        {
            _inventory.Cancel();
            return new("items/resort", "system.script", "X");
        }
        // While a split or discard prompt is open, clicks go only to its four buttons, and Confirm
        // returns the view model's message.
        if (_inventory.Splitting || _inventory.Discarding)
        {
            if (CancelButton.Contains(_mouse)) _inventory.Cancel();
            else if (ConfirmButton.Contains(_mouse)) return _inventory.Confirm();
            else if (MinusButton.Contains(_mouse)) _inventory.AdjustSplit(-1);
            else if (PlusButton.Contains(_mouse)) _inventory.AdjustSplit(1);
        }
        else if (_inventory.ChoosingProfession)
        {
            if (CancelButton.Contains(_mouse)) _inventory.Cancel();
            for (int i = 0; i < _inventory.Professions.Count; i++)
                if (TargetButton(i).Contains(_mouse)) return _inventory.UseProfession(_inventory.Professions[i]);
        }
        else if (_inventory.ChoosingTarget)
        {
            if (CancelButton.Contains(_mouse)) _inventory.Cancel();
            for (int i = 0; i < _targetOptions.Count; i++)
                if (TargetButton(i).Contains(_mouse))
                {
                    // Refreshes and checks that the chosen hireling is still a current target with
                    // the same slot and name; a stale button sends nothing.
                    var target = _targetOptions[i];
                    _inventory.Refresh();
                    return _inventory.Targets.Any(current => current.Slot == target.Slot && current.Name == target.Name)
                        ? _inventory.UseOn(target.Slot)
                        : null;
                }
        }
        else
        {
            // Primary returns its message at once, while Split and Discard only open their
            // prompts.
            if (PrimaryButton.Contains(_mouse)) return _inventory.RequestPrimary();
            if (SplitButton.Contains(_mouse)) _inventory.RequestSplit();
            else if (DiscardButton.Contains(_mouse)) _inventory.RequestDiscard();
        }

        int slot = SlotAt(pointer.X, pointer.Y);
        if (slot >= 0) Select(slot);
        return null;
    }

    /// <summary>
    /// Resets the detail scroll and rebuilds the detail text immediately, so the pane shows the new
    /// item in the same frame.
    /// </summary>
    private void Select(int slot)
    {
        _gridKeyboardFocus = true;
        _inventory.Select(slot);
        _detailScroll = 0;
        RefreshDetailLines();
    }

    private int PromptTop => DetailBounds.Bottom - PromptHeight;

    /// <summary>
    /// Target rows start below the one-line prompt heading, with 24 px per row.
    /// </summary>
    private Rectangle TargetButton(int index) => new(DetailBounds.X + 8, PromptTop + 8 + LineHeight + index * TargetRowHeight, DetailBounds.Width - 16, TargetRowHeight - 2);

    /// <summary>
    /// For example, three hirelings need 18 + 72 + 26 + 24 = 140 px; a split or discard prompt is
    /// fixed at 86 px, and no prompt takes 0.
    /// </summary>
    private int PromptHeight => _inventory.ChoosingProfession ? LineHeight + _inventory.Professions.Count * TargetRowHeight + ButtonHeight - 2 + TargetRowHeight
        : _inventory.ChoosingTarget ? LineHeight + _targetOptions.Count * TargetRowHeight + ButtonHeight - 2 + TargetRowHeight
        : _inventory.Splitting || _inventory.Discarding ? ConfirmationPromptHeight : 0;
    /// <summary>
    /// Shrinks by the prompt height, so the detail text stops above an open prompt.
    /// </summary>
    private Rectangle ContentBounds => new(DetailBounds.X + 8, DetailBounds.Y + DetailTextTop, DetailBounds.Width - 16, DetailBounds.Height - DetailTextTop - 8 - PromptHeight);
    /// <summary>
    /// With no prompt the content is 396 − 106 − 8 = 282 px, or 15 lines; 20 lines of text allow 5
    /// lines of scroll.
    /// </summary>
    private int MaxDetailScroll => Math.Max(0, DetailLines.Count - ContentBounds.Height / LineHeight);

    public void DrawTitleBar(IUiCanvas canvas)
    {
        if (!Open) return;
        TitleChrome.Draw(canvas, _context.Font, "INVENTORY", _titleMouse);
    }

    public void Draw(SpriteBatch batch) => Draw(new SpriteBatchUiCanvas(_context, batch));

    /// <summary>
    /// Draws back to front: frame, toolbar, bag row, grid, detail, action buttons and note, then
    /// the tooltip last so it overlays everything.
    /// </summary>
    public void Draw(IUiCanvas canvas)
    {
        if (!Open) return;
        canvas.DrawNineSlice(FenceArt.Panel, Bounds);
        DrawTitleBar(canvas);
        canvas.DrawIcon(ItemArt.UiIcon(CurrencyItems.GoldCoin)!, new(GoldBounds.X, GoldBounds.Y, CurrencyIconSize, CurrencyIconSize));
        canvas.TextClipped($"{_inventory.Gold.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)}", GoldBounds.X + CurrencyIconSize + CurrencyIconGap, TextY(GoldBounds), UiTheme.GoldTint, GoldBounds);
        canvas.TextClipped(SlotCounter, SlotCounterBounds.X, TextY(SlotCounterBounds), UiChrome.Muted, SlotCounterBounds);
        Button(canvas, SortButton, "Sort", true);
        Button(canvas, BagsButton, "Bags", true);
        if (BagsVisible) BagSlotRow.Draw(_context, canvas, BagOrigin, "BAGS", _bags, _hoverBagSlot, interactive: true);
        canvas.DrawNineSlice(FenceArt.Divider, new(GridBounds.X, GridBounds.Y - 6, GridBounds.Width, 3));
        // Iterates only the visible slot range, capped at capacity.
        for (int slot = _scrollRow * Columns; slot < Math.Min(_capacity, (_scrollRow + VisibleRows) * Columns); slot++)
        if (CellRect(slot) is { } cell)
        {
            // The cell list can be shorter than capacity; missing entries are drawn as empty
            // slots.
            var item = slot < _inventory.Cells.Count ? _inventory.Cells[slot] : null;
            if (item is null) canvas.DrawNineSlice(FenceArt.EmptySlot, cell);
            else ItemCell.Draw(_context, canvas, cell, item.Item, item.Count, item.Catalog, equipped: item.Equipped);
            // The selected slot gets a gold highlight, which takes precedence over the white hover
            // tint.
            if (slot == _inventory.SelectedSlot || slot == _hoverSlot)
                canvas.DrawNineSlice(FenceArt.SlotHighlight, cell, slot == _inventory.SelectedSlot ? UiTheme.GoldTint : Color.White);
        }
        // For example, with _scrollRow 2, 8 visible rows and 10 total rows, this reads "Rows
        // 3-10".
        if (MaxScrollRow > 0) canvas.Text($"Rows {_scrollRow + 1}-{Math.Min(_scrollRow + VisibleRows, (_capacity + Columns - 1) / Columns)} · Scroll", GridBounds.X, GridBounds.Bottom + 4, UiChrome.Muted);
        DrawDetail(canvas);
        if (_inventory.PrimaryLabel.Length > 0) Button(canvas, PrimaryButton, _inventory.PrimaryLabel, _canUse, UiTheme.GoldTint);
        Button(canvas, SplitButton, "Split", _inventory.CanSplit);
        Button(canvas, DiscardButton, "Discard", _inventory.CanDiscard, UiTheme.HpTint);
        // Hovering an action button shows why it is disabled; otherwise the view model's notice is
        // shown.
        var actionNote = PrimaryButton.Contains(_mouse) ? _tooltipReason : SplitButton.Contains(_mouse) ? _inventory.SplitReason : DiscardButton.Contains(_mouse) ? _inventory.DiscardReason : _inventory.Notice;
        canvas.TextClipped(actionNote, Bounds.X + 12, Bounds.Bottom - 18, UiChrome.Muted, new(Bounds.X + 12, Bounds.Bottom - 24, Bounds.Width - 24, 18));
        DrawTooltip(canvas);
    }

    private void DrawDetail(IUiCanvas canvas)
    {
        UiChrome.DataWell(canvas, DetailBounds, selected: false);
        var item = _inventory.Selected;
        if (item is null) { canvas.Text("Select an item to inspect it.", DetailBounds.X + 8, DetailBounds.Y + 14, UiChrome.Muted); return; }

        var iconBounds = DetailIconBounds;
        ItemCell.Draw(_context, canvas, iconBounds, item.Item, 1, item.Catalog, equipped: item.Equipped);
        var nameBounds = DetailNameBounds;
        int nameY = nameBounds.Y;
        foreach (string line in DetailNameLines) { canvas.TextClipped(line, nameBounds.X, nameY, Color.White, nameBounds); nameY += LineHeight; }
        int textY = iconBounds.Bottom + DetailHeaderGap;
        string grade = ItemSprites.RarityLabel(item.Catalog);
        // The text comes from the cached DetailTierCategory, and the colour comes from the rarity
        // label when there is one.
        canvas.Text(DetailTierCategory, iconBounds.X, textY, grade.Length > 0 ? ItemPresentation.TierColor(grade) : UiChrome.Muted);
        DrawDetailField(canvas, "Quantity", item.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), textY + DetailMetadataRowHeight, new(iconBounds.X, textY + DetailMetadataRowHeight, ContentBounds.Width, LineHeight), UiChrome.Bone);
        if (_inventory.SelectedEquipped) canvas.Text("Equipped", iconBounds.X, textY + DetailMetadataRowHeight * 2, UiTheme.GoldTint);
        canvas.DrawNineSlice("ui.divider", new(iconBounds.X, ContentBounds.Y - 6, DetailBounds.Width - 16, 3));
        // Clamped again because opening a prompt can shrink the content area after the scroll was
        // set.
        int firstLine = Math.Clamp(_detailScroll, 0, MaxDetailScroll);
        // Stops before a line that would extend past the content area.
        for (int i = firstLine; i < _detailRows.Count && (i - firstLine + 1) * LineHeight <= ContentBounds.Height; i++)
        {
            var row = _detailRows[i];
            int y = ContentBounds.Y + (i - firstLine) * LineHeight;
            if (!row.IsField) canvas.TextClipped(row.Value, ContentBounds.X, y, UiChrome.Bone, ContentBounds);
            else DrawDetailField(canvas, row.Label, row.Value, y, ContentBounds, row.Gain ? UiChrome.Gain : UiChrome.Bone);
        }
        if (MaxDetailScroll > 0) canvas.Text("Scroll for details", ContentBounds.X, ContentBounds.Bottom, UiChrome.Muted);
        if (_inventory.Splitting || _inventory.Discarding)
        {
            int confirmY = PromptTop + 8;
            // The confirmation text is wrapped and cut to two lines so it fits above the prompt
            // buttons.
            foreach (string line in _context.Font.Wrap(_inventory.Confirmation, DetailBounds.Width - 16).Take(2)) { canvas.Text(line, DetailBounds.X + 8, confirmY, _inventory.Discarding ? UiTheme.HpTint : UiChrome.Muted); confirmY += LineHeight; }
            if (_inventory.Splitting)
            {
                // Minus is enabled above 1 and Plus below the stack count minus one, so both
                // stacks keep at least one item.
                Button(canvas, MinusButton, "-", _inventory.SplitCount > 1);
                Button(canvas, PlusButton, "+", _inventory.SplitCount < item.Count - 1);
                canvas.TextCentered(_inventory.SplitCount.ToString(System.Globalization.CultureInfo.InvariantCulture), (MinusButton.Right + PlusButton.Left) / 2, TextY(ConfirmButton), Color.White);
            }
            Button(canvas, ConfirmButton, "Confirm", true, _inventory.Discarding ? UiTheme.HpTint : UiTheme.GoldTint);
            Button(canvas, CancelButton, "Cancel", true);
        }
        if (_inventory.ChoosingProfession)
        {
            canvas.Text(_inventory.ProfessionPrompt, DetailBounds.X + 8, PromptTop + 8, UiChrome.Muted);
            for (int i = 0; i < _inventory.Professions.Count; i++) Button(canvas, TargetButton(i), _inventory.Professions[i], true);
            Button(canvas, CancelButton, "Cancel", true);
        }
        if (_inventory.ChoosingTarget)
        {
            canvas.Text("Choose a hireling:", DetailBounds.X + 8, PromptTop + 8, UiChrome.Muted);
            for (int i = 0; i < _targetOptions.Count; i++)
                Button(canvas, TargetButton(i), _targetOptions[i].Name, true);
            Button(canvas, CancelButton, "Cancel", true);
        }
    }

    /// <summary>
    /// The label is drawn left in muted colour and the value right-aligned by its measured width,
    /// on the same baseline.
    /// </summary>
    private void DrawDetailField(IUiCanvas canvas, string label, string value, int y, Rectangle bounds, Color color)
    {
        canvas.TextClipped(label, bounds.X, y, UiChrome.Muted, bounds);
        canvas.TextClipped(value, bounds.Right - _context.Font.Measure(value), y, color, bounds);
    }

    /// <summary>
    /// Refreshes the view model every call, but rebuilds the wrapped rows only when the info
    /// reference or the content width changes.
    /// </summary>
    private void RefreshDetailLines()
    {
        _inventory.Refresh();
        _canUse = _inventory.CanUse;
        var targets = _inventory.Targets;
        if (!_targetOptions.SequenceEqual(targets)) _targetOptions = targets.ToArray();
        RefreshDetailHeader();
        var info = _inventory.Info;
        int width = ContentBounds.Width;
        if (ReferenceEquals(info, _detailInfo) && width == _detailWidth) return;
        _detailInfo = info;
        _detailWidth = width;
        var rows = new List<ItemDetailRow>();
        // Missing info yields a single loading row; when info arrives its reference differs, which
        // forces a rebuild.
        foreach (var row in info is null ? [new ItemDetailRow("", "Loading item details…", false, false)] : ItemRows(info))
        {
            // A field's value wraps into the width left after its label plus 12 px, with at least
            // 1, and continuation lines get an empty label.
            int valueWidth = row.IsField ? width- _context.Font.Measure(row.Label) - 12 : width;
            var wrapped = _context.Font.Wrap(row.Value, Math.Max(1, valueWidth));
            for (int line = 0; line < wrapped.Count; line++) rows.Add(row with { Label = line == 0 ? row.Label : "", Value = wrapped[line] });
        }
        _detailRows = rows;
        // Has one entry per row in _detailRows, and MaxDetailScroll counts from it.
        DetailLines = [.. rows.Select(row => row.Text)];
    }

    /// <summary>
    /// The tier and category string is rebuilt only when the selected item reference changes; the
    /// name is re-wrapped only when its text or width changes.
    /// </summary>
    private void RefreshDetailHeader()
    {
        var item = _inventory.Selected;
        if (!ReferenceEquals(item, _detailHeaderItem))
        {
            _detailHeaderItem = item;
            string grade = ItemSprites.RarityGradeLabel(item?.Catalog);
            DetailTierCategory = item is null ? ""
                : grade.Length == 0 ? ItemPresentation.Display(item.Category, "—")
                : ItemPresentation.Display(grade, "—") + " · " + ItemPresentation.Display(item.Category, "—");
        }

        string name = item?.Item ?? "";
        int width = DetailNameBounds.Width;
        if (name == _detailName && width == _detailNameWidth) return;
        _detailName = name;
        _detailNameWidth = width;
        var lines = _context.Font.Wrap(name, width);
        // A name that wraps to three lines keeps only the first two.
        if (lines.Count > DetailNameLineCount) lines.RemoveRange(DetailNameLineCount, lines.Count - DetailNameLineCount);
        DetailNameLines = lines;
    }

    private IReadOnlyList<string> WrapLines(IReadOnlyList<string> content, int width)
    {
        List<string> wrapped = [];
        for (int i = 0; i < content.Count; i++) wrapped.AddRange(_context.Font.Wrap(content[i], width));
        return wrapped;
    }

    /// <summary>
    /// Builds "Slots used / capacity" and measures it once per change, which positions
    /// SlotCounterBounds.
    /// </summary>
    private void RefreshSlotCounter()
    {
        int usedSlots = _inventory.UsedSlots;
        if (usedSlots == _usedSlots && _capacity == _counterCapacity) return;
        _usedSlots = usedSlots; _counterCapacity = _capacity;
        _slotCounter = $"Slots {usedSlots} / {_capacity}";
        _slotCounterWidth = _context.Font.Measure(_slotCounter);
    }

    private static IReadOnlyList<string> ItemLines(ItemInfo info) => [.. ItemRows(info).Select(row => row.Text)];

    /// <summary>
    /// Stat skips zero amounts and formats with a sign, so 3 becomes "+3" and −2 becomes "-2";
    /// positive amounts are flagged as gains. A combined restore takes precedence over a single
    /// effect kind.
    /// </summary>
    private static List<ItemDetailRow> ItemRows(ItemInfo info)
    {
        var rows = new List<ItemDetailRow>();
        void Stat(string label, int amount) { if (amount != 0) rows.Add(new(label, $"{amount:+0;-0}", true, amount > 0)); }
        if (info.Description.Length > 0) rows.Add(new("", info.Description, false, false));
        Stat("HP", info.Stats.Hp);
        Stat("Strength", info.Stats.Strength);
        Stat("Intellect", info.Stats.Intelligence);
        Stat("Aim", info.Stats.Aim);
        Stat("Defense", info.Stats.Defense);
        Stat("Magic defense", info.Stats.MagicDefense);
        Stat("Evasion", info.Stats.Evasion);
        if (info.Effect.IsCombinedRestore) rows.Add(new("Restores", ItemPresentation.CombinedRestoration(info.Effect), true, false));
        else if (info.EffectKind.Length > 0) rows.Add(new(ItemPresentation.Display(info.EffectKind, "—"), info.EffectAmount.ToString(System.Globalization.CultureInfo.InvariantCulture), true, false));
        if (info.Grip.Length > 0) rows.Add(new("Grip", ItemPresentation.Display(info.Grip, "—"), true, false));
        if (info.TargetSkill.Length > 0) rows.Add(new("Teaches", info.TargetSkill, true, false));
        foreach (var (suffixLabel, suffixValue, suffixBeneficial) in ItemEffects.ModifierFields(info.SpecialModifiers))
            rows.Add(new(suffixLabel, suffixValue, true, suffixBeneficial));
        if (info.AllowedClasses.Count > 0) rows.Add(new("Usable", string.Join(", ", info.AllowedClasses), true, false));
        return rows;
    }

    public IReadOnlyList<string> TooltipLines => Open ? _tooltipLines : [];

    /// <summary>
    /// Shows a placeholder when no item is given; otherwise ItemInspection does the drawing.
    /// </summary>
    public static void DrawInspect(IUiCanvas canvas, Rectangle box, BagSlot? item, ItemInfo? info)
    {
        if (item is null) { canvas.DrawNineSlice("ui.inset", box); canvas.Text("Hover an item", box.X + 8, box.Y + 10, UiChrome.Muted); return; }
        ItemInspection.Draw(canvas, box, item.Name, item.Count, info);
    }

    /// <summary>
    /// While the pointer is on the primary button, its use reason replaces the item tooltip. The
    /// cache compares item and info by reference and the reason by value.
    /// </summary>
    private void RefreshTooltipLines()
    {
        var item = Open && _hoverSlot >= 0 && _hoverSlot < _inventory.Cells.Count ? _inventory.Cells[_hoverSlot] : null;
        var info = item is null ? null : _inventory.InfoFor(item.Item);
        string reason = Open && PrimaryButton.Contains(_mouse) ? _inventory.UseReason : "";
        if (ReferenceEquals(item, _tooltipItem) && ReferenceEquals(info, _tooltipInfo) && reason == _tooltipReason) return;
        _tooltipReason = reason;
        _tooltipItem = item;
        _tooltipInfo = info;
        if (reason.Length > 0)
        {
            _tooltipLines = [reason];
            _wrappedTooltipLines = WrapLines(_tooltipLines, TooltipWidth - 16);
            return;
        }
        if (item is null) { _tooltipLines = []; _wrappedTooltipLines = []; return; }
        // The lines are name, quantity, equipped flag, category, weight, tier, then the same rows
        // as the detail pane, or a loading line.
        var lines = new List<string> { item.Item, $"Quantity: {item.Count}" };
        if (item.Equipped) lines.Add("Equipped");
        lines.Add("Category: " + ItemPresentation.Display(info?.Category ?? item.Category, "—"));
        if (info is not null) lines.Add("Weight: " + ItemPresentation.Display(info.Weight, "—"));
        string grade = ItemSprites.RarityGradeLabel(item.Catalog);
        if (grade.Length > 0) lines.Add("Tier: " + ItemPresentation.Display(grade, "—"));
        if (info is null) lines.Add("Loading item details…");
        else lines.AddRange(ItemLines(info));
        _tooltipLines = lines;
        _wrappedTooltipLines = WrapLines(lines, TooltipWidth - 16);
    }

    /// <summary>
    /// A reason tooltip is placed above the primary button and kept inside the window; an item
    /// tooltip follows the mouse at an offset of (16, 22).
    /// </summary>
    private void DrawTooltip(IUiCanvas canvas)
    {
        var content = _wrappedTooltipLines;
        if (content.Count == 0) return;
        bool promptReason = _tooltipReason.Length > 0;
        // Height is lines × 18 + 16, so five lines give 106 px; it is capped, and the loop drops
        // lines that don't fit.
        int height = Math.Min(promptReason ? Bounds.Height - 16 : FenvofenGame.LogicalHeight, content.Count * LineHeight + 16);
        var bounds = promptReason ? new Rectangle(Math.Clamp(PrimaryButton.Left, Bounds.Left + 8, Bounds.Right - 8 - TooltipWidth), Math.Max(Bounds.Top + 8, PrimaryButton.Top - 8 - height), TooltipWidth, height) : new(Math.Clamp(_mouse.X + 16, 0, 848), Math.Clamp(_mouse.Y + 22, 0, FenvofenGame.LogicalHeight - height), TooltipWidth, height);
        canvas.DrawNineSlice("ui.tooltip", bounds);
        for (int i = 0; i < content.Count && (i + 1) * LineHeight + 8 <= bounds.Height; i++)
            canvas.TextClipped(content[i], bounds.X + 8, bounds.Y + 8 + i * LineHeight, i == 0 ? Color.White : UiChrome.Muted, bounds);
    }

    private void Button(IUiCanvas canvas, Rectangle rect, string text, bool enabled, Color? tint = null)
    {
        // The hover skin is used only on enabled buttons; disabled text is drawn at 40% alpha.
        canvas.DrawNineSlice(enabled ? (rect.Contains(_mouse) ? "ui.button.hover" : "ui.button.normal") : "ui.button.disabled", rect);
        canvas.TextCentered(text, rect.Center.X, TextY(rect), (tint ?? Color.White) * (enabled ? 1f : 0.4f));
    }

    /// <summary>
    /// Centres one font line vertically in the row; for a 26 px row the offset is (26 − font
    /// height) / 2.
    /// </summary>
    private int TextY(Rectangle row) => row.Y + (row.Height - _context.Font.LineHeight) / 2;

    private static readonly IReadOnlySet<Keys> WindowKeys = new[] { Keys.Escape }.ToFrozenSet();
    /// <summary>
    /// Same as WindowKeys plus the four arrows, used while ConsumesArrows holds.
    /// </summary>
    private static readonly IReadOnlySet<Keys> GridKeys = new[] { Keys.Escape, Keys.Up, Keys.Down, Keys.Left, Keys.Right }.ToFrozenSet();
}
