/*
 * Shows the connection-lost modal and turns keyboard and pointer input into a DisconnectAction for
 * the caller. Update records the pointer position that Draw later passes to both buttons for
 * hover, so Update should run before Draw within a frame. The caller passes the same reconnecting
 * flag to both methods: it disables the Reconnect button, swaps the status text and makes Update
 * ignore reconnect input, while Quit stays live.
 */
using ObleFen.Game.Scenes;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using MgColor = Microsoft.Xna.Framework.Color;

namespace ObleFen.Game.Ui;

/// <summary>Explicit server-loss modal with bounded manual reconnect affordances.</summary>
public sealed class DisconnectedModal(UiContext ui)
{
    private static Rectangle Panel => new(304, 274, 480, 220);
    private static Rectangle ReconnectButton => new(346, 418, 180, 36);
    private static Rectangle QuitButton => new(562, 418, 180, 36);
    /// <summary>
    /// (-1,-1) lies outside both buttons, so no hover shows until the pointer is inside the view.
    /// </summary>
    private Point _mouse = new(-1, -1);

    public DisconnectAction Update(KeyTracker keys, PointerTracker pointer, bool reconnecting)
    {
        _mouse = pointer.Inside ? new Point(pointer.X, pointer.Y) : new Point(-1, -1);
        if (keys.Pressed(Keys.Escape) || pointer.Clicked && QuitButton.Contains(_mouse)) return DisconnectAction.Quit;
        return !reconnecting && (keys.Pressed(Keys.Enter) || pointer.Clicked && ReconnectButton.Contains(_mouse))
            ? DisconnectAction.Reconnect : DisconnectAction.None;
    }
    public void Draw(IUiCanvas canvas, bool reconnecting)
    {
        canvas.DrawNineSlice("ui.backdrop", new(0, 0, FenvofenGame.LogicalWidth, FenvofenGame.LogicalHeight), MgColor.Black * .7f);
        AuthChrome.Panel(canvas, ui.Font, Panel, "CONNECTION LOST");
        canvas.TextCentered("Disconnected from server", Panel.Center.X, Panel.Y + 64, MgColor.White);
        canvas.TextCentered(reconnecting ? "Reconnecting..." : "Reconnect to continue your journey.", Panel.Center.X, Panel.Y + 100, UiChrome.Muted);
        AuthChrome.Button(canvas, ui.Font, ReconnectButton, "Reconnect", !reconnecting, _mouse);
        AuthChrome.Button(canvas, ui.Font, QuitButton, "Quit", true, _mouse);
    }
}
