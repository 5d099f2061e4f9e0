/*
 * Sets up a WorldScene over a hand-built world to show the personal-hireling overlay offline. The
 * constructor seeds the session's flow and a WorldFlow with a player and another character.
 * Depending on mode, it also sends zPhase replies listing a hireling and a rat. Update ignores the
 * real pointer and always passes a fixed hover tracker placed above the hireling. Dispose releases
 * the scene before the session it was built on.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using ObleFen.Game.Ui;
using ObleFen.Net.Session;
using ObleFen.Net.Wire;

namespace ObleFen.Game.Scenes;

/// <summary>Drives the personal-hireling overlay path offline.</summary>
public sealed class PersonalHirelingDemoScene : IScene, IDisposable
{
    /// <summary>
    /// Created with loopback endpoints. It is owned by this scene and disposed in Dispose after the
    /// WorldScene that uses it.
    /// </summary>
    private readonly NetSession _session = new("127.0.0.1", 1199, "http://127.0.0.1:8199");
    private readonly WorldScene _scene;
    private readonly PointerTracker _hover;

    public PersonalHirelingDemoScene(UiContext ui, string mode)
    {
        _session.Flow.Handle("Server Response", "!!!Hero::MaleGBod-Head1:x5y5-x400y256:20/20#10/10#0/30");
        const int separator = '\u0060';
        string[] items = ["x5y5", "", "", "", "", "", "Personal hireling check",
            "Rat:144:128:40:40" + new string('|', 12), "", "", ""];
        var map = MapFileBlob.Parse(string.Join((char)separator, items));
        var world = new WorldFlow(ServerWindowCatalog.Registrations, "Hero", "MaleGBod", "Head1",
            "^Good^", map, 400, 256, "", $"Squire:{(120 << 2) | 0}:{(72 << 2) | 0}:50:50" + new string('|', 12), "", "");
        world.Handle("ImHere", "Vera", "FemaleGBod:432:320:Head2:S:NONE:NONE:FemaleGBod:NONE:NONE:::::^Good^");
        // "hireling-far" places the hireling at v 352; every other mode uses 288.
        var hirelingTileY = mode == "hireling-far" ? 352 : 288;
        // "hireling-observer" sends no phase, so no hireling entity is listed. "hireling-retired"
        // sends this phase and then a second one holding only the rat.
        if (mode != "hireling-observer")
            world.Handle("zPhase", "system.script",
                $"{{\"map\":\"x5y5\",\"entities\":[\n {{\"id\":\"q:companion:1\",\"kind\":\"hireling\",\"name\":\"Priest\",\"h\":400,\"v\":{hirelingTileY},\"hp\":23,\"hp_max\":50}},\n" +
                " {\"id\":\"q:rat\",\"kind\":\"mob\",\"name\":\"Rat\",\"h\":336,\"v\":288,\"hp\":40,\"hp_max\":40}]}");
        if (mode == "hireling-retired")
            world.Handle("zPhase", "system.script",
                """{"map":"x5y5","entities":[{"id":"q:rat","kind":"mob","name":"Rat","h":336,"v":288}]}""");
        _scene = new(_session, ui, world);
        // The hover sits 50 above the hireling's v with every button released: at 400,238 for v
        // 288, and at 400,302 for v 352. It is built once and reused on every frame.
        _hover = new PointerTracker().Next(new MouseState(400, hirelingTileY - 50, 0,
            ButtonState.Released, ButtonState.Released, ButtonState.Released,
            ButtonState.Released, ButtonState.Released), new(0, 0, FenvofenGame.LogicalWidth, FenvofenGame.LogicalHeight), 1);
    }

    public IScene NextScene() => this;
    public void Update(KeyTracker keys, PointerTracker pointer) => _scene.Update(keys, _hover);
    public void OnTextInput(char character) => _scene.OnTextInput(character);
    public void Draw(Microsoft.Xna.Framework.Graphics.SpriteBatch batch) => _scene.Draw(batch);
    public void Dispose() { _scene.Dispose(); _session.Dispose(); }
}
