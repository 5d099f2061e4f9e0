using ObleFen.Net.Session;
using ObleFen.Net.Wire;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ObleFen.Game.Ui;

/// <summary>
/// FSO's persistent hireling rail at the right edge: five portrait slots
/// carrying the name, level and stat bars. The rail collapses to a thin tab.
/// Slots drag to reorder, and a click on a filled slot reports that hireling.
/// </summary>
public sealed class PartyPanel
{
    /// <summary>
    /// Spans 864..1088 across and 4..442 down, so the last slot's bottom at 440 stays inside the
    /// rail.
    /// </summary>
    private static readonly Rectangle PanelRect = new(
        PanelLeft, Top, PanelWidth, PanelH);

    /// <summary>
    /// Top-right corner: 1066..1084 across, 8..26 down. It sits inside the header strip and within
    /// the rail's right edge.
    /// </summary>
    private static readonly Rectangle ChevronRect = new(
        PanelLeft + PanelWidth - 22, Top + 4, 18, 18);

    /// <summary>The collapsed tab's extent, for input pass-through.</summary>
    private static readonly Rectangle TabRect = new(
        PanelLeft + PanelWidth - 16, 34, 16, 90);

    /// <summary>
    /// A vitals change holds the panel visible this long, roughly
    /// two seconds at 60 Hz, so damage reads even with the panel
    /// parked over the field.
    /// </summary>
    private const int VitalsHoldFrames = 120;

    private readonly UiContext _ui;
    private readonly Func<string, int> _measure;
    private readonly HudFade _fade = new();
    /// <summary>
    /// -1 means no slot is grabbed. Otherwise this holds the display position pressed on, not a
    /// formation slot.
    /// </summary>
    private int _grabbed = -1;
    private int _grabY;
    private bool _dragging;
    private int _lastVitals;
    /// <summary>
    /// False until the first snapshot exists, so the first frame never counts as a change.
    /// </summary>
    private bool _haveVitals;

    /// <summary>Persisted in the settings, written straight through.</summary>
    private bool Collapsed
    {
        get => _ui.Settings.PartyPanelCollapsed;
        set => _ui.Settings.PartyPanelCollapsed = value;
    }

    private const int Slots = 5;
    public const int PanelWidth = 224;
    public const int PanelLeft = 864;
    private const int Top = 4;
    private const int TitleH = 26;
    private const int SlotH = 80;
    private const int SlotGap = 2;
    /// <summary>
    /// One slot step is SlotH + SlotGap = 82 pixels. SlotX and SlotW inset the slots 6 pixels from
    /// each side of the rail.
    /// </summary>
    private const int SlotsTop = 32;
    private const int SlotX = 870;
    private const int SlotW = 212;
    private const int PanelH = 438;

    public PartyPanel(UiContext ui)
    {
        _ui = ui;
        _measure = text => ui.Font.Measure(text);
    }

    /// <summary>
    /// Returns true while the pointer is over the rail (or its tab) or a
    /// slot is grabbed, so the field underneath ignores the input.
    /// </summary>
    public bool Update(
        PointerTracker pointer, WorldFlow world, out Hireling? clicked)
    {
        clicked = null;
        // A vitals change buys one measured hold; anything else is noise.
        int snapshot = VitalsSignature(world);
        // A change counts only against a previous snapshot, and only a change buys the hold.
        bool changed = _haveVitals && snapshot != _lastVitals;
        _lastVitals = snapshot;
        _haveVitals = true;

        // Hover arms the fade over whichever shape is on screen: the tab when collapsed, the whole
        // rail otherwise.
        var armed = Collapsed ? TabRect : PanelRect;
        _fade.Tick(armed.Contains(pointer.X, pointer.Y), changed ? VitalsHoldFrames : 0);
        if (Collapsed)
        {
            if (pointer.Clicked && TabRect.Contains(pointer.X, pointer.Y))
            {
                Collapsed = false;
            }

            // While collapsed only the tab claims input, and slot handling never runs.
            return TabRect.Contains(pointer.X, pointer.Y);
        }

        if (pointer.Clicked && ChevronRect.Contains(pointer.X, pointer.Y))
        {
            Collapsed = true;
            // The chevron click ends the frame here, so it can never also grab the slot beneath.
            return true;
        }

        int position = PositionAt(pointer.X, pointer.Y);
        if (pointer.Clicked && position >= 0)
        {
            _grabbed = position;
            _grabY = pointer.Y;
            _dragging = false;
        }
        else if (pointer.Down && _grabbed >= 0 && Math.Abs(pointer.Y - _grabY) > TitleH)
        {
            _dragging = true;
        }
        else if (pointer.Released && _grabbed >= 0)
        {
            if (_dragging && position >= 0)
            {
                world.Formation.Move(_grabbed, position, world.Party);
            }
            else if (!_dragging && position == _grabbed)
            {
                // A click is reported only for a release on the pressed slot with no drag. An
                // empty slot gives null.
                clicked = HirelingAt(world, _grabbed);
            }

            _grabbed = -1;
            _dragging = false;
        }

        // A live grab keeps claiming input after the pointer leaves the rail, so the field ignores
        // the rest of the drag.
        return PanelRect.Contains(pointer.X, pointer.Y) || _grabbed >= 0;
    }

    public void Draw(SpriteBatch batch, WorldFlow world)
    {
        Draw(new SpriteBatchUiCanvas(_ui, batch), world);
    }

    /// <summary>
    /// Custom art pinned where we measured it, client-owned like every
    /// other surface. Empty slots show the RECRUIT cue.
    /// </summary>
    public void Draw(IUiCanvas canvas, WorldFlow world)
    {
        // Everything fades on one beat: the chrome at a whisper, the
        // content at nearly full brightness so damage reads even parked
        // over the field, and empty slots fainter still.
        float chrome = _fade.Alpha(0.2f);
        float content = _fade.Alpha(0.85f);
        float empty = _fade.Alpha(0.12f);

        if (!Collapsed)
        {
            canvas.DrawNineSlice("ui.panel", PanelRect, Color.White * chrome);
        }

        // The header draws even collapsed: the tab there is the way back.
        DrawHeader(canvas, chrome, content);

        if (Collapsed)
        {
            return;
        }

        for (int position = 0; position < Slots; position++)
        {
            var box = SlotBox(position);
            var hireling = HirelingAt(world, position);
            if (hireling is null)
            {
                canvas.DrawNineSlice("ui.card.locked", box, Color.White * empty);
                canvas.TextCentered(
                    $"- Slot {position + 1} -", box.Center.X, box.Y + 12,
                    UiChrome.Muted * empty);
                canvas.TextCentered("RECRUIT", box.Center.X, box.Y + 44, UiTheme.GoldTint * content);
                continue;
            }

            // The highlight waits for the drag threshold, so a plain click never flashes it.
            string slot = _dragging && position == _grabbed
                ? "ui.slot.highlight" : "ui.slot.filled";
            canvas.DrawNineSlice(slot, box, Color.White * chrome);
            DrawSlot(canvas, box, hireling, content);
        }
    }

    /// <summary>The rail's strip, and the tab when collapsed.</summary>
    private void DrawHeader(IUiCanvas canvas, float chrome, float content)
    {
        // Half a line lifts the glyphs onto the centre.
        int glyphOffset = _ui.Font.LineHeight / 2;

        if (Collapsed)
        {
            canvas.DrawNineSlice("ui.slot.filled", TabRect, Color.White * chrome);
            canvas.TextCentered(
                "<", TabRect.Center.X, TabRect.Center.Y - glyphOffset, Color.White * content);
            return;
        }

        var bar = new Rectangle(PanelLeft + 6, Top + 3, PanelWidth - 12, TitleH - 4);
        canvas.DrawNineSlice(
            "ui.title_bar", bar, Color.White * chrome,
            clip: new Rectangle(bar.X, bar.Y, bar.Width - ChevronRect.Width - 4, bar.Height));
        canvas.TextShadowed(
            "HIRELINGS", bar.X + 8, bar.Y + 3, UiTheme.GoldTint, content);
        canvas.DrawNineSlice("ui.slot.filled", ChevronRect, Color.White * chrome);
        canvas.TextCentered(
            ">", ChevronRect.Center.X, ChevronRect.Center.Y - glyphOffset, Color.White * content);
    }

    /// <summary>One filled slot: name, level, portrait and the three bars.</summary>
    private void DrawSlot(IUiCanvas canvas, Rectangle box, Hireling hireling, float content)
    {
        var layout = PartySlotLayout.Create(box, hireling.Name, hireling.Level, _measure);
        canvas.TextShadowedClipped(
            layout.NameText, layout.NameBounds.X, layout.NameBounds.Y,
            Color.White, content, layout.NameBounds);
        canvas.TextShadowedClipped(
            layout.LevelText, layout.LevelBounds.X, layout.LevelBounds.Y,
            UiTheme.GoldTint, content, layout.LevelBounds);

        var portrait = layout.Portrait;
        canvas.DrawNineSlice("ui.inset", portrait, Color.White * content);
        // When no portrait is drawn, a 16 by 24 placeholder is fitted into the same frame,
        // unscaled and centred.
        if (!canvas.DrawPortrait(hireling.Class + "-F1-S", portrait, Color.White * content))
        {
            canvas.FillPlaceholder(
                PortraitLayout.Fit(portrait, new Point(16, 24)), Color.CornflowerBlue * content);
        }

        StatBar.Draw(
            canvas, layout.HpBar,
            StatBarModel.Create("HP", hireling.CurHp, hireling.MaxHp),
            UiTheme.HpTint, content);
        StatBar.Draw(
            canvas, layout.SpBar,
            StatBarModel.Create(HirelingResource.Label(hireling.Class), hireling.CurSp, hireling.MaxSp),
            HirelingResource.Tint(hireling.Class), content);
        StatBar.Draw(
            canvas, layout.XpBar,
            StatBarModel.Experience(hireling.Exp, hireling.ExpNeeded, hireling.IsMaxLevel),
            UiTheme.GoldTint, content);
    }

    /// <summary>A hash over every hireling's vitals, to spot a change.</summary>
    private static int VitalsSignature(WorldFlow world)
    {
        // The arithmetic wraps on overflow by default, which only mixes the bits. The order of
        // world.Party enters the hash, so the same vitals in another order give another value.
        int signature = 17;
        foreach (var hireling in world.Party)
        {
            signature = signature * 31 + hireling.CurHp;
            signature = signature * 31 + hireling.CurSp;
            signature = signature * 31 + hireling.MaxHp;
            signature = signature * 31 + hireling.MaxSp;
            signature = signature * 31 + hireling.Exp;
            signature = signature * 31 + hireling.ExpNeeded;
            signature = signature * 31 + hireling.Level;
            signature = signature * 31 + (hireling.IsMaxLevel ? 1 : 0);
        }

        return signature;
    }

    /// <summary>Whether the point lies on one of the open rail's slots.</summary>
    public bool Contains(int x, int y)
    {
        // Collapsed, this is false even over the tab. Open, only the slots count, never the header
        // or the gaps.
        return !Collapsed && PositionAt(x, y) >= 0;
    }

    /// <summary>The hireling under the point, if any.</summary>
    public Hireling? HitTest(int x, int y, WorldFlow world)
    {
        if (Collapsed)
        {
            return null;
        }

        int position = PositionAt(x, y);
        if (position < 0)
        {
            return null;
        }

        return HirelingAt(world, position);
    }

    /// <summary>A slot's box on screen: the hit-testing contract.</summary>
    public static Rectangle SlotBox(int position)
    {
        // Position 2 gives (870, 196, 212, 80), since 32 + 2 × 82 = 196. The position is not
        // range-checked.
        return new Rectangle(SlotX, SlotsTop + position * (SlotH + SlotGap), SlotW, SlotH);
    }

    private static int PositionAt(int x, int y)
    {
        // Outside 870..1081 across nothing is hit. The 2-pixel gaps between slots also return -1.
        if (x < SlotX || x >= SlotX + SlotW)
        {
            return -1;
        }

        for (int position = 0; position < Slots; position++)
        {
            var box = SlotBox(position);
            if (y >= box.Y && y < box.Bottom)
            {
                return position;
            }
        }

        return -1;
    }

    private static Hireling? HirelingAt(WorldFlow world, int position)
    {
        // The display position maps to a formation slot first. The first hireling holding that
        // slot wins, or null if none does.
        int slot = world.Formation.SlotAt(position);
        foreach (var hireling in world.Party)
        {
            if (hireling.Slot == slot)
            {
                return hireling;
            }
        }

        return null;
    }
}
