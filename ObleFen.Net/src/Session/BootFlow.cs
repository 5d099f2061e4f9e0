using System.Globalization;
using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

/// <summary>
/// Pure protocol state machine for an account's session boot. A fresh account has no
/// character record, so boot always funnels through create-then-load:
///   logon accepted → users/loadCharacter
///     "Boot"                        → character exists: Map blob pulls complete the world
///     "Nonexistant" / load alert:   users/createCharacter (the new-character form)
///       → "Character Created"       → users/loadCharacter again → boot
///     "Cannot Create" / create alert: back to form, reason surfaced, retryable
/// No I/O.
/// </summary>
public sealed class BootFlow
{
    /// <summary>
    /// Ordinal keys: map names must match exactly as the server sends them.
    /// </summary>
    private readonly Dictionary<string, string> _phaseSnapshots = new(StringComparer.Ordinal);
    /// <summary>
    /// Inventory pushes seen before InWorld, in arrival order, including ones that fail validation.
    /// </summary>
    private readonly List<string> _bootInventoryUpdates = new();

    public BootFlow(string userName) { UserName = userName; }

    public string UserName { get; }
    public BootState State { get; private set; }
    public CharacterBoot? Character { get; private set; }
    public MapSnapshot? Map { get; private set; }
    public string Inventory { get; private set; } = "";
    public string Currency { get; private set; } = "";
    /// <summary>Server zCraft roster, published once during character boot.</summary>
    public string Craft { get; private set; } = "";
    /// <summary>Server cGameTime, published during character boot before the map blob.</summary>
    public string GameTime { get; private set; } = "";
    /// <summary>The character's alignment keyword.</summary>
    public string Alignment { get; private set; } = "^Good^";
    /// <summary>zGeometry: canonical client canvas size, published at boot.</summary>
    public string Geometry { get; private set; } = "";
    public string GroundHirelings { get; private set; } = "";
    /// <summary>Server Benches: every client-tracked workstation position, published at boot.</summary>
    public string Benches { get; private set; } = "";
    /// <summary>Current-map NPC snapshot, published during character boot before the map blob.</summary>
    public string MapNpcs { get; private set; } = "";
    /// <summary>Authoritative quest log.</summary>
    public string Quests { get; private set; } = "";
    /// <summary>The character's general stats. Empty until the first push.</summary>
    public string PlayerStats { get; private set; } = "";
    public CharacterStats? Stats { get; private set; }
    public IReadOnlyList<string> BootInventoryUpdates => _bootInventoryUpdates;
    /// <summary>Latest Character Creation error.</summary>
    public string? CreationError { get; private set; }
    /// <summary>Server-published phase templates, keyed by map.</summary>
    public IReadOnlyDictionary<string, string> PhaseSnapshots => _phaseSnapshots;

    /// <summary>Logon accepted: the single boot action — ask if a character exists.
    /// Script params "X".</summary>
    public IReadOnlyList<OutgoingMessage> OnLogonAccepted()
    {
        // Each logon restarts at LoadingCharacter, so an alert counts as a creation error until
        // the map arrives.
        State = BootState.LoadingCharacter;
        return [LoadCharacter];
    }

    /// <summary>The Character Creation form Done handshake:
    /// params "X`name:password:bodyHead:class:0:0:0:", sent to system.script.</summary>
    public OutgoingMessage BuildCreateRequest(
        string name,
        string password,
        string bodyHead,
        string characterClass)
    {
        // Clearing the old error keeps a retry from showing it; an alert or Cannot Create sets it
        // again. Field values are inserted as-is between ':' separators.
        State = BootState.CreationPending;
        CreationError = null;
        return new OutgoingMessage(
            "users/createCharacter",
            "system.script",
            $"X`{name}:{password}:{bodyHead}:{characterClass}:0:0:0:");
    }

    /// <summary>Feed one server message; returns messages for the caller to send.</summary>
    public IReadOnlyList<OutgoingMessage> Handle(string subject, string content)
    {
        switch (subject)
        {
            case "Server Response":
                return HandleServerResponse(content);
            case "alert":
                // An in-world alert (another player logging in, etc.) must never reset an
                // established session back to the creation form.
                if (State is BootState.LoadingCharacter or BootState.CreationPending)
                {
                    // The alert text becomes the error shown on the creation form.
                    State = BootState.NeedsCreation;
                    CreationError = content;
                }
                break;
            case "zCraft":
                // A payload that fails to parse keeps the previous value; the same holds for the
                // other parsed subjects below.
                if (CraftSnapshot.Parse(content) is not null) Craft = content;
                break;
            case "zInventory":
                // Boot-time pushes are recorded only until MapFile switches the state to InWorld.
                if (State != BootState.InWorld) _bootInventoryUpdates.Add(content);
                if (InventoryPayload.ParseSnapshot(content).HasValidItems) Inventory = content;
                break;
            case "zCurrency":
                Currency = content;
                break;
            case "cGameTime":
                if (GameTimeMessage.Parse(content) is not null) GameTime = content;
                break;
            case "MyStats":
                // Parsed on every push, in any state.
                Stats = ParseStats(content);
                break;
            case "Alignment":
                Alignment = content;
                break;
            case "zGeometry":
                Geometry = content;
                break;
            case "GroundHirelings":
                GroundHirelings = content;
                break;
            case "zStats":
                if (PlayerStatsPayload.Parse(content) is not null) PlayerStats = content;
                break;
            case "zQuests":
                Quests = content;
                break;
            case "zPhase":
                // A later overlay for the same map replaces the earlier one.
                if (PhaseOverlayPayload.Parse(content) is { } overlay) _phaseSnapshots[overlay.Map] = content;
                break;
            case "Benches":
                Benches = content;
                break;
            case "MapNpcs":
                MapNpcs = content;
                break;
            case "MapFile":
                // The map blob ends boot: the state becomes InWorld whatever it was before.
                Map = MapFileBlob.Parse(content);
                State = BootState.InWorld;
                break;
        }
        // Only Server Response can produce outgoing messages; every other subject answers with
        // none.
        return [];
    }

    private IReadOnlyList<OutgoingMessage> HandleServerResponse(string content)
    {
        switch (ServerResponseBlob.Classify(content))
        {
            case ServerResponseKind.Boot:
                // Boot records the character but leaves State alone; InWorld waits for MapFile.
                Character = ServerResponseBlob.ParseBoot(content);
                return [];
            case ServerResponseKind.Nonexistant:
                // Nothing is sent here; the next request comes from the creation form.
                State = BootState.NeedsCreation;
                return [];
            case ServerResponseKind.CharacterCreated:
                // Creation succeeded: load again to reach the Boot branch.
                State = BootState.LoadingCharacter;
                return [LoadCharacter];
            case ServerResponseKind.CannotCreate:
                State = BootState.NeedsCreation;
                CreationError = "Cannot Create";
                return [];
            default:
                // Unknown or malformed Server Response: unclassifiable, not a boot branch.
                return [];
        }
    }

    private static CharacterStats ParseStats(string content)
    {
        var parts = content.Split(':');
        return new CharacterStats(StatAt(parts, 0), StatAt(parts, 1), StatAt(parts, 2));
    }

    /// <summary>
    /// Missing or non-integer fields read as 0. Only a leading sign is allowed, so "-5:x" gives -5,
    /// 0, 0.
    /// </summary>
    private static int StatAt(string[] parts, int index)
        => index < parts.Length
            && int.TryParse(parts[index], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int value)
            ? value : 0;

    // Params are part of the script contract.
    private static readonly OutgoingMessage LoadCharacter = new(
        "users/loadCharacter", "system.script", "X");
}
