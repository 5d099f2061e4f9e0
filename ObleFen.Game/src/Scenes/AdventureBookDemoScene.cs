/*
 * Builds a WorldFlow over a tiny parsed map and seeds it in the constructor with two system.script
 * JSON messages. Each frame it passes keys, pointer and that flow to one AdventureBookPanel, then
 * draws the panel over a full-screen backdrop. Because the messages are handled before the first
 * Update or Draw, the panel's first frame already sees the seeded state. The scene never hands
 * off: NextScene returns itself and text input is ignored.
 */
using ObleFen.Game.Ui;
using ObleFen.Net;
using ObleFen.Net.Session;
using ObleFen.Net.Wire;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ObleFen.Game.Scenes;

/// <summary>Standalone preview: the real panel on a flat backdrop over a seeded flow.</summary>
public sealed class AdventureBookDemoScene : IScene
{
    private readonly UiContext _ui;
    private readonly AdventureBookPanel _panel;
    private readonly WorldFlow _flow;

    private static MapSnapshot DemoMap()
    {
        // Eleven fields joined with backticks for MapFileBlob.Parse; the ninth joins twenty null
        // strings, which string.Join treats as empty, giving nineteen pipes with nothing between
        // them.
        string[] cells = [
            "x1000y1000",
            "", "",
            "L1",
            "", "",
            "Town",
            "||||||||||",
            string.Join('|', new string[20]),
            "",
            ""
        ];
        return MapFileBlob.Parse(string.Join('`', cells));
    }

    public AdventureBookDemoScene(UiContext ui)
    {
        _ui = ui;
        _panel = new AdventureBookPanel(ui);
        _flow = new WorldFlow(ServerWindowCatalog.Registrations, "Hero", "MaleGBod", "Head1", "^Good^", DemoMap(), 400, 128, "", "", "", "");
        _flow.Handle("zHirelings", "system.script", """
            {"hirelings":[
              {"slot":1,"class":"Fighter","name":"Garret","level":9,"xp":40,"xp_needed":200,
               "hp":140,"sp":0,"sp_max":0,
               "effective":{"hp":150,"magic_defense":6,"defense":24,"strength":30,"intelligence":4,"aim":10,"evasion":14}},
              {"slot":2,"class":"Squire","name":"Lyra","level":6,"xp":10,"xp_needed":150,
               "hp":80,"sp":10,"sp_max":18,
               "effective":{"hp":85,"magic_defense":10,"defense":12,"strength":18,"intelligence":22,"aim":19,"evasion":21}},
              {"slot":3,"class":"Cleric","name":"Odo","level":5,"xp":0,"xp_needed":120,
               "hp":70,"sp":16,"sp_max":24,
               "effective":{"hp":72,"magic_defense":16,"defense":9,"strength":8,"intelligence":26,"aim":7,"evasion":9}}
            ]}
            """);
        // Second payload, handled after the first: four entries in slots 1, 2, 4 and 5, leaving
        // slot 3 unused.
        _flow.Handle("zAdventureBook", "system.script", """
            {"hirelings":[
              {"slot":1,"class":"Fighter","name":"Bruno","level":7,"xp":0,"xp_needed":160,
               "hp":110,"sp":0,"sp_max":0,
               "effective":{"hp":118,"magic_defense":5,"defense":20,"strength":26,"intelligence":3,"aim":9,"evasion":12}},
              {"slot":2,"class":"Squire","name":"Kaya","level":4,"xp":0,"xp_needed":100,
               "hp":58,"sp":8,"sp_max":14,
               "effective":{"hp":64,"magic_defense":8,"defense":10,"strength":15,"intelligence":18,"aim":16,"evasion":18}},
              {"slot":4,"class":"Mage","name":"Selene","level":11,"xp":0,"xp_needed":260,
               "hp":66,"sp":30,"sp_max":40,
               "effective":{"hp":70,"magic_defense":22,"defense":7,"strength":5,"intelligence":38,"aim":12,"evasion":11}},
              {"slot":5,"class":"Cleric","name":"Tobin","level":3,"xp":0,"xp_needed":90,
               "hp":48,"sp":14,"sp_max":20,
               "effective":{"hp":50,"magic_defense":14,"defense":8,"strength":6,"intelligence":20,"aim":6,"evasion":8}}
            ]}
            """);
    }

    public IScene? NextScene() => this;
    public void Update(KeyTracker keys, PointerTracker pointer) => _panel.Update(keys, pointer, _flow);
    public void OnTextInput(char character) { }

    public void Draw(SpriteBatch batch)
    {
        // The backdrop covers the whole logical canvas and is drawn first so the panel, drawn
        // next, sits on top of it.
        _ui.Theme.DrawNineSlice(batch, "ui.backdrop", new Rectangle(0, 0, FenvofenGame.LogicalWidth, FenvofenGame.LogicalHeight), Color.White);
        _panel.Draw(batch, _flow);
    }
}
