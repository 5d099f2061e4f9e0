/*
 * A banker window lets the player move items and gold between a scrollable vault grid, a gold pane
 * and the player's own bag grid, and fit or remove bags on two bag rows. Each frame HandleInput
 * first takes the view model's open and close flags, then handles focus, keyboard, scrolling, gold
 * clicks and the close button, arms a drag on a press and turns its release into an
 * OutgoingMessage built by the view model. The mutable state is `_grab`, `_pane` and
 * `_ownsKeyboard`, and several paths reset it. Synchronize closes the window once the flow leaves
 * the banker, and Draw renders from the same layout that hit testing uses. VaultWindow is the
 * concrete window bound to the personal vault state.
 */
using ObleFen.Net.Session;
using ObleFen.Net.Wire;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

namespace ObleFen.Game.Ui;

/// <summary>Banker window: the vault grid, the gold pane and the player's bag, with transfers between them.</summary>
public abstract partial class VaultPanel : IServerWindow, IWindow, IKeyboardTarget
{
    private readonly UiContext _ui;
    private readonly VaultViewModel _model;
    private readonly WorldFlow _flow;

    private enum Pane { Vault, Gold, Bag }
    /// <summary>
    /// The pane that receives arrow keys and Enter; the pane key cycles it Vault, Gold, Bag and
    /// back to Vault.
    /// </summary>
    private Pane _pane = Pane.Vault;

    /// <summary>
    /// Set when the model reports an opening, recomputed on each click or right click from whether
    /// the press lands inside Bounds, and cleared when the window loses focus, so the panel keeps
    /// the keyboard while the pointer wanders off it.
    /// </summary>
    private bool _ownsKeyboard;
    public abstract string Key { get; }
    public bool TextFocused => AmountFocused;
    public IReadOnlySet<Keys> BoundKeys =>
        _ui.Settings.Keybinds.OwnedKeys("vault", IKeyboardTarget.CloseKeys);

    public IReadOnlySet<Keys> KeysForFrame(KeyTracker keys) =>
        _ui.Settings.Keybinds.OwnedKeys("vault", IKeyboardTarget.CloseKeys, keys);

    /// <summary>
    /// The amount field takes text only when all three hold: window open, gold pane active and
    /// keyboard owned.
    /// </summary>
    public bool AmountFocused => Open && _pane == Pane.Gold && _ownsKeyboard;
    private readonly VaultGoldPane _gold;
    private readonly VaultGridPane _vault;
    private readonly VaultGridPane _bag;

    protected VaultPanel(UiContext ui, VaultViewModel model, WorldFlow flow)
    {
        _ui = ui;
        _model = model;
        _flow = flow;
        // Both grid panes share the one view model; the `bag` flag picks whether a pane shows
        // vault storage or the player's bag cells.
        _gold = new VaultGoldPane(model);
        _vault = new VaultGridPane(ui, model, bag: false);
        _bag = new VaultGridPane(ui, model, bag: true);
    }

    /// <summary>
    /// `_mouse` is the raw pointer of the last HandleInput; `_titleMouse` is the title bar's hover
    /// point, with (-1, -1) meaning no hover.
    /// </summary>
    private Point _mouse;
    private Point _titleMouse;
    private Grab? _grab;
    /// <summary>
    /// Rebuilt from Position on every access, so changing Position moves every hit rectangle and
    /// drawn element together.
    /// </summary>
    private VaultLayout Layout => new(Position);
    public bool Open => _model.Open;

    public Point Position { get; set; }

    public const int Cell = 44;
    public const int VaultColumns = 5;
    public const int BagColumns = 6;
    public const int VisibleRows = 7;
    public Point Size => VaultLayout.Size;
    public Rectangle Bounds => Layout.Bounds;
    public WindowTitleBar TitleChrome => Layout.TitleChrome;
    public Rectangle TitleBar => Layout.TitleBar;
    public Rectangle CloseButton => Layout.CloseButton;
    public Rectangle VaultGridBounds => _vault.Bounds(Layout.VaultGridOrigin);
    public Rectangle BagGridBounds => _bag.Bounds(Layout.BagGridOrigin);
    public Point VaultBagOrigin => VaultLayout.BagOrigin(VaultGridBounds);
    public Point InventoryBagOrigin => VaultLayout.BagOrigin(BagGridBounds);
    public Rectangle GoldBounds => Layout.GoldBounds;
    public Rectangle DepositAllButton => Layout.DepositAllButton;
    public Rectangle WithdrawAllButton => Layout.WithdrawAllButton;
    public Rectangle AmountField => Layout.AmountField;
    public Rectangle DepositButton => Layout.DepositButton;
    public Rectangle WithdrawButton => Layout.WithdrawButton;

    public void Show()
    {
        _model.Show();
        ApplyVisibilityChanges();
    }

    /// <summary>
    /// The drag is dropped before the close flag is taken, so nothing can complete a transfer after
    /// closing.
    /// </summary>
    public void Close()
    {
        _model.Close();
        _grab = null;
        ApplyVisibilityChanges();
    }

    private void ApplyVisibilityChanges()
    {
        // The model's one-shot flags are taken here: a closing drops any drag and an opening hands
        // the keyboard to the panel.
        if (_model.TakeClosed()) _grab = null;
        if (_model.TakeOpened()) _ownsKeyboard = true;
    }

    public void ClearHover() => _titleMouse = new Point(-1, -1);

    public int Slots => _model.VaultCapacity;
    public bool BagsVisible => _ui.InventoryPreferences.BagsVisible;
    public Rectangle BagsButton => VaultLayout.BagsButton(BagGridBounds);
    public Rectangle? VaultCellRect(int slot) => _vault.CellRect(Layout.VaultGridOrigin, slot);

    public Rectangle? BagCellRect(int slot) => _bag.CellRect(Layout.BagGridOrigin, slot);

    /// <summary>
    /// Both grid lookups give -1 while the window is closed, and callers treat any slot of 0 or
    /// below as no target.
    /// </summary>
    public int SlotAt(int x, int y) => Open ? _vault.SlotAt(Layout.VaultGridOrigin, x, y) : -1;

    public int InventorySlotAt(int x, int y) => Open ? _bag.SlotAt(Layout.BagGridOrigin, x, y) : -1;

    /// <summary>
    /// Without withdraw rights the vault grid reports no slot, so BeginDrag cannot arm a drag from
    /// it.
    /// </summary>
    public int WithdrawSlotAt(int x, int y) => _model.MayWithdraw ? SlotAt(x, y) : -1;

    /// <summary>True while the pointer is over the vault grid.</summary>
    public bool OverGrid(int x, int y) => Open && _model.VaultGrid is not null && VaultGridBounds.Contains(x, y);

    /// <summary>
    /// Vault bag slots are reported only when the window is open and the model allows bag
    /// management; otherwise -1.
    /// </summary>
    public int BagSlotAt(int x, int y) =>
        !Open || !_model.MayManageVaultBags
            ? -1
            : BagSlotRow.SlotAt(VaultBagOrigin, x, y, _model.VaultBags.MaxBags);

    public bool OverBagRow(int x, int y) =>
        Open && _model.MayManageVaultBags && BagSlotRow.Bounds(VaultBagOrigin, _model.VaultBags.MaxBags).Contains(x, y);

    /// <summary>
    /// An inventory item dropped from outside is matched against the vault bag row first, then the
    /// player's bag row, then a vault cell. The deposit uses a null quantity, which is what
    /// TransferQuantity gives without SHIFT.
    /// </summary>
    public OutgoingMessage? DropInventoryItem(int sourceSlot, Point destination)
    {
        if (!Open) { _grab = null; return null; }
        if (OverBagRow(destination.X, destination.Y)) return _model.FitBag(_model.Container, sourceSlot);
        if (OverInventoryBagRow(destination)) return _model.FitBag("inventory", sourceSlot);
        int slot = SlotAt(destination.X, destination.Y);
        return slot <= 0 ? null : _model.Deposit(sourceSlot, null, slot);
    }

    /// <summary>
    /// A fitted bag dropped from outside is removed only when it lands on the bag grid.
    /// </summary>
    public OutgoingMessage? DropFittedBag(string container, int slot, Point destination) =>
        Open && BagGridBounds.Contains(destination) ? _model.UnfitBag(container, slot) : null;

    public OutgoingMessage? HandleInput(PointerTracker pointer, KeyTracker keys, bool focused, bool typing = false)
    {
        ApplyVisibilityChanges();
        _mouse = new Point(pointer.X, pointer.Y);
        // Title hover is tracked only while open, focused, not typing and with the pointer inside,
        // so the close button cannot be hit otherwise.
        _titleMouse = Open && focused && !typing && pointer.Inside ? _mouse : new Point(-1, -1);
        if (!Open)
        {
            _grab = null;
            return null;
        }
        // A drag of a fitted inventory bag is cancelled once inventory bags are hidden, and a
        // bag-grid drag whose slot now lies past the last bag cell is cancelled too.
        if (!BagsVisible && _grab?.BagContainer == "inventory") _grab = null;
        if (_grab is { FromBag: true, BagContainer: null } current && current.Slot > _model.BagCells.Count)
            _grab = null;

        _vault.Update();
        _bag.Update();
        // An unfocused window gives up both its drag and the keyboard and handles nothing else
        // this frame.
        if (!focused)
        {
            _grab = null;
            _ownsKeyboard = false;
            return null;
        }
        if (pointer.Clicked || pointer.RightClicked)
            _ownsKeyboard = Bounds.Contains(pointer.X, pointer.Y);

        // Escape is checked before any other key so it closes the window even while the amount
        // field is active, unless the caller reports typing.
        if (!typing && keys.Pressed(Keys.Escape))
        {
            Close();
            return null;
        }

        if (ConsumesKeyboard(pointer, focused, typing))
            if (HandleKeyboard(keys) is { } message) return message;

        // The Bags button click ends the frame so the same press does not also arm a drag.
        if (!typing && pointer.Clicked && BagsButton.Contains(_mouse))
        {
            ToggleBags();
            return null;
        }
        // Scrolling goes to whichever grid lies under the pointer.
        if (pointer.ScrollDelta != 0)
        {
            if (VaultGridBounds.Contains(_mouse)) _vault.ScrollBy(pointer.ScrollDelta);
            if (BagGridBounds.Contains(_mouse)) _bag.ScrollBy(pointer.ScrollDelta);
        }
        // The gold pane sees the keys every frame and uses AmountFocused itself to decide whether
        // to edit.
        _gold.Edit(keys, AmountFocused, typing);
        // A click inside the gold area activates the gold pane even when no gold button was hit.
        if (pointer.Clicked && GoldBounds.Contains(_mouse))
        {
            _pane = Pane.Gold;
            if (_gold.Click(Layout, _mouse) is { } goldMessage) return goldMessage;
        }
        // The close test uses `_titleMouse`, which stays at (-1, -1) while typing or unfocused.
        if (pointer.Clicked && TitleChrome.HitClose(_titleMouse))
        {
            Close();
            return null;
        }
        // A press and a release in the same frame arm and resolve a drag at once, which counts as
        // a tap.
        if (pointer.Clicked) BeginDrag(pointer, keys);
        return pointer.Released ? ReleaseDrag(pointer) : null;
    }

    /// <summary>Keyboard while the panel owns input: the pane key (TAB while typing an amount) cycles
    /// vault grid, gold and bag, the arrow keys move within the active grid, Enter moves the selected slot.
    /// The gold pane's own keys are handled in <see cref="VaultGoldPane.Edit"/>.</summary>
    private OutgoingMessage? HandleKeyboard(KeyTracker keys)
    {
        // The bags toggle key is ignored while the gold pane is active.
        if (_pane != Pane.Gold && _ui.Settings.Keybinds.Pressed("vault.bags", keys, AmountFocused)) ToggleBags();
        // While the amount field is focused only TAB cycles panes and the configured pane key does
        // not; TAB after the gold pane moves to the bag pane.
        if (AmountFocused ? keys.Pressed(Keys.Tab) : _ui.Settings.Keybinds.Pressed("vault.pane", keys))
            _pane = _pane switch { Pane.Vault => Pane.Gold, Pane.Gold => Pane.Bag, _ => Pane.Vault };
        if (_pane == Pane.Gold) return null;

        // Enter moves the selected cell toward the other side: a bag cell is deposited and a vault
        // cell withdrawn, with SHIFT halving the amount.
        bool bag = _pane == Pane.Bag;
        var grid = bag ? _bag : _vault;
        grid.Navigate(keys);
        return !keys.Pressed(Keys.Enter)
            ? null
            : bag
                ? _model.Deposit(grid.SelectedSlot, TransferQuantity(true, grid.SelectedSlot, keys))
                : _model.Withdraw(grid.SelectedSlot, TransferQuantity(false, grid.SelectedSlot, keys));
    }

    /// <summary>Finds the grid cell or fitted bag under the press and arms a drag. Holding SHIFT marks
    /// any transfer it completes as a half-stack move (at least one).</summary>
    private void BeginDrag(PointerTracker pointer, KeyTracker keys)
    {
        // The source side is chosen by whether the press lies in the bag grid's bounds.
        bool bag = BagGridBounds.Contains(_mouse);
        string? bagContainer = null;
        int slot = bag ? InventorySlotAt(pointer.X, pointer.Y) : WithdrawSlotAt(pointer.X, pointer.Y);
        // A fitted vault bag under the pointer overrides any cell hit; the player's bag row is
        // checked last, so it wins when both match.
        int bagSlot = BagSlotAt(pointer.X, pointer.Y);
        if (bagSlot > 0 && _model.VaultBags?.At(bagSlot) is not null)
        {
            slot = bagSlot;
            bagContainer = _model.Container;
        }
        if (BagsVisible && _model.InventoryBags is { } inventoryBags)
        {
            bagSlot = BagSlotRow.SlotAt(InventoryBagOrigin, pointer.X, pointer.Y, inventoryBags.MaxBags);
            if (bagSlot > 0 && inventoryBags.At(bagSlot) is not null)
            {
                slot = bagSlot;
                bagContainer = "inventory";
            }
        }
        // With no cell or bag under the press any earlier drag is cleared.
        if (slot < 1) { _grab = null; return; }
        // Only cell drags move the active pane and the grid selection; fitted-bag drags leave both
        // unchanged.
        if (bagContainer is null) _pane = bag ? Pane.Bag : Pane.Vault;
        (bagContainer is null ? (bag ? _bag : _vault) : null)?.Select(slot);
        // The quantity is fixed at press time: with SHIFT held on a stack of 7 it is max(1, 7 / 2)
        // = 3, and on a stack of 1 it is 1.
        _grab = new Grab(_mouse, slot, bag, bagContainer, TransferQuantity(bag, slot, keys));
    }

    private OutgoingMessage? ReleaseDrag(PointerTracker pointer)
    {
        var grab = _grab;
        if (grab is null || _model is null) return null;
        _grab = null;
        if (grab.BagContainer is { } containerName)
        {
            // A fitted bag is removed only when released over the bag grid; any other release
            // drops it with no message.
            return BagGridBounds.Contains(_mouse) ? _model.UnfitBag(containerName, grab.Slot) : null;
        }
        // A tap is a Manhattan distance below 5 pixels: a press at (100, 100) and a release at
        // (102, 103) give 2 + 3 = 5, which counts as a drag.
        bool isTap = System.Math.Abs(_mouse.X - grab.Point.X) + System.Math.Abs(_mouse.Y - grab.Point.Y) < 5;
        // A bag-cell item is fitted as a bag when released on either bag row, rearranged when
        // dragged within the bag grid, deposited to any free place on a tap, or deposited into the
        // vault cell under the pointer.
        if (grab.FromBag)
        {
            if (OverBagRow(pointer.X, pointer.Y)) return _model.FitBag(_model.Container, grab.Slot);
            if (OverInventoryBagRow(_mouse)) return _model.FitBag("inventory", grab.Slot);
            if (!isTap && BagGridBounds.Contains(_mouse))
                return _model.RearrangeBag(grab.Slot, InventorySlotAt(pointer.X, pointer.Y));
            if (isTap) return _model.Deposit(grab.Slot, grab.Quantity);
            int slot = SlotAt(pointer.X, pointer.Y);
            return slot <= 0 ? null : _model.Deposit(grab.Slot, grab.Quantity, slot);
        }
        // A vault item is withdrawn on a tap, or into the bag cell under the pointer when dragged;
        // a release anywhere else sends nothing.
        if (isTap) return _model.Withdraw(grab.Slot, grab.Quantity);
        int destination = InventorySlotAt(pointer.X, pointer.Y);
        return destination <= 0 ? null : _model.Withdraw(grab.Slot, grab.Quantity, destination);
    }

    private bool OverInventoryBagRow(Point point) =>
        BagsVisible &&
        _model.InventoryBags is { } inventory &&
        BagSlotRow.Bounds(InventoryBagOrigin, inventory.MaxBags).Contains(point);

    /// <summary>
    /// Hiding inventory bags also cancels a drag of one of the player's fitted bags.
    /// </summary>
    private void ToggleBags()
    {
        _ui.InventoryPreferences.BagsVisible = !BagsVisible;
        if (!BagsVisible && _grab?.BagContainer == "inventory") _grab = null;
    }

    /// <summary>A held SHIFT narrows the move from the whole source stack to half of it, at least one;
    /// without SHIFT the whole stack moves.</summary>
    private int? TransferQuantity(bool bag, int slot, KeyTracker keys) =>
        !keys.Down(Keys.LeftShift) && !keys.Down(Keys.RightShift)
            ? null
            : Math.Max(1, ((bag && slot > 0 && slot <= _model.BagCells.Count
                   ? _model.BagCells[slot - 1]?.Count
                   : _model.VaultGrid?.At(slot)?.Count) ?? 1) / 2);

    /// <summary>
    /// The panel keeps the keyboard when the pointer is inside it, or when it owns input and this
    /// frame has no click, since a click decides ownership again.
    /// </summary>
    public bool ConsumesKeyboard(PointerTracker pointer, bool focused, bool typing) =>
        Open && focused && !typing &&
        (Bounds.Contains(pointer.X, pointer.Y) ||
         (_ownsKeyboard && !pointer.Clicked && !pointer.RightClicked));

    public void OnTextInput(char character)
    {
        if (AmountFocused) _gold.OnTextInput(character);
    }

    public bool ConsumesWorldKeys(PointerTracker pointer, bool typing) =>
        ConsumesKeyboard(pointer, true, typing);

    /// <summary>
    /// The snapshot flag is taken on every call so it cannot go stale, but the view update is
    /// requested only if the window is still open after the banker check.
    /// </summary>
    public ServerWindowUpdate Synchronize()
    {
        bool view = _model.TakeSnapshotPush();
        if (Open && !_flow.AtBanker)
            Close();
        ApplyVisibilityChanges();
        return new(null, view && Open);
    }

    OutgoingMessage? IServerWindow.Update(
        PointerTracker pointer, KeyTracker keys, bool focused) =>
        HandleInput(pointer, keys, focused, false);

    /// <summary>
    /// The focus argument is unused; drawing looks the same focused or not.
    /// </summary>
    void IServerWindow.Draw(SpriteBatch batch, bool focused) => Draw(batch);

    public void Draw(SpriteBatch batch) => Draw(new SpriteBatchUiCanvas(_ui, batch));

    public void Draw(IUiCanvas canvas)
    {
        // A closed window draws nothing, matching the -1 results of the hit tests.
        if (!Open) return;
        canvas.DrawNineSlice("ui.panel", Bounds);
        TitleChrome.Draw(
            canvas,
            _ui.Font,
            _model.IsGuild ? "GUILD VAULT" : "VAULT",
            _titleMouse);
        // Two vertical dividers flank the gold pane, each 3 pixels wide and 112 pixels shorter
        // than the panel.
        canvas.DrawNineSlice(
            "ui.divider.vertical",
            new Rectangle(Layout.GoldBounds.X - 9, Layout.HeaderY, 3, Bounds.Height - 112));
        canvas.DrawNineSlice(
            "ui.divider.vertical",
            new Rectangle(
                Layout.GoldBounds.Right + 7,
                Layout.HeaderY,
                3,
                Bounds.Height - 112));

        // Each grid highlights a drop target only during a drag coming from the other grid: the
        // vault grid while a bag cell is carried, the bag grid while a vault cell is carried.
        _vault.Draw(
            canvas,
            Layout.VaultGridOrigin,
            Layout.HeaderY,
            _pane == Pane.Vault,
            _grab is { BagContainer: null, FromBag: true }
                ? SlotAt(_mouse.X, _mouse.Y)
                : -1);
        _bag.Draw(
            canvas,
            Layout.BagGridOrigin,
            Layout.HeaderY,
            _pane == Pane.Bag,
            _grab is { BagContainer: null, FromBag: false }
                ? InventorySlotAt(_mouse.X, _mouse.Y)
                : -1);
        BagSlotRow.Draw(
            _ui,
            canvas,
            VaultBagOrigin,
            "VAULT BAGS",
            _model.VaultBags,
            BagSlotAt(_mouse.X, _mouse.Y),
            _model.MayManageVaultBags);
        UiChrome.Button(
            canvas,
            _ui.Font,
            BagsButton,
            "Bags",
            _mouse,
            selected: true,
            accent: UiTheme.GoldTint);
        if (BagsVisible)
        {
            // The hover slot on the player's bag row is computed against BagSlotRow.Slots rather
            // than the model's MaxBags.
            BagSlotRow.Draw(
                _ui,
                canvas,
                InventoryBagOrigin,
                "YOUR BAGS",
                _model.InventoryBags,
                BagSlotRow.SlotAt(InventoryBagOrigin, _mouse.X, _mouse.Y, BagSlotRow.Slots),
                true);
        }

        VaultDrawing.Lines(
            _ui,
            canvas,
            "Place a bag here to add more vault slots.",
            VaultLayout.BagHintArea(VaultGridBounds),
            UiChrome.Muted);
        _gold.Draw(_ui, canvas, Layout, _mouse, AmountFocused);
        VaultDrawing.Lines(_ui, canvas, _model.Notice, Layout.NoticeArea, UiTheme.HpTint);
        canvas.Text(
            _model.GoldProgress,
            Layout.ProgressOrigin.X,
            Layout.ProgressOrigin.Y,
            UiTheme.GoldTint);
        // The footer names TAB for the pane key while the amount field is focused, matching what
        // HandleKeyboard accepts.
        UiChrome.Hints(
            canvas,
            _ui.Font,
            new Rectangle(
                Layout.FooterOrigin.X,
                Layout.FooterOrigin.Y - 10,
                Bounds.Width - 28,
                28),
            $"Arrows select · {(AmountFocused ? "TAB" : _ui.Settings.Keybinds.Label("vault.pane"))} pane · ENTER move · {_ui.Settings.Keybinds.Label("vault.bags")} bags · SHIFT half stack · ESC close");

        // The dragged item is looked up by source: a fitted bag from the matching bag row, a bag
        // cell by its 1-based index, or a vault slot.
        if (_grab is not null)
        {
            string? item;
            ItemCatalogData? catalog;
            if (_grab.BagContainer is not null)
            {
                var fitted = (_grab.BagContainer == _model.Container ? _model.VaultBags : _model.InventoryBags)?.At(_grab.Slot);
                item = fitted?.Item;
                catalog = fitted?.Catalog;
            }
            else if (_grab.FromBag)
            {
                // The guard keeps the 1-based lookup inside BagCells after the bag shrinks during
                // a drag.
                var cell = _grab.Slot <= _model.BagCells.Count ? _model.BagCells[_grab.Slot - 1] : null;
                item = cell?.Item;
                catalog = cell?.Catalog;
            }
            else
            {
                var stored = _model.VaultGrid?.At(_grab.Slot);
                item = stored?.Item;
                catalog = stored?.Catalog;
            }
            if (item is not null)
            {
                var cursor = new Rectangle(_mouse.X - 16, _mouse.Y - 16, 32, 32);
                // When no icon can be drawn, the item text's first character is drawn instead at a
                // third of the 32-pixel cursor box, as long as the text is not empty.
                if (!canvas.DrawItemIcon(
                        ItemSprites.Key(catalog),
                        ItemSprites.FrameTier(catalog),
                        cursor,
                        Color.White * 0.9f) && item.Length > 0)
                    canvas.Text(
                        item[..1],
                        cursor.X + cursor.Width / 3,
                        cursor.Y + cursor.Height / 3,
                        UiChrome.Muted);
            }
        }
    }

    /// <summary>
    /// Press point, 1-based source slot, whether it came from the bag grid, the container name for
    /// a fitted bag (null for a grid cell) and the quantity, where null means the whole stack.
    /// </summary>
    private sealed record Grab(
        Point Point, int Slot, bool FromBag, string? BagContainer, int? Quantity);
}

/// <summary>
/// A concrete vault window built on the flow's personal vault state and registered under the key
/// "vault".
/// </summary>
public sealed class VaultWindow : VaultPanel
{
    public VaultWindow(UiContext ui, WorldFlow flow)
        : base(ui, flow.WindowFeatures.Get<VaultSessionState>().Personal, flow)
    {
    }

    public override string Key => "vault";
}
