/*
 * Builds a fixed battle from wire-format fixture messages and runs the battle HUD widgets against
 * it without a server. The constructor loads a world for the party and consumables, feeds a
 * BattleFlow queue, effects, arena and geometry messages, and seeds the log. Each Update
 * recomputes unit-label visibility and lets the chat panel act first; while it is typing, hover is
 * cleared and the other widgets are skipped. Otherwise the turn strip, command menu and hover UI
 * update in that order. Draw paints the backdrop, then an arena pass under the layout transform,
 * then the screen-space HUD.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObleFen.Game.Ui;
using ObleFen.Net.Session;
using ObleFen.Net.Wire;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ObleFen.Game.Scenes;

/// <summary>Developer demo combining a backdrop with the complete battle HUD.</summary>
public sealed class BattleHudDemoScene : IScene
{
    /// <summary>
    /// Used as the owner of the party records, as the flow's user and as the player passed to the
    /// widgets, so all of them refer to the same side.
    /// </summary>
    private const string Player = "Rowan";

    private readonly UiContext _ui;
    private readonly BattleFlow _flow;
    private readonly IReadOnlyList<Hireling> _party;
    private readonly IReadOnlyList<HeldConsumable> _consumables;
    private readonly BattleCommandMenu _commandMenu;
    private readonly BattleTurnStrip _turnStrip;
    private readonly BattleHoverUi _hoverUi;
    private readonly ChatPanel _chat;
    private readonly Func<string, int, int> _measureLabel;
    /// <summary>
    /// The 34 by 24 grid matches the cols and rows sent in the zGeometry fixture.
    /// </summary>
    private readonly BattleHudLayout _layout = new(34, 24, FenvofenGame.LogicalWidth, FenvofenGame.LogicalHeight);
    /// <summary>
    /// Recomputed at the start of every Update and read in Draw to decide which combatants show
    /// their names.
    /// </summary>
    private BattleUnitLabelVisibility _unitLabels;

    public BattleHudDemoScene(UiContext ui)
    {
        _ui = ui;
        var world = MockWorld();
        _party = world.Party;
        _consumables = world.Consumables;
        _flow = MockBattle();
        _commandMenu = new(ui);
        _turnStrip = new(ui);
        _hoverUi = new(ui);
        _chat = new(ui);
        // Captured once so each frame's label-visibility calculation can measure names with the UI
        // font.
        _measureLabel = ui.Font.Measure;
        // Seeds the log with several lines, one of them long and one coloured, so the chat panel
        // has wrapped and tinted battle text from the first frame.
        _flow.Note("Aldric defends.");
        _flow.Note("Elara used Greater Healing on Aldric and healed him for 35. The restorative light spreads across the party.");
        _flow.Chat.Append(ChatTab.Battle, new(1, "Dire Rat attacked Aldric for 12 damage.", null, 0xFF4500));
        _flow.Note("You picked up " + DemoFixtures.Potion.Item + ".");
    }

    /// <summary>
    /// Returns itself, so the demo never hands off to another scene.
    /// </summary>
    public IScene NextScene() => this;

    /// <summary>Current hover metadata.</summary>
    public BattleTargetInfoModel? HoverTarget => _hoverUi.Target;

    /// <summary>Tooltip lines for an effects button under the cursor.</summary>
    public IReadOnlyList<string> EffectTooltip => _hoverUi.EffectTooltip;

    /// <summary>Run the real battle chrome update against the fixture.</summary>
    public void Update(KeyTracker keys, PointerTracker pointer)
    {
        _unitLabels = BattleUnitLabelVisibility.Calculate(_flow.State, 1, _measureLabel, [], [], []);
        // Read before the chat update so the frame on which typing ends also skips the other
        // widgets, not only frames while typing is active.
        bool typingWasActive = _chat.Typing;
        _chat.Update(keys, pointer, _flow.Chat, _layout.ChatBounds);
        if (typingWasActive || _chat.Typing)
        {
            // Clears hover so no target panel or tooltip stays visible while keys go to the chat
            // field.
            _hoverUi.Clear(_flow.State, Player, _layout);
            return;
        }
        // The turn strip and menu update before the hover UI so that their Hovering flags, passed
        // as the last argument, describe the current frame and suppress hover under those widgets.
        _turnStrip.Update(pointer, _flow.State, Player, _layout);
        _commandMenu.Update(pointer, Menu(), _layout);
        _hoverUi.Update(
            pointer, _flow.State, Player, _layout,
            _turnStrip.Hovering || _chat.Hovering || _commandMenu.Hovering);
    }

    /// <summary>Route printable input to the focused fixture chat field.</summary>
    public void OnTextInput(char character) => _chat.OnTextInput(character);

    /// <summary>Draw the mock command board on the backdrop.</summary>
    public void Draw(SpriteBatch batch)
    {
        _ui.Theme.DrawNineSlice(batch, "ui.backdrop", new(0, 0, FenvofenGame.LogicalWidth, FenvofenGame.LogicalHeight), Color.White);

        // Ends the screen-space batch and restarts with the arena transform, so the grid and units
        // below are drawn in arena coordinates.
        batch.End();
        batch.Begin(
            SpriteSortMode.Deferred,
            samplerState: SamplerState.PointClamp,
            transformMatrix: _layout.ArenaTransform);
        var line = Color.White * 0.08f;
        // The loop uses <= so the far edge is closed as well; 34 columns give 35 vertical lines.
        for (int column = 0; column <= _flow.State.Cols; column++)
            _ui.FillWorldRect(batch, new(column * TileLayers.TileSize, 0, 1, _flow.State.Rows * TileLayers.TileSize), line);
        for (int row = 0; row <= _flow.State.Rows; row++)
            _ui.FillWorldRect(batch, new(0, row * TileLayers.TileSize, _flow.State.Cols * TileLayers.TileSize, 1), line);
        if (_flow.State.Active is Combatant actor)
        {
            // Draw positions subtract one from each cell index, as the rectangle below shows.
            var (col, row) = BattleState.CellOf(actor.X, actor.Y);
            foreach (var (targetCol, targetRow) in new[]
            {
                (col - 1, row), (col + 1, row), (col, row - 1), (col, row + 1)
            })
            {
                var target = new Rectangle((targetCol - 1) * TileLayers.TileSize, (targetRow - 1) * TileLayers.TileSize, TileLayers.TileSize, TileLayers.TileSize);
                // A neighbouring cell holding a living mob gets a fill and a strong border; the
                // other neighbours get only a faint outline.
                if (_flow.State.Combatants.Any(c => !c.Dead && c.IsMob && BattleState.CellOf(c.X, c.Y) == (targetCol, targetRow)))
                {
                    _ui.FillWorldRect(batch, target, Color.OrangeRed * 0.2f);
                    _ui.Border(batch, target, Color.OrangeRed * 0.9f, 2);
                }
                else
                {
                    _ui.Border(batch, target, Color.OrangeRed * 0.35f, 2);
                }
            }
        }
        foreach (var combatant in _flow.State.Combatants)
        {
            var (column, row) = BattleState.CellOf(combatant.X, combatant.Y);
            int drawX = (column - 1) * TileLayers.TileSize;
            int drawY = (row - 1) * TileLayers.TileSize;
            // When DrawAnchored returns false, a plain rectangle stands in: red for mobs, blue
            // otherwise.
            if (!_ui.DrawAnchored(batch, combatant.Class + "-F1-S", combatant.X, combatant.Y, Color.White))
                _ui.FillWorldRect(batch, new(drawX + 8, drawY + 6, 16, 22), combatant.IsMob ? Color.IndianRed : Color.CornflowerBlue);
            new BattleUnitLabelLayout(combatant.X, combatant.Y).Draw(
                _ui, batch, combatant, _unitLabels.ShowsName(combatant.Slot));
        }
        // Restores the untransformed batch so the HUD widgets draw in screen space.
        batch.End();
        batch.Begin(samplerState: SamplerState.PointClamp);

        _turnStrip.Draw(batch);
        _hoverUi.Draw(batch, _flow.State, _layout);
        _commandMenu.Draw(batch, Menu());
        _chat.Draw(batch, _flow.Chat, _layout.ChatBounds);
    }

    /// <summary>
    /// Builds a fresh menu on each call, so Update and Draw both read the flow's current state.
    /// </summary>
    private BattleMenu Menu() => new(_flow, _party, _consumables);

    /// <summary>
    /// Builds a 26-field ':'-separated record. Status is field 18, owner 19, x and y 21 and 22, and
    /// magic defence is last.
    /// </summary>
    private static string Rec(
        string cls, string name, int lvl, int hp, int maxHp, int sp, int maxSp,
        int str, int aim, int intel, string owner, int def, int mdef, int x, int y,
        string status) =>
    string.Join(':',
    [
        cls, name, lvl, hp, maxHp, sp, maxSp, 0, 0,
        str, aim, intel, "", "", "", "", "", "", status, owner, def, x, y, "*", "", mdef
    ]);

    private static BattleFlow MockBattle()
    {
        // Unused slots stay empty strings; mobs fill indices 0 to 2 and the party 13 to 17. The
        // effects fixture numbers slots one higher: slot 1 is index 0 and slot 14 is index 13.
        var slots = new string[70];
        Array.Fill(slots, "");
        slots[0] = Rec("Rat", "Dire Rat", 4, 12, 30, 0, 0, 9, 6, 2,
            "Computer", 5, 1, 208, 96, "*Bleed");
        slots[1] = Rec("Rat", "Rat", 4, 30, 30, 0, 0, 9, 6, 2, "Computer", 5, 1, 176, 160, "");
        slots[2] = Rec("Rat", "Rat", 4, 30, 30, 0, 0, 9, 6, 2, "Computer", 5, 1, 144, 224, "");
        slots[13] = Rec("Knight", "Aldric", 12, 70, 100, 20, 40, 18, 10, 6,
            Player, 18, 8, 240, 96, "*Guard");
        slots[14] = Rec("Priest", "Elara", 11, 38, 60, 55, 80, 6, 9, 20,
            Player, 10, 14, 272, 160, "");
        slots[15] = Rec("Ranger", "Tubanu", 12, 86, 93, 30, 30, 12, 15, 6,
            Player, 12, 5, 272, 192, "");
        slots[16] = Rec("Knight", "Hideru", 10, 122, 139, 0, 0, 16, 8, 4,
            Player, 16, 6, 272, 224, "");
        slots[17] = Rec("Priest", "Melira", 10, 50, 56, 0, 0, 5, 8, 18,
            Player, 9, 13, 272, 256, "");
        var flow = new BattleFlow(Player, "x6001y6000", 3);
        // The 70 records are joined with '|' after the BattleLoad^ prefix.
        flow.Handle("BattleQueue", "system.script", "BattleLoad^" + string.Join('|', slots));
        flow.Handle("BattleQueue", "system.script", "Effects^" +
            """
            {"combatants":[
              {"slot":1,"effects":[{"name":"Bleed","category":"debuff","description":"no combat modifier currently applied"}]},
              {"slot":14,"effects":[{"name":"Guard","category":"buff","source":"Aldric","skill":"Taunt","description":"defense and magic defense +15 (damage mitigation; expires at turn start)","parameters":{"mitigation":15},"turns_left":1,"expires_at":"start"}]}]}
            """);
        flow.Handle("BattleQueue", "system.script", "Nxt^14:2:1");
        // Fixture queue ends with Nxt; drain it before loading the arena.
        while (flow.TryAdvance(out _))
        {
        }
        // The arena map message is eleven backtick-separated fields, mostly empty.
        flow.Handle("BattleArenaMap", "system.script", string.Join('`',
            ["arena", "", "", "", "", "", "Arena", "", "", "", ""]));
        // Geometry carries no layers or collision, only the grid size.
        flow.Handle(
            "zGeometry",
            "system.script",
            "{\"cols\":34,\"rows\":24,\"layers\":[],\"collision\":{\"strict\":[]}}");
        return flow;
    }

    private static WorldFlow MockWorld()
    {
        // A minimal map blob with empty fields, enough for WorldFlow to be constructed.
        var map = MapFileBlob.Parse(string.Join('`',
            ["town", "", "", "L1", "", "", "Riverwatch",
            "||||||||||", string.Join('|', new string[20]), "", ""]));
        var world = new WorldFlow(
            ServerWindowCatalog.Registrations, Player, "0", "0", "1", map, 16, 0);
        // Aldric arrives with four skills, one of them locked; Elara has none listed.
        world.Handle("zHirelings", "system.script", """
            {"hirelings":[
              {"slot":1,"class":"Knight","name":"Aldric","level":12,"xp":1500,"xp_needed":2000,
               "hp":70,"sp":20,"sp_max":40,
               "skills":[
                 {"slot":0,"name":"Shield Bash","activation":"active","unlock_level":1,"unlocked":true,"level":8,"tier":3},
                 {"slot":1,"name":"Taunt","activation":"active","unlock_level":5,"unlocked":true,"level":5,"tier":2},
                 {"slot":2,"name":"Cleave","activation":"active","unlock_level":10,"unlocked":true,"level":2,"tier":1},
                 {"slot":3,"name":"Aegis Aura","activation":"aura","unlock_level":20,"unlocked":false,"level":0,"tier":0}
               ]},
              {"slot":2,"class":"Priest","name":"Elara","level":11,"xp":1200,"xp_needed":1800,
               "hp":38,"sp":55,"sp_max":80}
            ]}
            """);
        // The inventory fixture is read from a file and supplies the consumables offered by the
        // command menu.
        world.Handle(
            "zInventory",
            "system.script",
            DemoFixtures.Read("battle-inventory"));
        return world;
    }
}
