using System.Collections.Frozen;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace ObleFen.Game.Ui;

public sealed partial class SettingsWindow : IWindow, IKeyboardTarget
{
    private UiContext ui;
    /// <summary>
    /// Tab name and action rows for each context. _context indexes this array.
    /// </summary>
    private readonly (string Name, InputAction[] Actions)[] _contexts;

    public SettingsWindow(UiContext ui)
    {
        this.ui = ui;
        // One tab per context, in the order the actions are declared: "world" shows as "World".
        _contexts = InputMap.ControlsActions.GroupBy(action => action.Context)
            .Select(group => (char.ToUpperInvariant(group.Key[0]) + group.Key[1..], group.ToArray())).ToArray();
    }

    /// <summary>A slot is waiting for a key, so every key belongs to this window.</summary>
    public bool CapturingInput => _capture is not null;

    /// <summary>
    /// Every Keys value, built once for all instances. The window claims all keys whether or not a
    /// slot is capturing.
    /// </summary>
    private static readonly IReadOnlySet<Keys> WindowKeys =
        Enum.GetValues<Keys>().ToFrozenSet();

    public IReadOnlySet<Keys> BoundKeys => WindowKeys;

    public string Key => "settings";
    public bool Open { get; private set; }
    public Point Position { get; set; }
    /// <summary>
    /// Fixed size. Every control rectangle below is an offset from Position inside this area.
    /// </summary>
    public Point Size => new(840, 650);
    public Rectangle Bounds => new(Position, Size);
    public WindowTitleBar TitleChrome => WindowTitleBar.ForWindow(Bounds);
    public Rectangle TitleBar => TitleChrome.TitleBounds;
    public bool TextFocused => CapturingInput;
    public Rectangle ResetAllBounds => new(Position.X + 20, Position.Y + 604, 240, 26);
    public Rectangle SwapBounds => new(Position.X + 560, Position.Y + 562, 110, 28);
    public Rectangle CancelBounds => new(Position.X + 690, Position.Y + 562, 110, 28);
    /// <summary>
    /// Read through the settings on each use, so edits go straight to the live key map.
    /// </summary>
    private InputMap Map => ui.Settings.Keybinds;
    private InputAction[] Rows => _contexts[_context].Actions;

    /// <summary>
    /// Tabs sit 130 pixels apart; for example, tab 2 starts at X+280.
    /// </summary>
    private Rectangle ContextBounds(int index) => new(Position.X + 20 + index * 130, Position.Y + 62, 124, 26);
    /// <summary>
    /// An id that is not on the current tab gives row -1, which is a rectangle one row above the
    /// first.
    /// </summary>
    public Rectangle SlotBounds(string id, int slot)
    {
        return SlotBounds(Array.FindIndex(Rows, action => action.Id == id), slot);
    }
    /// <summary>
    /// Slot 0 starts at X+270 and slot 1 at X+480, matching the column headings. Row 3 is at Y+210.
    /// </summary>
    private Rectangle SlotBounds(int row, int slot) => new(Position.X + 270 + slot * 210, Position.Y + 126 + row * 28, 202, 24);
    public Rectangle ResetBounds(string id) =>
        ResetBounds(Array.FindIndex(Rows, action => action.Id == id));
    private Rectangle ResetBounds(int row) => new(Position.X + 700, SlotBounds(row, 0).Y, 100, 24);
    /// <summary>
    /// Closing goes through Close so that any capture in progress is cancelled.
    /// </summary>
    public void Toggle()
    {
        if (Open)
        {
            Close();
            return;
        }
        Open = true;
    }
    public void Close()
    {
        Open = false;
        CancelCapture();
    }
    /// <summary>
    /// (-1,-1) lies outside every rectangle, so nothing draws as hovered.
    /// </summary>
    public void ClearHover() => _mouse = new Point(-1, -1);

    private int _context;
    /// <summary>
    /// Slot waiting for a key. While it is set, Update handles nothing but the capture.
    /// </summary>
    private BindingSlot? _capture;
    /// <summary>
    /// Key proposed for the slot, kept so that Swap can retry it.
    /// </summary>
    private KeyBinding? _candidate;
    /// <summary>
    /// True when the pending conflict came from Reset rather than from a new key, so Swap repeats
    /// the reset.
    /// </summary>
    private bool _resetting;
    /// <summary>
    /// A non-empty list shows the Swap and Cancel prompt.
    /// </summary>
    private IReadOnlyList<BindingSlot> _conflicts = [];
    private Point _mouse;
    private string _notice = "";

    /// <summary>
    /// Each path that ends a capture comes through here, so no conflict, candidate or notice is
    /// left behind.
    /// </summary>
    private void CancelCapture()
    {
        _capture = null;
        _conflicts = [];
        _candidate = null;
        _resetting = false;
        _notice = "";
    }

    public void Update(KeyTracker keys, PointerTracker pointer)
    {
        if (!Open)
        {
            return;
        }
        _mouse = pointer.Inside ? new Point(pointer.X, pointer.Y) : new Point(-1, -1);
        if (pointer.Clicked && TitleChrome.HitClose(_mouse))
        {
            Close();
            return;
        }
        if (_capture is { } slot)
        {
            // Escape and Cancel abort even while a conflict prompt is showing.
            if (keys.Pressed(Keys.Escape) || (pointer.Clicked && CancelBounds.Contains(_mouse)))
            {
                CancelCapture();
                return;
            }
            // While a conflict is shown, only Swap acts and key presses are ignored.
            if (_conflicts.Count > 0)
            {
                if (pointer.Clicked && SwapBounds.Contains(_mouse))
                {
                    // Swap repeats the original operation, a reset or a bind, with swap enabled.
                    bool replaced = _resetting
                        ? Map.Reset(slot.ActionId, swap: true)
                        : Map.TryBind(slot.ActionId, slot.Slot, _candidate, swap: true);
                    if (replaced)
                    {
                        CancelCapture();
                    }
                    else
                    {
                        _notice = "Swap would use a fixed key or create another conflict. Choose another key.";
                    }
                }
                return;
            }
            if (keys.Pressed(Keys.Back) || keys.Pressed(Keys.Delete))
            {
                // Binding null clears the slot.
                Map.TryBind(slot.ActionId, slot.Slot, null);
                CancelCapture();
                return;
            }
            // The first pressed key in enum order wins, and the capture handles at most one key
            // per frame.
            foreach (Keys key in Enum.GetValues<Keys>())
            {
                // Lets a Shift key through for world.engage even when IsBindable rejects it.
                bool globalShift = slot.ActionId == "world.engage" && KeyBinding.IsShift(key);
                if ((KeyBinding.IsBindable(key) || globalShift) && keys.Pressed(key))
                {
                    _notice = "";
                    _candidate = KeyBinding.Capture(key, keys);
                    _conflicts = Map.Conflicts(slot.ActionId, slot.Slot, _candidate);
                    // With conflicts, capture stays active and the prompt waits for Swap or
                    // Cancel.
                    if (_conflicts.Count > 0)
                    {
                        return;
                    }
                    if (Map.TryBind(slot.ActionId, slot.Slot, _candidate))
                    {
                        CancelCapture();
                    }
                    else
                    {
                        // No conflict but the bind was refused, so capture stays open for another
                        // key.
                        _notice = "This key is reserved.";
                    }
                    return;
                }
            }
            return;
        }
        // Outside capture, only clicks do anything.
        if (!pointer.Clicked)
        {
            return;
        }
        for (int index = 0; index < _contexts.Length; index++)
        {
            if (ContextBounds(index).Contains(_mouse))
            {
                _context = index;
                return;
            }
        }
        if (ResetAllBounds.Contains(_mouse))
        {
            Map.ResetAll();
            return;
        }
        for (int row = 0; row < Rows.Length; row++)
        {
            InputAction action = Rows[row];
            if (ResetBounds(row).Contains(_mouse))
            {
                // A failed reset enters reset mode on slot 0, with the default key and all three
                // flags false as the candidate, and shows the prompt with the conflicts that the
                // reset found.
                if (!Map.Reset(action.Id))
                {
                    _capture = new BindingSlot(action.Id, 0);
                    _resetting = true;
                    _candidate = new KeyBinding(action.DefaultKey, false, false, false);
                    _conflicts = Map.ResetConflicts(action.Id);
                }
                return;
            }
            for (int column = 0; column < 2; column++)
            {
                // A fixed primary slot cannot be captured, so clicks on it fall through.
                if (action.FixedPrimary && column == 0)
                {
                    continue;
                }
                if (SlotBounds(row, column).Contains(_mouse))
                {
                    _capture = new BindingSlot(action.Id, column);
                    return;
                }
            }
        }
    }

    public void Draw(SpriteBatch batch) => Draw(new SpriteBatchUiCanvas(ui, batch));

    public void Draw(IUiCanvas canvas)
    {
        if (!Open)
        {
            return;
        }
        canvas.DrawNineSlice("ui.panel", Bounds, Color.White);
        TitleChrome.Draw(canvas, ui.Font, "SETTINGS", _mouse);
        canvas.Text("CONTROLS", Position.X + 20, Position.Y + 40, UiTheme.GoldTint, 1);
        for (int index = 0; index < _contexts.Length; index++)
        {
            // The active tab draws as selected.
            Button(canvas, ContextBounds(index), _contexts[index].Name, index == _context);
        }
        canvas.Text("Action", Position.X + 20, Position.Y + 104);
        canvas.Text("Primary", Position.X + 270, Position.Y + 104);
        canvas.Text("Secondary", Position.X + 480, Position.Y + 104);
        for (int row = 0; row < Rows.Length; row++)
        {
            InputAction action = Rows[row];
            canvas.Text(action.Name, Position.X + 20, SlotBounds(row, 0).Y + 6);
            for (int slot = 0; slot < 2; slot++)
            {
                // An empty slot shows a blank label.
                string label = Map.Binding(action.Id, slot)?.ToString() ?? "";
                if (action.FixedPrimary && slot == 0)
                {
                    label += " (fixed)";
                }
                Button(
                    canvas,
                    SlotBounds(row, slot),
                    label,
                    _capture == new BindingSlot(action.Id, slot));
            }
            Button(canvas, ResetBounds(row), "Reset", false);
        }
        if (_conflicts.Count > 0)
        {
            // Distinct leaves one entry per "context: name", even when several slots of the same
            // action conflict.
            string actions = string.Join(
                ", ",
                _conflicts
                    .Select(conflict => InputMap.FindAction(conflict.ActionId))
                    .Select(action => action.Context + ": " + action.Name)
                    .Distinct());
            // Clipped to the 520 by 38 box to the left of the Swap button.
            canvas.TextClipped(
                $"{_candidate} is used by {actions}",
                Position.X + 20,
                Position.Y + 556,
                UiTheme.GoldTint,
                new Rectangle(Position.X + 20, Position.Y + 550, 520, 38));
            Button(canvas, SwapBounds, "Swap", false);
            Button(canvas, CancelBounds, "Cancel", false);
        }
        else if (_capture is not null)
        {
            // The prompt shows only while capturing without a conflict.
            canvas.Text("Press a key. Esc cancels. Backspace / Delete clears.", Position.X + 20, Position.Y + 560);
        }
        if (_notice.Length > 0)
        {
            canvas.Text(_notice, Position.X + 20, Position.Y + 588, UiTheme.GoldTint);
        }
        Button(canvas, ResetAllBounds, "Reset all to defaults", false);
    }

    private void Button(IUiCanvas canvas, Rectangle bounds, string label, bool selected = false)
    {
        // Selected or hovered buttons use the hover art.
        canvas.DrawNineSlice(
            selected || bounds.Contains(_mouse) ? "ui.button.hover" : "ui.button.normal",
            bounds,
            Color.White);
        canvas.TextClipped(label, bounds.X + 6, bounds.Y + 6, Color.White, bounds);
    }
}
