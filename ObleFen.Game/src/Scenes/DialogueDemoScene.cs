using ObleFen.Net.Session;
using ObleFen.Net.Wire;
using ObleFen.Game.Ui;
using Microsoft.Xna.Framework.Graphics;

namespace ObleFen.Game.Scenes;

/// <summary>Offline Guide dialogue demo using the normal WorldScene and WindowManager.</summary>
public sealed class DialogueDemoScene : IScene, IDisposable
{
    private readonly WorldScene _scene;
    /// <summary>
    /// Loopback endpoints; every message below is handed straight to Handle.
    /// </summary>
    private readonly NetSession _session = new("127.0.0.1", 1199, "http://127.0.0.1:8199");

    public DialogueDemoScene(UiContext ui)
    {
        // A live session (slot, sideset, body/head models) plus a broadcast
        // line give the chat console names, and one line long enough to
        // wrap and exercise the internal scrollbar.
        _session.Flow.Handle("Server Response", "!!!Hero::MaleGBod-Head1:x5y5-x400y256:20/20#10/10#0/30");
        WorldFlow flow = new(ServerWindowCatalog.Registrations, "Hero", "MaleGBod", "Head1", "^Good^",
            new("x5y5", "Town", "", [], []), 400, 256);
        flow.Handle("MapNpcs", "system.script", "Wizard:464:256:Guide:Old Guide:dialogue" + new string('|', 12));
        flow.Handle("Broadcast", "system.script", "255<Vera says \"Safe travels!\"");
        // Emote form `<Name> says "<text>"`.
        flow.Handle("NPCText", "system.script", "Old Guide says \"The road leads north, past the old tower. Stay close to your companions and watch for trouble along the way.\"");
        // Plus one oversized multi-reply press (replies joined with "\n"),
        // so the body scroll bars get exercised.
        flow.Handle("NPCText", "system.script", "Old Guide says \""
            + string.Join("\n\n", Enumerable.Repeat("The road leads north, past the old tower. Stay close to your companions and watch for trouble along the way.", 4)) + "\"");
        flow.Chat.SetActive(ChatTab.Local);
        // The flow is filled before the scene is built, so its contents are present from the first
        // frame.
        _scene = new(_session, ui, flow);
    }

    public IScene NextScene() => this;
    public void Update(KeyTracker keys, PointerTracker pointer) => _scene.Update(keys, pointer);
    public void OnTextInput(char character) => _scene.OnTextInput(character);
    public void Draw(SpriteBatch batch) => _scene.Draw(batch);
    public void Dispose()
    {
        _scene.Dispose();
        // Disposed after the scene, which was built over this session.
        _session.Dispose();
    }
}
