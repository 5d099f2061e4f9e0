/*
 * Builds a party HUD and its windows over a mock world assembled from fixtures, giving
 * deterministic offline states. The mode chosen at construction decides which windows open. Update
 * routes input in layers: the WindowManager takes the pointer first, InputDispatcher splits keys
 * between the focused window and chat, and the party panel, command bar and commander readout see
 * input only when chat is not typing. Draw paints the HUD, then the windows in Z order, then the
 * context menu on top.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ObleFen.Game.Ui;
using ObleFen.Net.Session;
using ObleFen.Net.Wire;

namespace ObleFen.Game.Scenes;

/// <summary>Deterministic offline HUD states for visual verification only.</summary>
public sealed class PartyHudDemoScene : IScene
{
    private const string CommanderName = "Rowan";
    private const int ChatBottom = 672;
    /// <summary>
    /// "party" opens all four windows; each other mode opens only the one it names.
    /// </summary>
    public static bool SupportsMode(string mode) => mode is "party" or "inventory" or
        "character" or "hirelingwindow" or "skills";
    private readonly UiContext _ui;
    private readonly WorldFlow _world;
    private readonly PartyPanel _party;
    private readonly CommanderReadout _commander;
    private readonly CommandBarPanel _commandBar;
    private readonly ChatPanel _chat;
    private readonly ContextMenuPanel _contextMenu;
    private readonly CharacterWindow _character;
    private readonly InventoryPanel _inventory;
    private readonly HirelingWindow _hireling;
    private readonly SkillsWindow _skills;
    private readonly WindowManager _windows;

    public PartyHudDemoScene(UiContext ui, string mode = "party")
    {
        // Unknown states fail closed rather than approving an unintended overlay.
        if (!SupportsMode(mode)) throw new ArgumentOutOfRangeException(nameof(mode),
            mode, "Unknown party HUD demo.");
        _ui = ui; _world = MockWorld(); _party = new(ui);
        _commander = new(ui, null); _commandBar = new(ui);
        _chat = new(ui);
        _contextMenu = new(ui);
        _character = new(ui);
        // Preselects inventory entry 5 before the panel wraps the view model.
        var inventory = new InventoryViewModel(_world); inventory.Select(5);
        _inventory = new(ui, inventory, null);
        _hireling = new(ui, _world.HirelingInspection);
        _skills = new(ui, _world.SkillBookExpansion);
        // Only these four windows take part in the manager's focus and Z order. The HUD panels and
        // chat are handled outside it.
        _windows = new([_inventory, _character, _hireling, _skills]);
        if (mode is "party" or "inventory") _inventory.Toggle();
        if (mode is "party" or "hirelingwindow") _hireling.Show(1);
        if (mode is "party" or "character") _character.Toggle();
        if (mode is "party" or "skills") _skills.Toggle();
    }
    public IScene NextScene() => this;
    public bool ChatTyping => _chat.Typing;
    public void DrawWindows(Action<IWindow> drawWindow)
    { foreach (var window in _windows.ZOrder) drawWindow(window); }

    public void Update(KeyTracker keys, PointerTracker pointer)
    {
        // Skills are refreshed from party and books at the top of every frame, before any input is
        // routed.
        _skills.Refresh(_world.Party, _world.Books);
        // While chat is typing, windows receive an empty tracker, so clicks cannot reach them.
        var windowPointer = _chat.Typing ? new PointerTracker() : pointer;
        _windows.Update(windowPointer); _inventory.Update(
            _windows.PointerFor(_inventory, windowPointer), _world);
        // When a window owns the pointer, the HUD panels and chat get an empty tracker, so a click
        // a window took is not seen again by the HUD.
        var hudPointer = _windows.PointerOwned ? new PointerTracker() : pointer;
        var focused = _windows.Focused;
        // Captured before dispatch, so the typing state at the start of the frame steers both
        // dispatch and the return below.
        var chatWasTyping = _chat.Typing;
        // Dispatch gets two callbacks. One feeds keys to the three interactive windows, each told
        // whether it holds focus. The other feeds chat, which reports whether it is still typing.
        // The keys Dispatch returns go on to the command bar.
        keys = InputDispatcher.Dispatch(keys, focused, chatWasTyping,
            windowKeys =>
            {
                _inventory.HandleInput(_windows.PointerFor(_inventory, pointer), windowKeys,
                    ReferenceEquals(focused, _inventory));
                _hireling.Update(_windows.PointerFor(_hireling, pointer),
                    ReferenceEquals(focused, _hireling));
                _skills.Update(_windows.PointerFor(_skills, pointer), windowKeys,
                    ReferenceEquals(focused, _skills));
            },
            chatKeys =>
            {
                _chat.Update(chatKeys, hudPointer, _world.Chat, ChatBottom);
                return _chat.Typing;
            });
        // Returns if chat was typing at the start of the frame or is typing now. Keys that open or
        // close chat therefore never also reach the party panel, command bar or commander.
        if (chatWasTyping || _chat.Typing) return;
        // Selecting a hireling in the party panel opens the hireling window on that hireling's
        // slot.
        if (_party.Update(hudPointer, _world, out var selectedHireling) &&
            selectedHireling is { } hireling) _hireling.Show(hireling.Slot);
        _commandBar.Update(keys, hudPointer);
        _commander.Update(hudPointer, CommanderName, _world);
    }
    public void OnTextInput(char character) => _chat.OnTextInput(character);
    public void Draw(SpriteBatch batch)
    {
        _ui.Theme.DrawNineSlice(batch, "ui.backdrop", new Rectangle(0, 0,
            FenvofenGame.LogicalWidth, FenvofenGame.LogicalHeight), Color.White);
        _party.Draw(batch, _world);
        _commander.Draw(batch);
        _commandBar.Draw(batch);
        _chat.Draw(batch, _world.Chat, ChatBottom);
        // Windows draw in manager Z order. Each is matched by reference to call its own Draw
        // overload; the character window receives Boot, the world's gold and fixed extra values.
        DrawWindows(window =>
        {
            if (ReferenceEquals(window, _inventory)) _inventory.Draw(batch);
            else if (ReferenceEquals(window, _character))
                _character.Draw(batch, Boot, _world.Gold, 0, "None");
            else if (ReferenceEquals(window, _hireling)) _hireling.Draw(batch);
            else if (ReferenceEquals(window, _skills)) _skills.Draw(batch);
        });
        // Drawn last, so the context menu overlays every window.
        _contextMenu.Draw(batch);
    }

    private static WorldFlow MockWorld()
    {
        // The map items are joined with the same separator value that MailboxDemoScene writes as
        // 96, here given as a char literal.
        const int separator = '\u0060';
        string[] mapItems =
        [
            "town", "", "", "L1", "", "", "Riverwatch",
            "||||||||||", string.Join('|', new string[20]), "", ""
        ];
        var world = new WorldFlow(ServerWindowCatalog.Registrations,
            CommanderName, "0", "0", "1",
            MapFileBlob.Parse(string.Join((char)separator, mapItems)),
            16, 0, "", "", "", "");
        // Replies are fed in order: roster, inventory, bags, three item inspections and currency,
        // then chat-style lines under several message names. The world thus holds party, items,
        // gold and chat history before the first frame.
        world.Handle("zHirelings", "system.script", DemoFixtures.Read("party-roster"));
        world.Handle("zInventory", "system.script", DemoFixtures.Read("party-inventory"));
        world.Handle("zBags", "system.script", DemoFixtures.Read("party-bags"));
        world.Handle("zItemInfo", "system.script", DemoFixtures.Read("potion-inspection"));
        world.Handle("zItemInfo", "system.script", DemoFixtures.Read("armor-inspection"));
        world.Handle("zItemInfo", "system.script", DemoFixtures.Read("helm-inspection"));
        world.Handle("zCurrency", "system.script", """{"cash":0,"gold":1372}""");
        world.Handle("sqa", "system.script", "* Welcome to Riverwatch.");
        world.Handle("Broadcast", "system.script", "255<Bram says \"ready when you are\"");
        world.Handle("Broadcast", "system.script", "133<> Elara tells you \"heal me!\"");
        world.Handle("Broadcast", "system.script", "1<* You tell Elara \"on it\"");
        world.Handle("Broadcast", "system.script", "211<Warden broadcasts \"server restart in 5m\"");
        world.Handle("GLDCHT", "system.script", "*** Aldric joined the guild!");
        return world;
    }

    /// <summary>
    /// Boot's map "town" and the values 16 and 0 match the arguments MockWorld passes to WorldFlow.
    /// </summary>
    private static readonly CharacterBoot Boot = new(CommanderName, "MaleGBod", "Head1",
        "town", 16, 0, 0, 0, 0, 0, 0, 0);
}
