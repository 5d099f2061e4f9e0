/*
 * Draws a fixed showcase of nine-slice UI sprites: a full-screen backdrop, then two panels side by
 * side. The left panel shows button states, tabs, a scrollbar, HP/SP bars, item slots, text
 * fields, a tooltip and icon frames; the right shows one skill icon at three tiers and a row of
 * emblems. The only state is the pointer position, which Update captures and Draw passes to each
 * title bar. NextScene returns the scene itself, and the SpriteBatch overload wraps the batch in a
 * canvas and hands it to the canvas overload.
 */
using System;
using ObleFen.Game.Ui;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ObleFen.Game.Scenes;

/// <summary>
/// Visual smoke test for the 9-slice UI asset pack. It uses the existing UI
/// primitives and never advances to another scene.
/// </summary>
public sealed class UiKitDemoScene : IScene
{
    private static readonly Color Ink = Color.White;

    private readonly UiContext _ui;
    /// <summary>
    /// (-1, -1) stands for "no pointer" and is the value before the first Update.
    /// </summary>
    private Point _mouse = new(-1, -1);

    public UiKitDemoScene(UiContext ui)
    {
        _ui = ui;
    }

    public IScene NextScene()
    {
        // Returning this keeps the demo as the current scene indefinitely.
        return this;
    }

    public void Update(KeyTracker keys, PointerTracker pointer)
    {
        // The point is reset to the (-1, -1) value on every frame where the pointer is not inside.
        _mouse = pointer.Inside ? new Point(pointer.X, pointer.Y) : new Point(-1, -1);
    }

    /// <summary>
    /// Typed characters are ignored; the text fields below are only drawn with fixed strings.
    /// </summary>
    public void OnTextInput(char character)
    {
    }

    public void Draw(SpriteBatch batch)
    {
        // Routing through IUiCanvas lets the same layout code draw to any canvas implementation.
        Draw(new SpriteBatchUiCanvas(_ui, batch));
    }

    public void Draw(IUiCanvas canvas)
    {
        canvas.DrawNineSlice("ui.backdrop", new Rectangle(0, 0, FenvofenGame.LogicalWidth, FenvofenGame.LogicalHeight), Color.White);

        DrawChromePanel(canvas, new Rectangle(64, 64, 560, 620));
        DrawSkillPanel(canvas, new Rectangle(664, 64, 360, 620));
    }

    private void DrawChromePanel(IUiCanvas canvas, Rectangle panel)
    {
        canvas.DrawNineSlice("ui.panel", panel, Color.White);
        var titleBar = WindowTitleBar.ForWindow(panel);
        titleBar.Draw(canvas, _ui.Font, "9-SLICE UI KIT", _mouse);

        // Button rows start 52 px below the panel top. Each row is 40 tall and steps 56, so the
        // four rows sit at +52, +108, +164 and +220 and end at +260, before the bars at +280.
        int y = panel.Y + 52;
        foreach (var variant in new[]
        {
            ("ui.button.normal", "NORMAL"),
            ("ui.button.hover", "HOVER"),
            ("ui.button.pressed", "PRESSED"),
            ("ui.button.disabled", "DISABLED")
        })
        {
            var rect = new Rectangle(panel.X + 24, y, 220, 40);
            canvas.DrawNineSlice(variant.Item1, rect, Color.White);
            canvas.TextCentered(variant.Item2, rect.Center.X, rect.Center.Y - _ui.Font.LineHeight / 2,
                variant.Item1 == "ui.button.disabled" ? UiChrome.Muted : UiChrome.Bone);
            y += 56;
        }

        UiChrome.Section(canvas, _ui.Font, new Rectangle(panel.X + 24, panel.Y + 364, panel.Width - 48, 24),
            "Tabs", "");
        var strip = new Rectangle(panel.X + 24, panel.Y + 392, 220, 22);
        canvas.DrawNineSlice("ui.tab_strip", strip, Color.White);
        var active = new Rectangle(strip.X, strip.Y, 100, strip.Height);
        // The inactive tab starts 4 px after the active one, so 100 + 4 + 100 = 204 px fits inside
        // the 220 px strip.
        var inactive = new Rectangle(active.Right + 4, strip.Y, 100, strip.Height);
        canvas.DrawNineSlice("ui.tab.active", active, Color.White);
        canvas.DrawNineSlice("ui.tab.inactive", inactive, Color.White);
        canvas.TextCentered("ACTIVE", active.Center.X, active.Y + 7, Ink);
        canvas.TextCentered("INACTIVE", inactive.Center.X, inactive.Y + 7, Ink);

        // The track is 36 px in from the right edge and level with the first button row. The thumb
        // is 36 px down and 46 tall, so it stays inside the 208 px track.
        var track = new Rectangle(panel.Right - 36, panel.Y + 52, 8, 208);
        canvas.DrawNineSlice("ui.scrollbar.track", track, Color.White);
        canvas.DrawNineSlice("ui.scrollbar.thumb", new Rectangle(track.X, track.Y + 36, track.Width, 46), Color.White);

        y = panel.Y + 280;
        DrawBar(canvas, new Rectangle(panel.X + 24, y, panel.Width - 48, 22), 0.72f, UiTheme.HpTint, "HP");
        y += 44;
        DrawBar(canvas, new Rectangle(panel.X + 24, y, panel.Width - 48, 22), 0.40f, UiTheme.SpTint, "SP");

        int left = panel.X + 24;
        UiChrome.Section(canvas, _ui.Font, new Rectangle(left, panel.Y + 426, panel.Width - 48, 24), "Slots", "");
        int slotY = panel.Y + 458;
        canvas.DrawNineSlice("ui.slot.empty", new Rectangle(left, slotY, 44, 44), Color.White);
        ItemCell.Draw(_ui, canvas, new Rectangle(left + 56, slotY, 44, 44), DemoFixtures.Potion.Item, 5, DemoFixtures.Potion.Catalog);
        ItemCell.Draw(_ui, canvas, new Rectangle(left + 112, slotY, 44, 44), DemoFixtures.Blade.Item, 1, DemoFixtures.Blade.Catalog);
        // The highlight reuses the blade cell's rectangle and is drawn after it, so it lies on top
        // of that cell.
        canvas.DrawNineSlice("ui.slot.highlight", new Rectangle(left + 112, slotY, 44, 44), Color.White, null);
        ItemCell.Draw(_ui, canvas, new Rectangle(left + 168, slotY, 44, 44), DemoFixtures.Armor.Item, 1, DemoFixtures.Armor.Catalog, Color.White, true);

        UiChrome.Section(canvas, _ui.Font, new Rectangle(left, panel.Y + 512, panel.Width - 48, 24), "Fields", "");
        TextField.Draw(canvas, _ui.Font, new Rectangle(left, panel.Y + 544, 220, 30), "Rowan", focused: true);
        TextField.Draw(canvas, _ui.Font, new Rectangle(left + 236, panel.Y + 544, 220, 30), "Search…", focused: false);

        canvas.DrawNineSlice("ui.tooltip", new Rectangle(left, panel.Y + 582, 220, 24), Color.White);
        canvas.Text("Ink tooltip card", left + 8, panel.Y + 586, Ink);

        // Each key is appended to the icon-frame name. Frames step 48 px and are 40 wide, leaving
        // 8 px gaps; they start at left + 240, to the right of the last slot, which ends at left +
        // 212.
        var stateKeys = new[] { "normal", "hover", "disabled" };
        for (int i = 0; i < stateKeys.Length; i++)
        {
            canvas.DrawNineSlice(
                "ui.hud.icon_frame." + stateKeys[i],
                new Rectangle(left + 240 + i * 48, slotY, 40, 40),
                Color.White);
        }
    }

    private void DrawBar(IUiCanvas canvas, Rectangle frame, float ratio, Color tint, string label)
    {
        canvas.DrawNineSlice("ui.bar.frame", frame, Color.White);
        // The fill area is inset 3 px on every side. For the 512 px bars here, the interior is 506
        // px wide.
        var interior = new Rectangle(frame.X + 3, frame.Y + 3, frame.Width - 6, frame.Height - 6);
        var fill = interior;
        // The clamp keeps the fill within the interior, and the cast truncates: 0.72 × 506 =
        // 364.32 gives 364 px, and 0.40 × 506 = 202.4 gives 202. A ratio of 0 yields a zero-width
        // fill.
        fill.Width = (int)(interior.Width * Math.Clamp(ratio, 0f, 1f));
        canvas.DrawNineSlice("ui.bar.fill", fill, tint);
        canvas.Text(label, frame.X + 6, frame.Y + 5, Ink);
    }

    private void DrawSkillPanel(IUiCanvas canvas, Rectangle panel)
    {
        canvas.DrawNineSlice("ui.panel", panel, Color.White);
        var titleBar = WindowTitleBar.ForWindow(panel);
        titleBar.Draw(canvas, _ui.Font, "SKILL IN FRAME", _mouse);

        var inset = titleBar.Bounds;
        var tiers = new[] { (1, "COMMON"), (2, "RARE"), (3, "EPIC") };
        // Tier rows start 40 px below the title bar. Icons are 88 tall and step 128, leaving a 40
        // px gap between rows.
        int y = inset.Bottom + 40;
        foreach (var (tier, label) in tiers)
        {
            var rect = new Rectangle(panel.X + 40, y, 88, 88);
            UiTheme.DrawSkillIcon(canvas, "skill.smite", tier, rect);
            canvas.Text($"TIER {tier}  {label}", rect.Right + 24, rect.Y + 36, Ink);
            y += 128;
        }

        var icons = new[] { "skill.holy_bolt", "skill.cleave", "skill.rally", "skill.aegis" };
        int x = panel.X + 28;
        // Emblem frames are 72 px and step 80. Four of them span panel.X + 28 to panel.X + 340
        // inside the 360 px panel, ending 24 px above its bottom.
        int iconY = panel.Bottom - 96;
        UiChrome.Section(canvas, _ui.Font, new Rectangle(panel.X + 28, iconY - 28, panel.Width - 48, 24), "Emblems", "");
        foreach (string icon in icons)
        {
            canvas.DrawNineSlice("ui.hud.icon_frame.normal", new Rectangle(x, iconY, 72, 72), Color.White);
            // The icon is inset 8 px on each side of the 72 px frame, giving 56 px.
            canvas.DrawIcon(icon, new Rectangle(x + 8, iconY + 8, 56, 56), Color.White);
            x += 80;
        }
    }
}
