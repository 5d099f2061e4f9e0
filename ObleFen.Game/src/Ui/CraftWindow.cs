/*
 * Shows crafting recipes in a draggable window and turns clicks into the product name of the
 * recipe to craft. Refresh copies the world's crafting snapshot, item counts, gold and nearby
 * bench crafts into CraftModel. CraftLayout then turns the model, the window position and the
 * scroll offset into rectangles that Update hit-tests and Draw paints. CraftChoiceRefresh tracks
 * whether a fresh snapshot is awaited; while one is, recipe input is ignored and the footer says
 * so. A recipe with substitutes or multi-variant inputs first opens a CraftPicker, which takes
 * every pointer event until an option or Cancel is chosen.
 */
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ObleFen.Net.Session;
using ObleFen.Net.Wire;

namespace ObleFen.Game.Ui;

/// <summary>Crafting browser window.</summary>
public sealed class CraftWindow : IWindow, IKeyboardTarget
{
    private readonly UiContext _ui;
    private readonly CraftChoiceRefresh _choiceRefresh;
    private WorldFlow? _flow;
    private int _scroll;
    private int _pickerScroll;
    /// <summary>
    /// Holds the bench crafts in the current model. _scratchBenchCrafts is refilled from the flow
    /// on each Refresh and compared with this set before it replaces it.
    /// </summary>
    private readonly HashSet<string> _nearbyCrafts = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _scratchBenchCrafts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Count of each recipe input item at the last full refresh, used to detect a material change
    /// when nothing else changed.
    /// </summary>
    private readonly Dictionary<string, int> _materialCounts = new(StringComparer.Ordinal);
    private Point _mouse = new(-1, -1);
    private string _notice = "";
    /// <summary>
    /// Starts at -1 and is only compared when the same flow comes back, so the first refresh from a
    /// flow never counts as an inventory change.
    /// </summary>
    private long _inventoryRevision = -1;
    /// <summary>
    /// The layout is built here with scroll 0, so Bounds-based queries work before the first
    /// Refresh.
    /// </summary>
    public CraftWindow(UiContext ui, CraftPreferences? preferences = null, TimeProvider? timeProvider = null)
    { _ui = ui; _choiceRefresh = new(timeProvider ?? TimeProvider.System); Model = new CraftModel(preferences); Layout = new CraftLayout(Bounds, Model, 0); }
    public CraftPicker? Picker { get; private set; }
    public Rectangle PickerCancel => new(Layout.Body.Right - 100, Layout.Body.Bottom - 34, 92, 28);
    public CraftModel Model { get; }
    public CraftLayout Layout { get; private set; }
    public bool Open { get; private set; }
    public string Key => "craft";
    public Point Size => new(CraftLayout.Width, CraftLayout.Height);
    private Point _position = new(184, 64);
    /// <summary>
    /// Moving the window rebuilds the layout because every rectangle in it is absolute; setting the
    /// same position does nothing.
    /// </summary>
    public Point Position { get => _position; set { if (_position == value) return; _position = value; RebuildLayout(); } }
    public Rectangle Bounds => new(Position, Size);
    public WindowTitleBar TitleChrome => Layout.Chrome;
    public Rectangle TitleBar => Layout.TitleDrag;
    /// <summary>
    /// Picker rows start 112 pixels into the body and step 32 pixels, shifted up by the picker
    /// scroll: with scroll 3, option 5 sits at Body.Y + 176.
    /// </summary>
    public Rectangle PickerOption(int index) => new(Layout.Body.X + 8, Layout.Body.Y + 112 + (index - _pickerScroll) * 32,
        Layout.Body.Width - 28, 28);
    /// <summary>Reason shown while a craft button is hovered. Empty when nothing is hovered.</summary>
    public string HoverReason { get; private set; } = "";
    public void Toggle() { if (Open) Close(); else Show(); }
    /// <summary>
    /// Show and Close also notify the refresh tracker. Reopening asks for a new snapshot, and
    /// closing while one is awaited marks it stale.
    /// </summary>
    public void Show() { Open = true; _choiceRefresh.Show(); }
    public void Close() { Open = false; _choiceRefresh.Close(); Picker = null; ClearHover(); }
    public void ClearHover() { _mouse = new Point(-1, -1); HoverReason = ""; }
    public bool TakeRefreshRequest() => _choiceRefresh.TakeRequest(Open);

    public void Refresh(WorldFlow flow)
    {
        if (!Open) return;
        // Reference checks decide the path. A different snapshot object means a new snapshot
        // arrived, and an inventory revision change counts only when this is the same flow as last
        // time.
        var sameFlow = ReferenceEquals(_flow, flow);
        var sameSnapshot = ReferenceEquals(Model.Snapshot, flow.Crafting);
        var automaticStateChanged = sameFlow && _inventoryRevision != flow.InventoryRevision;
        // Any new snapshot object ends the tracker's wait.
        if (!sameSnapshot) _choiceRefresh.AcceptSnapshot();
        // An inventory change drops an open picker, whose options came from the old data. If no
        // new snapshot came with the change, the view is marked outdated and a new snapshot is
        // requested.
        if (automaticStateChanged)
        {
            Picker = null;
            if (sameSnapshot) _choiceRefresh.Invalidate();
        }
        _inventoryRevision = flow.InventoryRevision;
        flow.NearbyBenchCrafts(_scratchBenchCrafts);
        _notice = flow.CraftNotice;
        // The full rebuild is skipped only when the snapshot, inventory revision, gold, bench set
        // and every recorded material count all match the last refresh.
        if (sameFlow && ReferenceEquals(Model.Snapshot, flow.Crafting) && !automaticStateChanged &&
            Model.Gold == flow.Gold && _nearbyCrafts.SetEquals(_scratchBenchCrafts) && MaterialsUnchanged(flow))
            return; // no craft activity since last refresh
        _nearbyCrafts.Clear(); _nearbyCrafts.UnionWith(_scratchBenchCrafts);
        // The snapshot overload sets _flow to null, so _flow is assigned after it. In the other
        // order, every following refresh would look like a new flow.
        Refresh(flow.Crafting, flow.CountOf, flow.Gold, _nearbyCrafts, flow.CraftNotice);
        _flow = flow;
        // Material counts are recorded again for every input of every recipe, so
        // MaterialsUnchanged can compare them next time.
        _materialCounts.Clear();
        if (flow.Crafting is { } current) foreach (var recipe in current.Recipes)
            foreach (var input in recipe.Inputs)
                _materialCounts[input.Item] = flow.CountOf(input.Item);
    }

    public void Refresh(CraftSnapshot? snapshot, Func<string, int> have, int gold, IReadOnlySet<string> benches,
        string notice)
    {
        // Clearing _flow makes the next flow-based refresh take the full path. A new snapshot
        // object also drops any open picker.
        _flow = null; _notice = notice;
        if (!ReferenceEquals(Model.Snapshot, snapshot)) Picker = null;
        Model.Refresh(snapshot, have, gold, benches);
        RebuildLayout();
    }
    private bool MaterialsUnchanged(WorldFlow flow)
    {
        foreach (var (item, expected) in _materialCounts) if (flow.CountOf(item) != expected) return false;
        return true;
    }
    private void RebuildLayout()
    {
        // The layout may settle on a different scroll than the one requested; _scroll takes the
        // layout's value so later wheel deltas start from it.
        Layout = new CraftLayout(Bounds, Model, _scroll);
        _scroll = Layout.Scroll;
    }

    /// <summary>Returns the recipe item when the player clicks Craft.</summary>
    public string? Update(PointerTracker pointer)
    {
        // Hover is cleared first, so HoverReason stays empty whenever the pointer is outside the
        // window or no craft button is under it.
        ClearHover();
        if (!Open || !pointer.Inside || !Bounds.Contains(pointer.X, pointer.Y)) return null;
        _mouse = new Point(pointer.X, pointer.Y);
        var layout = Layout;
        if (Picker is { } choices)
        {
            if (pointer.Clicked && TitleChrome.HitClose(_mouse)) { Close(); return null; }
            // Picker scroll stays between 0 and the number of options that do not fit: 10 options
            // with 7 visible allow 0..3.
            _pickerScroll = Math.Clamp(
                _pickerScroll - pointer.ScrollDelta,
                0,
                Math.Max(0, choices.Options.Count - PickerVisibleOptions));
            if (pointer.Clicked && PickerCancel.Contains(_mouse)) { Picker = null; return null; }
            if (pointer.Clicked)
                for (var index = _pickerScroll;
                     index < Math.Min(choices.Options.Count, _pickerScroll + PickerVisibleOptions);
                     index++)
                {
                    var option = PickerOption(index);
                    // A null from Choose keeps the picker open; either way, its scroll resets to
                    // 0.
                    if (option.Contains(_mouse)) { var product = choices.Choose(index); _pickerScroll = 0; if (product is not null) Picker = null; return product; }
                }
            return null; // a modal owns every pointer event until a visible choice is chosen
        }
        if (pointer.Clicked && TitleChrome.HitClose(_mouse)) { Close(); return null; }
        // Outside the picker, only the close button responds while a snapshot is awaited;
        // scrolling, filters and craft buttons are ignored.
        if (_choiceRefresh.Awaiting) return null;
        if (layout.Body.Contains(_mouse) && pointer.ScrollDelta != 0)
        { _scroll = Math.Clamp(_scroll - pointer.ScrollDelta * CraftLayout.ScrollStep, 0, layout.MaxScroll); RebuildLayout(); layout = Layout; }
        if (pointer.Clicked)
        {
            var changed = false;
            if (layout.Filter.Contains(_mouse)) { Model.ShowOnlyUnlocked = !Model.ShowOnlyUnlocked; changed = true; }
            if (layout.Expand.Contains(_mouse)) { Model.ExpandAll(); changed = true; }
            if (layout.Collapse.Contains(_mouse)) { Model.CollapseAll(); changed = true; }
            // A header is an element without a row. It toggles only when the click is also inside
            // the body, so headers scrolled out of view cannot be clicked.
            foreach (var element in layout.Elements)
                if (element.Row is null && layout.Body.Contains(_mouse) && element.Bounds.Contains(_mouse))
                { Model.ToggleCategory(element.Section.Category); changed = true; break; }
            // Any toggle rebuilds the model and the layout and ends input handling for this frame,
            // so no craft button is tested against the old layout.
            if (changed) { Model.Rebuild(); RebuildLayout(); return null; }
        }
        // Only learned recipes have a craft button. Hovering it inside the body shows the row's
        // disabled reason, which Draw skips when the reason is empty.
        foreach (var element in layout.Elements)
            if (element.Row is { } row && row.Recipe is { Learned: true })
            {
                var craft = CraftLayout.Craft(element.Bounds);
                if (!layout.Body.Contains(_mouse) || !craft.Contains(_mouse)) continue;
                HoverReason = row.DisabledReason;
                if (pointer.Clicked && row.CanCraft)
                {
                    // Recipes with substitutes, or with any input that has more than one variant,
                    // open the picker instead of returning a product.
                    if (row.Recipe.Substitutes.Count > 0 || row.Recipe.Inputs.Any(i => i.Variants.Count > 1))
                    { Picker = new CraftPicker(row.Recipe); _pickerScroll = 0; return null; }
                    return row.Recipe.Product;
                }
            }
        return null;
    }

    public void Draw(SpriteBatch batch)
        => Draw(new SpriteBatchUiCanvas(_ui, batch));

    public void Draw(IUiCanvas canvas)
    {
        if (!Open) return;
        var layout = Layout;
        canvas.DrawNineSlice("ui.panel", Bounds, Color.White);
        TitleChrome.Draw(canvas, _ui.Font, "CRAFT", _mouse);
        // Profession shows Loading… until a snapshot exists, and None when the snapshot's
        // profession is empty.
        Status(canvas, layout.Profession, "PROFESSION", Model.Snapshot is null ? "Loading…" : Model.Snapshot.Profession.Length == 0 ? "None" : Model.Snapshot.Profession);
        Status(canvas, layout.Level, "CRAFT LV", Model.Snapshot?.CraftLevel.ToString(CultureInfo.InvariantCulture) ?? "—");
        Status(canvas, layout.Gold, "GOLD", Model.Gold.ToString("N0", CultureInfo.InvariantCulture), currency: true);
        canvas.DrawIcon("ui.icon.currency.gold", new Rectangle(layout.Gold.X, layout.Gold.Y + 22, 16, 16), Color.White);
        canvas.DrawNineSlice("ui.divider", new Rectangle(layout.Status.X, layout.Status.Bottom, layout.Status.Width, 3), Color.White);
        if (Model.ViewOnly) { canvas.DrawNineSlice("ui.tooltip", layout.ViewNotice, Color.White); canvas.DrawIcon("ui.icon.lock", new Rectangle(layout.ViewNotice.X + 6, layout.ViewNotice.Center.Y - 8, 16, 16), UiTheme.GoldTint, layout.ViewNotice); Text(canvas, "View only — stand at a bench", new Rectangle(layout.ViewNotice.X + 28, layout.ViewNotice.Y, layout.ViewNotice.Width - 34, layout.ViewNotice.Height), UiTheme.GoldTint); }
        Button(canvas, layout.Filter, (Model.ShowOnlyUnlocked ? "[x]" : "[ ]") + " Show only unlocked", true);
        Button(canvas, layout.Expand, "Expand all", true);
        Button(canvas, layout.Collapse, "Collapse all", true);
        UiChrome.DataWell(canvas, layout.Body, false);
        if (Model.Sections.Count == 0)
            canvas.TextCentered(Model.Snapshot is null ? "Loading recipes…" : "No recipes to show", layout.Body.Center.X, layout.Body.Center.Y - _ui.Font.LineHeight / 2, UiChrome.Muted);
        foreach (var element in layout.Elements) DrawElement(canvas, layout, element);
        if (layout.MaxScroll > 0)
        {
            canvas.DrawNineSlice("ui.scrollbar.track", layout.ScrollTrack, Color.White);
            canvas.DrawNineSlice("ui.scrollbar.thumb", layout.ScrollThumb, Color.White);
        }
        if (Model.Snapshot is { } xpSnapshot) Text(canvas, $"Craft XP {xpSnapshot.XpTotal}", new Rectangle(layout.Footer.X, layout.Footer.Y, 144, layout.Footer.Height), UiTheme.GoldTint);
        var retryStatus = _choiceRefresh.Retrying
            ? "Retrying crafting choices…"
            : "Refreshing crafting choices…";
        // Footer status in priority order: a notice from the world, then the refresh wait, then a
        // queued craft, otherwise blank.
        var status = _notice.Length > 0 ? _notice :
            _choiceRefresh.Awaiting ? retryStatus :
            (Model.Snapshot?.Queued ?? false) ? "Craft in progress" : "";
        Text(canvas, status, new Rectangle(layout.Footer.X + 152, layout.Footer.Y,
            layout.Footer.Width - 152, layout.Footer.Height), UiTheme.GoldTint);
        if (HoverReason.Length > 0) DrawReason(canvas, layout);
        // The picker is drawn last so it covers the recipe list inside the body.
        if (Picker is { } choice) DrawPicker(canvas, choice);
    }

    /// <summary>
    /// Body height minus 156 pixels, divided into 32-pixel rows, with at least one row: a 400-pixel
    /// body shows (400 - 156) / 32 = 7 options.
    /// </summary>
    private int PickerVisibleOptions => Math.Max(1, (Layout.Body.Height - 156) / 32);

    private void DrawPicker(IUiCanvas canvas, CraftPicker picker)
    {
        var body = Layout.Body;
        canvas.DrawNineSlice("ui.panel", body, Color.White);
        // The title wraps to the body width minus 24. At most five lines are drawn, clipped to the
        // top 104 pixels of the body, above the first option.
        var rows = TextWrap.SourceRows(picker.Title, text => _ui.Font.Measure(text), body.Width - 24);
        for (var row = 0; row < Math.Min(rows.Count, 5); row++) canvas.TextClipped(
            rows[row].Text, body.X + 12, body.Y + 8 + row * _ui.Font.LineHeight,
            UiTheme.GoldTint, new Rectangle(body.X, body.Y, body.Width, 104));
        for (var index = _pickerScroll;
             index < Math.Min(picker.Options.Count, _pickerScroll + PickerVisibleOptions); index++)
            Button(canvas, PickerOption(index), picker.Options[index], true, body);
        Button(canvas, PickerCancel, "Cancel", true);
        // The scroll hint appears only when the options overflow the visible rows.
        if (picker.Options.Count > PickerVisibleOptions)
            Text(canvas, "Scroll for more choices", new Rectangle(body.X + 8, PickerCancel.Y,
                body.Width - 120, 28), UiChrome.Muted);
    }

    private void DrawElement(IUiCanvas canvas, CraftLayout layout, CraftElement element)
    {
        var rect = element.Bounds;
        var clip = layout.Body;
        // Headers and recipe rows share one element list; a null Row marks a header.
        canvas.DrawNineSlice(element.Row is null ? "ui.tab.active" : "ui.slot.empty", rect, Color.White, clip);
        if (element.Row is null) { DrawHeader(canvas, element, clip); return; }
        if (!element.Row.Recipe.Learned) DrawLockedRow(canvas, element.Row.Recipe, rect, clip);
        else DrawRecipeRow(canvas, element.Row, rect, clip);
    }
    private void DrawHeader(IUiCanvas canvas, CraftElement element, Rectangle clip)
    {
        var rect = element.Bounds;
        Text(canvas, (Model.IsExpanded(element.Section.Category) ? "v " : "> ") +
            ItemPresentation.Display(element.Section.Category, "Other"),
            new Rectangle(rect.X + 8, rect.Y, rect.Width - 176, rect.Height), Color.White, clip);
        Text(canvas, $"{element.Section.Unlocked} of {element.Section.Total} unlocked",
            new Rectangle(rect.Right - 164, rect.Y, 156, rect.Height), UiChrome.Muted, clip);
    }
    private void DrawLockedRow(IUiCanvas canvas, CraftRecipe recipe, Rectangle rect, Rectangle clip)
    {
        var icon = CraftLayout.Icon(rect);
        if (clip.Intersects(icon)) LockTile(canvas, icon, clip);
        Text(canvas, recipe.Product, new Rectangle(rect.X + 60, rect.Y + 8, rect.Width - 196, 20), UiChrome.Muted, clip);
        Text(canvas, $"Craft Lv {recipe.CraftLevel}+", CraftLayout.Requirements(rect), UiChrome.Muted, clip);
        Text(canvas, "Recipe needed", new Rectangle(rect.Right - 128, rect.Y + 8, 120, 26), UiTheme.GoldTint, clip);
    }
    private void DrawRecipeRow(IUiCanvas canvas, CraftRow row, Rectangle rect, Rectangle clip)
    {
        var recipe = row.Recipe;
        var icon = CraftLayout.Icon(rect);
        ItemIcon(canvas, recipe.Product, recipe.Catalog, icon, clip);
        var name = CraftLayout.Name(rect);
        var tier = ItemSprites.RarityLabel(recipe.Catalog);
        var label = ItemPresentation.Display(tier, "");
        var labelWidth = _ui.Font.Measure(label);
        const int separatorWidth = 8;
        // The name gets the space left after the rarity label and an 8-pixel gap: a 200-pixel name
        // area with a 40-pixel label leaves 152 pixels.
        var nameWidth = Math.Max(0, name.Width - labelWidth - (label.Length > 0 ? separatorWidth : 0));
        var productName = UiTextLayout.Fit(recipe.Product, nameWidth, _ui.Font.Measure, 1, hasMore: false);
        Text(canvas, productName, new Rectangle(name.X, name.Y, nameWidth, name.Height), Color.White, clip);
        // The label is placed after the fitted name rather than at the end of the name area, so it
        // sits right after the visible text.
        if (label.Length > 0) Text(canvas, label, new Rectangle(name.X + _ui.Font.Measure(productName) + separatorWidth,
            name.Y, labelWidth, name.Height), ItemPresentation.TierColor(tier), clip);
        Text(canvas, row.Requirements, CraftLayout.Requirements(rect), UiChrome.Muted, clip);
        var button = CraftLayout.Craft(rect);
        if (clip.Intersects(button))
            UiChrome.Button(canvas, _ui.Font, button, "Craft", _mouse, row.CanCraft && !_choiceRefresh.Awaiting, UiTheme.GoldTint, clip: clip);
        // The loop runs one step past the inputs. The extra chip shows the gold cost, which has no
        // icon, so its name starts 6 pixels in instead of 28.
        for (var index = 0; index <= row.Inputs.Count; index++)
        {
            var amount = index < row.Inputs.Count ? row.Inputs[index] : row.Gold;
            var chip = CraftLayout.Chip(rect, index);
            if (!clip.Intersects(chip)) continue;
            canvas.DrawNineSlice("ui.inset", chip, Color.White, clip);
            var textX = chip.X + 6;
            if (index < row.Inputs.Count)
            {
                ItemIcon(canvas, amount.Item, amount.Catalog, new Rectangle(chip.X + 2, chip.Y + 2, 20, 20), clip);
                textX = chip.X + 28;
            }
            var count = $"{amount.Have}/{amount.Need}";
            // The have/need count is right-aligned with 8 pixels of padding and is drawn white
            // when met, or in the Short red when not; the item name fills the remaining width.
            var countWidth = _ui.Font.Measure(count) + 8;
            Text(canvas, amount.Item, new Rectangle(textX, chip.Y, Math.Max(0, chip.Right - countWidth - textX), chip.Height), UiChrome.Muted, clip);
            Text(canvas, count, new Rectangle(chip.Right - countWidth, chip.Y, countWidth, chip.Height),
                amount.Met ? Color.White : Short, clip);
        }
    }
    private void DrawReason(IUiCanvas canvas, CraftLayout layout)
    {
        var rows = TextWrap.SourceRows(HoverReason, value => _ui.Font.Measure(value), layout.Body.Width - 24);
        // The reason box is at most as tall as the body and sits 28 pixels below the pointer,
        // clamped so it stays inside the body.
        var height = Math.Min(layout.Body.Height, rows.Count * _ui.Font.LineHeight + 16);
        var rect = new Rectangle(layout.Body.X, Math.Clamp(_mouse.Y + 28, layout.Body.Y, layout.Body.Bottom - height), layout.Body.Width, height);
        canvas.DrawNineSlice("ui.tooltip", rect, Color.White);
        for (var index = 0; index < rows.Count; index++)
            canvas.TextClipped(rows[index].Text, rect.X + 8, rect.Y + 8 + index * _ui.Font.LineHeight, Short, rect, 1);
    }
    private void Status(IUiCanvas canvas, Rectangle rect, string label, string value, bool currency = false)
    {
        Text(canvas, label, new Rectangle(rect.X, rect.Y, rect.Width, 18), UiChrome.Muted);
        Text(canvas, value, new Rectangle(rect.X + (currency ? 22 : 0), rect.Y + 20, rect.Width - (currency ? 22 : 0), 20), currency ? UiTheme.GoldTint : Color.White);
    }
    private void Text(IUiCanvas canvas, string text, Rectangle rect, Color color, Rectangle? clip = null)
    {
        // Text is skipped when its clipped area is empty. Otherwise it is fitted to the full rect
        // width and centred vertically on the font's line height.
        var area = clip is { } bounds ? Rectangle.Intersect(rect, bounds) : rect;
        if (area.Width <= 0 || area.Height <= 0) return;
        canvas.TextClipped(UiTextLayout.Fit(text, rect.Width, _ui.Font.Measure), rect.X,
            rect.Y + (rect.Height - _ui.Font.LineHeight) / 2, color, area);
    }
    private void Button(IUiCanvas canvas, Rectangle rect, string label, bool enabled, Rectangle? clip = null)
    {
        // A button is hot only when the pointer is inside both the button and its clip area, so
        // picker options that are clipped off do not highlight.
        var hot = rect.Contains(_mouse) && (clip is not { } visible || visible.Contains(_mouse));
        canvas.DrawNineSlice(!enabled ? "ui.button.disabled" : hot ? "ui.button.hover" : "ui.button.normal", rect, Color.White, clip);
        Text(canvas, label, new Rectangle(rect.X + 6, rect.Y, rect.Width - 12, rect.Height), enabled ? Color.White : UiChrome.Muted, clip);
    }
    private void ItemIcon(IUiCanvas canvas, string item, ItemCatalogData? catalog, Rectangle rect, Rectangle clip)
    {
        if (!clip.Intersects(rect)) return;
        // When no item sprite is drawn, the first letter of the item name is drawn instead,
        // centred in the icon area.
        if (!canvas.DrawItemIcon(ItemSprites.Key(catalog), ItemSprites.FrameTier(catalog), rect, Color.White, clip) && item.Length > 0)
        {
            var initial = item[..1];
            canvas.TextClipped(initial, rect.Center.X - _ui.Font.Measure(initial) / 2, rect.Center.Y - 8, Color.White, Rectangle.Intersect(rect, clip));
        }
    }
    private static readonly Color Short = new(220, 100, 100);
    private static void LockTile(IUiCanvas canvas, Rectangle rect, Rectangle clip)
    {
        canvas.DrawNineSlice("ui.card.locked", rect, Color.White, clip);
        canvas.DrawIcon("ui.icon.lock", new Rectangle(rect.X + 10, rect.Y + 10, 20, 20), UiChrome.Muted, clip);
    }
}
