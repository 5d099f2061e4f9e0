/*
 * Keeps the previous scene drawing underneath a disconnect modal. The modal's Reconnect and Quit
 * choices go to the session or to a quit flag, and the scene leaves only once the session reports
 * an outcome.
 */
using ObleFen.Game.Ui;
using Microsoft.Xna.Framework.Graphics;

namespace ObleFen.Game.Scenes;

/// <summary>Bounded reconnect/login modal drawn over the retained world snapshot.</summary>
public sealed class DisconnectedScene(NetSession session, UiContext ui, IScene background) : IScene, IDisposable
{
    private readonly UiContext _ui = ui;
    private readonly IScene _background = background;
    private readonly DisconnectedModal _modal = new(ui);

    public bool QuitRequested { get; private set; }
    public IScene NextScene()
    {
        IScene next;
        // Returning to login is checked before recovery. The outcome is consumed only when a scene
        // change is actually returned.
        if (session.Disconnect.ReturnToLogin) next = new LoginScene(session, _ui);
        else if (session.Disconnect.Recovered) next = new WorldScene(session, _ui);
        else return this;
        session.Disconnect.OnOutcomeConsumed();
        return next;
    }

    public void Update(KeyTracker keys, PointerTracker pointer)
    {
        switch (_modal.Update(keys, pointer, session.Disconnect.Reconnecting))
        {
            case DisconnectAction.Reconnect: session.Reconnect(); break;
            case DisconnectAction.Quit: QuitRequested = true; break;
        }
    }

    public void OnTextInput(char character) { }
    public void Draw(SpriteBatch batch) { _background.Draw(batch); _modal.Draw(new SpriteBatchUiCanvas(_ui, batch), session.Disconnect.Reconnecting); }
    public void Dispose()
    {
        // Only the background is disposed here, and only if it is disposable.
        if (_background is IDisposable disposable) disposable.Dispose();
    }
}
