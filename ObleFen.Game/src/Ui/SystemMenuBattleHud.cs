using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using CommandBarPanel = ObleFen.Game.Ui.CommandBarPanel;

namespace ObleFen.Game.Ui;

/// <summary>
/// The in-world gear button and its two surfaces: the System Menu and the
/// settings window. One object, so the app's event loop has a single
/// capture check and a single Escape rule. <see cref="CapturingInput"/>
/// tells the app that one of them owns input.
/// </summary>
public sealed class SystemMenuBattleHud
{
    NetSession session;
    readonly SystemMenuPanel _menu;
    readonly SettingsWindow _settings;
    Point _mouse;

    public SystemMenuBattleHud(UiContext ui, NetSession session)
    {
        this.session = session;
        _menu = new SystemMenuPanel(ui);
        _settings = new SettingsWindow(ui);
        _mouse = new Point(-1, -1);
    }

    public bool CapturingInput => _menu.Open || _settings.Open;

    /// <summary>
    /// The menu can only be toggled, so it is flipped only when open. Re-anchoring to the command
    /// bar's gear does no harm.
    /// </summary>
    public void Close()
    {
        if (_menu.Open)
            _menu.Toggle(CommandBarPanel.SettingsBounds);
        _settings.Close();
    }

    /// <summary>
    /// The cog and both surfaces; true when they handled the input, false
    /// when battle is not active or nothing was hit. Escape closes the open
    /// surface and keeps the world.
    /// </summary>
    public bool Update(KeyTracker keys, PointerTracker pointer)
    {
        // Leaving battle shuts both surfaces, so neither is still open when the next battle
        // begins. The false return hands the input back to the world.
        if (session.Battle == null)
        {
            Close();
            return false;
        }

        // (-1, -1) lies off screen, so the gear draws without hover while the pointer is outside
        // the window.
        _mouse = pointer.Inside ? new Point(pointer.X, pointer.Y) : new Point(-1, -1);

        if (_menu.Open)
        {
            // inBattle is always true here, so Logout never comes back from this call.
            var action = _menu.Update(keys, pointer, true);
            if (action == SystemMenuAction.Settings)
            {
                // The settings row is client-local: no packet is sent.
                _settings.Toggle();
            }
            // Every frame with the menu open is consumed, including the click that closed it.
            return true;
        }

        // While the settings window is open it owns the keyboard; Escape
        // closes it unless one of its controls is capturing input.
        if (_settings.Open)
        {
            if (_settings is
            {
                CapturingInput: false
            } && keys.Pressed(Keys.Escape))
            {
                _settings.Close();
            }
            else
            {
                _settings.Update(keys, pointer);
            }

            return true;
        }

        // Open the menu from the gear ourselves.
        if (pointer.Clicked && CommandBarPanel.SettingsBounds.Contains(_mouse))
        {
            _menu.Toggle(CommandBarPanel.SettingsBounds);
            // The opening click sits on the gear, outside the menu. Fed through as-is, it would
            // count as a press outside and close the menu at once. Stripping its actions only
            // refreshes hover and the battle flag.
            _menu.Update(default, pointer.WithoutActions(), true);
            return true;
        }

        return false;
    }

    public void Draw(IUiCanvas canvas)
    {
        if (session.Battle == null)
        {
            return;
        }

        var r = CommandBarPanel.SettingsBounds;
        canvas.DrawNineSlice(r.Contains(_mouse) ? "ui.hud.icon_frame.hover" : "ui.hud.icon_frame.normal", r, Color.White);
        canvas.DrawIcon("ui.icon.settings", new Rectangle(r.X + 8, r.Y + 8, r.Width - 16, r.Height - 16), Color.White);
        _menu.Draw(canvas);
        _settings.Draw(canvas);
    }
}
