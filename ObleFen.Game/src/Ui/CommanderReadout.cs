using ObleFen.Net.Session;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ObleFen.Game.Ui;

// The bottom-left commander plate: character name, current map, gold purse, and world clock. Data is real
// where available: name, map, and gold on every screen, the clock from the local wall clock.
public sealed class CommanderReadout
{
    private readonly UiContext _ui;
    private readonly HudFade _fade = new();
    private readonly System.TimeProvider _time;
    private readonly Func<string, int> _measure;
    /// <summary>
    /// The inputs that built Model; null until the first Update.
    /// </summary>
    private (string Name, string Map, int Gold, int Minutes, int? Phase)? _inputs;

    public BasicInfoPlateModel? Model { get; private set; }

    public CommanderReadout(UiContext ui, System.TimeProvider? time = null)
    {
        _ui = ui;
        // A TimeProvider can be passed in to control the clock; otherwise the system clock is
        // read.
        _time = time ?? System.TimeProvider.System;
        _measure = text => _ui.Font.Measure(text, UiTextRoles.Small);
    }

    // Update the layout if the inputs changed, then test the pointer; returns whether the pointer is over
    // the plate (so world clicks don't fall through it).
    public bool Update(PointerTracker pointer, string name, WorldFlow world)
    {
        // Stats are published to the shared context every frame, even when the layout is
        // unchanged.
        _ui.PlayerStats = world.PlayerStats;
        var map = world.Map;
        var now = _time.GetLocalNow();
        // An empty map name falls back to MapId. Minutes counts from midnight, e.g. 14:35 is 875,
        // so seconds never trigger a relayout.
        var fresh = (Name: name, Map: map.Name.Length > 0 ? map.Name : map.MapId,
            Gold: world.Gold, Minutes: (now.Hour * 60) + now.Minute, Phase: world.SkyPhase);
        // Relayout only when an input changed; rebuilding the plate model every frame allocated a fresh
        // model for nothing per frame.
        if (Model is null || _inputs is not { } last ||
            last.Name != fresh.Name || last.Map != fresh.Map || last.Gold != fresh.Gold ||
            last.Minutes != fresh.Minutes || last.Phase != fresh.Phase)
        {
            // The clock text changes only when the minute or another input does.
            Model = BasicInfoPlateModel.Create(
                fresh.Name, fresh.Map, fresh.Gold,
                BasicInfoPlateModel.FormatClock(now.TimeOfDay),
                fresh.Phase, _measure);
            _inputs = fresh;
        }
        // Hit-testing runs every frame against the cached layout.
        var over = Model.HitTest(pointer);
        _fade.Tick(over, 0);
        return over;
    }

    public void Draw(SpriteBatch batch)
    {
        var model = Model;
        if (model is null) return;
        var bg = _fade.Alpha(HudFade.ChromeIdle);
        var text = _fade.Alpha(HudFade.ContentIdle);
        _ui.Theme.DrawNineSlice(batch, "ui.panel", model.Bounds, Color.White * bg);
        _ui.Theme.DrawNineSlice(batch, "ui.divider.vertical", model.Divider, Color.White * bg);
        _ui.TextShadowed(batch, model.Name, model.NameRow.X, model.NameRow.Y, Color.White, text, UiTextRoles.Small);
        DrawIconRow(batch, "ui.icon.location.pin", model.MapName, model.MapRow.X, model.MapRow.Y, UiChrome.Muted, text);
        DrawIconRow(batch, "ui.icon.currency.gold", model.GoldText, model.GoldRow.X, model.GoldRow.Y, UiTheme.GoldTint, text);
        DrawIconRow(batch, model.ClockIconKey, model.ClockText, model.ClockRow.X, model.ClockRow.Y, UiChrome.Muted, text);
    }

    // A small atlas glyph with a label row.
    private void DrawIconRow(SpriteBatch batch, string iconKey, string text, int x, int y, Color tint, float alpha)
    {
        _ui.Theme.DrawIcon(batch, iconKey, new Rectangle(x, y, BasicInfoPlateModel.IconSize, BasicInfoPlateModel.IconSize), Color.White * alpha);
        // The label starts 20 px in: a 14 px icon plus a 6 px gap.
        _ui.TextShadowed(batch, text, x + BasicInfoPlateModel.IconAdvance, y, tint, alpha, UiTextRoles.Small);
    }
}
