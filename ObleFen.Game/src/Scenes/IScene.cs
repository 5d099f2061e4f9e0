using ObleFen.Game.Ui;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ObleFen.Game.Scenes;

/// <summary>
/// A client state in the Game.swf lifecycle. The first three are the Auto flow (connect → login → server window → world); the
/// rest are interactive states — character creation and map selection, nation
/// selection on a fresh account, and full character deletion. One scene is
/// active at a time; a scene asks to be replaced by returning its successor from NextScene (null = stay).
/// </summary>
public interface IScene
{
    /// <summary>Non-null to request a switch to that scene; consumed by the host once per transition.</summary>
    IScene? NextScene();

    /// <summary>
    /// Input arrives through host-owned trackers; a scene asks to switch through NextScene, not
    /// from here.
    /// </summary>
    void Update(KeyTracker keys, PointerTracker pointer);

    /// <summary>A typed character (already platform-filtered) for text-entry scenes — character name, chat.</summary>
    void OnTextInput(char character);

    /// <summary>
    /// Draws into a batch the caller supplies.
    /// </summary>
    void Draw(SpriteBatch batch);
}
