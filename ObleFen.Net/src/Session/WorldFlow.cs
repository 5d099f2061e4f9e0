/*
 * Keeps the client's model of the signed-in map session and turns server traffic into state
 * changes plus reply messages. Handle sends each inbound message through HandleCore's subject
 * switch, refreshes battle presence from the peer roster, then passes the same message to the
 * window features. The Build methods format outbound requests, and a few of them also change local
 * state, such as BuildLocalStep and BuildOpenService. A move to another map runs in stages: nMp
 * clears map-scoped state and switches presence groups, MapFile2 loads the new map and announces
 * self, and zGeometry re-snaps the arrival point onto the new grid.
 */
namespace ObleFen.Net.Session;

using System.Globalization;
using ObleFen.Net.Wire;

/// <summary>The signed-in world as a stream→state machine.
/// <see cref="Handle"/> folds one inbound message into the local model and returns
/// the messages to emit in reply (a peer announce answers; a walk step propagates).</summary>
public sealed class WorldFlow
{
    /// <summary>
    /// Fallback grid size, used by Cols and Rows when no geometry is loaded or its dimension is not
    /// positive.
    /// </summary>
    private const int LegacyCols = 17;
    private const int LegacyRows = 12;
    /// <summary>
    /// Highest shared mob slot that a MoMbsXX single-mob update may target; slots outside 1..13 are
    /// ignored.
    /// </summary>
    private const int LastSharedMobSlot = 13;
    public const int ChatCapacity = 50;
    /// <summary>
    /// Chebyshev distance, in service tiles, beyond which CloseDistantShop dismisses the open
    /// merchant view.
    /// </summary>
    private const int ServerVendorReachTiles = 3;
    /// <summary>
    /// The bag row name passed to BagRow when an inventory bag change begins.
    /// </summary>
    public const string InventoryContainer = "inventory";
    /// <summary>
    /// In zBankTransfer this container selects the personal vault service; any other container name
    /// selects the guild service.
    /// </summary>
    public const string VaultContainer = "vault";
    public const string GuildVaultContainer = "guild_vault";
    /// <summary>
    /// Grid dimensions that SnapAnchor clamps against; with no geometry, columns clamp to 0..16 and
    /// rows to 0..11.
    /// </summary>
    private int Cols => _geometry is { Cols: > 0 } geo ? geo.Cols : LegacyCols;
    private int Rows => _geometry is { Rows: > 0 } geo ? geo.Rows : LegacyRows;
    private readonly string _userName;
    private readonly string _body;
    private readonly string _head;
    private readonly string _alignment;
    private readonly PeerRoster _roster;
    private readonly ChatModel _chat = new();
    private readonly Inventory _inventory = new();
    /// <summary>
    /// Item catalog keyed ordinally by item name, filled by zItemInfo and shared with window
    /// features through the feature context.
    /// </summary>
    private readonly Dictionary<string, ItemInfo> _itemInfo = new(StringComparer.Ordinal);
    /// <summary>
    /// Vault, gold and bank state owned by the window features; gold, banked gold, vault grids and
    /// the current map id read and write through it.
    /// </summary>
    private readonly VaultSessionState _vaults;
    /// <summary>
    /// Set by zBankTransfer and consumed by the very next Handle call; a following sqa with exactly
    /// this content is kept away from the window features.
    /// </summary>
    private string? _goldCompatibilityEcho;
    private readonly MapObjects _objects = new();
    private readonly List<PresentMob> _mobs = [];
    /// <summary>
    /// Shared mob slots that a phase overlay hides, per map id; they are filtered out of Mobs for
    /// the current map.
    /// </summary>
    private readonly Dictionary<string, IReadOnlySet<int>> _hiddenSharedMobs = new(StringComparer.Ordinal);
    /// <summary>
    /// Either the same list object as _mobs, when nothing is hidden, or a filtered copy;
    /// RebuildVisibleMobs must run after every change to _mobs.
    /// </summary>
    private IReadOnlyList<PresentMob> _visibleMobs = [];
    private readonly List<GroundHireling> _groundHirelings = [];
    private readonly List<Bench> _benches = [];
    private readonly List<MapNpc> _mapNpcs = [];
    /// <summary>
    /// Draw-only phase entities per map id, replaced wholesale by zPhase overlays.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<PersonalEntity>> _personal = new(StringComparer.Ordinal);
    private ObleFen.Net.Wire.MapGeometry? _geometry;
    /// <summary>
    /// Raw nMp coordinate kept until zGeometry arrives, so the avatar can be snapped against the
    /// new map's grid; a local step, ExpireGeometryWait or MapFile2 without a pending wait clears
    /// it.
    /// </summary>
    private (int X, int Y)? _arrivalAnchor;
    /// <summary>
    /// Cached render geometry together with the two references it was built from; RenderGeometry
    /// rebuilds it when either reference changes.
    /// </summary>
    private ObleFen.Net.Wire.MapGeometry? _renderGeometry;
    private ObleFen.Net.Wire.MapGeometry? _renderBase;
    private IReadOnlyList<PersonalEntity>? _renderEntities;
    /// <summary>
    /// Lazy cache for RecruitCandidates; setting it to null forces a rebuild on the next read.
    /// </summary>
    private List<RecruitCandidate>? _recruitCandidates;
    private readonly List<Hireling> _party = [];

    /// <summary>Own quest journal: one <c>zQuests</c> replaces all three buckets.</summary>
    public QuestJournal Journal { get; } = new();

    /// <summary>Latest <c>zStats</c>; HUD reads. Overwrites wholesale.</summary>
    public PlayerStatsPayload PlayerStats { get; private set; } = PlayerStatsPayload.Empty;

    /// <summary>Direction we last told the world we face.</summary>
    public char SelfDir { get; private set; } = 'S';

    /// <summary>Session-local crafting filters/favourites.</summary>
    public CraftPreferences CraftPreferences { get; } = new();

    /// <summary>Latest crafting status; sticky until the next attempt's result.</summary>
    public string CraftNotice { get; private set; } = "";

    /// <summary>
    /// Inventory action feedback, also handed to window features so both sides report into one
    /// notice.
    /// </summary>
    private readonly InventoryFeedback _inventoryFeedback = new();
    public HirelingInspection HirelingInspection { get; } = new();
    public SkillBookExpansion SkillBookExpansion { get; } = new();
    public PartyFormation Formation { get; } = new(5);

    /// <summary>Message of the latest shop transaction result; "" when none.</summary>
    public string ShopMessage { get; private set; } = "";

    /// <summary>
    /// The "mapId-slot" key of the vendor last opened; a zShop snapshot is accepted only when its
    /// Vendor equals this key.
    /// </summary>
    private string _pendingVendorKey = "";

    public ServerWindowFeatures WindowFeatures { get; }
    public BattlePresence BattlePresence { get; } = new();

    // Latest mailbox snapshot + transient message (mirrors Box).
    public IReadOnlyList<MailMessage>? Inbox { get; private set; }
    /// <summary>
    /// Incremented each time the inbox goes from closed to open.
    /// </summary>
    public long MailboxSessionVersion { get; private set; }
    public IReadOnlyList<MailMessage> Sent { get; private set; } = [];
    public string MailboxMessage { get; private set; } = "";

    // Unread count; banner reads. Replaced on zMailFlag.
    public int MailCount { get; private set; }

    // Latest adventure-book box snapshot.
    public IReadOnlyList<Hireling>? Box { get; private set; }

    public string AdventureBookMessage { get; private set; } = "";

    /// <summary>Counts the adventure-book openings of this session.</summary>
    public int AdventureBookVisit { get; private set; }

    public void ClearAdventureBookMessage() => AdventureBookMessage = "";

    /// <summary>
    /// Nulling Box makes later zAdventureBookRefresh messages no-ops and makes the next
    /// zAdventureBook count as a new visit.
    /// </summary>
    public void DismissBox()
    {
        Box = null;
        AdventureBookMessage = "";
    }

    /// <summary>
    /// Quest turn-in and offer state live in window features; these properties only read their
    /// snapshots.
    /// </summary>
    public QuestTurnInDialogue? TurnIn => WindowFeatures.Get<QuestTurnInFeature>().Snapshot;
    public string TurnInMessage => WindowFeatures.Get<QuestTurnInFeature>().Notice.Snapshot ?? "";
    public IReadOnlyList<OfferedQuest>? Offer => WindowFeatures.Get<QuestOfferFeature>().Snapshot;
    public string? OfferRefusal => WindowFeatures.Get<QuestOfferFeature>().Refusal;
    public string? OfferRefusalQuest => WindowFeatures.Get<QuestOfferFeature>().RefusalQuest;
    public bool AcceptPending => WindowFeatures.Get<QuestOfferFeature>().Pending;
    /// <summary>
    /// Backed by the personal vault service, so a write here replaces that service's snapshot.
    /// </summary>
    public VaultGrid? Vault { get => _vaults.Personal.Snapshot; private set => _vaults.Personal.SetSnapshot(value); }
    public IReadOnlyList<BagContainer> BagContainers => _vaults.Bags;
    public BagContainer? BagRow(string kind) => _vaults.BagRow(kind);
    /// <summary>Guild vault is a session-owned shared resource, not personal-vault state.</summary>
    public GuildVaultView? GuildVault { get => _vaults.GuildVault; private set => _vaults.GuildVault = value; }
    public GuildBankBalance? GuildBank { get => _vaults.GuildBank; private set => _vaults.GuildBank = value; }
    /// <summary>
    /// Yields a gold figure only when both the guild vault view and the guild bank balance are
    /// known and name the same guild by ordinal comparison; guilds "A" and "a" give null.
    /// </summary>
    public int? OpenGuildBankGold { get { var v = GuildVault; var b = GuildBank; return v is null || b is null || !string.Equals(b.Guild, v.Guild, StringComparison.Ordinal) ? null : b.Gold; } }
    /// <summary>The service an NPC advertises when it is a banker.
    /// </summary>
    public const string BankerService = "banker";

    /// <summary>
    /// Order matters: window features must exist before _vaults is taken from them, and the
    /// geometry must be parsed before the final snap so that it clamps to the real grid. Empty
    /// optional blobs leave their lists empty.
    /// </summary>
    public WorldFlow(IReadOnlyList<IWindowFeatureRegistration> windowRegistrations,
        string userName, string body, string head, string alignment,
        MapSnapshot map, int x, int y, string geometry = "", string groundHirelings = "", string benches = "", string mapNpcs = "")
    {
        Interactions = new SalaInteraction(this);
        var featureContext = new WindowFeatureContext(_inventory, _inventoryFeedback, _itemInfo);
        WindowFeatures = new ServerWindowFeatures(windowRegistrations, featureContext);
        _vaults = WindowFeatures.Get<VaultSessionState>();
        _vaults.MapId = map.MapId; _userName = userName; _body = body; _head = head;
        _alignment = alignment; Map = map; SelfX = x; SelfY = y;
        _geometry = string.IsNullOrEmpty(geometry) ? null : ObleFen.Net.Wire.MapGeometry.Parse(geometry);
        if (!string.IsNullOrEmpty(groundHirelings))
        {
            _groundHirelings.AddRange(GroundHirelingsBlob.Parse(groundHirelings));
        }
        if (!string.IsNullOrEmpty(benches))
        {
            _benches.AddRange(BenchesBlob.Parse(benches));
        }
        if (!string.IsNullOrEmpty(mapNpcs))
        {
            _mapNpcs.AddRange(MapNpcsBlob.Parse(mapNpcs));
        }
        // The roster is seeded from the initial map, and battle presence is refreshed from it
        // before any message has arrived.
        _roster = new PeerRoster(userName);
        _roster.Seed(map);
        BattlePresence.RefreshPeers(_roster.Peers);
        _objects.Reset(map.Items);
        SeedMobs(map);
        (SelfX, SelfY) = SnapAnchor(SelfX, SelfY, Cols, Rows);
    }

    /// <summary>The tile rect <paramref name="x"/>/<paramref name="y"/> lands in, as
    /// the interpolator's tile CENTER. Authored spawn/portal coordinates are not
    /// tile-quantised; left as-is the avatar would hold between tile centers.</summary>
    public static (int X, int Y) SnapAnchor(int x, int y, int cols, int rows)
    {
        const double tile = 32;
        const int originX = 16, originY = 0;
        // Columns round to nearest with exact halves going down: x=70 gives ceil(1.6875-0.5)=2, so
        // X=16+64=80, while x=32 lies exactly between centers and gives column 0, X=16.
        // Out-of-grid values clamp to the edge columns.
        var col = (int)Math.Clamp(Math.Ceiling((x - originX) / tile - 0.5), 0, cols - 1);
        // Rows round halves up: y=50 gives round(1.5625)=2, so Y=64, and y=16 gives round(0.5)=1,
        // so Y=32.
        var row = (int)Math.Clamp(Math.Round((y - originY) / tile, MidpointRounding.AwayFromZero), 0, rows - 1);
        return (originX + col * 32, originY + row * 32);
    }
    /// <summary>
    /// Replaced only when MapFile2 arrives, so during a transition it still names the map being
    /// left.
    /// </summary>
    public MapSnapshot Map { get; private set; }
    /// <summary>The current map's signed floor, or null until the server sends zGeometry.</summary>
    public MapGeometry? Geometry => _geometry;
    /// <summary>True while a post-transition <c>zGeometry</c> packet is still outstanding.</summary>
    public bool AwaitingGeometry { get; private set; }
    /// <summary>Stops waiting for a terrain packet whose completion failed or was abandoned.</summary>
    public void ExpireGeometryWait()
    {
        // Dropping the anchor as well means a late zGeometry will not pull the avatar to a stale
        // arrival coordinate.
        AwaitingGeometry = false;
        _arrivalAnchor = null;
    }

    /// <summary>Current floor with scene parts on top; gameplay still uses <see cref="Geometry"/>.</summary>
    public MapGeometry? RenderGeometry
    {
        get
        {
            if (_geometry is null) { return null; }
            var entities = PersonalEntities;
            // Rebuilt only when the floor or the entity list object changes, compared by
            // reference, so repeated frames reuse one overlay.
            if (!ReferenceEquals(_renderBase, _geometry) || !ReferenceEquals(_renderEntities, entities))
            {
                _renderBase = _geometry;
                _renderEntities = entities;
                // Only entities of kind "scene" that carry a Scene payload are laid over the
                // floor.
                _renderGeometry = _geometry.WithSceneTiles(entities.Where(static e => e.Kind == "scene" && e.Scene is not null).Select(static e => e.Scene!));
            }
            return _renderGeometry;
        }
    }

    /// <summary>Server-corrected self position stamp; renderers compare this without allocating.</summary>
    public long SelfPositionVersion { get; private set; }

    /// <summary>The interpolation anchor is the avatar's tile center / sprite root.</summary>
    public int SelfX { get; private set; }
    public int SelfY { get; private set; }
    /// <summary>Other heroes, ordered by first appearance.</summary>
    public IReadOnlyList<WorldPeer> Peers => BattlePresence.Peers;
    /// <summary>Speech panel: local Say/whisper/system lines.</summary>
    public ChatModel Chat => _chat;
    /// <summary>Current NPC speech bubble (ephemeral, display-only), or null.</summary>
    public SpeechLine? Speech { get; private set; }
    /// <summary>Current spoken line with no speaker sprite on this map.</summary>
    public SpeechLine? Notice { get; private set; }
    /// <summary>Called when the player advances a spoken NPC line.</summary>
    public void DismissNotice() => Notice = null;
    /// <summary>Dismisses local speech.</summary>
    public void DismissSpeech() => Speech = null;

    public IReadOnlyList<MapItem> MapObjects => _objects.Items;
    public SalaInteraction Interactions { get; }
    public IReadOnlyList<string> InventoryNames => _inventory.Names;
    public IReadOnlyList<int> InventoryCounts => _inventory.Counts;
    public IReadOnlyList<string> InventoryTiers => _inventory.Tiers;
    public IReadOnlyList<string> InventoryCategories => _inventory.Categories;
    public int InventoryCapacity => _inventory.Capacity;
    public IReadOnlyList<InventorySlot> InventorySlots => _inventory.Slots;

    /// <summary>Client-side satellite update stamp; server inventory protocol stays unchanged.</summary>
    public long InventoryRevision { get; private set; }
    public IReadOnlyList<HeldBook> Books => _inventory.Books;
    public IReadOnlyList<HeldConsumable> Consumables => _inventory.Consumables;
    public ItemInfo? ItemInfoFor(string name) => _itemInfo.GetValueOrDefault(name);
    /// <summary>Lazy item registry read by both windows; the answer may outlive a window.</summary>
    public static OutgoingMessage BuildItemInfoRequest(string name) => new("items/info2", "system.script", name + ":0");
    /// <summary>Gold wallet.</summary>
    public int Gold
    {
        get => _vaults.Gold;
        private set => _vaults.Gold = value;
    }
    public EnhancementSnapshot Enhancement => WindowFeatures.Get<EnhancementFeature>().Snapshot;
    public EnhancementResult? LastEnhancementResult => WindowFeatures.Get<EnhancementFeature>().Result;
    public string EnhancementNotice => LastEnhancementResult?.Message ?? "";
    public static OutgoingMessage BuildEnhancementRefresh() => EnhancementRequests.Refresh();
    public static OutgoingMessage BuildEnhance(EnhancementQuote quote) => EnhancementRequests.Submit(quote);
    public CraftSnapshot? Crafting { get; private set; }
    public void ClearCraftNotice() => CraftNotice = "";
    public static OutgoingMessage BuildCraftRefresh() => new("skills/recipes", "system.script", "X");
    public string InventoryNotice => _inventoryFeedback.Notice;
    /// <summary>
    /// Hands the inventory bag row as it is now to the feedback, so the later result can be
    /// compared against it.
    /// </summary>
    public void BeginInventoryBagChange(string container, string action) => _inventoryFeedback.BeginBagChange(container, action, BagRow(WorldFlow.InventoryContainer));
    /// <summary>
    /// Captures the current slots before a split request goes out.
    /// </summary>
    public void BeginInventorySplit() => _inventoryFeedback.BeginSplit(_inventory.Slots);
    public void ClearInventoryNotice() => _inventoryFeedback.Clear();
    /// <summary>Latest <c>cGameTime</c> phase; null before any arrives.</summary>
    public int? SkyPhase { get; private set; }

    /// <summary>
    /// The hidden-slot-filtered view; use this rather than the raw list for drawing.
    /// </summary>
    public IReadOnlyList<PresentMob> Mobs => _visibleMobs;
    // NPC hirelings recruitable on this map.
    public IReadOnlyList<GroundHireling> GroundHirelings => _groundHirelings;
    public IReadOnlyList<Bench> Benches => _benches;
    public IReadOnlyList<MapNpc> MapNpcs => _mapNpcs;
    /// <summary>Server-declared, draw-only map entities. They are not client geometry.</summary>
    public IReadOnlyList<PersonalEntity> PersonalEntities => _personal.GetValueOrDefault(Map.MapId) ?? [];

    /// <summary>Recruitable hirelings on this map, personal entities first.</summary>
    public IReadOnlyList<RecruitCandidate> RecruitCandidates => _recruitCandidates ??= BuildRecruitCandidates();

    /// <summary>
    /// Phase-entity hirelings come first and are addressed by map id and entity id; ground
    /// hirelings follow and are addressed by shared slot. The result is cached until ground
    /// hirelings, the overlay or the map change.
    /// </summary>
    private List<RecruitCandidate> BuildRecruitCandidates()
    {
        var groups = new List<RecruitCandidate>();
        foreach (var entity in PersonalEntities)
        {
            if (entity.IsHireling)
            {
                groups.Add(new RecruitCandidate(entity.Name, entity.X, entity.Y, entity.Hp, entity.HpMax,
                    new RecruitAddress.PersonalEntity(Map.MapId, entity.Id)));
            }
        }
        foreach (var h in GroundHirelings)
        {
            groups.Add(new RecruitCandidate(h.Class, h.X, h.Y, h.Hp, h.HpMax,
                new RecruitAddress.SharedSlot(h.Slot)));
        }
        return groups;
    }
    /// <summary>Inventory count of <paramref name="name"/> (exact, may be 0).</summary>
    public int CountOf(string name) => _inventory.CountOf(name);
    /// <summary>Current hirelings as last told by the game server.</summary>
    public IReadOnlyList<Hireling> Party => _party;
    /// <summary>Latest merchant snapshot received this session; null before any offering.</summary>
    public ShopSnapshot? ShopView { get; private set; }

    /// <summary>Bumped each time the merchant view is dismissed.</summary>
    public long ShopSessionVersion { get; private set; }

    /// <summary>Distinguishes a new transaction result from an equal earlier one.</summary>
    public long ShopResultVersion { get; private set; }

    /// <summary>True after a transaction result until its refreshed snapshot arrives.</summary>
    public bool ShopNeedsRefresh { get; private set; }

    /// <summary>Clears the current merchant handle and its local result.</summary>
    public void DismissShop()
    {
        ShopSessionVersion++;
        ShopView = null;
        ShopMessage = "";
        ShopNeedsRefresh = false;
        // With the pending key cleared, a late zShop for the previous vendor no longer matches and
        // is dropped.
        _pendingVendorKey = "";
    }
    /// <summary>This player's login name; renderers label our own avatar with it.</summary>
    public string UserName => _userName;

    // Cash, mirrored from zCurrency.
    public int Cash { get; private set; }

    // Banked gold, mirrored from a bare sqa ("120").
    public int BankedGold { get => _vaults.BankedGold; private set => _vaults.BankedGold = value; }
    /// <summary>The in-scope market NPC's listing board; null outside one.</summary>
    public ObleFen.Net.Wire.MarketDef Market => WindowFeatures.Get<MarketFeature>().Snapshot;
    /// <summary>The NPC the open board belongs to.</summary>
    public string MarketNpc => WindowFeatures.Get<MarketFeature>().Npc;

    public void ClearMailboxMessage() => MailboxMessage = "";

    public void DismissInbox()
    {
        Inbox = null;
        Sent = [];
        MailboxMessage = "";
    }
    /// <summary>True while an NPC offering the banker service is within service range.</summary>
    public bool AtBanker
    {
        get
        {
            // Scans every NPC's services with ordinal matching; an NPC offering banker but out of
            // range does not count.
            foreach (var npc in _mapNpcs)
            {
                foreach (var service in npc.Services)
                {
                    if (string.Equals(service, BankerService, StringComparison.Ordinal)
                        && Interactions.IsWithinServiceRange(npc))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Content is "phase:" plus map id and entity id, the same phase addressing that personal
    /// recruits use.
    /// </summary>
    public OutgoingMessage BuildBlockerInteraction(PersonalEntity blocker) =>
        new("world/openService", "system.script", $"phase:{Map.MapId}:{blocker.Id}");

    // -- Entry messages ------------------------------------------------------

    /// <summary>Joins the map presence group, then announces self (strict order:
    /// JoinGroup before ImHere, or the announce crosses nobody's wire).</summary>
    public IReadOnlyList<OutgoingMessage> OnEnterWorld() =>
    [
        new("JoinGroup", "System", Group(Map.MapId)),
        new("ImHere", Group(Map.MapId), SelfEntry()),
    ];

    /// <summary>The outbound pair for one self step: compat wire then avatar wire.
    /// Also overwrites the tracked centre tile.</summary>
    public IReadOnlyList<OutgoingMessage> BuildLocalStep(int oldX, int oldY, int newX, int newY, char dir)
    {
        // A local step drops any pending arrival anchor, so a late zGeometry cannot snap the
        // avatar back to the server's arrival point.
        _arrivalAnchor = null;
        // Only a real change of tile closes the adventure book and the speech bubble; turning in
        // place keeps them open.
        if (newX != SelfX || newY != SelfY)
        {
            DismissBox();
            DismissSpeech();
        }
        SelfX = newX;
        SelfY = newY;
        SelfDir = dir;
        // Stepping beyond vendor reach closes the shop locally.
        CloseDistantShop(Map.MapId);
        var move = MoveWire.BuildStep(Map.MapId, _userName, oldX, oldY, newX, newY);
        // With more than four roster entries the step goes through the server move queue;
        // otherwise it goes straight to the map group as j3o13g, which peers apply in HandleCore.
        var moveOutbound = _roster.Count > 4
            ? new OutgoingMessage("world/moveQueue", "system.script", move)
            : new OutgoingMessage("j3o13g", Group(Map.MapId), move);
        return
        [
            moveOutbound,
            new OutgoingMessage("world/updatePosition", "system.script",
                AvatarWire.BuildUpdatePosition(Map.MapId, _body, newX, newY, _head, dir)),
        ];
    }

    /// <summary>Same-map edge relocation; the server validates the exit.</summary>
    public static OutgoingMessage BuildEdgeExit(char dir, int x, int y) =>
        new("world/sideExit", "system.script", $"X:{dir}:{x}:{y}");
    public static OutgoingMessage BuildSay(string text) =>
        new("chat/say", "system.script", text);

    /// <summary>Buy <paramref name="qty"/> of <paramref name="item"/> from the vendor.</summary>
    public static OutgoingMessage BuildBuy(string vendorKey, string item, int qty) =>
        new("economy/mobBuy", "system.script", $"{vendorKey}:{item}:{qty}");

    /// <summary>Sell <paramref name="qty"/> of <paramref name="item"/> to the vendor.</summary>
    public static OutgoingMessage BuildSell(string vendorKey, string item, int qty) =>
        new("economy/mobSell", "system.script", $"{vendorKey}:{item}:{qty}");

    /// <summary>Job change through a class ticket.</summary>
    public static OutgoingMessage BuildProfessionChange(int slot, string profession) =>
        new("items/use", "system.script", $"{slot}:{profession}");

    /// <summary>List an item on the in-scope market NPC's board.</summary>
    public static OutgoingMessage BuildMarketList(string marketKey, string item, int units, int price) =>
        new("economy/marketList", "system.script", $"{marketKey}:{item}:{units}:{price}");

    /// <summary>Buy <paramref name="qty"/> units of <paramref name="listingId"/> on the same board the player stood at.</summary>
    public static OutgoingMessage BuildMarketBuy(string marketKey, int listingId, int qty) =>
        new("economy/marketBuy", "system.script", $"{marketKey}:{listingId}:{qty}");

    /// <summary>Pull a listing (owner only, server-checked).</summary>
    public static OutgoingMessage BuildMarketCancel(string marketKey, int listingId) =>
        new("economy/marketCancel", "system.script", $"{marketKey}:{listingId}");

    /// <summary>Feed the book in bag <paramref name="invSlot"/> to hireling <paramref name="hirelingSlot"/>.</summary>
    public static OutgoingMessage BuildBookUse(int invSlot, int hirelingSlot) =>
        new("items/use", "system.script", $"{invSlot}:{hirelingSlot}");
    /// <summary>
    /// The hireling slot is part of the subject; the content is just the bag slot.
    /// </summary>
    public static OutgoingMessage BuildHirelingEquip(int hirelingSlot, int bagSlot) =>
        new($"hirelings/equip{hirelingSlot}", "system.script", $"{bagSlot}");
    /// <summary>
    /// The content is a single number: hireling slot 2, column 3 gives 529+10+3=542.
    /// </summary>
    public static OutgoingMessage BuildHirelingUnequip(int hirelingSlot, int col) =>
        new("hirelings/unequip", "system.script", $"{529 + (hirelingSlot - 1) * 10 + col}");

    /// <summary>Message that escapes via one map-object exit: <c>CurrentMapID-slot</c>.</summary>
    public OutgoingMessage BuildObjectExit(int slot) =>
        new("world/exit", "system.script", $"{Map.MapId}-{slot}");
    /// <summary>Read the sign placed in <paramref name="slot"/>; the answer rides
    /// back as a SignText speech panel.</summary>
    public OutgoingMessage BuildReadSign(int slot) =>
        new("world/clickSign", "system.script", $"{Map.MapId}-{slot}.txt");
    /// <summary>Open the posted mailbox.</summary>
    public OutgoingMessage BuildOpenMailbox(int slot) =>
        new("world/clickMailbox", "system.script", $"{Map.MapId}-{slot}");
    /// <summary>Open the adventure book placed in <paramref name="slot"/>.</summary>
    public OutgoingMessage BuildOpenAdventureBook(int slot) =>
        new("world/clickAdventureBook", "system.script", $"{Map.MapId}-{slot}");

    /// <summary>Deposit the 1-indexed party slot.</summary>
    public static OutgoingMessage BuildAdventureBookDeposit(int partySlot) =>
        new("world/adventureBookDeposit", "system.script", partySlot.ToString(CultureInfo.InvariantCulture));

    /// <summary>Withdraw the 1-indexed box slot.</summary>
    public static OutgoingMessage BuildAdventureBookWithdraw(int boxSlot) =>
        new("world/adventureBookWithdraw", "system.script", boxSlot.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// The mail id is sent as invariant-culture digits alone.
    /// </summary>
    public static OutgoingMessage BuildClaimMail(int mailId) =>
        new("world/mailboxClaim", "system.script", mailId.ToString(CultureInfo.InvariantCulture));
    /// <summary>Send a letter: <c>~</c> is the field separator, elsewhere a dash.</summary>
    public static OutgoingMessage BuildSendMail(string to, string subject, string body, string itemName, int itemCount, int gold)
    {
        // Every text field has '~' replaced by '-', so a subject "a~b" goes out as "a-b" and
        // cannot shift the six fields. The numeric fields cannot contain '~'.
        static string Clean(string s) => s.Replace('~', '-');
        var inv = CultureInfo.InvariantCulture;
        return new OutgoingMessage("world/mailboxSend", "system.script",
            $"{Clean(to)}~{Clean(subject)}~{Clean(body)}~{Clean(itemName)}~{itemCount.ToString(inv)}~{gold.ToString(inv)}");
    }
    /// <summary>Open the storehouse. The answer is <c>zVault</c>.</summary>
    public static OutgoingMessage BuildVaultView() => new("vault/view", "system.script", "");

    /// <summary>Bag→vault cell transfer with an optional destination cell.</summary>
    public static OutgoingMessage BuildVaultDeposit(int invSlot, int qty, int? destinationSlot = null) =>
        new("vault/deposit", "system.script", TransferCells(invSlot, qty, destinationSlot));

    /// <summary>Vault→bag cell transfer with an optional destination cell.</summary>
    public static OutgoingMessage BuildVaultWithdraw(int vaultSlot, int qty, int? destinationSlot = null) =>
        new("vault/withdraw", "system.script", TransferCells(vaultSlot, qty, destinationSlot));

    /// <summary>
    /// Bag fit and unfit content is "container:slot", with the slot in invariant digits.
    /// </summary>
    public static OutgoingMessage BuildBagView() => new("bank/bagView", "system.script", "");
    public static OutgoingMessage BuildBagFit(string container, int invSlot) =>
        new("bank/bagFit", "system.script", $"{container}:{Inv(invSlot)}");
    public static OutgoingMessage BuildBagUnfit(string container, int bagSlot) =>
        new("bank/bagUnfit", "system.script", $"{container}:{Inv(bagSlot)}");

    /// <summary>Open this guild's storehouse; the answer is <c>zGuildVault</c>.</summary>
    public static OutgoingMessage BuildGuildVaultView() =>
        new("guildvault/view", "system.script", "");

    /// <summary>Deposit an inventory cell into a guild storehouse.</summary>
    public static OutgoingMessage BuildGuildVaultDeposit(int invSlot, int qty, int? destinationSlot = null) =>
        new("guildvault/deposit", "system.script", TransferCells(invSlot, qty, destinationSlot));

    /// <summary>Withdraw a guild storehouse cell into an inventory cell.</summary>
    public static OutgoingMessage BuildGuildVaultWithdraw(int vaultSlot, int qty, int? destinationSlot = null) =>
        new("guildvault/withdraw", "system.script", TransferCells(vaultSlot, qty, destinationSlot));

    // -- Banker ------------------------------------------------------------

    public OutgoingMessage BuildBankBalance() => BankRequests.Balance(Map.MapId);
    public OutgoingMessage BuildGoldDeposit(int amount) => BankRequests.Deposit(Map.MapId, amount);
    public OutgoingMessage BuildGoldWithdraw(int amount) => BankRequests.Withdraw(Map.MapId, amount);
    public OutgoingMessage BuildGuildGoldDeposit(int amount) => BankRequests.GuildDeposit(Map.MapId, amount);
    public OutgoingMessage BuildGuildGoldWithdraw(int amount) => BankRequests.GuildWithdraw(Map.MapId, amount);
    public OutgoingMessage BuildGuildBankBalance() => new("bank/guildBankBalance", "system.script", Map.MapId);

    /// <summary>
    /// (5, 3, null) gives "5:3" and (5, 3, 12) gives "5:3:12"; the destination field is present
    /// only when given.
    /// </summary>
    private static string TransferCells(int source, int quantity, int? destination)
    {
        return Inv(source) + ":" + Inv(quantity)
            + (destination is int value ? ":" + Inv(value) : "");
    }

    private static string Inv(int value) => value.ToString(CultureInfo.InvariantCulture);

    public OutgoingMessage BuildOpenService(int slot, string kind)
    {
        // Opening a vendor dismisses any open shop first, bumping ShopSessionVersion, then records
        // which vendor's zShop to accept.
        if (kind == "vendor")
        {
            DismissShop();
            _pendingVendorKey = $"{Map.MapId}-{slot}";
        }
        // Every service kind is announced to the window features under the instance id
        // "mapId-slot" before the request goes out.
        WindowFeatures.OpenService(kind, $"{Map.MapId}-{slot}");
        return BuildServiceRequest($"{Map.MapId}-{slot}", kind);
    }

    public static OutgoingMessage BuildRefreshShop(string vendor) => BuildServiceRequest(vendor, "vendor");

    /// <summary>
    /// Content is instance plus kind, so map "town", slot 4, kind "vendor" gives "town-4-vendor".
    /// </summary>
    private static OutgoingMessage BuildServiceRequest(string instance, string kind) =>
        new("world/openService", "system.script", instance + "-" + kind);
    /// <summary>Content is the slot (1-9).</summary>
    public static OutgoingMessage BuildRecruit(int groundSlot) =>
        new("hirelings/recruit", "system.script", groundSlot.ToString(CultureInfo.InvariantCulture));

    /// <summary>Typed dispatch over both recruit addresses; null when the candidate is
    /// no longer listed or out of range.</summary>
    public OutgoingMessage BuildRecruit(RecruitCandidate candidate)
    {
        // The candidate must still be listed for the current map and within recruit range as
        // judged by Interactions.
        if (!RecruitCandidates.Contains(candidate) || !Interactions.IsWithinRecruitRange(candidate))
        {
            return null!;
        }

        // Personal entities are recruited as "phase:mapId:id" and shared slots through the slot
        // overload; any other address type throws.
        return candidate.Address switch
        {
            RecruitAddress.PersonalEntity(var mapId, var id) =>
                new OutgoingMessage("hirelings/recruit", "system.script", "phase:" + mapId + ":" + id),
            RecruitAddress.SharedSlot(var slot) => BuildRecruit(slot),
            _ => throw new InvalidOperationException("Unknown recruit address"),
        };
    }

    /// <summary>Union of craft options declared by benches within reach.</summary>
    public IReadOnlySet<string> NearbyBenchCrafts()
    {
        // Case-insensitive, so "Forge" and "forge" from two benches merge into one entry.
        var crafts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        NearbyBenchCrafts(crafts);
        return crafts;
    }

    /// <summary>Fills a window-owned set field, so an opening that merely reads bench reach
    /// allocates nothing.</summary>
    public void NearbyBenchCrafts(HashSet<string> crafts)
    {
        // The caller's set is cleared first, so it holds only crafts from benches within range at
        // this call.
        crafts.Clear();
        foreach (var bench in _benches)
        {
            if (!Interactions.IsWithinBenchRange(bench))
            {
                continue;
            }

            for (var i = 0; i < bench.Crafts.Count; i++)
            {
                crafts.Add(bench.Crafts[i]);
            }
        }
    }

    public static OutgoingMessage BuildCraft(string content) => new("craft", "system.script", content);
    /// <summary>Private message to <paramref name="target"/>.</summary>
    public static OutgoingMessage BuildTell(string target, string message) =>
        // '~' is the field separator, so it may not smuggle one in elsewhere.
        new("chat/pm", "system.script", target.Replace("~", "", StringComparison.Ordinal) + "~" + message.Replace('~', '-'));

    /// <summary>Fold one inbound message into the local model and return the messages
    /// to emit in reply. Unknown subjects are ignored without touching state.</summary>
    public IReadOnlyList<OutgoingMessage> Handle(string subject, string senderId, string content)
    {
        // The echo is read and cleared before anything else, so it applies only to the message
        // that directly follows the bank transfer.
        var goldEcho = _goldCompatibilityEcho;
        _goldCompatibilityEcho = null;
        var compatibility = HandleCore(subject, senderId, content);
        // Battle presence is refreshed after every message, whether or not the roster changed.
        BattlePresence.RefreshPeers(_roster.Peers);
        // HandleCore has already applied the matching sqa to banked gold and chat; only the window
        // features skip it.
        if (subject == "sqa" && content == goldEcho) { return compatibility; }
        // Synced after HandleCore because MapFile2 may just have replaced Map.
        _vaults.MapId = Map.MapId;
        var servicesOut = WindowFeatures.Handle(subject, content);
        // Replies from the subject switch come first, then any replies from window features; with
        // none from features the first list is returned as is.
        return servicesOut.Count == 0 ? compatibility : [.. compatibility, .. servicesOut];
    }

    /// <summary>The speech panel interception, observed without consuming the frame.
    /// <c>NPCText</c> bubbles over the NPC the server names; <c>SignText</c> is the
    /// sign reader, not a bubble.</summary>
    public void ObserveSpeech(string subject, string content)
    {
        if (subject == "SignText")
        {
            // A sign replaces both the bubble and the notice and opens as a sign dialog with no
            // sprite.
            DismissSpeech();
            Notice = null;
            // An empty sign still opens as a blank dialog.
            Speech = new SpeechLine("Sign", content.Length > 0 ? content : "The sign is blank.", null, null, false) { IsSign = true };
            return;
        }
        // Bare sqa text is checked too, but only content that ParseSpeech accepts is shown.
        if (subject is "NPCText" or "sqa"
            && ChatWire.ParseSpeech(content) is { } spoken)
        {
            // Among NPCs whose display name or name equals the speaker, the one nearest the avatar
            // by squared distance wins; long arithmetic keeps the products from overflowing, and
            // no match yields null.
            var npc = _mapNpcs.Where(n => n.DisplayName == spoken.Name || n.Name == spoken.Name)
                .MinBy(n => (long)(n.X - SelfX) * (n.X - SelfX) + (long)(n.Y - SelfY) * (n.Y - SelfY));
            // Speech blockers are searched only for NPCText and only when no map NPC matched.
            var blocker = subject == "NPCText" && npc is null
                ? PersonalEntities.FirstOrDefault(entity => entity.IsBlocker && entity.Name == spoken.Name) : null;
            // Without a speaker sprite, NPCText becomes a notice and an unmatched sqa is dropped.
            if (string.IsNullOrEmpty(npc?.Sprite ?? blocker?.Name))
            {
                if (subject == "NPCText")
                {
                    DismissSpeech();
                    Notice = new SpeechLine(spoken.Name, spoken.Text, null, null, false);
                }
                return;
            }
            Notice = null;
            // The sprite key is the NPC sprite, or the blocker name, plus "-F1-S", so sprite
            // "guard" gives "guard-F1-S".
            Speech = new SpeechLine(spoken.Name, spoken.Text,
                (npc?.Sprite ?? blocker!.Name!) + "-F1-S", null, false);
        }
    }

    /// <summary>
    /// Called only from Handle; each case either returns its own replies or breaks to the empty
    /// list at the end.
    /// </summary>
    private IReadOnlyList<OutgoingMessage> HandleCore(string subject, string senderId, string content)
    {
        switch (subject)
        {
            case "sqa":
                // A bare bank balance updates the banner, and the same text still goes to chat and
                // the speech check.
                if (BankBalanceMessage.Parse(content) is { } gold) { BankedGold = gold; }  // bare gold; refreshes the banner
                Chat.Ingest(subject, content);
                ObserveSpeech(subject, content);
                return [];
            case "zBattlePresence":
                BattlePresence.Apply(Map.MapId, content);
                return [];
            case "cGameTime":
                // An unparseable time keeps the previous phase.
                SkyPhase = GameTimeMessage.Parse(content) ?? SkyPhase;
                return [];
            case "ImHere":
                // A peer's announce is recorded and answered straight to that peer with our own
                // entry; our own echoed announce is ignored.
                if (senderId != _userName)
                {
                    _roster.Upsert(senderId, content);
                    return [new OutgoingMessage("SendMeToo", senderId, SelfEntry())];
                }
                break;
            // These are recorded without a reply, which keeps two clients from answering each
            // other without end.
            case "HereOneMoreTime":
            case "SendMeToo":
                if (senderId != _userName)
                {
                    _roster.Upsert(senderId, content);
                }
                break;
            case "ImGone":
                _roster.Remove(senderId);
                return [];
            case "j3o13g":
                // A peer step that fails to parse is dropped.
                if (MoveWire.ParseStep(content) is { } step) { _roster.ApplyStep(step); }
                return [];
            case "ServerQueue":
                // Queued steps are applied in the order the server lists them.
                foreach (var queued in MoveWire.ParseServerQueue(content)) { _roster.ApplyStep(queued); }
                return [];
            case "nMp":
                return OnPositionPush(content);
            case "zGeometry":
                {
                    // New floor; the arrival point stored by nMp is snapped to the new grid's
                    // dimensions, and speech closes only if the snap moved the avatar.
                    _geometry = MapGeometry.Parse(content);
                    AwaitingGeometry = false;
                    if (_arrivalAnchor is { } anchor)
                    {
                        var snapped = SnapAnchor(anchor.X, anchor.Y, Cols, Rows);
                        if (snapped != (SelfX, SelfY)) { DismissSpeech(); }
                        (SelfX, SelfY) = snapped;
                        SelfPositionVersion++;
                        _arrivalAnchor = null;
                    }
                    return [];
                }
            // If the stats fail to parse, no case matches and the message falls through to the
            // empty reply.
            case "zStats" when PlayerStatsPayload.Parse(content) is { } stats:
                PlayerStats = stats;
                return [];
            case "zQuests":
                Journal.Apply(QuestsPayload.Parse(content));
                return [];
            case "zInventory":
                var inventory = InventoryPayload.ParseSnapshot(content);
                // A protocol error is written to the local chat tab, but capacity and items may
                // still be applied below.
                if (inventory.Error is { } protocolError) { _chat.Append(ChatTab.Local, new ChatLine(255, "Protocol error in zInventory: " + protocolError.Message, null)); }
                // Capacity may only shrink alongside valid items: current 40 and payload 30 with
                // invalid items is ignored, while 30 with valid items is applied.
                if (inventory.Capacity is int capacity && (inventory.HasValidItems || capacity >= _inventory.Capacity))
                {
                    _inventory.SetCapacity(capacity);
                }
                // Without valid items nothing else changes, including InventoryRevision.
                if (!inventory.HasValidItems)
                {
                    return [];
                }
                _inventory.ApplyStructured(inventory.Items);
                InventoryRevision++;
                _inventoryFeedback.ApplyInventory(_inventory.Slots);
                return [];
            case "zInventoryActionResult":
                if (InventoryActionResultPayload.Parse(content) is { } resultWire)
                {
                    _inventoryFeedback.ApplyResult(resultWire);
                }
                return [];
            case "zItemInfo":
                // A later catalog entry for the same item replaces the earlier one.
                if (ItemInfoPayload.Parse(content) is { } catalog) { _itemInfo[catalog.Item] = catalog; }
                return [];
            case "itemdrop":
            case "ItemDrop":
                // Both spellings of the subject place map objects.
                _objects.ApplyPlacement(content);
                return [];
            // The is var pattern always matches, so every zHirelings replaces the party wholesale,
            // then the inspection state syncs to it.
            case "zHirelings" when HirelingRosterPayload.Parse(content) is var hirelings:
                _party.Clear();
                _party.AddRange(hirelings);
                HirelingInspection.Apply(_party);
                return [];
            case "hirelings/dismiss":
                if (int.TryParse(content, out var dismissedSlot))
                {
                    HirelingInspection.DismissSucceeded(dismissedSlot);
                }
                return [];
            case "zAdventureBookRefresh":
                // A refresh is ignored while the book is closed, so it never opens the window.
                if (Box is not null)
                {
                    Box = HirelingRosterPayload.Parse(content);
                    AdventureBookMessage = "";
                }
                return [];
            case "zAdventureBook" when HirelingRosterPayload.Parse(content) is var box:
                // A visit is counted only when the book goes from closed to open.
                if (Box is null)
                {
                    AdventureBookVisit++;
                }
                Box = box;
                AdventureBookMessage = "";
                return [];
            case "SprKi":
                if (int.TryParse(content, out var goneSlot))
                {
                    // A non-numeric slot leaves the mobs untouched.
                    _mobs.RemoveAll(m => m.Slot == goneSlot);
                    RebuildVisibleMobs();
                }
                return [];
            case "UpdatesMobs":
                _mobs.Clear();
                _mobs.AddRange(MobsBlob.Parse(content));
                RebuildVisibleMobs();
                return [];
            case "MoMbsXX":
                // One mob on one shared slot; multi-update blobs have no slot and are ignored.
                var singleFields = content.Split('$', StringSplitOptions.None);
                // The content must split on '$' into at least two fields, with a slot in 1..13, no
                // '|' in the first field, and exactly one parsed mob; "<mob>$5" fills slot 5,
                // while slot 14 is ignored.
                if (singleFields.Length >= 2 && int.TryParse(singleFields[1], out var spawnSlot)
                    && spawnSlot is >= 1 and <= LastSharedMobSlot
                    && !singleFields[0].Contains('|', StringComparison.Ordinal)
                    && MobsBlob.Parse(singleFields[0]) is { Count: 1 } spawned)
                {
                    // Any mob already on the slot is replaced, the slot is stamped on the new one,
                    // and the list is kept sorted by slot.
                    _mobs.RemoveAll(m => m.Slot == spawnSlot);
                    _mobs.Add(spawned[0] with { Slot = spawnSlot });
                    _mobs.Sort((a, b) => a.Slot.CompareTo(b.Slot));
                    RebuildVisibleMobs();
                }
                return [];
            case "GroundHirelings":
                _groundHirelings.Clear();
                _groundHirelings.AddRange(GroundHirelingsBlob.Parse(content));
                // Ground hirelings feed RecruitCandidates, so the cache is dropped.
                _recruitCandidates = null;
                return [];
            case "Benches":
                _benches.Clear();
                _benches.AddRange(BenchesBlob.Parse(content));
                return [];
            case "MapNpcs":
                _mapNpcs.Clear();
                _mapNpcs.AddRange(MapNpcsBlob.Parse(content));
                return [];
            case "zPhase":
                ApplyPhaseOverlay(content);
                return [];
            // Only the snapshot for the vendor opened last is accepted; it may then be dismissed
            // at once if the avatar is already out of reach.
            case "zShop" when ShopSnapshot.Parse(content) is { } requestedShop && requestedShop.Vendor == _pendingVendorKey:
                ShopView = requestedShop;
                ShopNeedsRefresh = false;
                CloseDistantShop(Map.MapId);
                return [];
            case "zShopResult" when ShopResult.Parse(content) is { } result:
                // Results for any vendor other than the one shown are ignored; a matching result
                // asks for a fresh snapshot and flags the view until it arrives.
                if (ShopView is not null && result.Vendor == ShopView.Vendor)
                {
                    ShopMessage = result.Message;
                    ShopResultVersion++;
                    ShopNeedsRefresh = true;
                    return [BuildRefreshShop(ShopView.Vendor)];
                }
                return [];
            case "zCraft" when CraftSnapshot.Parse(content) is { } craftSnapshot:
                Crafting = craftSnapshot;
                return [];
            case "zCraftResult" when CraftResult.Parse(content) is { } craftResult:
                CraftNotice = craftResult.Message;
                return [];
            case "zCurrency" when CurrencyPayload.Parse(content) is { } currency:
                // Cash and gold always update together from one payload.
                Cash = currency.Cash; Gold = currency.Gold;
                return [];
            case "zMailboxRefresh":
            case "zMailbox":
                var mailbox = MailboxInbox.ParseFolders(content);
                // The unread count follows every mailbox payload, even when the window stays
                // closed.
                MailCount = mailbox.Inbox.Count;
                // An open inbox takes both kinds of payload; a closed one opens only on zMailbox
                // and only when no quest turn-in is pending.
                if (Inbox is not null || subject == "zMailbox" && TurnIn is not { Pending: true })
                {
                    if (Inbox is null)
                    {
                        MailboxSessionVersion++;
                        ClearMailboxMessage();
                    }
                    Inbox = mailbox.Inbox;
                    Sent = mailbox.Sent;
                }
                return [];
            case "zBankTransfer" when BankTransferPayload.Parse(content) is { } committed:
                // "vault" picks the personal service and every other container the guild service;
                // the echo is kept for the next Handle call, with blank echoes stored as null.
                var transferService = committed.Container == VaultContainer ? _vaults.Personal : _vaults.Guild;
                var echo = transferService.LegacyGoldEcho(committed);
                _goldCompatibilityEcho = string.IsNullOrWhiteSpace(echo) ? null : echo;
                return [];
            case "zMailFlag":
                // A non-numeric flag resets the count to 0.
                MailCount = int.TryParse(content, out var mail) ? mail : 0;
                return [];
            case "AdventureBookText":
                AdventureBookMessage = content;
                _chat.Ingest(subject, content);
                return [];
            case "MailboxText":
                MailboxMessage = content;
                _chat.Ingest(subject, content);
                return [];
            case "Broadcast":
            case "GLDCHT":
            case "NPCText":
            case "SignText":
                _chat.Ingest(subject, content);
                ObserveSpeech(subject, content);
                return [];
            case "MapFile2":
                // Speech, notice, adventure book and inventory notice are cleared before the new
                // map loads. The arrival anchor survives only while zGeometry is still pending, so
                // that packet can still snap it.
                DismissSpeech();
                Notice = null;
                if (!AwaitingGeometry)
                {
                    _arrivalAnchor = null;
                }
                DismissBox();
                ClearInventoryNotice();
                // Roster, map objects and mobs are all reset from the new snapshot, and the
                // recruit cache is dropped.
                Map = MapFileBlob.Parse(content);
                _recruitCandidates = null;
                _roster.Reset(Map);
                _objects.Reset(Map.Items);
                SeedMobs(Map);
                // Peers upsert HereOneMoreTime without replying, so re-entering does not trigger a
                // reply storm.
                return [new OutgoingMessage("HereOneMoreTime", Group(Map.MapId), SelfEntry())];
        }
        return [];
    }

    /// <summary>
    /// A sprite anchor maps to the service tile used for reach checks: (80, 64) gives ((80+16)/32,
    /// (64+32)/32) = (3, 3).
    /// </summary>
    private static (int Tx, int Ty) ServiceTileOf(int x, int y) => ((x + 16) / 32, (y + 32) / 32);
    private void CloseDistantShop(string map)
    {
        if (ShopView is not { } shop) { return; }
        var self = ServiceTileOf(SelfX, SelfY);
        var anchor = ServiceTileOf(shop.H, shop.V);
        // Chebyshev distance between the avatar's tile and the shop's tile: tiles (3,3) and (7,3)
        // are 4 apart, beyond the reach of 3, so the shop closes.
        var distance = Math.Max(Math.Abs(self.Tx - anchor.Tx), Math.Abs(self.Ty - anchor.Ty));
        // Any map other than the shop's closes it as well, which covers a push to another map.
        if (map != shop.Map || distance > ServerVendorReachTiles) { DismissShop(); }
    }

    private IReadOnlyList<OutgoingMessage> OnPositionPush(string content)
    {
        string map;
        int x;
        int y;
        try
        {
            (map, x, y) = NMpMessage.Parse(content);
        }
        catch (FormatException)
        {
            // A malformed push is ignored and changes no state.
            return [];
        }
        // The raw coordinate is kept so zGeometry can re-snap it once the destination grid is
        // known.
        _arrivalAnchor = (x, y);
        // Only same-map pushes are snapped now; for another map the grid is unknown, so raw
        // coordinates are used until zGeometry.
        var (anchorX, anchorY) = map == Map.MapId ? SnapAnchor(x, y, Cols, Rows) : (x, y);
        if (map != Map.MapId || anchorX != SelfX || anchorY != SelfY)
        {
            DismissBox();
            // A sprite-backed bubble survives a same-map correction; signs, bubbles without a
            // sprite and any change of map close it.
            if (map != Map.MapId || Speech?.SpriteKey is null) { DismissSpeech(); }
        }
        SelfX = anchorX;
        SelfY = anchorY;
        SelfPositionVersion++;
        CloseDistantShop(map);
        // A same-map correction ends here; what follows runs only when moving to another map.
        if (map == Map.MapId)
        {
            return [];
        }
        // Map still names the map being left, so the per-map entries removed here belong to the
        // origin map.
        BattlePresence.Clear();
        _geometry = null;
        AwaitingGeometry = true;
        _groundHirelings.Clear();
        _benches.Clear();
        _mapNpcs.Clear();
        _personal.Remove(Map.MapId);
        _hiddenSharedMobs.Remove(Map.MapId);
        RebuildVisibleMobs();
        _recruitCandidates = null;
        WindowFeatures.LeaveMap();
        // Leave the old per-subject groups before the destination snapshots arrive.
        WindowFeatures.LeaveScene();
        var originGroup = Group(Map.MapId);
        // ImGone is sent while still in the origin group, then the origin group is left and the
        // destination joined; the self announce waits for MapFile2.
        return
        [
            new OutgoingMessage("ImGone", originGroup, "X"),
            new OutgoingMessage("LeaveGroup", "System", originGroup),
            new OutgoingMessage("JoinGroup", "System", Group(map)),
        ];
    }

    private void ApplyPhaseOverlay(string content)
    {
        if (PhaseOverlayPayload.Parse(content) is { } overlay)
        {
            // An empty list removes the map's entry rather than storing an empty set, so later
            // lookups treat the map as having nothing hidden.
            if (overlay.HiddenSharedMobs.Count == 0) { _hiddenSharedMobs.Remove(overlay.Map); }
            else { _hiddenSharedMobs[overlay.Map] = overlay.HiddenSharedMobs; }
            if (overlay.Entities.Count == 0) { _personal.Remove(overlay.Map); }
            else { _personal[overlay.Map] = overlay.Entities; }
            // Overlays for other maps are only stored; the visible mobs and the recruit cache
            // change only for the current map.
            if (overlay.Map == Map.MapId) { RebuildVisibleMobs(); _recruitCandidates = null; }
        }
    }

    private void SeedMobs(MapSnapshot map)
    {
        _mobs.Clear();
        // Mobs come from the map snapshot's raw blob and are then filtered through any hidden
        // slots.
        _mobs.AddRange(MobsBlob.Parse(map.MobsRaw));
        RebuildVisibleMobs();
    }

    private void RebuildVisibleMobs()
    {
        if (!_hiddenSharedMobs.TryGetValue(Map.MapId, out var hidden))
        {
            // Nothing is hidden on this map, so the raw list is shared instead of copied.
            _visibleMobs = _mobs;
            return;
        }
        var visible = new List<PresentMob>(_mobs.Count);
        foreach (var mob in _mobs)
        {
            if (!hidden.Contains(mob.Slot))
            {
                visible.Add(mob);
            }
        }
        _visibleMobs = visible;
    }

    /// <summary>
    /// The announce payload carries current position, facing and alignment, so it is built fresh
    /// for each announce.
    /// </summary>
    private string SelfEntry() => AvatarWire.BuildImHere(_body, SelfX, SelfY, _head, SelfDir, _alignment);
    /// <summary>
    /// Presence group names are the map id with an "@" prefix.
    /// </summary>
    private static string Group(string mapId) => "@" + mapId;
}
