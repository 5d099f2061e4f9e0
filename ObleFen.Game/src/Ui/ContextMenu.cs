/*
 * Holds one right-click menu at a time. An Open call builds its entries, fixes a clamped anchor
 * and shows the menu; Update turns a click into a ContextChoice and closes; Draw paints the title,
 * the entries and the hovered entry's tooltip. Update sets the hover index that Draw reads, so it
 * runs first each frame. Labels, enabled flags and tooltips all come from the ContextMenu helper,
 * and this panel only lays them out.
 */
using ObleFen.Net.Session;
using ObleFen.Net.Wire;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ObleFen.Game.Ui;

// A chosen context action: what to do, who to do it to, and the display name (data for later dispatch).
public readonly record struct ContextChoice(ContextAction Action, ContextTarget Target, string Name);

// The right-click context menu. The entry set comes from the display-only ContextMenu helper; this panel
// positions, draws, and hit-tests it.
public sealed class ContextMenuPanel : IKeyboardTarget
{
    /// <summary>
    /// Height grows by EntryH per entry below a TitleH title row, plus Pad at the bottom: three
    /// entries give 16 + 54 + 4 = 74 pixels.
    /// </summary>
    private const int MenuWidth = 132, EntryH = 18, TitleH = 16, Pad = 4;
    private static readonly Color Ink = Color.White, DisabledInk = new(144, 144, 144), TitleInk = new(224, 200, 120);

    private readonly UiContext _ui;
    private ContextTarget _target;
    private Point _anchor;
    private string _name = "";
    private IReadOnlyList<ContextMenuEntry> _entries = Array.Empty<ContextMenuEntry>();
    private int _hover = -1;

    public ContextMenuPanel(UiContext ui) => _ui = ui;
    public bool IsOpen { get; private set; }

    public void Open(Hireling hireling, int x, int y)
        => Open(ContextTarget.Npc, hireling.Name, x, y, ContextMenu.ForHireling(hireling));

    public void Open(ContextTarget target, string name, int x, int y, bool isDueling = false)
        => Open(target, name, x, y, ContextMenu.For(target, isDueling));

    /// <summary>
    /// Entries are replaced before the empty check, so opening with no actions clears the list and
    /// leaves the menu closed.
    /// </summary>
    private void Open(ContextTarget target, string name, int x, int y, IReadOnlyList<ContextAction> entries)
    {
        _entries = [.. entries.Select(ContextMenu.Entry)];
        if (_entries.Count == 0) { IsOpen = false; return; }
        _target = target;
        _name = name;
        _hover = -1;
        var height = Height;
        // The anchor is clamped so the whole menu stays on screen: x stays within 0..892 for a
        // 1024-wide view, and y keeps the menu's bottom within the logical height.
        _anchor = new Point(Math.Clamp(x, 0, 1024 - MenuWidth),
            Math.Clamp(y, 0, FenvofenGame.LogicalHeight - height));
        IsOpen = true;
    }

    public void Close() => IsOpen = false;

    public ContextChoice? Update(PointerTracker pointer)
    {
        if (!IsOpen) return null;
        _hover = EntryAt(pointer.X, pointer.Y);
        if (!pointer.Clicked) return null;
        // A click anywhere except an entry, the title row included, dismisses the menu; a click on
        // a disabled entry does nothing and keeps the menu open.
        if (_hover < 0) { Close(); return null; }
        if (!_entries[_hover].Enabled) return null;
        var choice = new ContextChoice(_entries[_hover].Action, _target, _name);
        Close();
        return choice;
    }

    public void Draw(SpriteBatch batch) => Draw(new SpriteBatchUiCanvas(_ui, batch));

    public void Draw(IUiCanvas canvas)
    {
        if (!IsOpen) return;
        var panel = new Rectangle(_anchor.X, _anchor.Y, MenuWidth, Height);
        canvas.DrawNineSlice("ui.context_menu", panel, Color.White);
        // The name is cut to TitleH characters, that is 16.
        canvas.Text(Truncate(_name, TitleH), panel.X + Pad + 2, panel.Y + Pad, TitleInk, UiTextRoles.Small);
        for (var i = 0; i < _entries.Count; i++)
        {
            var rect = EntryRect(i);
            if (i == _hover && _entries[i].Enabled)
                canvas.DrawNineSlice("ui.slot.highlight", rect, Color.White);
            canvas.Text(_entries[i].Label, rect.X + Pad, rect.Y + 3, _entries[i].Enabled ? Ink : DisabledInk, UiTextRoles.Small);
        }
        if (_hover >= 0 && _entries[_hover].Tooltip is { } tip)
        {
            // The tooltip goes 8 pixels right of the menu at the hovered entry's height, with x
            // held at most 832 and y at most 740 for its 256 by 28 box.
            var tipRect = new Rectangle(Math.Clamp(panel.Right + 8, 0, 832),
                Math.Clamp(EntryRect(_hover).Y, 0, 740),
                256, 28);
            canvas.DrawNineSlice("ui.tooltip", tipRect, Color.White);
            canvas.Text(tip, tipRect.X + 8, tipRect.Y + 6, Ink, UiTextRoles.Small);
        }
    }

    private int Height => TitleH + (_entries.Count * EntryH) + Pad;
    /// <summary>
    /// Entries start under the title row and are inset by Pad on each side, so each one is 124
    /// pixels wide.
    /// </summary>
    private Rectangle EntryRect(int i) => new(_anchor.X + Pad, _anchor.Y + TitleH + (i * EntryH), MenuWidth - (Pad * 2), EntryH);
    private int EntryAt(int px, int py)
    {
        for (var i = 0; i < _entries.Count; i++)
            if (EntryRect(i).Contains(px, py)) return i;
        return -1;
    }

    private static string Truncate(string value, int max) => value.Length > max ? value[..max] : value;
}
