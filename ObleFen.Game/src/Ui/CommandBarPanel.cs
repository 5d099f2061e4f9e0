/*
 * Draws a row of command buttons along the HUD and turns a frame's pointer click or bound hotkey
 * into the CommandId of the button pressed. Update must run before Draw each frame, because it
 * sets the hovered index that Draw uses for the hover frame and the tooltip. Button geometry comes
 * from fixed constants, enabled state from a CommandBar, and hotkeys from the settings' InputMap,
 * each looked up by a per-command action id.
 */
using ObleFen.Net.Session;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ObleFen.Game.Ui;

// The 9-square command bar on the HUD.
public sealed class CommandBarPanel
{
    /// <summary>
    /// Nine 44-pixel squares with eight 4-pixel gaps give 9*44 + 8*4 = 428 pixels; Draw pads the
    /// backing panel 6 pixels on each side of this width.
    /// </summary>
    private const int BtnSize = 44, Gap = 4, Count = 9, BarWidth = Count * BtnSize + (Count - 1) * Gap;
    private const int RightMargin = 12;
    private const int X0 = 648;
    private const int Y = 714;

    private readonly CommandBar _bar = CommandBar.World();
    private readonly UiContext _ui;
    private readonly HudFade _fade = new();
    private readonly InputMap _bindings;
    /// <summary>
    /// Index into CommandBar.Buttons under the pointer as of the last Update, or -1 when the
    /// pointer is over no button or over a gap.
    /// </summary>
    private int _hover = -1;

    /// <summary>
    /// Action ids are built once per button, so Inventory maps to world.open.inventory; ActionId
    /// throws for an id that is not in Buttons.
    /// </summary>
    private static readonly IReadOnlyDictionary<CommandId, string> ActionIds = CommandBar.Buttons.ToDictionary(id => id, id => $"world.open.{id.ToString().ToLowerInvariant()}");

    /// <summary>
    /// With a null context, hotkeys come from a freshly constructed InputMap.
    /// </summary>
    public CommandBarPanel(UiContext ui) { _ui = ui; _bindings = ui?.Settings.Keybinds ?? new InputMap(); }
    public bool Hovering => _hover >= 0;
    public static Rectangle SettingsBounds => ButtonRect(CommandBar.Buttons.Count - 1);

    // The button the player clicked or whose `world.open.*` hotkey fired this frame, or null. The caller
    // toggles the matching window.
    public CommandId? Update(KeyTracker keys, PointerTracker pointer)
    {
        _hover = ButtonAt(pointer.X, pointer.Y);
        _fade.Tick(_hover >= 0, 0);
        CommandId? result = null;
        for (var i = 0; i < CommandBar.Buttons.Count; i++)
        {
            var id = CommandBar.Buttons[i];
            // Disabled buttons answer neither clicks nor hotkeys.
            if (!_bar.IsEnabled(id)) continue;
            // When several buttons fire in one frame, the later one in Buttons order wins, because
            // result is overwritten on each match.
            if ((pointer.Clicked && i == _hover) || _bindings.Pressed(ActionId(id), keys, false)) result = id;
        }
        return result;
    }

    public void Draw(SpriteBatch batch) => Draw(new SpriteBatchUiCanvas(_ui, batch));

    public void Draw(IUiCanvas canvas)
    {
        var bg = _fade.Alpha(HudFade.ChromeIdle);
        var iconAlpha = _fade.Alpha(HudFade.ContentIdle);
        canvas.DrawNineSlice("ui.panel", new Rectangle(X0 - 6, Y - 6, BarWidth + 12, BtnSize + 12), Color.White * bg);
        for (var i = 0; i < CommandBar.Buttons.Count; i++)
        {
            var id = CommandBar.Buttons[i];
            var rect = ButtonRect(i);
            var enabled = _bar.IsEnabled(id);
            // Disabled takes precedence over hover, so a hovered disabled button still shows the
            // disabled frame.
            var frame = !enabled ? "ui.hud.icon_frame.disabled" : i == _hover ? "ui.hud.icon_frame.hover" : "ui.hud.icon_frame.normal";
            canvas.DrawNineSlice(frame, rect, Color.White * bg);
            var meta = Meta(id);
            // The icon sits 8 pixels inside the frame, which makes it 28 by 28 for a 44-pixel
            // button; disabled icons are drawn at 35% of the fade alpha.
            var inner = new Rectangle(rect.X + 8, rect.Y + 8, rect.Width - 16, rect.Height - 16);
            canvas.DrawIcon(meta.Icon, inner,
                (enabled ? Color.White : Color.White * 0.35f) * iconAlpha);
        }
        if (_hover >= 0)
        {
            var (_, label) = Meta(CommandBar.Buttons[_hover]);
            var hotkey = _bindings.Label(ActionId(CommandBar.Buttons[_hover]));
            // The bound key is appended only when a key label exists, so Map bound to M gives "Map
            // [M]".
            var text = hotkey.Length == 0 ? label : label + "  [" + hotkey + "]";
            var width = _ui.Theme.Font.Measure(text, UiTextRoles.Small) + RightMargin;
            var rect = ButtonRect(_hover);
            // The tooltip is centred over the hovered button, 22 pixels above the bar, and is 12
            // pixels wider than its text, which leaves 6 pixels on each side.
            var tip = new Rectangle(rect.Center.X - width / 2, Y - 22, width, 18);
            canvas.DrawNineSlice("ui.tooltip", tip, Color.White);
            canvas.Text(text, tip.X + 6, tip.Y + 4, Color.White, UiTextRoles.Small);
        }
    }

    private static Rectangle ButtonRect(int i) => new(X0 + i * (BtnSize + Gap), Y, BtnSize, BtnSize);
    private static int ButtonAt(int px, int py)
    {
        // Rows outside 714..757 miss. Within those rows, button i starts at X0 + i*48 and is 44
        // pixels wide, so px 700 gives index 1, while px 694 lands in a gap and gives -1.
        if (py < Y || py >= Y + BtnSize) return -1;
        for (var i = 0; i < Count; i++) { var r = ButtonRect(i); if (px >= r.X && px < r.Right) return i; }
        return -1;
    }
    public static string ActionId(CommandId id) => ActionIds[id];
    private readonly record struct ButtonMeta(string Icon, string Label);

    /// <summary>
    /// Unknown ids throw, so every entry in CommandBar.Buttons needs a case here before it is drawn
    /// or hovered.
    /// </summary>
    private static ButtonMeta Meta(CommandId id) => id switch
    {
        CommandId.Inventory => new("ui.icon.inventory", "Inventory"),
        CommandId.Character => new("ui.icon.character", "Character"),
        CommandId.Skills => new("ui.icon.skills", "Skills and Books"),
        CommandId.Craft => new("ui.icon.craft", "Craft"),
        CommandId.Quests => new("ui.icon.quests", "Quests"),
        CommandId.Map => new("ui.icon.map", "Map"),
        CommandId.Social => new("ui.icon.social", "Social"),
        CommandId.Guild => new("ui.icon.guild", "Guild"),
        CommandId.Settings => new("ui.icon.settings", "Settings"),
        _ => throw new ArgumentOutOfRangeException(nameof(id), id, "No metadata for this command id.")
    };
}
