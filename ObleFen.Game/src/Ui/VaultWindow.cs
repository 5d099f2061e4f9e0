/*
 * Draws and drives two parts of the vault window: a gold pane with balance readouts, an amount
 * field and deposit/withdraw buttons, and a scrollable item grid pane used for either the vault or
 * the bag. Both panes take their geometry from a VaultLayout and their data from an optional
 * VaultViewModel, and when the model is null they draw nothing and gold clicks return null. Gold
 * clicks do not send anything themselves; they return the outgoing message built by the model.
 * Grid slots are numbered from 1, and Update re-clamps selection and scroll to the current slot
 * count. VaultDrawing.Lines gives the gold pane word-wrapped status text.
 */
#nullable enable

using ObleFen.Net.Session;
using ObleFen.Net.Wire;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace ObleFen.Game.Ui;

/// <summary>Shared vault text drawing, so the gold pane and the grid pane can use the same
/// word-wrap.</summary>
internal static class VaultDrawing
{
    /// <summary>Word-wrapped, line-clipped status text inside <paramref name="area"/>.</summary>
    public static void Lines(UiContext ui, IUiCanvas canvas, string text, Rectangle area, Color tint)
    {
        var y = area.Y;
        foreach (var line in ui.Font.Wrap(text, area.Width))
        {
            // Stops at the first line that would cross the bottom edge, so later lines are dropped
            // rather than drawn partly. With a 40 px area and a 16 px line height, lines at
            // offsets 0 and 16 fit, but the one at 32 would end at 48, so the loop breaks there.
            if (y + ui.Font.LineHeight > area.Bottom)
            {
                break;
            }

            canvas.TextClipped(line, area.X, y, tint, area);
            y += ui.Font.LineHeight;
        }
    }
}

/// <summary>The vault window's gold band: banked and carried balances, the gold amount
/// entry field, and deposit/withdraw actions.</summary>
internal sealed class VaultGoldPane
{
    private readonly VaultViewModel? _model;
    /// <summary>
    /// Digits-only text of the amount field, starting at "1".
    /// </summary>
    private string _amount;
    /// <summary>
    /// Set when the amount field is clicked, so the next typed digit replaces the whole text
    /// instead of appending to it.
    /// </summary>
    private bool _replaceAmount;

    public VaultGoldPane(VaultViewModel? model)
    {
        _model = model;
        _amount = "1";
    }

    public void Edit(KeyTracker keys, bool focused, bool typing)
    {
        // Backspace removes the last digit only while the field is focused and the typing flag is
        // false. It also clears the replace flag, so digits typed afterwards append.
        if (
            !typing
            && focused
            && keys.Pressed(Keys.Back)
            && _amount.Length > 0
        )
        {
            _amount = _amount[..^1];
            _replaceAmount = false;
        }
    }

    /// <summary>Gold buttons and the amount field. Returns the outgoing message when one of
    /// the deposit/withdraw buttons is clicked, otherwise null.</summary>
    public OutgoingMessage? Click(VaultLayout layout, Point mouse)
    {
        if (_model is null)
        {
            return null;
        }

        // There is no return here: a click in the field still falls through to the button checks
        // below.
        if (layout.AmountField.Contains(mouse))
        {
            _replaceAmount = true;
        }

        // The deposit-all and withdraw-all buttons call the model's overloads that take no amount.
        if (layout.DepositAllButton.Contains(mouse))
        {
            return _model.DepositGold();
        }
        if (layout.WithdrawAllButton.Contains(mouse))
        {
            return _model.WithdrawGold();
        }

        // Empty or unparsable text, for example after backspacing every digit, becomes an amount
        // of 0, which is passed to the model as is.
        var amount = int.TryParse(_amount, out var value) ? value : 0;
        if (layout.DepositButton.Contains(mouse))
        {
            return _model.DepositGold(amount);
        }
        if (layout.WithdrawButton.Contains(mouse))
        {
            return _model.WithdrawGold(amount);
        }
        return null;
    }

    public void OnTextInput(char character)
    {
        // The amount field is digits-only; reject anything before it reaches the field.
        if (character is not (>= '0' and <= '9'))
        {
            return;
        }

        // With "12" and no pending replace, typing '5' gives "125". After a click in the field,
        // typing '7' gives "7". If the result no longer fits in an int, TryParse fails and the
        // field keeps its old text.
        var next = (_replaceAmount ? "" : _amount) + character;
        if (int.TryParse(next, out _))
        {
            _amount = next;
            _replaceAmount = false;
        }
    }

    public void Draw(UiContext ui, IUiCanvas canvas, VaultLayout layout, Point mouse, bool focused)
    {
        if (_model is null)
        {
            return;
        }

        // Gold band header.
        UiChrome.Section(canvas, ui.Font, new Rectangle(layout.GoldBounds.X, layout.GoldBounds.Y, layout.GoldBounds.Width, 24), "Gold", "");
        Readout(canvas, "Banked", _model.BankedText, layout.BankedReadout);
        Readout(canvas, "Carrying", _model.CarryingText, layout.CarryingReadout);
        UiChrome.Button(canvas, ui.Font, layout.DepositAllButton, "<- Deposit all", mouse, _model.CanDepositGold, UiTheme.GoldTint);
        UiChrome.Button(canvas, ui.Font, layout.WithdrawAllButton, "Withdraw all ->", mouse, _model.CanWithdrawGold, UiTheme.GoldTint);
        canvas.Text("Amount", layout.AmountLabelOrigin.X, layout.AmountLabelOrigin.Y, UiChrome.Muted);
        TextField.Draw(canvas, ui.Font, layout.AmountField, _amount, focused);
        UiChrome.Button(canvas, ui.Font, layout.DepositButton, "Deposit", mouse, _model.CanDepositGold, UiTheme.GoldTint);
        UiChrome.Button(canvas, ui.Font, layout.WithdrawButton, "Withdraw", mouse, _model.CanWithdrawGold, UiTheme.GoldTint);
        if (_model.BalanceRefreshing)
        {
            canvas.Text("Bank balance refreshing…", layout.RefreshingOrigin.X, layout.RefreshingOrigin.Y, UiChrome.Muted);
        }
        VaultDrawing.Lines(ui, canvas, _model.PermissionReason, layout.PermissionArea, UiChrome.Muted);
        VaultDrawing.Lines(ui, canvas, "Click or drag an item to move it between your bag and the vault.", layout.GoldHintArea, UiChrome.Muted);
    }

    /// <summary>A recessed gold readout: the caption at the top, then the gold icon and the
    /// balance below it.</summary>
    private static void Readout(IUiCanvas canvas, string label, string value, Rectangle rect)
    {
        // The recessed well behind the caption and balance row.
        canvas.DrawNineSlice("ui.inset", rect, Color.White);
        canvas.Text(label, rect.X + 8, rect.Y + 4, UiChrome.Muted);
        canvas.DrawIcon("ui.icon.currency.gold", new Rectangle(rect.X + 8, rect.Y + 20, 16, 16), Color.White);
        canvas.Text(value, rect.X + 30, rect.Y + 20, UiTheme.GoldTint);
    }
}

/// <summary>A bounds-aware item grid with its own clipping and scrolling.</summary>
internal sealed class VaultGridPane
{
    private readonly bool _bag;
    private readonly VaultViewModel? _model;
    private readonly UiContext _ui;
    private int _scroll;

    public VaultGridPane(UiContext ui, VaultViewModel? model, bool bag)
    {
        _ui = ui;
        _model = model;
        _bag = bag;
        Columns = bag ? VaultLayout.BagColumns : VaultLayout.VaultColumns;
        SelectedSlot = 1;
    }

    public int Columns { get; }

    /// <summary>
    /// Without a model, 30 bag slots and 20 vault slots are assumed, so the geometry still works.
    /// </summary>
    public int SlotCount => _bag ? (_model?.BagCells.Count ?? 30) : (_model?.VaultCapacity ?? 20);

    public int SelectedSlot { get; private set; }

    /// <summary>
    /// The total row count is rounded up, minus the visible rows. For example, 50 vault slots in 5
    /// columns make 10 rows, so MaxScroll is 3. 30 bag slots in 6 columns make 5 rows, so MaxScroll
    /// is 0.
    /// </summary>
    private int MaxScroll => Math.Max(0, ((SlotCount + Columns - 1) / Columns) - VaultLayout.VisibleRows);

    /// <summary>Grid bounds: a full grid, clipped to the visible rows.</summary>
    public Rectangle Bounds(Point origin) =>
        new(
            origin.X,
            origin.Y,
            Columns * VaultLayout.Cell,
            Math.Min(VaultLayout.VisibleRows, (SlotCount + Columns - 1) / Columns) * VaultLayout.Cell
        );

    public Rectangle? CellRect(Point origin, int slot)
    {
        var zeroBased = slot - 1;
        // The row is counted relative to the current scroll. In 5 columns with _scroll 0, slot 12
        // has zeroBased 11, so it is row 2, column 1, and sits at origin plus (44, 88).
        var row = zeroBased / Columns - _scroll;
        var maxRows = Bounds(origin).Height / VaultLayout.Cell;
        if (slot < 1 || slot > SlotCount || row < 0 || row >= maxRows)
        {
            return null;
        }

        // Cells are 42 px on a 44 px pitch, which leaves a 2 px gap between them.
        return new(
            origin.X + zeroBased % Columns * VaultLayout.Cell,
            origin.Y + row * VaultLayout.Cell,
            42,
            42
        );
    }

    /// <summary>Absolute slot under <paramref name="x"/>,<paramref name="y"/>, or -1.</summary>
    public int SlotAt(Point origin, int x, int y)
    {
        if (!Bounds(origin).Contains(x, y))
        {
            return -1;
        }

        // Checks every slot's cell in turn. Scrolled-out slots give null and are skipped.
        for (var slot = 1; slot <= SlotCount; slot++)
        {
            if (CellRect(origin, slot)?.Contains(x, y) == true)
            {
                return slot;
            }
        }
        return -1;
    }

    public void Update()
    {
        SelectedSlot = Math.Clamp(SelectedSlot, 1, Math.Max(1, SlotCount));
        _scroll = Math.Clamp(_scroll, 0, MaxScroll);
    }

    /// <summary>
    /// The delta is subtracted, so a positive delta moves toward row 0.
    /// </summary>
    public void ScrollBy(int delta) => _scroll = Math.Clamp(_scroll - delta, 0, MaxScroll);

    /// <summary>
    /// No clamping happens here; Update clamps the selection into range later.
    /// </summary>
    public void Select(int slot) => SelectedSlot = slot;

    /// <summary>Arrow-key selection, one cell/row at a time, keeping the selection in view.</summary>
    public void Navigate(KeyTracker keys)
    {
        var delta = keys.Pressed(Keys.Right) ? 1
            : keys.Pressed(Keys.Left) ? -1
            : keys.Pressed(Keys.Down) ? Columns
            : keys.Pressed(Keys.Up) ? -Columns
            : 0;
        if (delta == 0)
        {
            return;
        }

        SelectedSlot = Math.Clamp(SelectedSlot + delta, 1, Math.Max(1, SlotCount));
        var row = (SelectedSlot - 1) / Columns;
        // Scroll is kept between the first value that still shows the row at the bottom and the
        // row itself. For row 9 with 7 visible rows, that range is 3 to 9, so a scroll of 0
        // becomes 3.
        _scroll = Math.Clamp(_scroll, Math.Max(0, row - VaultLayout.VisibleRows + 1), row);
    }

    public void Draw(
        IUiCanvas canvas,
        Point origin,
        int headerY,
        bool focused,
        int dropSlot
    )
    {
        if (_model is null)
        {
            return;
        }

        var bounds = Bounds(origin);
        var side = _bag ? _model.BagCounter : _model.VaultCounter;
        UiChrome.Section(canvas, _ui.Font, new Rectangle(bounds.X, headerY, bounds.Width, 24), _bag ? "Your bag" : "Vault", side);
        canvas.Border(
            new Rectangle(bounds.X, bounds.Y - 10, bounds.Width, 2),
            UiChrome.Muted * 0.3f
        );
        // The model's fill fraction, scaled to the grid width and truncated, gives the coloured
        // part of the 2 px bar drawn above the grid.
        var fill = (int)(bounds.Width * (_bag ? _model.BagFill : _model.VaultFill));
        if (fill > 0)
        {
            canvas.Border(
                new Rectangle(bounds.X, bounds.Y - 10, fill, 2),
                _bag ? BagFillTint : UiTheme.GoldTint
            );
        }

        for (var slot = 1; slot <= SlotCount; slot++)
        {
            if (CellRect(origin, slot) is not { } rect)
            {
                continue;
            }

            // Bag cells are indexed by slot - 1, while vault entries are looked up by slot number.
            // Only one of the two is non-null, depending on the pane.
            var bagCell = _bag ? _model.BagCells[slot - 1] : null;
            var vaultEntry = _bag ? null : _model.VaultGrid?.At(slot);
            // When the item comes from the vault entry, that entry is non-null, so the vault count
            // fallback in the ItemCell call is reached only when it exists.
            var item = bagCell?.Item ?? vaultEntry?.Item;
            if (item is null)
            {
                canvas.DrawNineSlice("ui.slot.empty", rect, Color.White);
            }
            else
            {
                // The shared item cell, drawn untinted.
                ItemCell.Draw(
                    _ui,
                    canvas,
                    rect,
                    item,
                    bagCell?.Count ?? vaultEntry!.Count,
                    bagCell?.Catalog ?? vaultEntry?.Catalog,
                    Color.White,
                    bagCell?.Equipped ?? false);
            }
            // The selection highlight is drawn only while this pane has focus.
            if (focused && slot == SelectedSlot)
            {
                canvas.DrawNineSlice("ui.slot.highlight", rect, UiTheme.GoldTint);
            }
        }
        // The drop target is highlighted whether or not the pane has focus. A dropSlot of -1, or
        // one that is out of range or scrolled out of view, gives a null rectangle and draws
        // nothing.
        if (CellRect(origin, dropSlot) is { } dropRect)
        {
            canvas.DrawNineSlice("ui.slot.highlight", dropRect, UiTheme.GoldTint);
        }
    }

    private static readonly Color BagFillTint = new(100, 175, 230);
}
