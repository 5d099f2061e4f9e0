/*
 * Sets up a session-backed battle with one size-3 boss and three party units facing different
 * directions, then runs the real BattleScene with fixed input. The constructor enters a battle on
 * the session and feeds its flow load, turn, arena and geometry messages before building
 * BattleScene. Update ignores the real keyboard and pointer, passing a tracker with A held and a
 * pointer parked at one point. Dispose releases the scene before the session.
 */
using System;
using System.Linq;
using ObleFen.Game.Ui;
using ObleFen.Net.Session;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace ObleFen.Game.Scenes;

/// <summary>Developer walkthrough that exercises facings and large Boss occupants.</summary>
public sealed class BattleLargeDemoScene : IScene, IDisposable
{
    private readonly NetSession _session;
    private readonly BattleScene _scene;
    private readonly PointerTracker _hover;

    public BattleLargeDemoScene(UiContext ui)
    {
        _session = new("127.0.0.1", 1199, "http://127.0.0.1:8199");
        // Holds the mouse at (496, 336) with no buttons pressed; every frame reuses this tracker,
        // so hover stays on one spot.
        _hover = new PointerTracker().Next(
            new MouseState(496, 336, 0, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released),
            new(0, 0, FenvofenGame.LogicalWidth, FenvofenGame.LogicalHeight), 1);
        _session.EnterBattle("large-demo", BattleTarget.Shared(1));
        var flow = _session.Battle;
        var slots = new string[70];
        Array.Fill(slots, "");
        // Only the boss passes a size, 3; the party records use the default of 1.
        slots[0] = Record("Spectre Boss", "Spectre Boss", "Computer", 17, 13, 900, 'S', 3);
        slots[13] = Record("Knight", "Aldric", flow.UserName, 15, 10, 100, 'E');
        slots[14] = Record("Priest", "Elara", flow.UserName, 19, 12, 60, 'W');
        slots[15] = Record("Squire", "Rowan", flow.UserName, 17, 14, 80, 'N');
        flow.Handle("BattleQueue", "system.script", "BattleLoad^" + string.Join('|', slots));
        flow.Handle("BattleQueue", "system.script", "Nxt^14:0:1");
        // Drains the queued turn before the arena and geometry messages arrive.
        while (flow.TryAdvance(out _)) { }
        flow.Handle("BattleArenaMap", "system.script", string.Join('`',
            ["large-demo", "", "", "", "", "", "Large mob review", "", "", "", ""]));
        // Every one of the 24 by 34 cells gets the same tile code in one layer.
        var area = Enumerable.Range(0, 24).Select(_ => Enumerable.Repeat("Z17", 34).ToArray()).ToArray();
        flow.Handle("zGeometry", "system.script", System.Text.Json.JsonSerializer.Serialize(new { cols = 34, rows = 24, layers = new[] { area } }));
        flow.Note("Aldric holds the northwest corner; Elara the east and Rowan the south.");
        // Built last so the scene starts from the fully loaded battle.
        _scene = new BattleScene(_session, ui);
    }

    public BattleState State => _session.Battle.State;
    public BattleTargetInfoModel? HoverTarget => _scene.HoverTarget;

    public IScene NextScene() => this;
    public void Update(KeyTracker keys, PointerTracker pointer)
    {
        // Both parameters are ignored in favour of the fixed key state and stored pointer.
        _scene.Update(new KeyTracker().Next(new KeyboardState(Keys.A)), _hover);
    }
    public void OnTextInput(char character) => _scene.OnTextInput(character);
    public void Draw(SpriteBatch batch) => _scene.Draw(batch);

    private static string Record(
        string sprite, string name, string owner, int col, int row, int hp,
        char facing, int size = 1)
    {
        // Cells are converted to pixels here; the record's fields 21 and 22 hold x and y, with
        // facing and size appended as fields 26 and 27.
        var (x, y) = BattleState.PixelOf(col, row);
        return string.Join(':',
        [
            sprite, name, 12, hp, hp, 40, 40, 0, 0, 18, 12, 12, "", "", "", "", "", "",
            "", owner, 10, x, y, "*", "", 10, facing, size
        ]);
    }

    public void Dispose()
    {
        // The scene is disposed before the session it was built on.
        _scene.Dispose();
        _session.Dispose();
    }
}
