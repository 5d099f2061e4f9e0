/*
 * Runs the walk-around part of the game. Each Update copies the server-fed WorldFlow state into a
 * private Arch world: the player's own position, peers, mobs, hirelings and personal entities. It
 * then advances local walk steps and passes input in priority order through the system menu,
 * dialogue, floating panels, windows, chat, the HUD, and last world clicks and movement keys. Draw
 * reads that world plus WorldFlow to paint tile layers, a Y-sorted sprite pass, canopy, labels,
 * HUD and windows in a fixed order. Requests leave through NetSession.Send/SendAll, and NextScene
 * picks login, battle or a fresh scene when the map id changes.
 */
using Arch.Core;
using Arch.Core.Extensions;
using ObleFen.Game.Assets;
using ObleFen.Game.Ui;
using ObleFen.Game.WorldSim;
using ObleFen.Net.Session;
using ObleFen.Net.Wire;
using ObleFen.Net.Workbench;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using Position = ObleFen.Game.WorldSim.Position;

namespace ObleFen.Game.Scenes;

/// <summary>The walk-around scene. Everything the player sees in the world
/// paints from the Arch world: it is updated here (movement intent, the sprite
/// walk cycle, peer and mob placement) and <see cref="Draw"/> paints its
/// snapshot, so the sim never mutates mid-paint.</summary>
public sealed class WorldScene : IScene, IDisposable
{
    // The older 544x384 footprint remains only as a fallback; [MAP] COLS/ROWS
    // drives normal drawing, clicks, collision, hover, and movement.
    private const int TileSize = 32;
    private const int LegacyColumns = 17;
    private const int LegacyRows = 12;
    /// <summary>
    /// Uses the map geometry's column count when it is positive, otherwise 17. For example, Cols 20
    /// gives a 640-pixel-wide play area, and Cols 0 or no geometry gives 17 × 32 = 544. Rows below
    /// follows the same rule, falling back to 12 rows (384 pixels).
    /// </summary>
    private int Columns => _flow.Geometry is { Cols: > 0 } geometry ? geometry.Cols : LegacyColumns;
    private int Rows => _flow.Geometry is { Rows: > 0 } geometry ? geometry.Rows : LegacyRows;

    /// <summary>
    /// Indexes into _tileLayers. The numbers are not the paint order: Draw paints Base, then Wash,
    /// then Detail under the sprites, and Canopy only after the sorted world pass.
    /// </summary>
    private const int BaseLayer = 0, DetailLayer = 1, CanopyLayer = 2, WashLayer = 3;
    private const float WashAlpha = 0.31f; // hex 4F / 255
    /// <summary>
    /// Four lists, one per layer index, each holding a sprite key and pixel position.
    /// EmptyTileLayers keeps every index valid when the flow has no render geometry.
    /// </summary>
    private List<IReadOnlyList<(string Name, int X, int Y)>> _tileLayers = EmptyTileLayers();

    /// <summary>
    /// Anchor limits for a movement target. X sits on a tile's horizontal centre (16 for column 0)
    /// and Y on a tile's top edge. With 17 columns, MaxAnchorX = 16 + 16 × 32 = 528; with 12 rows,
    /// MaxAnchorY = 11 × 32 = 352. A step outside these limits becomes an edge exit instead of a
    /// walk.
    /// </summary>
    private const int MinAnchorX = TileSize / 2, MinAnchorY = 0;
    private int MaxAnchorX => MinAnchorX + (Columns - 1) * TileSize;
    private int MaxAnchorY => (Rows - 1) * TileSize;

    private readonly NetSession _session;
    private readonly ObleFen.Net.Session.WorldFlow _flow;
    private readonly ObleFen.Game.Ui.UiContext _ui;
    private readonly IReadOnlyDictionary<string, WindowPos> _defaultWindowLayout;
    private readonly World _world;
    private readonly string _mapId;
    /// <summary>
    /// The geometry the tile layers were last built from. UpdateWorld compares it by reference with
    /// the flow's RenderGeometry and rebuilds the layers when the two differ, so a new object with
    /// equal contents still triggers a rebuild.
    /// </summary>
    private MapGeometry? _renderGeometry;

    /// <summary>
    /// Set by UpdateNpcHover and cleared on each non-battle world update before hover testing.
    /// DrawNpcButtons and the world overlay read it to show that NPC's service buttons.
    /// </summary>
    private MapNpc? _npcHover; // station hovered through the previous update's buttons
    private bool _npcServiceEnabled; // adjacency to the hovered service station

    private readonly PersonalOverlaySystem _personalOverlay;
    private readonly BattleClashSystem _battleClashes;

    private readonly Entity _self;
    // Self-avatar version last applied from WorldFlow, to detect a server snap
    // vs our own deferred local step.
    private long _selfPositionVersion;
    /// <summary>
    /// Set once an edge, object or tile exit has been sent. While it is set, movement and world
    /// clicks are ignored. It clears on a position snap that is not waiting for geometry, on the
    /// geometry-wait timeout, or after TransitionTimeoutTicks updates.
    /// </summary>
    private bool _exitPending;
    /// <summary>
    /// Limit, counted in world updates, shared by the geometry wait and the pending-exit wait. Past
    /// it, the scene stops waiting and accepts movement again.
    /// </summary>
    const int TransitionTimeoutTicks = 90;
    /// <summary>
    /// Counts consecutive updates spent awaiting geometry. It resets to zero as soon as the flow
    /// stops awaiting.
    /// </summary>
    private int _geometryWaitTicks;
    private int _exitTicks;

    /// <summary>
    /// Cleared every world update and filled again by the hover pass, so the hire button shows only
    /// while a candidate is hovered in the current update.
    /// </summary>
    private readonly HireHover _hireHover = new();

    private readonly MobHover _mobHover = new();
    /// <summary>
    /// Mob entities keyed by the server's mob slot. SyncMobs keeps one entity per present slot and
    /// destroys the rest.
    /// </summary>
    private readonly Dictionary<int, Entity> _mobEntities = [];
    /// <summary>
    /// Peer avatar entities keyed by exact (ordinal) player name. SyncPeers creates, updates and
    /// destroys them to match _flow.Peers.
    /// </summary>
    private readonly Dictionary<string, Entity> _peerEntities = new(StringComparer.Ordinal);

    private readonly InventoryPanel _inventory;
    /// <summary>
    /// The inventory's open state at the previous check. It lets RequestInventoryBagsOnOpen send a
    /// bag view once per opening instead of every update.
    /// </summary>
    private bool _inventoryWasOpen;
    /// <summary>
    /// Tracks item-info requests so RequestItemInfo sends something only when Request returns a
    /// message.
    /// </summary>
    private readonly ItemInfoRequests _inventoryInfoRequests;

    /// <summary>Sprite keys the atlas could not resolve, refreshed whenever the
    /// tile layers or the mob table change.</summary>
    private List<string> _missingKeys = [];
    private readonly CharacterWindow _character;
    private readonly HirelingWindow _hireling;
    private readonly SkillsWindow _skills;
    private readonly CraftWindow _craft;
    private readonly IServerWindow[] _serverWindows;
    private readonly JournalWindow _journal;
    private readonly MapWindow _map;
    private readonly WorldNotice _notice;
    private readonly WindowManager _windows;

    private readonly ChatPanel _chat;
    private readonly DialogueBox _dialogue;
    /// <summary>
    /// Counts updates while a battle exists but has not been received. Past 45, the battle is
    /// aborted and the count restarts.
    /// </summary>
    private int _battleGrace;
    /// <summary>
    /// Increments once per world update, including while a battle is pending. It drives walk, idle
    /// and NPC animation frames and the hover readouts.
    /// </summary>
    private int _animTick;

    private readonly ShopPanel _shop;
    private readonly MailboxPanel _mailbox;
    private readonly AdventureBookPanel _adventureBook;
    private readonly PartyPanel _party;
    private readonly CommanderReadout _commander;
    private readonly SettingsWindow _settings;
    private readonly SystemMenuPanel _systemMenu;
    private readonly CommandBarPanel _commandBar;
    private readonly ContextMenuPanel _contextMenu;
    private readonly ItemDragController _drag;
    private readonly ItemArtWarmer _itemArt;

    /// <summary>
    /// Sprite names already handed to the atlas, one set per kind. HashSet.Add returning false lets
    /// the Warm* helpers skip repeats.
    /// </summary>
    private readonly HashSet<string> _warmedMobs = new(StringComparer.Ordinal);
    private readonly HashSet<string> _warmedStandingSprites = new(StringComparer.Ordinal);
    private readonly HashSet<string> _warmedBlockerSprites = new(StringComparer.Ordinal);
    private readonly HashSet<string> _warmedNpcSprites = new(StringComparer.Ordinal);

    /// <summary>
    /// Service buttons are 64 × 18 and stack upward every 22 pixels, which leaves a 4-pixel gap
    /// between buttons.
    /// </summary>
    private const int ServiceButtonW = 64, ServiceButtonH = 18, ServiceButtonStride = 22;

    /// <summary>
    /// Body frame sequence while walking, indexed by Walk.Tick / 4 mod 4. Ticks 0–3 show frame 2,
    /// 4–7 frame 1, 8–11 frame 3 and 12–15 frame 1. An avatar standing still uses frame 1.
    /// </summary>
    private static readonly int[] WalkFrames = [2, 1, 3, 1];
    /// <summary>
    /// Avatars include both the player's own figure and peers; AvatarMarker.IsSelf tells them
    /// apart. Blockers must also carry Facing to match BlockersQuery.
    /// </summary>
    private static readonly QueryDescription AvatarsQuery = new QueryDescription().WithAll<Position, AvatarMarker, Facing>();
    private static readonly QueryDescription BlockersQuery = new QueryDescription().WithAll<Position, BlockerMarker, Facing>();
    private static readonly QueryDescription MobsQuery = new QueryDescription().WithAll<Position, MobMarker>();
    private static readonly QueryDescription PersonalHirelingsQuery = new QueryDescription().WithAll<Position, GroundHirelingMarker>();

    /// <summary>
    /// Requires an in-world session: a null session.World throws InvalidOperationException before
    /// any scene state is built.
    /// </summary>
    public WorldScene(NetSession session, UiContext ui)
        : this(session, ui, session.World
            ?? throw new InvalidOperationException("WorldScene needs an in-world session."))
    {
    }

    /// <summary>
    /// The build order matters. The Arch world exists before the systems that use it. The self
    /// entity and the tile layers come before WarmSala runs inside RefreshTileLayers. Windows exist
    /// before the layout is restored. The drag controller comes after the panels it links. The
    /// first sync runs last, so the first Draw already has entities.
    /// </summary>
    internal WorldScene(NetSession session, UiContext ui, ObleFen.Net.Session.WorldFlow flow)
    {
        _session = session;
        _flow = flow;
        _inventoryInfoRequests = new ItemInfoRequests(flow);
        _ui = ui;
        _world = World.Create();
        _personalOverlay = new PersonalOverlaySystem(_world);
        _battleClashes = new BattleClashSystem(_world);
        // Loads the battle clash sprites up front, because BattleClashSystem draws them from the
        // sorted pass.
        _ui.Atlas?.Warm(BattleClashSystem.SpriteKeys, []);
        _mapId = _flow.Map.MapId;
        // Starts from the flow's current version, so SyncSelfPosition does not treat the starting
        // position as a server snap.
        _selfPositionVersion = _flow.SelfPositionVersion;
        // The session must already hold the character boot. Its name, body and head become the
        // avatar marker with IsSelf set, and SyncSelfPosition later moves this entity.
        CharacterBoot boot = session.Flow.Character!;
        _self = _world.Create(
            new Position(_flow.SelfX, _flow.SelfY),
            new AvatarMarker(boot.Name, boot.Body, boot.Head, true),
            new Facing(_flow.SelfDir));
        // Builds the tile layers and fills _missingKeys through WarmSala for the starting map.
        RefreshTileLayers(_flow.RenderGeometry);
        _chat = new ChatPanel(ui);
        _dialogue = new DialogueBox(ui);
        _inventory = new InventoryPanel(ui, new InventoryViewModel(flow));
        _character = new CharacterWindow(ui);
        _hireling = new HirelingWindow(ui, _flow.HirelingInspection);
        _skills = new SkillsWindow(ui, _flow.SkillBookExpansion);
        _craft = new CraftWindow(ui, flow.CraftPreferences);
        _serverWindows = ServerWindowCatalog.Create(ui, flow);
        _journal = new JournalWindow(ui, flow.Journal);
        _map = new MapWindow(ui);
        _settings = new SettingsWindow(ui);
        _systemMenu = new SystemMenuPanel(ui);
        _notice = new WorldNotice(_ui);
        // Only these ordinary windows go through WindowManager for focus, z-order and pointer
        // translation. The shop, mailbox, adventure book, party, commander, command bar and
        // context menu are routed and drawn separately.
        _windows = new WindowManager(
            [_inventory, _character, _hireling, _skills, _craft, .. _serverWindows, _map, _journal, _settings]);
        // The default layout is captured before the saved positions are applied. SetWindows later
        // receives both, and RestoreWindows fits the saved positions to the current window sizes
        // and the logical screen size.
        _defaultWindowLayout = _windows.Layout();
        _windows.Apply(ui.Settings.RestoreWindows(_defaultWindowLayout, _windows.Sizes(), FenvofenGame.LogicalWidth, FenvofenGame.LogicalHeight));
        _shop = new ShopPanel(ui, null);
        _mailbox = new MailboxPanel(ui);
        _adventureBook = new AdventureBookPanel(ui, null);
        _party = new PartyPanel(ui);
        _commander = new CommanderReadout(ui, null);
        _commandBar = new CommandBarPanel(ui);
        _contextMenu = new ContextMenuPanel(ui);
        _drag = new ItemDragController(ui, _flow, _session.Send, _windows, _inventory, _hireling,
            _mailbox, _inventoryInfoRequests);
        _itemArt = new ItemArtWarmer(ui, _flow, _session.Send, null);
        // Builds the first set of clash, peer, mob, hireling and personal entities, so the scene
        // draws correctly before its first Update.
        _battleClashes.Sync(_flow);
        SyncPeers();
        SyncMobs();
        SyncGroundHirelings();
        SyncPersonalEntities();
    }

    /// <summary>
    /// Checks in priority order. Sign-out returns to login, a received battle opens the battle
    /// scene, and a world whose map id differs from this scene's gets a new WorldScene. Otherwise
    /// the scene stays current.
    /// </summary>
    public IScene NextScene()
    {
        if (_session.SignedOut) return new LoginScene(_session, _ui, null);
        if (_session.Battle is { Received: true }) return new BattleScene(_session, _ui, null);
        return _session.World is { } world && world.Map.MapId != _mapId
            ? new WorldScene(_session, _ui)
            : this;
    }

    public bool ChatTyping => _chat.Typing;

    public BasicInfoPlateModel CommanderInfo => _commander.Model;

    public IReadOnlyList<string> InventoryDetails => _inventory.DetailLines;

    public IReadOnlyList<string> MissingSpriteKeys => _missingKeys;

    /// <summary>
    /// Shows "None" when there is no crafting data or the profession string is empty.
    /// </summary>
    public string CharacterProfession =>
        _flow.Crafting?.Profession is { Length: > 0 } profession ? profession : "None";

    /// <summary>
    /// Per-frame entry point. The system menu gets the first look at input, then window state is
    /// reset, then UpdateWorld handles the world and most input. Crafting refresh, server-window
    /// sync and chat refresh run after it.
    /// </summary>
    public void Update(KeyTracker keys, PointerTracker pointer)
    {
        if (_session.SignedOut) return;
        if (_systemMenu.Open)
        {
            switch (_systemMenu.Update(keys, pointer, _session.Battle is not null))
            {
                case SystemMenuAction.Settings:
                    // Opens settings from the menu without closing an already open settings
                    // window, since Toggle would.
                    if (!_settings.Open) _settings.Toggle();
                    break;
                case SystemMenuAction.Logout:
                    _session.SignOut();
                    break;
            }
            // Logout from the menu ends this update at once, so nothing is sent on a signed-out
            // session.
            if (_session.SignedOut) return;
            // The open menu swallows all other input.
            keys = default;
            pointer = default;
        }
        // Puts the inventory back where it belongs unless the mailbox is composing. During
        // composing, UpdateFocusedInput may have moved it aside temporarily.
        if (_flow.Inbox is null || !_mailbox.IsComposing) _windows.RestorePosition(_inventory);
        // Hover states are wiped before this update's hover tests, so a tooltip or highlight from
        // a previous frame cannot linger.
        _windows.ClearHover();
        _mailbox.ClearHover();
        _shop.ClearHover();
        _adventureBook.ClearHover();
        _skills.Refresh(_flow.Party, _flow.Books);
        _craft.Refresh(_flow);
        UpdateWorld(keys, pointer);
        // Repeated after UpdateWorld, so a session that ended during it sends no craft refresh or
        // window intents.
        if (_session.SignedOut) return;
        // A refresh request from the craft window refreshes it locally from the flow and also asks
        // the server for fresh craft data.
        if (_craft.TakeRefreshRequest())
        {
            _craft.Refresh(_flow);
            _session.Send(WorldFlow.BuildCraftRefresh());
        }
        SynchronizeServerWindows();
        _chat.Refresh(_flow.Chat);
    }

    /// <summary>
    /// World step in this order: geometry and self snap, notice, geometry timeout, then entity sync
    /// and walks, then dialogue. A pending battle stops here. Otherwise input flows to windows,
    /// HUD, chat and world actions, and movement comes last.
    /// </summary>
    private void UpdateWorld(KeyTracker keys, PointerTracker pointer)
    {
        if (!ReferenceEquals(_renderGeometry, _flow.RenderGeometry)) RefreshTileLayers(_flow.RenderGeometry);
        SyncSelfPosition();
        _notice.Update(_flow.Notice);
        // An expired notice is dismissed on the flow as well, so it does not come back on the next
        // update.
        if (_notice.Expired) _flow.DismissNotice();
        // Counts only while geometry is awaited. Past 90 updates, the wait is expired on the flow
        // and any pending exit is dropped, so the player can move again.
        if (_flow.AwaitingGeometry && ++_geometryWaitTicks > TransitionTimeoutTicks)
        {
            _flow.ExpireGeometryWait();
            _exitPending = false;
            _exitTicks = 0;
        }
        if (!_flow.AwaitingGeometry) _geometryWaitTicks = 0;

        // Entities are synced before AdvanceWalks, so the walk step and the dialogue see this
        // update's server state.
        _animTick++;
        _battleClashes.Sync(_flow);
        SyncPeers();
        SyncMobs();
        SyncGroundHirelings();
        SyncPersonalEntities();
        _hireHover.Clear();
        AdvanceWalks();
        // The dialogue receives keys and pointer even when a battle is pending. Its open state is
        // used below to swallow world input.
        bool dialogueOpen = _dialogue.Update(_flow, keys, pointer);

        // While a battle request is outstanding, the inventory is updated without input and the
        // world ignores the player. When no battle has been received within 46 updates, the battle
        // is aborted.
        if (_session.Battle is { } battle)
        {
            _inventory.Update(default, _flow);
            if (battle.Received) return;
            if (++_battleGrace > 45)
            {
                _session.AbortBattle();
                _battleGrace = 0;
            }
            return;
        }
        _battleGrace = 0;
        // Cleared before hover testing, so the NPC service buttons disappear unless the pointer is
        // over an NPC in this update.
        _npcHover = null;
        SynchronizeServerWindows();
        _itemArt.Warm(_journal.Open);
        WarmParty();
        RequestInventoryBagsOnOpen();
        // With a dialogue open, the inventory is still updated without input and all further
        // world, window and chat input is skipped.
        if (dialogueOpen)
        {
            _inventory.Update(default, _flow);
            return;
        }

        // Pressing west or east while an adventure box is shown, with no shop open and no chat
        // typing, dismisses the box.
        if (!_chat.Typing && _flow.ShopView is null && _flow.Box is not null &&
            (_ui.Settings.Keybinds.Down("world.move.west", keys, false) ||
             _ui.Settings.Keybinds.Down("world.move.east", keys, false)))
            _flow.DismissBox();

        // An open shop, inbox or box counts as a panel. Windows get no pointer then, unless the
        // mailbox is composing, and also none while the context menu is open or chat is being
        // typed.
        bool panelOpen = _flow.ShopView is not null || _flow.Inbox is not null || _flow.Box is not null;
        bool menuOpen = _contextMenu.IsOpen;
        bool composing = _flow.Inbox is not null && _mailbox.IsComposing;
        PointerTracker windowPointer = (panelOpen && !composing) || menuOpen || _chat.Typing
            ? default
            : pointer;
        // When the window manager reports a change, the new layout is saved against the default
        // layout.
        if (_windows.Update(windowPointer, composing ? _mailbox.Bounds : null))
            _ui.Settings.SetWindows(_windows.Layout(), _defaultWindowLayout);

        // With the context menu open and nothing else blocking, the inventory still sees the
        // pointer for hover but gets its clicks stripped by WithoutActions.
        PointerTracker inventoryPointer = menuOpen && !panelOpen && !_chat.Typing
            ? pointer.WithoutActions()
            : windowPointer;
        // While composing, a pointer inside the mailbox gives the inventory no pointer at all.
        // Otherwise it gets the pointer translated into its own frame.
        _inventory.Update(composing && _mailbox.Bounds.Contains(pointer.X, pointer.Y)
            ? default
            : _windows.PointerFor(_inventory, inventoryPointer), _flow);

        // A window that owns the pointer, for example during a drag, hides it from the HUD
        // elements.
        PointerTracker hudPointer = _windows.PointerOwned ? default : pointer;
        // The commander's hover result later stops right-clicks and world clicks from passing
        // through the readout.
        bool commanderHovered = _commander.Update(hudPointer, _session.Flow.Character?.Name ?? "", _flow);
        IKeyboardTarget? focused = FocusedInput;
        bool wasTyping = _chat.Typing;
        // If chat is active while the adventure book is shown, the book is updated with no input
        // so it keeps its state without taking typed keys.
        if (wasTyping && _flow.Box is not null) _adventureBook.Update(default, default, _flow);

        // Keys go either to the focused input's handler or to chat, and the returned value
        // replaces keys for the rest of this update. The chat callback reports whether chat is
        // still typing.
        keys = InputDispatcher.Dispatch(keys, focused, wasTyping,
            windowKeys => UpdateFocusedInput(windowKeys, pointer, focused),
            chatKeys =>
            {
                // A focused server window that consumes world keys also keeps those keys out of
                // chat.
                if (focused is IServerWindow chatWindow && chatWindow.ConsumesWorldKeys(pointer, _chat.Typing))
                    chatKeys = default;
                _session.SendAll(_chat.Update(chatKeys, hudPointer, _flow.Chat, 762));
                return _chat.Typing;
            });
        // World actions stop here if the session ended, chat was or is now active, or a panel is
        // open.
        if (_session.SignedOut || wasTyping || _chat.Typing || panelOpen) return;

        if (!menuOpen)
        {
            bool overWindow = _windows.PointerOwned || _windows.IsOver(pointer.X, pointer.Y);
            // A right-click opens the context menu only away from windows and the commander
            // readout.
            if (pointer.RightClicked && !overWindow && !commanderHovered) TryOpenContextMenu(pointer);
            switch (_commandBar.Update(keys, hudPointer))
            {
                case CommandId.Settings:
                    // A click on the command bar's settings button opens the system menu anchored
                    // to it and ends the update. The same command from a key toggles the settings
                    // window instead.
                    if (pointer.Clicked && CommandBarPanel.SettingsBounds.Contains(pointer.X, pointer.Y))
                    {
                        _systemMenu.Toggle(CommandBarPanel.SettingsBounds);
                        return;
                    }
                    _settings.Toggle();
                    break;
                case CommandId.Inventory:
                    _inventory.Toggle();
                    break;
                case CommandId.Character:
                    _character.Toggle();
                    break;
                case CommandId.Skills:
                    _skills.Toggle();
                    break;
                case CommandId.Craft:
                    _craft.Toggle();
                    break;
                case CommandId.Map:
                    _map.Toggle();
                    break;
                case CommandId.Quests:
                    _journal.Toggle();
                    break;
            }
            if (_ui.Settings.Keybinds.Pressed("global.debug", keys, false)) DebugState.Toggle();

            Hireling? partyHit = null;
            // The party strip is tested only when no window is under the pointer. A hit member is
            // shown in the hireling window after the hover chain.
            bool partyHovered = !overWindow && _party.Update(pointer, _flow, out partyHit);
            // One action per update, in priority order: a hire intent, then an NPC service intent,
            // then a bench press, then a plain world click. Mob hover runs only when no hire
            // candidate or NPC is hovered.
            if (!overWindow && !partyHovered && !commanderHovered && !_commandBar.Hovering && !_chat.Hovering)
            {
                if (_hireHover.Update(_flow, pointer) is { } hire)
                    _session.Send(hire);
                else if (_hireHover.Candidate is null && UpdateNpcHover(pointer) is { } service)
                    _session.Send(service);
                else if (_hireHover.Candidate is null && _npcHover is null && !UpdateBenchHover(pointer))
                    HandleClick(pointer);
                if (_hireHover.Candidate is null && _npcHover is null)
                    _mobHover.Update(_flow, pointer, _animTick);
            }
            if (partyHit is not null) _hireling.Show(partyHit.Slot);
        }
        RequestHoveredItemInfo();

        // A pending exit that gets no answer within 90 updates is dropped, so movement is unlocked
        // again.
        if (_exitPending && ++_exitTicks > TransitionTimeoutTicks)
        {
            _exitPending = false;
            _exitTicks = 0;
        }
        // At most one step is in flight. Movement and engage wait for the current walk, a pending
        // exit and any geometry wait, and are ignored while settings has focus.
        if (focused == _settings || _world.Has<Walk>(_self) || _exitPending || _flow.AwaitingGeometry) return;
        if (focused is IServerWindow serverWindow && serverWindow.ConsumesWorldKeys(pointer, _chat.Typing)) return;

        // Engage looks at the tile one step ahead of the avatar's anchor in its facing direction.
        // It starts a battle only if the interactions report a battle target there, and consumes
        // the update either way.
        if (!menuOpen && _ui.Settings.Keybinds.Pressed("world.engage", keys, false))
        {
            Position current = _world.Get<Position>(_self);
            var (faceX, faceY) = Delta(_world.Get<Facing>(_self).Dir);
            var (targetX, targetY) = WorldAnchor.TileOf(current.X + faceX * TileSize, current.Y + faceY * TileSize);
            if (_flow.Interactions.BattleTargetAt(targetX, targetY) is { } target)
                _session.EnterBattle(_mapId, target);
            return;
        }

        // When several movement keys are held, west wins over east, east over north, and north
        // over south.
        char dir = _ui.Settings.Keybinds.Down("world.move.west", keys, false) ? 'W'
            : _ui.Settings.Keybinds.Down("world.move.east", keys, false) ? 'E'
            : _ui.Settings.Keybinds.Down("world.move.north", keys, false) ? 'N'
            : _ui.Settings.Keybinds.Down("world.move.south", keys, false) ? 'S'
            : '\0';
        if (dir == '\0') return;

        // The facing is set before any checks, so a blocked or edge step still turns the avatar.
        ref Position pos = ref _world.Get<Position>(_self);
        _world.Set(_self, new Facing(dir));
        var (stepX, stepY) = Delta(dir);
        int toX = pos.X + stepX * TileSize;
        int toY = pos.Y + stepY * TileSize;
        // Stepping off the map asks the server for the neighbouring map.
        if (stepX != 0 ? toX < MinAnchorX || toX > MaxAnchorX : toY < MinAnchorY || toY > MaxAnchorY)
        {
            // For example, an anchor at X 16 (column 0) stepping west gives toX −16, below
            // MinAnchorX, so an edge exit is sent with the current anchor and no walk starts.
            _exitPending = true;
            _session.Send(WorldFlow.BuildEdgeExit(dir, pos.X, pos.Y));
            return;
        }
        var (tileX, tileY) = WorldAnchor.TileOf(toX, toY);
        // Tiles with a battle target or a blocker stop the step silently; only the facing changes.
        if (_flow.Interactions.BattleTargetAt(tileX, tileY).HasValue) return;
        if (_flow.Interactions.IsBlockedTile(tileX, tileY)) return;
        // Starts a local walk at tick 0. AdvanceWalks moves the avatar and reports the finished
        // step to the server.
        _world.Add(_self, new Walk(pos.X, pos.Y, toX, toY, 0));
    }

    /// <summary>What typing focus ended up on; drawn on top and fed their own
    /// keyboard/pointer input so nothing typed leaks into chat.</summary>
    private IKeyboardTarget? FocusedInput =>
        _flow.ShopView is not null ? _shop :
        _flow.Box is not null ? _adventureBook :
        _contextMenu.IsOpen ? _contextMenu :
        _flow.Inbox is not null ? _mailbox :
        _windows.Focused;

    /// <summary>Routes page input; open floating panels, the context menu, and
    /// then the top-most visible ordinary window handle their own keys.</summary>
    private void UpdateFocusedInput(
        KeyTracker keys,
        PointerTracker pointer,
        IKeyboardTarget? focused)
    {
        // Floating panels take keys and pointer unchanged, and any messages they return are sent
        // together.
        if (focused is ShopPanel)
        {
            _session.SendAll(_shop.Update(keys, pointer, _flow));
            return;
        }

        if (focused is MailboxPanel)
        {
            _session.SendAll(_mailbox.Update(keys, pointer, _flow));
            // While a letter is being composed, the inventory is driven here instead of through
            // UpdateWindowInput.
            if (_mailbox.IsComposing)
            {
                // While composing, the inventory stays open beside the mailbox
                // so items can be dragged into the letter.
                _inventory.Show();
                // If the mailbox overlaps the inventory grid, the inventory moves to X 12 and
                // keeps its Y. Update later restores its position once composing ends.
                if (_mailbox.Bounds.Intersects(_inventory.GridBounds))
                    _windows.PlaceTemporarily(_inventory, new Point(12, _inventory.Position.Y));

                // The inventory receives no key input while composing; only the pointer reaches
                // it.
                KeyTracker inventoryKeys = default;
                _inventory.Update(!_mailbox.Bounds.Contains(pointer.X, pointer.Y)
                    ? _windows.PointerFor(_inventory, pointer)
                    : default, _flow);
                RequestInventoryBagsOnOpen();
                // Inventory pointer actions apply only outside the mailbox's bounds, so clicks
                // inside the letter do not reach the grid underneath.
                if (!_mailbox.Bounds.Contains(pointer.X, pointer.Y))
                {
                    OutgoingMessage? inventoryIntent = _inventory.HandleInput(
                        _windows.PointerFor(_inventory, pointer),
                        inventoryKeys,
                        _windows.Focused == _inventory,
                        textActive: false);
                    if (inventoryIntent is not null) _session.Send(inventoryIntent);
                }
                RequestHoveredItemInfo();
                _drag.Update(pointer);
                return;
            }
            // Once composing stops, the inventory returns to its normal position.
            _windows.RestorePosition(_inventory);
            return;
        }

        if (focused is AdventureBookPanel)
        {
            _session.SendAll(_adventureBook.Update(keys, pointer, _flow));
            return;
        }

        if (focused is ContextMenuPanel)
        {
            // Escape or another right-click closes the context menu. A picked choice is
            // dispatched; otherwise the menu stays open.
            if (keys.Pressed(Keys.Escape) || pointer.RightClicked) { _contextMenu.Close(); return; }
            if (_contextMenu.Update(pointer) is { } choice)
            {
                DispatchContext(choice);
                return;
            }
        }
        else
        {
            UpdateWindowInput(keys, pointer, focused as IWindow);
        }
    }

    /// <summary>Ordinary windows: each gets the pointer translated to its own
    /// frame; only the focused one receives keyboard-driven actions.</summary>
    private void UpdateWindowInput(KeyTracker keys, PointerTracker pointer, IWindow? focused)
    {
        // Focused windows get a pointer in their own frame. The raw screen pointer is kept for
        // windows that translate it themselves and for the drag controller.
        var raw = pointer;
        if (focused is not null) pointer = _windows.PointerFor(focused, pointer);

        // Settings, map and character are updated only while focused.
        if (focused == _settings) _settings.Update(keys, pointer);
        if (focused == _map) _map.Update(pointer);
        if (focused == _character) _character.Update(pointer);
        // The inventory, hireling, skills and server windows update every time with their own
        // translated pointer. Each is told whether it has focus, and each non-null intent is sent.
        OutgoingMessage? inventoryIntent = _inventory.HandleInput(
            _windows.PointerFor(_inventory, raw),
            keys,
            focused == _inventory,
            textActive: false);
        if (inventoryIntent is not null) _session.Send(inventoryIntent);

        OutgoingMessage? hirelingIntent = _hireling.Update(
            _windows.PointerFor(_hireling, raw),
            focused == _hireling);
        if (hirelingIntent is not null) _session.Send(hirelingIntent);
        // A book use from the skills window is turned into a server message from its two values.
        if (_skills.Update(_windows.PointerFor(_skills, raw), keys, focused == _skills) is { } bookUse)
            _session.Send(WorldFlow.BuildBookUse(bookUse.Item1, bookUse.Item2));
        // Crafting needs the craft window focused. A chosen recipe clears the old craft notice,
        // refreshes the window and sends the craft request.
        if (focused == _craft && _craft.Update(pointer) is { } recipe)
        {
            _flow.ClearCraftNotice();
            _craft.Refresh(_flow);
            _session.Send(WorldFlow.BuildCraft(recipe));
        }
        foreach (IServerWindow window in _serverWindows)
        {
            if (window.Update(_windows.PointerFor(window, raw), keys, focused == window) is { } outgoing)
                _session.Send(outgoing);
        }
        if (focused == _journal && _journal.Update(pointer, keys) is { } telegram) _session.Send(telegram);
        // The drag controller works on screen coordinates, so it gets the untranslated pointer.
        _drag.Update(raw);
    }

    /// <summary>Applies server-driven window updates; each window owns its own
    /// duplicate latch.</summary>
    private void SynchronizeServerWindows()
    {
        foreach (IServerWindow window in _serverWindows)
        {
            // A server window's sync can ask for the inventory to close, send an intent, or both.
            ServerWindowUpdate update = window.Synchronize();
            if (update.CloseInventory) _inventory.Close();
            if (update.Intent is { } intent) _session.Send(intent);
        }
    }

    private void RequestInventoryBagsOnOpen()
    {
        // Sends a bag view only on the update where the inventory goes from closed to open.
        if (_inventory.Open && !_inventoryWasOpen) _session.Send(WorldFlow.BuildBagView());
        _inventoryWasOpen = _inventory.Open;
    }

    /// <summary>Routes typed characters to the top-most keyboard owner instead
    /// of appending them to chat.</summary>
    public void OnTextInput(char character)
    {
        // While a dialogue is open, typed characters are dropped. Otherwise the mailbox or a
        // text-focused server window takes them when chat is not typing, and chat gets them in
        // every other case.
        if (_dialogue.Open) return;
        if (!_chat.Typing && FocusedInput == _mailbox) _mailbox.OnTextInput(character);
        else if (!_chat.Typing && FocusedInput is IServerWindow server && FocusedInput.TextFocused)
            server.OnTextInput(character);
        else _chat.OnTextInput(character);
    }

    /// <summary>Tile layers under, sorted world sprites, canopy over, then the
    /// HUD and window flow.</summary>
    public void Draw(SpriteBatch batch)
    {
        // Tile layers need the atlas. Without one, the world pass draws only its fallback
        // rectangles.
        PakAtlas? atlas = _ui.Atlas;
        if (atlas is not null)
        {
            foreach (var (key, x, y) in _tileLayers[BaseLayer])
                atlas.DrawTile(batch, key, x, y, Color.White);
            // Wash tiles paint between base and detail at the fixed WashAlpha opacity.
            foreach (var (key, x, y) in _tileLayers[WashLayer])
                atlas.DrawOverhead(batch, key, x, y, WashAlpha);
            foreach (var (key, x, y) in _tileLayers[DetailLayer])
                atlas.DrawTile(batch, key, x, y, Color.White);
        }

        // The same canvas serves the sorted pass and the overlay, so both use the same world
        // drawing path.
        var canvas = new SpriteBatchWorldCanvas(_ui, batch);
        DrawWorld(canvas);
        if (atlas is not null)
            foreach (var (key, x, y) in _tileLayers[CanopyLayer])
                atlas.DrawTile(batch, key, x, y, Color.White);
        // Overhead labels paint over every sprite and the canopy.
        DrawWorldOverlay(canvas);
        // HUD pieces paint after the world labels: hire button, bench and NPC buttons, debug
        // overlay, party, commander, mail badge, then chat.
        DrawHireButton(_hireHover, canvas);
        DrawBenches(batch);
        DrawNpcButtons(batch);
        if (DebugState.Enabled) DrawDebugOverlay(batch);
        _party.Draw(batch, _flow);
        _commander.Draw(batch);
        DrawMailBadge(batch);
        _chat.Draw(batch, _flow.Chat, 762);

        var boot = _session.Flow.Character;
        // Windows are drawn through callbacks. Each window type is matched to its own Draw
        // overload, and the character window draws only when a character boot exists.
        DrawWindows(
            window =>
            {
                if (window == _settings) _settings.Draw(batch);
                else if (window == _inventory) _inventory.Draw(batch);
                else if (window == _character && boot is not null)
                    _character.Draw(batch, boot, _flow.Gold, _flow.Cash, CharacterProfession);
                else if (window is IServerWindow serverWindow)
                    serverWindow.Draw(batch, _windows.Focused == window);
                else if (window == _journal)
                    _journal.Draw(batch, _flow, _windows.Focused == _journal);
                else if (window == _hireling)
                    _hireling.Draw(batch, _flow.ItemInfoFor(_hireling.HoveredItem ?? ""));
                else if (window == _skills) _skills.Draw(batch);
                else if (window == _craft) _craft.Draw(batch);
                else if (window == _map) _map.Draw(batch, _flow.Map.MapId, _flow.Map.Name);
            },
            () =>
            {
                _mailbox.Draw(batch, _flow);
                _drag.Draw(batch);
                _commandBar.Draw(batch);
                _contextMenu.Draw(batch);
            },
            panel => panel.Draw(batch, _flow),
            panel => panel.Draw(batch, _flow));
        // Dialogue, notice and system menu paint last, above windows and panels.
        DrawDialogue(new SpriteBatchUiCanvas(_ui, batch));
        _notice.Draw(new SpriteBatchUiCanvas(_ui, batch));
        DrawSystemMenu(new SpriteBatchUiCanvas(_ui, batch));
    }

    public void DrawDialogue(IUiCanvas canvas) => _dialogue.Draw(canvas);

    public void DrawSystemMenu(IUiCanvas canvas) => _systemMenu.Draw(canvas);

    /// <summary>
    /// Windows paint in z-order, then the floating UI. The adventure book and shop come last, so an
    /// open shop covers everything else here.
    /// </summary>
    public void DrawWindows(
        Action<IWindow> drawWindow,
        Action drawFloatingUi,
        Action<ShopPanel> drawShop,
        Action<AdventureBookPanel> drawAdventureBook)
    {
        foreach (IWindow window in _windows.ZOrder)
            drawWindow(window);
        drawFloatingUi();
        if (_flow.Box is not null) drawAdventureBook(_adventureBook);
        if (_flow.ShopView is not null) drawShop(_shop);
    }

    /// <summary>Debug overlay: blocked tiles, the tile grid, and a dot on every
    /// object, mob and avatar anchor, plus the missing sprite keys.</summary>
    private void DrawDebugOverlay(SpriteBatch batch)
    {
        // Blocked tiles are tinted first, so the grid and pips paint over them.
        DrawDebugCollision(_flow, new SpriteBatchWorldCanvas(_ui, batch), Columns, Rows);
        // Grid — drawn first so pips read above.
        for (int col = 0; col <= Columns; col++)
            _ui.FillWorldRect(batch, new Rectangle(col * TileSize, 0, 1, Rows * TileSize),
                Color.White * 0.25f);
        for (int row = 0; row <= Rows; row++)
            _ui.FillWorldRect(batch, new Rectangle(0, row * TileSize, Columns * TileSize, 1),
                Color.White * 0.25f);

        foreach (MapItem item in _flow.MapObjects)
            _ui.FillWorldRect(batch, new Rectangle(item.X - 1, item.Y - 1, 3, 3),
                Color.Yellow);

        // Red pips mark mobs; gold marks the player's own avatar and cyan marks peers.
        _world.Query(in MobsQuery, (ref Position pos, ref MobMarker _) =>
            _ui.FillWorldRect(batch, new Rectangle(pos.X - 1, pos.Y - 1, 3, 3), Color.Red));

        _world.Query(in AvatarsQuery, (ref Position pos, ref AvatarMarker avatar, ref Facing _) =>
            _ui.FillWorldRect(batch, new Rectangle(pos.X - 1, pos.Y - 1, 3, 3),
                avatar.IsSelf ? Color.Gold : Color.Cyan));

        DrawMissingKeys(batch);
    }

    /// <summary>
    /// Scans every tile of a columns × rows grid and tints each blocked tile translucent red.
    /// </summary>
    public static void DrawDebugCollision(ObleFen.Net.Session.WorldFlow flow, IWorldCanvas canvas,
        int columns, int rows)
    {
        for (int col = 0; col < columns; col++)
            for (int row = 0; row < rows; row++)
                if (flow.Interactions.IsBlockedTile(col, row))
                    canvas.FillWorldRect(new Rectangle(col * TileSize, row * TileSize, TileSize, TileSize),
                        Color.Red * 0.35f);
    }

    /// <summary>Lists the sprite keys of this scene the atlas could not resolve.</summary>
    private void DrawMissingKeys(SpriteBatch batch)
    {
        // Lists at most 18 keys and adds a "more" line beyond that. For example, 20 missing keys
        // gives h = 16 + 18 × 11 + 11 = 225, drawn at X 480, 320 wide, sitting 6 pixels above the
        // screen bottom.
        if (_missingKeys.Count == 0) return;
        int shown = Math.Min(_missingKeys.Count, 18);
        int h = 16 + shown * 11 + (_missingKeys.Count > 18 ? 11 : 0);
        var rect = new Rectangle(480, FenvofenGame.LogicalHeight - h - 6, 320, h);
        _ui.FillWorldRect(batch, rect, Color.Black * 0.75f);
        _ui.Text(batch, $"MISSING KEYS: {_missingKeys.Count}",
            rect.X + 4, rect.Y + 3, Color.Orange);
        for (int i = 0; i < shown; i++)
            _ui.Text(batch, _missingKeys[i],
                rect.X + 4, rect.Y + 14 + i * 11, Color.OrangeRed);
        if (_missingKeys.Count > shown)
            _ui.Text(batch, $"...+{_missingKeys.Count - shown} more",
                rect.X + 4, rect.Y + 14 + shown * 11, Color.Gray);
    }

    /// <summary>
    /// A click counts only inside the map's pixel area and when no exit or geometry wait is
    /// pending. For example, a pointer at (100, 70) falls on tile (3, 2).
    /// </summary>
    private void HandleClick(PointerTracker pointer)
    {
        if (_flow.AwaitingGeometry || _exitPending || !pointer.Clicked ||
            pointer.X < 0 || pointer.X >= Columns * TileSize ||
            pointer.Y < 0 || pointer.Y >= Rows * TileSize) return;

        var tile = (pointer.X / TileSize, pointer.Y / TileSize);
        SalaHit hit = _flow.Interactions.HitTest(tile.Item1, tile.Item2);
        // The hit is resolved in priority order: blocker, then click battle target, then map
        // object.
        if (hit.Blocker is { } clickedBlocker)
        {
            _session.Send(_flow.BuildBlockerInteraction(clickedBlocker));
            return;
        }
        if (hit.ClickBattleTarget is { } clicked)
        {
            _session.EnterBattle(_mapId, clicked);
            return;
        }
        MapItem? item = hit.MapObject;
        if (item is null) return;
        // Other object kinds do nothing on click.
        switch (hit.ObjectKind)
        {
            case SalaObjectKind.Exit:                // plain exit → travel
                _exitPending = true;
                _session.Send(_flow.BuildObjectExit(item.Slot));
                break;
            case SalaObjectKind.Sign:  // billboard → sign dialogue
                _session.Send(_flow.BuildReadSign(item.Slot));
                break;
            case SalaObjectKind.Mailbox:
                _session.Send(_flow.BuildOpenMailbox(item.Slot));
                break;
            case SalaObjectKind.AdventureBook:
                _session.Send(_flow.BuildOpenAdventureBook(item.Slot));
                break;
        }
    }

    /// <summary>Right-click over the world: party card or adventurer on the
    /// clicked tile.</summary>
    private void TryOpenContextMenu(PointerTracker pointer)
    {
        // A right-click on the party strip targets the member under it. A miss on the strip still
        // stops the search, so no adventurer underneath is picked.
        if (_party.Contains(pointer.X, pointer.Y))
        {
            Hireling? member = _party.HitTest(pointer.X, pointer.Y, _flow);
            if (member is not null)
                _contextMenu.Open(member, pointer.X, pointer.Y);
            return;
        }
        if (pointer.X < 0 || pointer.X >= Columns * TileSize || pointer.Y < 0 || pointer.Y >= Rows * TileSize) return;
        var tile = (pointer.X / TileSize, pointer.Y / TileSize);
        // The first peer whose anchor falls on the clicked tile gets the player context menu.
        foreach (WorldPeer peer in _flow.Peers)
        {
            if (WorldAnchor.TileOf(peer.X, peer.Y) != tile)
                continue;
            _contextMenu.Open(ContextTarget.Player, peer.Name, pointer.X, pointer.Y);
            return;
        }
        // No open-world action is offered yet.
    }

    /// <summary>
    /// Asks for info on up to three names each update: the inventory selection, the focused
    /// window's hovered item and the bare name under the pointer. ItemInfoRequests decides whether
    /// a message is needed.
    /// </summary>
    private void RequestHoveredItemInfo()
    {
        RequestItemInfo(_inventory.SelectedName);
        string? focusedItem = _windows.Focused is IServerWindow server
            ? server.HoveredItem
            : _windows.Focused == _journal ? _journal.HoveredItem : null;
        RequestItemInfo(focusedItem);
        RequestItemInfo(HoveredItemBareName());
    }

    private void RequestItemInfo(string? name)
    {
        if (name is null) return;
        OutgoingMessage? request = _inventoryInfoRequests.Request(name);
        if (request is not null) _session.Send(request);
    }

    /// <summary>Bare item name under the pointer — whichever panel owns the
    /// tooltip right now.</summary>
    private string? HoveredItemBareName()
    {
        // An item hovered in the focused hireling window takes precedence over the inventory slot.
        if (_windows.Focused == _hireling && _hireling.HoveredItem is { } item)
            return item;
        int slot = _inventory.HoverSlot;
        IReadOnlyList<string> names = _flow.InventoryNames;
        if (slot < 0 || slot >= names.Count) return null;
        string stored = names[slot];
        // An empty stored name is treated as an empty slot. Other names are reduced to their bare
        // name before requesting info.
        return stored.Length == 0 ? null : Bag.BareName(stored);
    }

    private void DispatchContext(ContextChoice choice)
    {
        // Whisper pre-fills chat with a private-message command addressed to the chosen name.
        if (choice.Action == ContextAction.Whisper)
        {
            _chat.BeginInput($"/pm {choice.Name} ");
            return;
        }
        // The other actions have no implementation; the notice says so
        // rather than letting the click vanish.
        _flow.Chat.Append(ChatTab.Local,
            new ChatLine(0xFF, $"{choice.Action} {choice.Name}: not available yet."));
    }

    /// <summary>
    /// Leaves the window features for this scene, disposes the journal, then destroys the Arch
    /// world with every entity the scene created.
    /// </summary>
    public void Dispose()
    {
        _flow.WindowFeatures.LeaveScene();
        _journal.Dispose();
        World.Destroy(_world);
    }

    /// <summary>
    /// Matches avatar entities to the flow's peers by name. New names get an entity and warmed
    /// sprites, known names get their motion synced, and names absent this update are destroyed.
    /// </summary>
    private void SyncPeers()
    {
        var current = new HashSet<string>(StringComparer.Ordinal);
        foreach (WorldPeer peer in _flow.Peers)
        {
            current.Add(peer.Name);
            if (!_peerEntities.TryGetValue(peer.Name, out Entity entity))
            {
                entity = _world.Create(
                    new Position(peer.X, peer.Y),
                    new AvatarMarker(peer.Name, peer.Body, peer.Head, false),
                    new Facing(peer.Dir));
                _peerEntities[peer.Name] = entity;
                // A new avatar arrives already placed; no motion path to drain.
                peer.PendingSteps.Clear();
                WarmAvatar(peer.Body, peer.Head);
            }
            else
            {
                // The entity may have arrived with an empty body; load the
                // sprites once it is known.
                if (_world.Get<AvatarMarker>(entity).Body.Length == 0 && peer.Body.Length > 0)
                {
                    _world.Set(entity, new AvatarMarker(peer.Name, peer.Body, peer.Head, false));
                    WarmAvatar(peer.Body, peer.Head);
                }
                PeerMotionSystem.Sync(_world, entity, peer);
            }
        }
        foreach ((string name, Entity entity) in _peerEntities)
            if (!current.Contains(name)) { _world.Destroy(entity); _peerEntities.Remove(name); }
    }

    /// <summary>
    /// Keeps one entity per mob slot and refreshes position, marker and facing each update. Only
    /// additions, removals, or name or facing changes set changed. That triggers WarmSala again to
    /// recompute the missing keys; movement alone does not.
    /// </summary>
    private void SyncMobs()
    {
        var current = new HashSet<int>();
        bool changed = false;
        foreach (PresentMob mob in _flow.Mobs)
        {
            current.Add(mob.Slot);
            WarmMob(mob.Name);
            if (!_mobEntities.TryGetValue(mob.Slot, out Entity entity))
            {
                _mobEntities[mob.Slot] = _world.Create(
                    new Position(mob.X, mob.Y),
                    new MobMarker(mob.Name, mob.HasBattle, mob.NoDance, mob.Size),
                    new Facing(mob.Facing));
                changed = true;
            }
            else
            {
                if (_world.Get<MobMarker>(entity).Name != mob.Name ||
                    _world.Get<Facing>(entity).Dir != mob.Facing) changed = true;
                _world.Set(entity, new Position(mob.X, mob.Y));
                _world.Set(entity, new MobMarker(mob.Name, mob.HasBattle, mob.NoDance, mob.Size),
                    new Facing(mob.Facing));
            }
        }
        foreach ((int slot, Entity entity) in _mobEntities)
            if (!current.Contains(slot)) { _world.Destroy(entity); _mobEntities.Remove(slot); changed = true; }
        if (changed) _missingKeys = WarmSala();
    }

    private void SyncPersonalEntities()
    {
        // The overlay system keeps its entities in step with the flow. The loop below only
        // preloads art.
        _personalOverlay.Sync(_flow.PersonalEntities);
        foreach (PersonalEntity entity in _flow.PersonalEntities)
        {
            // A blocker is warmed both as a mob with idle frames and under its plain name, the
            // fallback key BlockersQuery drawing tries.
            if (entity.IsBlocker)
            {
                WarmMob(entity.Name);
                if (_ui.Atlas is { } atlas && _warmedBlockerSprites.Add(entity.Name))
                    atlas.Warm([entity.Name], []);
            }
            else if (entity.IsMob) WarmMob(entity.Name);
            else if (entity.IsHireling) WarmStandingSprite(entity.Name);
        }
    }

    /// <summary>
    /// Despite its name this only preloads art for recruit candidates, benches and NPCs. No
    /// entities are created here.
    /// </summary>
    private void SyncGroundHirelings()
    {
        foreach (RecruitCandidate candidate in _flow.RecruitCandidates)
            WarmStandingSprite(candidate.Class);
        foreach (Bench bench in _flow.Benches)
        {
            if (_ui.Atlas is not { } atlas) continue;
            List<string> keys = [];
            // One key per station cell, named station-row-col. A 2-row bench gives 6 keys, from
            // row 1 col 1 to row 2 col 3.
            for (int row = 1; row <= BenchFootprint.Rows(bench); row++)
                for (int col = 1; col <= 3; col++)
                    keys.Add($"{BenchFootprint.Station(bench).Name}-{row}-{col}");
            atlas.Warm(keys, []);
        }
        foreach (MapNpc npc in _flow.MapNpcs)
            if (_ui.Atlas is { } atlas && _warmedNpcSprites.Add(npc.Sprite))
                atlas.Warm(
                    atlas.MobIdleAnimation.PrepareNpc(npc.Sprite), []);
    }

    /// <summary>
    /// The station covers three tiles, centred on the bench's X, and grows upward from its Y. For
    /// example, a bench at (80, 96) with 2 rows gives a rectangle at (32, 64), 96 × 64.
    /// </summary>
    private static Rectangle BenchStationRect(Bench b) => new(
        b.X - TileSize * 3 / 2, b.Y - (BenchFootprint.Rows(b) - 1) * TileSize,
        TileSize * 3, BenchFootprint.Rows(b) * TileSize);

    /// <summary>
    /// Columns 1 to 3 sit at X − 32, X and X + 32. The anchor Y is Y + 16 for the front row and
    /// moves up 32 pixels per row behind it. A missing sprite becomes a grey tile-sized square.
    /// </summary>
    private static void DrawBenchRow(IWorldCanvas canvas, Bench bench, int row)
    {
        string station = BenchFootprint.Station(bench).Name;
        for (int col = 1; col <= 3; col++)
        {
            int anchorX = bench.X + (col - 2) * TileSize;
            int anchorY = bench.Y + TileSize / 2 + (row - BenchFootprint.Rows(bench)) * TileSize;
            if (!canvas.DrawAnchored($"{station}-{row}-{col}", anchorX, anchorY, Color.White))
                canvas.FillWorldRect(new Rectangle(anchorX - TileSize / 2,
                    anchorY - TileSize / 2, TileSize, TileSize), new Color(107, 127, 140));
        }
    }

    /// <summary>
    /// Enhancement benches use the full 64-pixel button, others a 48-pixel one. It is centred on X,
    /// 24 pixels above the station's top edge and 18 high.
    /// </summary>
    private static Rectangle CraftButtonRect(Bench b)
    {
        int w = b.IsEnhancement ? ServiceButtonW : 48;
        return new Rectangle(b.X - w / 2, BenchStationRect(b).Top - 24, w, ServiceButtonH);
    }

    /// <summary>True if the pointer took the press (button or station hover).</summary>
    private bool UpdateBenchHover(PointerTracker pointer)
    {
        foreach (Bench b in _flow.Benches)
        {
            if (!_flow.Interactions.IsWithinBenchRange(b)) continue;
            Rectangle button = CraftButtonRect(b);
            bool hovered = button.Contains(pointer.X, pointer.Y)
                || BenchStationRect(b).Contains(pointer.X, pointer.Y);
            if (!hovered) continue;
            if (pointer.Clicked && button.Contains(pointer.X, pointer.Y)
                && !_flow.WindowFeatures.OpenService(b.Crafts)) _craft.Show();
            return true;
        }
        return false;
    }

    private void DrawBenches(SpriteBatch batch)
    {
        foreach (Bench b in _flow.Benches)
        {
            if (!_flow.Interactions.IsWithinBenchRange(b)) continue;
            Rectangle r = CraftButtonRect(b);
            _ui.Theme.DrawNineSlice(batch, "ui.button.normal", r, Color.White);
            _ui.TextCentered(batch,
                b.IsEnhancement ? "Enhance" : "Craft",
                r.Center.X, r.Center.Y - 6, Color.White);
        }
    }

    /// <summary>
    /// Lookup ignores case. Unknown service kinds are shown as their raw kind string.
    /// </summary>
    private static readonly Dictionary<string, string> ServiceLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["dialogue"] = "Talk",
        ["vendor"] = "Shop",
        ["banker"] = "Bank",
        ["market"] = "Market",
        ["quest_giver"] = "Quest",
        ["quest_ender"] = "Turn In",
        ["script"] = "Use",
        ["recruiter"] = "Recruit",
    };
    private static string ServiceLabel(string kind) =>
        ServiceLabels.TryGetValue(kind, out string? label) ? label : kind;

    /// <summary>Service buttons stack upward from the first sprite row of the
    /// rendered figure (bottom-anchored art may have transparent rows on top).</summary>
    public static Rectangle ServiceButtonRect(
        int x, int y, Rectangle spriteBounds, int index, int count) =>
        new(x - TileSize, y + spriteBounds.Top - 4 - ServiceButtonH -
            (count - 1 - index) * ServiceButtonStride,
        ServiceButtonW, ServiceButtonH);

    /// <summary>Fallback bounds for an NPC whose sprite is not loaded.</summary>
    private static readonly Rectangle MissingNpcSpriteBounds = new(-8, -20, 16, 20);
    /// <summary>
    /// Uses the current idle frame's measured bounds, so the buttons follow the art. The fixed
    /// fallback box is used when there is no atlas or the bounds have zero height.
    /// </summary>
    private Rectangle ServiceButtonRect(MapNpc npc, int index, int count)
    {
        Rectangle spriteBounds = MissingNpcSpriteBounds;
        if (_ui.Atlas is { } atlas)
        {
            atlas.TryGetSpriteBounds(atlas.MobIdleAnimation.NpcFrame(npc.Sprite, _animTick),
                out Rectangle actual);
            if (actual.Height > 0) spriteBounds = actual;
        }
        return ServiceButtonRect(npc.X, npc.Y, spriteBounds, index, count);
    }

    /// <summary>Result is the player intent, if a service button was clicked.</summary>
    private OutgoingMessage? UpdateNpcHover(PointerTracker pointer)
    {
        // The first NPC with services under the pointer, on its figure or one of its buttons, wins
        // and stops the scan. A click on a button produces an intent only when the NPC is within
        // service range.
        foreach (MapNpc npc in _flow.MapNpcs)
        {
            if (npc.Services.Count == 0) continue;
            bool inRange = _flow.Interactions.IsWithinServiceRange(npc);
            bool hovered = WorldHover.FigureRect(npc.X, npc.Y).Contains(
                pointer.X, pointer.Y);
            OutgoingMessage? intent = null;
            for (int i = 0; i < npc.Services.Count; i++)
            {
                Rectangle button = ServiceButtonRect(npc, i, npc.Services.Count);
                if (!button.Contains(pointer.X, pointer.Y)) continue;
                hovered = true;
                if (inRange && pointer.Clicked)
                    intent = _flow.BuildOpenService(npc.Slot, npc.Services[i]);
            }
            if (!hovered) continue;
            _npcHover = npc;
            _npcServiceEnabled = inRange;
            return intent;
        }
        return null;
    }

    /// <summary>
    /// Button slices and text are drawn dimmed when the hovered NPC was out of range at hover time.
    /// </summary>
    private void DrawNpcButtons(SpriteBatch batch)
    {
        MapNpc? npc = _npcHover;
        if (npc is null) return;
        bool enabled = _npcServiceEnabled;
        for (int i = 0; i < npc.Services.Count; i++)
        {
            Rectangle button = ServiceButtonRect(npc, i, npc.Services.Count);
            _ui.Theme.DrawNineSlice(batch,
                enabled ? "ui.button.normal" : "ui.button.disabled",
                button, Color.White);
            _ui.TextCentered(batch, ServiceLabel(npc.Services[i]),
                button.Center.X, button.Center.Y - 6,
                enabled ? Color.White : Color.White * 0.4f, 1);
        }
    }

    /// <summary>Unread-mail indicator in the top-right corner.</summary>
    private void DrawMailBadge(SpriteBatch batch)
    {
        // The badge is hidden while the inbox is open. Its width is the label's measured width
        // plus 20 pixels, right-aligned 10 pixels from the edge.
        if (_flow.MailCount <= 0 || _flow.Inbox is not null) return;
        string label = $"MAIL {_flow.MailCount}";
        int w = _ui.Font.Measure(label) + 20;
        var rect = new Rectangle(FenvofenGame.LogicalWidth - w - 10, 10, w, 24);
        _ui.Theme.DrawNineSlice(batch, "ui.button.normal", rect, Color.White);
        _ui.TextCentered(batch, label, rect.Center.X, rect.Center.Y - 6, UiTheme.GoldTint, 1);
    }

    public void DrawWorld(IWorldCanvas canvas) =>
        DrawWorld(_world, _flow, canvas, _animTick);

    /// <summary>The Y-sorted world pass: map objects, blockers, mobs, hirelings,
    /// NPCs, bench front rows and avatars, then the remaining bench rows.</summary>
    public static void DrawWorld(World world, ObleFen.Net.Session.WorldFlow flow, IWorldCanvas canvas,
        int animationTick)
    {
        // Every sprite queues a sort Y and a deferred draw, and WorldDrawPass paints the list.
        // Closures copy their coordinates first, so the queued draws do not hold on to the
        // component references.
        List<(int Y, Action Draw)> drawables = [];
        foreach (MapItem item in flow.MapObjects)
        {
            // Without an atlas nothing is drawn; with one, these kinds paint
            // from the tile layers instead.
            if (!canvas.HasAtlas ||
                SalaInteraction.ClassifyObject(item.Name) is SalaObjectKind.Exit)
                continue;
            string key = item.Name;
            // A ground item draws its body and then its top, trying the "Top" key and falling back
            // to " Top".
            drawables.Add((item.Y, () =>
            {
                GroundItemRenderSystem.Draw(canvas, key, item.X, item.Y, TileSize / 2);
                if (!canvas.DrawAnchored(key + "Top", item.X, item.Y + TileSize / 2, Color.White))
                    canvas.DrawAnchored(key + " Top", item.X, item.Y + TileSize / 2, Color.White);
            }));
        }

        world.Query(in BlockersQuery, (ref Position pos, ref BlockerMarker blocker, ref Facing facing) =>
        {
            // Blockers use a still idle frame at tick 0 for their facing and fall back to the
            // plain sprite name.
            string key = canvas.MobIdleFrame(blocker.Sprite, facing.Dir, false, 0);
            string sprite = blocker.Sprite;
            int x = pos.X, y = pos.Y;
            drawables.Add((y, () =>
            {
                if (!canvas.DrawAnchored(key, x, y, Color.White))
                    canvas.DrawAnchored(sprite, x, y, Color.White);
            }));
        });

        world.Query(in MobsQuery, (Entity entity, ref Position pos, ref MobMarker mob) =>
        {
            // A mob without Facing faces south. A mob with a battle that is not flagged NoDance
            // uses the animated frame.
            char dir = world.Has<Facing>(entity) ? world.Get<Facing>(entity).Dir : 'S';
            string key = canvas.MobIdleFrame(mob.Name, dir, mob.HasBattle && !mob.NoDance, animationTick);
            int x = pos.X, y = pos.Y;
            int sortY = y;
            Rectangle placeholder = WorldMobSpriteLayout.PlaceholderBounds(x, y, mob.Size);
            // Larger mobs are repositioned from the placeholder. When the sprite's bounds are
            // known, the art is fitted into the canvas bounds from the large-mob layout by
            // offsetting with the bounds' origin.
            if (mob.Size > 1)
            {
                x = placeholder.X;
                y = placeholder.Y;
                if (canvas.TryGetSpriteBounds(key, out Rectangle bounds))
                {
                    Rectangle canvasBounds = LargeMobSpriteLayout.CanvasBounds(placeholder, bounds);
                    x = canvasBounds.X - bounds.X;
                    y = canvasBounds.Y - bounds.Y;
                }
            }
            // Sorting keeps the mob's original anchor Y, so repositioning a large mob does not
            // change its depth.
            drawables.Add((sortY, () =>
            {
                if (!canvas.DrawAnchored(key, x, y, Color.White))
                    canvas.FillWorldRect(placeholder, Color.IndianRed);
            }));
        });

        foreach (GroundHireling candidate in flow.GroundHirelings)
        {
            string cls = candidate.Class;
            int x = candidate.X, y = candidate.Y;
            drawables.Add((y, () => DrawGroundHireling(canvas, cls, x, y)));
        }

        world.Query(in PersonalHirelingsQuery, (ref Position pos, ref GroundHirelingMarker hireling) =>
        {
            string cls = hireling.Class;
            int x = pos.X, y = pos.Y;
            drawables.Add((y, () => DrawGroundHireling(canvas, cls, x, y)));
        });

        foreach (MapNpc npc in flow.MapNpcs)
        {
            string key = canvas.NpcIdleFrame(npc.Sprite, animationTick);
            int x = npc.X, y = npc.Y;
            drawables.Add((y, () =>
            {
                if (!canvas.DrawAnchored(key, x, y, Color.White))
                    canvas.FillWorldRect(new Rectangle(x - 8, y - 20, 16, 20), Color.CornflowerBlue);
            }));
        }

        // Only the front row of each bench is depth-sorted with the sprites.
        foreach (Bench bench in flow.Benches)
            drawables.Add((bench.Y, () => DrawBenchRow(canvas, bench, BenchFootprint.Rows(bench))));

        world.Query(in AvatarsQuery, (Entity entity, ref Position pos, ref AvatarMarker avatar, ref Facing facing) =>
        {
            // A walking avatar cycles WalkFrames from its walk tick; a standing one uses body
            // frame 1.
            int frame = world.Has<Walk>(entity)
                ? WalkFrames[world.Get<Walk>(entity).Tick / 4 % WalkFrames.Length]
                : 1;
            string suffix = $"-F{frame}-{facing.Dir}";
            Color color = avatar.IsSelf ? Color.Gold : Color.CornflowerBlue;
            string body = avatar.Body, head = avatar.Head;
            int x = pos.X, y = pos.Y;
            char dir = facing.Dir;
            drawables.Add((y, () =>
            {
                // The body is drawn first and the head, frame 1, over it. Without an atlas, body
                // or drawable frame, a coloured box stands in, gold for the player and blue for
                // peers.
                if (canvas.HasAtlas && body.Length > 0 && canvas.DrawAnchored(body + suffix, x, y, Color.White))
                {
                    canvas.DrawAnchored($"{head}-F1-{dir}", x, y, Color.White);
                    return;
                }
                canvas.FillWorldRect(new Rectangle(x - 8, y - 24, 16, 24), color);
            }));
        });

        // Clash sprites join the same list, so they sort by Y with everything else.
        BattleClashSystem.AddDrawables(world, canvas, animationTick, drawables);
        WorldDrawPass.Draw(drawables);
        // Bench rows behind the front one paint over the sorted pass.
        foreach (Bench bench in flow.Benches)
            for (int row = 1; row < BenchFootprint.Rows(bench); row++)
                DrawBenchRow(canvas, bench, row);
    }

    /// <summary>World labels above every sprite: avatar names, NPC names and
    /// hireling classes, plus the hovered mob's readout.</summary>
    public void DrawWorldOverlay(IWorldCanvas canvas)
    {
        DrawWorldOverlay(_world, _flow, canvas, _animTick, _npcHover);
        _mobHover.Draw(canvas, _animTick);
    }

    /// <summary>
    /// Avatar, hireling and candidate labels sit 44 pixels above the anchor. NPC names sit 16
    /// pixels above the sprite's top, or above the top service button when that NPC's buttons are
    /// shown.
    /// </summary>
    public static void DrawWorldOverlay(World world, ObleFen.Net.Session.WorldFlow flow,
        IWorldCanvas canvas, int animationTick, MapNpc? serviceNpc = null)
    {
        world.Query(in AvatarsQuery, (ref Position pos, ref AvatarMarker avatar, ref Facing _) =>
            canvas.TextCentered(avatar.Name, pos.X, pos.Y - 44,
                avatar.IsSelf ? Color.Gold : Color.CornflowerBlue));
        foreach (MapNpc npc in flow.MapNpcs)
        {
            Rectangle bounds = canvas.TryGetSpriteBounds(canvas.NpcIdleFrame(npc.Sprite,
                animationTick), out var actual) ? actual : MissingNpcSpriteBounds;
            // The name sits above the service buttons when they are shown.
            int overhead = npc == serviceNpc && npc.Services.Count > 0
                ? ServiceButtonRect(npc.X, npc.Y, bounds, 0, npc.Services.Count).Top - 16
                : npc.Y + bounds.Top - 16;
            canvas.TextCentered(npc.DisplayName, npc.X, overhead, Color.White);
        }
        foreach (GroundHireling candidate in flow.GroundHirelings)
            canvas.TextCentered(candidate.Class, candidate.X, candidate.Y - 44, Color.White);
        world.Query(in PersonalHirelingsQuery, (ref Position pos, ref GroundHirelingMarker candidate) =>
            canvas.TextCentered(candidate.Class, pos.X, pos.Y - 44, Color.White));
    }

    /// <summary>
    /// Ground hirelings use their class's south-facing frame 1. A green box stands in when it is
    /// missing.
    /// </summary>
    private static void DrawGroundHireling(IWorldCanvas canvas, string cls, int x, int y)
    {
        if (!canvas.DrawAnchored(cls + "-F1-S", x, y, Color.White))
            canvas.FillWorldRect(new Rectangle(x - 8, y - 20, 16, 20), Color.MediumSeaGreen);
    }

    /// <summary>Hire button under the hovered advertised candidate.</summary>
    public static void DrawHireButton(HireHover hover, IWorldCanvas canvas)
    {
        // The slice shows disabled, hover or normal in that priority, and the label dims while
        // disabled.
        if (hover.Candidate is not { } candidate) return;
        Rectangle rect = HireHover.ButtonRect(candidate);
        string frame = !hover.Enabled ? "ui.button.disabled"
            : hover.ButtonHovered ? "ui.button.hover" : "ui.button.normal";
        canvas.DrawNineSlice(frame, rect, Color.White);
        canvas.TextCentered("Hire", rect.Center.X, rect.Center.Y - 6,
            hover.Enabled ? Color.White : Color.White * 0.4f, 1);
    }

    /// <summary>Loads a mob's idle frames in all four facings, once per name.</summary>
    private void WarmMob(string name)
    {
        // Warms the idle frames for all four facings once per name. No atlas means nothing is
        // recorded, so warming is tried again later.
        if (_ui.Atlas is not { } atlas || _warmedMobs.Contains(name)) return;
        List<string> keys = [];
        foreach (char dir in "NSEW")
            keys.AddRange(atlas.MobIdleAnimation.Prepare(name, dir));
        atlas.Warm(keys, []);
        _warmedMobs.Add(name);
    }

    private void WarmStandingSprite(string name)
    {
        // HashSet.Add is false for a known name, so each standing sprite is warmed once.
        if (_ui.Atlas is { } atlas && _warmedStandingSprites.Add(name))
            atlas.Warm([name + "-F1-S"], []);
    }

    private void WarmParty()
    {
        foreach (Hireling member in _flow.Party)
            WarmStandingSprite(member.Class);
    }

    /// <summary>Applies a server-side position snap to the own avatar,
    /// cancelling any local walk in progress.</summary>
    private void SyncSelfPosition()
    {
        // Acts only when the flow's version has changed. A snap cancels the local walk, moves the
        // avatar, and keeps an exit pending only if geometry is still awaited.
        if (_selfPositionVersion == _flow.SelfPositionVersion) return;
        _selfPositionVersion = _flow.SelfPositionVersion;
        if (_world.Has<Walk>(_self)) _world.Remove<Walk>(_self);
        _world.Set(_self, new Position(_flow.SelfX, _flow.SelfY));
        _exitPending = _flow.AwaitingGeometry;
        _exitTicks = 0;
    }

    /// <summary>Slides every walking entity one tick along its step; a finished
    /// own step is reported to the server and may trigger an exit.</summary>
    private void AdvanceWalks()
    {
        // Moves each walking entity by linear interpolation with integer division. For example,
        // from X 16 to 48 at half of Walk.Ticks gives 16 + 32 / 2 = 32. Progress is capped at
        // Walk.Ticks, so the last tick lands exactly on the target.
        var walking = new QueryDescription().WithAll<Position, Walk>();
        bool completedSelf = false;
        (int FromX, int FromY, int ToX, int ToY) selfStep = default;
        List<Entity> done = [];
        _world.Query(in walking, (Entity entity, ref Position pos, ref Walk walk) =>
        {
            walk.Tick++;
            int progress = Math.Min(walk.Tick, Walk.Ticks);
            pos.X = walk.FromX + (walk.ToX - walk.FromX) * progress / Walk.Ticks;
            pos.Y = walk.FromY + (walk.ToY - walk.FromY) * progress / Walk.Ticks;
            if (walk.Tick < Walk.Ticks) return;
            done.Add(entity);
            if (entity == _self)
            {
                completedSelf = true;
                selfStep = (walk.FromX, walk.FromY, walk.ToX, walk.ToY);
            }
        });
        // Walk components are removed after the query ends, not while the world is being iterated.
        foreach (Entity entity in done)
            _world.Remove<Walk>(entity);
        if (!completedSelf) return;

        char dir = _world.Get<Facing>(_self).Dir;
        // A finished own step is reported with its start, end and facing. Landing on an exit tile
        // then sends the object exit and marks it pending.
        _session.SendAll(_flow.BuildLocalStep(selfStep.FromX, selfStep.FromY, selfStep.ToX, selfStep.ToY, dir));
        var (tileX, tileY) = WorldAnchor.TileOf(selfStep.ToX, selfStep.ToY);
        if (_flow.Interactions.ExitAt(tileX, tileY) is { } exit)
        {
            _exitPending = true;
            _session.Send(_flow.BuildObjectExit(exit.Slot));
        }
    }

    private static List<IReadOnlyList<(string Name, int X, int Y)>> EmptyTileLayers() =>
        [[], [], [], []];

    /// <summary>
    /// Records the geometry used, so UpdateWorld can detect a change. Rebuilds the layers, or
    /// empties them when there is none, and refreshes the missing-key list.
    /// </summary>
    private void RefreshTileLayers(MapGeometry? geometry)
    {
        _renderGeometry = geometry;
        _tileLayers = geometry is not null
            ? TileLayers.Build(geometry.Layers)
            : EmptyTileLayers();
        _missingKeys = WarmSala();
    }

    /// <summary>Loads every sprite the current map needs and returns the keys
    /// the atlas could not resolve.</summary>
    private List<string> WarmSala()
    {
        // Without an atlas nothing is warmed and no keys count as missing.
        if (_ui.Atlas is not { } atlas) return [];

        // Collects keys for base, detail and canopy tiles, map items and their variants, present
        // mobs' idle frames, and the body and head frames of the player and every present player.
        HashSet<string> keys = new(StringComparer.Ordinal);

        for (int layer = BaseLayer; layer <= CanopyLayer; layer++)
            foreach (var (key, _, _) in _tileLayers[layer]) keys.Add(key);
        foreach (MapItem item in _flow.Map.Items)
        {
            string name = item.Name;
            keys.Add(name);
            // Multi-part items split their body and top callouts.
            keys.Add(name + "-1");
            keys.Add(name + "Top");
            keys.Add(name + " Top");
        }

        foreach (PresentMob mob in _flow.Mobs)
        {
            WarmMob(mob.Name);
            keys.UnionWith(atlas.MobIdleAnimation.Prepare(mob.Name, mob.Facing));
        }

        // Own figure plus every present player's body/head pair.
        CharacterBoot self = _session.Flow.Character!;
        AddAvatarKeys(keys, self.Body, self.Head);
        foreach (PresentPlayer player in _flow.Map.Players)
            AddAvatarKeys(keys, player.Body, player.Head);

        // The wash layer is warmed as overhead art and checked too.
        List<string> overheadKeys = [.. _tileLayers[WashLayer].Select(t => t.Name)];
        atlas.Warm(keys, overheadKeys);
        // Missing keys come from both sets, with duplicates removed, keeping those the atlas
        // lacks, sorted ordinally for a stable debug list.
        return [.. keys.Concat(overheadKeys).Distinct(StringComparer.Ordinal)
            .Where(k => !atlas.Has(k))
            .OrderBy(k => k, StringComparer.Ordinal)];
    }

    /// <summary>
    /// Adds 16 keys per body/head pair: one head frame and three body frames for each of the four
    /// facings.
    /// </summary>
    private static void AddAvatarKeys(HashSet<string> keys, string body, string head)
    {
        // Three body frames and one head frame per facing.
        foreach (char d in "NSEW")
        {
            keys.Add($"{head}-F1-{d}");
            for (int f = 1; f <= 3; f++)
                keys.Add($"{body}-F{f}-{d}");
        }
    }

    /// <summary>Loads one present adventurer's body and head frames.</summary>
    private void WarmAvatar(string body, string head)
    {
        // Skips an empty body; SyncPeers warms again once a body arrives.
        if (_ui.Atlas is not { } atlas || body.Length == 0) return;
        HashSet<string> keys = new(StringComparer.Ordinal);
        AddAvatarKeys(keys, body, head);
        atlas.Warm(keys, []);
    }

    /// <summary>
    /// Converts a facing into one tile's step direction. N and S move along Y with north negative,
    /// E is +X, and any other character, '\0' included, counts as west.
    /// </summary>
    private static (int X, int Y) Delta(char dir) => dir switch
    {
        'N' => (0, -1),
        'S' => (0, 1),
        'E' => (1, 0),
        _ => (-1, 0),
    };

    /// <summary>
    /// Vertical movement takes precedence over horizontal. With no change at all, the result is W.
    /// </summary>
    private static char StepDir(int fromX, int fromY, int toX, int toY)
    {
        if (toY < fromY) return 'N';
        if (toY > fromY) return 'S';
        return toX > fromX ? 'E' : 'W';
    }
}
