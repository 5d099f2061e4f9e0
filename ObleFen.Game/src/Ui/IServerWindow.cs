using ObleFen.Net.Session;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ObleFen.Game.Ui;

/// <summary>Panels whose lifecycle is completely defined by server state.</summary>
public interface IServerWindow : IWindow, IKeyboardTarget
{
    /// <summary>Handle pointer and key input; returns a message to send, if any.</summary>
    OutgoingMessage? Update(PointerTracker pointer, KeyTracker keys, bool focused);
    /// <summary>
    /// The panel receives the focused flag as given; this interface sets no rule on how an
    /// unfocused panel draws.
    /// </summary>
    void Draw(SpriteBatch batch, bool focused);

    /// <summary>Whether this text field wants world keys (strings, chords) too, not just editing ones.</summary>
    bool ConsumesWorldKeys(PointerTracker pointer, bool typing) => false;

    /// <summary>Copy confirmed server state into the panel.</summary>
    ServerWindowUpdate Synchronize() => default;

    /// <summary>Text input, including diacritics and IME-produced code points.</summary>
    void OnTextInput(char character) { }

    /// <summary>Item under pointer hover, if any.</summary>
    string? HoveredItem => null;
}
