using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ObleFen.Net.Session;

namespace ObleFen.Game.Ui;

// Thin driver: per frame it asks BattleTurnStripLayout for the upcoming battle-turn order and draws it.
// No widgets: portraits are production sprites drawn directly, names/sides through the bitmap font from UiContext.
/// <summary>Renders the upcoming initiative order from <see cref="BattleState"/>.</summary>
public sealed class BattleTurnStrip
{
    private readonly UiContext _ui;
    private int? _lastActorSlot;
    private BattleTurnStripLayout? _layout;
    private bool _queueOpen;

    // HUD chrome (plate + token slots) eases OUT after a quiet stretch and back IN when the cursor
    // sets foot on the strip.
    private readonly HudFade _fade = new();
    /// <summary>
    /// Plate and slot chrome pass 0.2 here, while name and side text pass 0.85, so the two fade
    /// separately.
    /// </summary>
    public float ChromeAlpha => _fade.Alpha(HudFade.ChromeIdle);

    /// <param name="ui">Fonts/slices, which must outlive this.</param>
    public BattleTurnStrip(UiContext ui) => _ui = ui;

    /// <summary>True when the cursor is over the strip — the battle scene's interaction gate.</summary>
    public bool Hovering { get; private set; }

    /// <summary>Re-reads <paramref name="state"/>, and completes the hover/fade/toggle bookkeeping.</summary>
    public void Update(PointerTracker pointer, BattleState state, string localOwner, BattleHudLayout hud, int? playbackSlot = null)
    {
        // The layout is rebuilt from the fresh state on every Update, so no cell or queue bounds
        // carry over between frames.
        _layout = new BattleTurnStripLayout(state, hud, localOwner, playbackSlot);
        var point = new Point(pointer.X, pointer.Y);
        // The open state must be settled before Hovering because ContainsPointer counts the rows
        // only while the queue is open. A pointer outside the window always closes the queue.
        _queueOpen = pointer.Inside && _layout.QueueOpenAt(point, _queueOpen);
        Hovering = pointer.Inside && _layout.ContainsPointer(point, _queueOpen);
        // A fresh actor re-reveals the HUD even at the cursor's rest spot: a turn change another
        // player drove while this one was idle still shows who is acting.
        _fade.Tick(Hovering, _lastActorSlot is { } last && last != state.ActiveSlot ? 120 : 0);
        // This is recorded after Tick so the comparison above always sees the previous frame's
        // actor.
        _lastActorSlot = state.ActiveSlot;
    }

    /// <summary>Draws the plate, the <see cref="BattleTurnStripLayout.Combatants"/> in order — portrait, name, side — with the queue rows behind the toggle.</summary>
    public void Draw(SpriteBatch batch) => Draw(new SpriteBatchUiCanvas(_ui, batch));

    /// <summary>Draws through the backend-neutral canvas used for checked runtime captures.</summary>
    public void Draw(IUiCanvas canvas)
    {
        var layout = _layout;
        // With no cells, nothing draws at all, including the plate and the toggle.
        if (layout is null || layout.Cells.Count == 0) return;

        canvas.DrawNineSlice("ui.panel", layout.Tray, Color.White * ChromeAlpha);
        // Combatants and Cells have the same length by construction, so both index with the same
        // value.
        for (var index = 0; index < layout.Combatants.Count; index++)
        {
            var entry = layout.Combatants[index];
            var slot = layout.Cells[index];
            canvas.DrawNineSlice("ui.slot.filled", slot, Color.White * ChromeAlpha);
            if (entry.Active)
                canvas.DrawNineSlice("ui.slot.highlight", slot, UiTheme.GoldTint * ChromeAlpha);
            var name = UiTextLayout.Fit(
                entry.Name, layout.CellNameWidth(index),
                (text, scale) => _ui.Font.Measure(text, scale));
            var namePosition = layout.CellNamePosition(index);
            canvas.TextCentered(
                name, namePosition.X, namePosition.Y,
                (entry.Active ? UiTheme.GoldTint : Tint(entry)) * _fade.Alpha(HudFade.ContentIdle));

            DrawPortrait(canvas, entry, layout.CellPortraitBounds(index));
            var side = Side(entry);
            var sidePosition = layout.CellSidePosition(index);
            canvas.TextCentered(side, sidePosition.X, sidePosition.Y, Tint(entry) * _fade.Alpha(HudFade.ContentIdle));
        }

        if (layout.PlusBounds is { } plus)
        {
            canvas.DrawNineSlice(_queueOpen ? "ui.slot.highlight" : "ui.slot.filled", plus, Color.White * ChromeAlpha);
            var plusPosition = BattleTurnStripLayout.PlusTextPosition(plus);
            canvas.TextCentered("+", plusPosition.X, plusPosition.Y, UiTheme.GoldTint);
        }

        // The queue is drawn last so its panel overlays the strip cells.
        if (_queueOpen) DrawQueue(canvas, layout);
    }

    private void DrawQueue(IUiCanvas canvas, BattleTurnStripLayout layout)
    {
        // The panel is drawn at full alpha, not faded, because it only shows while the pointer
        // holds it open.
        canvas.DrawNineSlice("ui.panel", layout.QueuePanel, Color.White);
        var header = layout.QueueHeaderPosition;
        canvas.Text("Next turns", header.X, header.Y, UiChrome.Muted);
        for (var index = 0; index < layout.Queue.Count; index++)
        {
            var entry = layout.Queue[index];
            DrawPortrait(canvas, entry, layout.QueuePortraitBounds(index));
            var side = Side(entry);
            // The side label is measured first so the name is fitted to whatever width the label
            // leaves free.
            var sideWidth = _ui.Font.Measure(side);
            var name = UiTextLayout.Fit(
                entry.Name, layout.QueueNameWidth(index, sideWidth),
                (text, scale) => _ui.Font.Measure(text, scale));
            var namePosition = layout.QueueNamePosition(index);
            canvas.Text(name, namePosition.X, namePosition.Y, Tint(entry));
            var sidePosition = layout.QueueSidePosition(index, sideWidth);
            canvas.Text(side, sidePosition.X, sidePosition.Y, Tint(entry));
        }
    }

    private void DrawPortrait(IUiCanvas canvas, TurnEntry entry, Rectangle portrait)
    {
        // Falls back to a tinted placeholder when no production portrait exists for the class.
        if (!canvas.DrawPortrait(entry.Class + "-F1-S", portrait, Color.White))
            canvas.FillPlaceholder(
                PortraitLayout.Fit(portrait, new Point(16, 22)),
                entry.IsEnemy ? EnemyTint : entry.IsLocal ? Color.CornflowerBlue : Color.MediumPurple);
    }

    private static readonly Color EnemyTint = new(198, 65, 78);

    private static Color Tint(TurnEntry entry) =>
        entry.IsEnemy ? EnemyTint : entry.IsLocal ? Color.White : UiChrome.Muted;
    private static string Side(TurnEntry entry) => entry.IsEnemy ? "Enemy" : entry.IsLocal ? "Ally" : "Rival";
}
