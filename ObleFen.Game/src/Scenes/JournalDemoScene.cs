/*
 * Builds an offline WorldFlow, feeds it a generated quest snapshot through the zQuests handler,
 * and shows a JournalWindow over it alongside a command bar. The state argument picks the snapshot
 * and any extra setup. journal-empty gives no quests and journal-long gives 14 quests with long
 * text. journal-ready selects the turn-in-ready quest, journal-confirm starts an abandon request,
 * and any other value gives three quests.
 */
using System.Text.Json;
using ObleFen.Net.Session;
using ObleFen.Net.Wire;
using ObleFen.Game.Ui;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ObleFen.Game.Scenes;

/// <summary>The journal window built over a real `WorldFlow` like the chat and dialogue demos,
/// fed a quest snapshot through the server's `zQuests` grammar (`system.script`), so it draws
/// offline. `journal-empty` is the server-faithful `{"quests":{}}`; toggling the window is the
/// demo's own keypress or command bar.</summary>
public sealed class JournalDemoScene : IScene, IDisposable
{
    private readonly UiContext _ui;
    private readonly WorldFlow _flow;
    private readonly JournalWindow _window;
    private readonly CommandBarPanel _bar;
    private readonly WindowManager _windows;

    public JournalDemoScene(UiContext ui, string state)
    {
        _ui = ui;
        // The map blob has eleven backtick-separated fields, of which only the first and seventh
        // are non-empty.
        _flow = new(ServerWindowCatalog.Registrations, "Hero", "MaleGBod", "Head1", "^Good^",
            MapFileBlob.Parse(string.Join('`', "x1y1", "", "", "", "", "", "Town",
                "", "", "", "")), 400, 128);
        string snapshot = state == "journal-empty" ? "{\"quests\":{}}"
            : JsonSerializer.Serialize(new
            {
                quests = from i in Enumerable.Range(1, state == "journal-long" ? 14 : 3) select new
                {
                    // Quests 1 and 2 get fixed titles and texts, and later ones get a numbered
                    // title such as "The Road Ahead 3". Quest 2 alone is turn-in ready with no
                    // objectives, while the rest have one objective at 3 of 5. Every quest carries
                    // gold, craft XP and three potions.
                    name = $"quest_{i}", title = i switch { 1 => "Slime Trouble", 2 => "The Lost Ring", _ => $"The Road Ahead {i}" },
                    journal_text = i switch
                    {
                        1 => "The path to the old mill is overrun with slimes. Clear them out so the villagers can bring their grain to town again.",
                        2 => "Milo's ring is safely in your bag. Return to him at the forge.",
                        _ => "Find the scout beyond the bridge and ask about the missing caravan.",
                    } + (state == "journal-long" ? string.Concat(Enumerable.Repeat(" The road winds through the hills, past the ruined tower and into the woods.", 24)) : ""),
                    turn_in_ready = i == 2, npc_name = i == 2 ? "Milo" : "Chres",
                    rewards = new object[] { new { kind = "gold", payload = "50", choice_group = 0 },
                        new { kind = "craft_xp", payload = "Smith/10", choice_group = 0 }, DemoFixtures.Reward("potion", 3) },
                    objectives = i == 2 ? Array.Empty<object>()
                        : [new { label = i == 1 ? "Slimes" : "Talk to the scout", progress = 3, count = 5 }],
                },
            });
        // The snapshot goes through the flow's normal handler, so the journal state is set before
        // the window is built from it.
        _flow.Handle("zQuests", "system.script", snapshot);
        if (state == "journal-ready") _flow.Journal.Select("quest_2"); // an already-complete row's Ready affordance
        if (state == "journal-confirm") _flow.Journal.RequestAbandon(); // the window's own confirmation phase

        _window = new(ui, _flow.Journal);
        // The window is toggled open once so it shows at start; after that, the Quests command
        // toggles it.
        _window.Toggle();
        _bar = new(ui);
        _windows = new(new IWindow[] { _window });
    }

    public IScene NextScene() => this;

    public void Update(KeyTracker keys, PointerTracker pointer)
    {
        _windows.Update(pointer);
        _window.Update(pointer, keys);
        if (keys.Pressed(Microsoft.Xna.Framework.Input.Keys.Escape)) _windows.Focused?.Close();
        // When the window manager owns the pointer, the bar gets a default pointer, so a click on
        // a window does not also press a bar button.
        if (_bar.Update(keys, _windows.PointerOwned ? default : pointer) == CommandId.Quests) _window.Toggle();
    }

    public void OnTextInput(char character) { }

    public void Draw(SpriteBatch batch)
    {
        _ui.Theme.DrawNineSlice(batch, "ui.backdrop", new(0, 0, FenvofenGame.LogicalWidth, FenvofenGame.LogicalHeight), Color.White);
        _window.Draw(batch, _flow, true);
        _bar.Draw(batch);
    }

    public void Dispose() => _window.Dispose();
}
