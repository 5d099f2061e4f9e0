/*
 * Shows two map windows side by side on the backdrop for offline visual checks. One is drawn with
 * a map id and name, the other with empty strings. Update and text input do nothing, so the
 * picture never changes.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ObleFen.Game.Ui;

namespace ObleFen.Game.Scenes;

/// <summary>Standalone map window states for offline visual verification.</summary>
public sealed class MapDemoScene : IScene
{
    private readonly UiContext _ui;
    private readonly MapWindow _named, _unknown;

    public MapDemoScene(UiContext ui)
    {
        _ui = ui;
        _named = new(ui) { Position = new(80, 120) };
        _unknown = new(ui) { Position = new(580, 120) };
        // Each window is toggled once here and never again, so the state it draws in is fixed for
        // the scene's life.
        _named.Toggle();
        _unknown.Toggle();
    }

    public IScene NextScene() => this;
    public void Update(KeyTracker keys, PointerTracker pointer) { }
    public void OnTextInput(char character) { }
    public void Draw(SpriteBatch batch)
    {
        _ui.Theme.DrawNineSlice(batch, "ui.backdrop", new Rectangle(0, 0, FenvofenGame.LogicalWidth, FenvofenGame.LogicalHeight), Color.White);
        _named.Draw(batch, "dark_forest", "Dark Forest");
        _unknown.Draw(batch, "", "");
    }
}
