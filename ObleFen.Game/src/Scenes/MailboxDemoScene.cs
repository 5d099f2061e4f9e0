/*
 * Builds a mailbox panel in a fixed state for offline capture. A WorldFlow is created from a small
 * parsed map blob and given one zMailbox reply. The panel is then driven with synthetic key
 * presses and typed text until it reaches the state named by the constructor argument. After
 * construction the scene only forwards input and drawing to the panel along with that flow.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ObleFen.Game.Ui;
using ObleFen.Net.Session;
using ObleFen.Net.Wire;

namespace ObleFen.Game.Scenes;

/// <summary>Real mailbox panel wired to framed replies for offline captures.</summary>
public sealed class MailboxDemoScene : IScene
{
    private readonly WorldFlow _flow;
    private readonly MailboxPanel _panel;

    public MailboxDemoScene(UiContext ui, string state)
    {
        var registrations = ServerWindowCatalog.Registrations;
        string[] bankItems = ["x1000y1000", "", "", "L1", "", "", "Town",
            "||||||||||", string.Join('|', new string[20]), "", ""];
        const int separator = 96;
        _flow = new(registrations,
            "Hero", "MaleGBod", "Head1", "^Good^",
            MapFileBlob.Parse(string.Join((char)separator, bankItems)),
            112, 192, "", "", "", "");
        _panel = new(ui);
        // "mailbox" gets empty mail and sent folders; every other state uses the stored folder
        // fixture.
        var mailboxReply = state == "mailbox" ? """{"mail":{},"sent":{}}""" :
            DemoFixtures.Read("mailbox-folders");
        _flow.Handle("zMailbox", "system.script", mailboxReply);
        // A first update with no keys or pointer lets the panel take in the reply before any
        // state-specific input.
        _panel.Update(default, default, _flow);
        if (state == "mailbox-sent") _panel.Model.SwitchFolder(MailboxFolder.Sent);
        if (state == "mailbox-read") _panel.Update(Key(Keys.Enter), _flow);
        if (state == "mailbox-compose")
        {
            // Compose presses C, then types three strings with a Tab between each. Each string
            // lands in whichever panel field has focus at that moment.
            _panel.Update(Key(Keys.C), _flow);
            Type("Vera"); _panel.Update(Key(Keys.Tab), _flow);
            Type("News from the hills"); _panel.Update(Key(Keys.Tab), _flow);
            Type("The journey has begun. I will write again when we reach town.");
        }
    }

    private void Type(string value) { foreach (char c in value) _panel.OnTextInput(c); }
    /// <summary>
    /// Steps a default tracker to a keyboard state where only the given key is down, giving one-key
    /// input for a single panel update.
    /// </summary>
    private static KeyTracker Key(Keys key) =>
        default(KeyTracker).Next(new KeyboardState(key));

    public IScene NextScene() => this;
    public void Update(KeyTracker keys, PointerTracker pointer) => _panel.Update(keys, pointer, _flow);
    public void OnTextInput(char character) => _panel.OnTextInput(character);
    public void Draw(SpriteBatch batch) { _panel.Draw(batch, _flow); }
    public void Draw(IUiCanvas canvas) { _panel.Draw(canvas, _flow); }
}
