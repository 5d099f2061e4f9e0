using System.Text.Json;

namespace ObleFen.Net.Wire;

/// <summary>
/// One entity of a character's personal phase: a peer survivor, or the moog. Only the fields a peer
/// renders are kept. <see cref="Kind"/> is <c>survivor</c> or <c>moog</c>.
/// </summary>
public sealed record PersonalEntity(
    string Id, string Kind, string Name,
    int X, int Y, int Hp, int HpMax, string Battle, int Sp = 0, int SpMax = 0)
{
    /// <summary>A static background prop (sign, well, bush…) drawn from the real map.</summary>
    public const string KindScene = "scene";
    /// <summary>A multi-cell map blocker (car, tank, gas pump) overlaid at its column.</summary>
    public const string KindBlocker = "blocker";
    /// <summary>An autonomous wanderer of an unclaimed class.</summary>
    public const string KindMob = "mob";
    /// <summary>A companion marching to their column.</summary>
    public const string KindHireling = "hireling";

    /// <summary>The resolved tile to blit when <see cref="Kind"/> is scene.</summary>
    public SceneTile? Scene { get; init; }

    /// <summary>The bare cells a multi-cell blocker occupies, drawn verbatim as <c>SPR: E</c>
    /// relative to the content origin; empty unless Kind is blocker.</summary>
    public IReadOnlyList<BlockerCell> Cells { get; init; } = [];

    /// <summary>True when the entity is a multi-cell blocker.</summary>
    public bool IsBlocker => string.Equals(Kind, KindBlocker, StringComparison.Ordinal);

    /// <summary>
    /// The posture that decides whether the prison slab drawn above a sprite is at the sprite's
    /// feet (1, the default) or head height (2).
    /// </summary>
    public int Size { get; init; } = 1;

    /// <summary>The direction the entity faces.</summary>
    public char Facing { get; init; } = 'S';

    /// <summary>True when a retirement/blocker zone has switched the character's cosmetic idle
    /// dance off.</summary>
    public bool NoDance { get; init; }

    /// <summary>True when the entity is an autonomous mob.</summary>
    public bool IsMob => string.Equals(Kind, KindMob, StringComparison.Ordinal);

    /// <summary>True when the entity is a hireling.</summary>
    public bool IsHireling => string.Equals(Kind, KindHireling, StringComparison.Ordinal);
}

/// <summary>
/// A live status update for a character's phase already loaded: the character's current map key,
/// the peers sharing it, and the map's currently hidden boss mobs — the authoritative hide set that
/// replaces the preload-time snapshot when a boss is repopulated or downed mid-phase. Carries no
/// phase id and no <c>left</c>: there is no room to join or games to abandon.
/// </summary>
public sealed record PhaseOverlay(
    string Map, IReadOnlyList<PersonalEntity> Entities, IReadOnlySet<int> HiddenSharedMobs);

/// <summary>
/// Parses the gateway <c>phase_overlay</c> payload and the server overlay JSON it carries. Every
/// key is best-effort: an absent or malformed one simply leaves that part empty.
/// </summary>
public static class PhaseOverlayPayload
{
    /// <summary>Parses the overlay JSON; null when it is not a JSON object or carries no map.</summary>
    public static PhaseOverlay? Parse(string? json)
    {
        // Parse would throw ArgumentNullException on null, which the catch below would not handle.
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }
        try
        {
            // Only strings and ints are taken from the document, so nothing refers to it after
            // disposal.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("map", out var m) || m.ValueKind != JsonValueKind.String)
            {
                return null;
            }
            var map = m.GetString();
            // An empty map string counts as no map.
            if (map is null || map.Length == 0)
            {
                return null;
            }

            var ents = new List<PersonalEntity>();
            if (root.TryGetProperty("entities", out var es) && es.ValueKind == JsonValueKind.Array)
            {
                foreach (var e in es.EnumerateArray())
                {
                    var ent = ParseEntity(e);
                    if (ent is not null)
                    {
                        ents.Add(ent);
                    }
                }
            }

            var hidden = new HashSet<int>();
            if (root.TryGetProperty("hidden_shared_mobs", out var hs)
                && hs.ValueKind == JsonValueKind.Array)
            {
                foreach (var h in hs.EnumerateArray())
                {
                    // Only positive whole numbers that fit in an int count. A value such as 1.5, 0
                    // or a string is skipped, and repeats collapse into one set entry.
                    if (h.ValueKind == JsonValueKind.Number && h.TryGetInt32(out var id) && id > 0)
                    {
                        hidden.Add(id);
                    }
                }
            }
            return new PhaseOverlay(map, ents, hidden);
        }
        catch (JsonException)
        {
            return null; // a malformed payload is ignored, never a receiver error
        }
    }

    private static PersonalEntity? ParseEntity(JsonElement e)
    {
        // An entity without a non-empty string id is dropped; the rest of the list still parses.
        if (e.ValueKind != JsonValueKind.Object
            || Text(e, "id") is not { Length: > 0 } id)
        {
            return null;
        }
        // Kind is tested before the name check, so a scene or blocker entry needs no name. A scene
        // needs a tile, a positive col and row, and a layer from 1 to 4, or the whole entry is
        // dropped.
        if (Text(e, "kind") == PersonalEntity.KindScene)
        {
            // A static background prop: a named tile on the map's content plane.
            if (Text(e, "tile") is not { } tile || Number(e, "col") is not { } col || col <= 0
                || Number(e, "row") is not { } row || row <= 0
                || Number(e, "layer") is not { } layer || layer < 1 || layer > 4)
            {
                return null;
            }
            // A scene keeps its position in Scene; X and Y stay 0.
            return new PersonalEntity(id, PersonalEntity.KindScene, "", 0, 0, 0, 0, "")
            {
                Scene = new SceneTile(tile, col, row, layer),
            };
        }
        if (Text(e, "kind") == PersonalEntity.KindBlocker)
        {
            // A multi-cell mid-map blocker: bare sprite cells at their grid offsets.
            if (Text(e, "sprite") is not { Length: > 0 } sprite
                || !e.TryGetProperty("cells", out var cs) || cs.ValueKind != JsonValueKind.Array)
            {
                return null;
            }
            var cells = new List<BlockerCell>();
            foreach (var c in cs.EnumerateArray())
            {
                if (c.ValueKind != JsonValueKind.Object || Number(c, "col") is not { } cc || cc <= 0
                    || Number(c, "row") is not { } cr || cr <= 0)
                {
                    // One bad cell drops the whole blocker, not just that cell, so a blocker is
                    // never drawn with only some of its cells.
                    return null;
                }
                cells.Add(new BlockerCell(cc, cr));
            }
            // An empty cells array, or a missing h or v, also drops the blocker.
            if (cells.Count == 0 || Number(e, "h") is not { } h || Number(e, "v") is not { } v)
            {
                return null;
            }
            // The sprite goes in the Name slot and h/v in X/Y. Hp and Battle stay zero and empty.
            return new PersonalEntity(id, PersonalEntity.KindBlocker, sprite, h, v, 0, 0, "")
            {
                Cells = cells,
                Facing = SpritePresentation.Facing(Text(e, "facing")),
            };
        }
        // Every other kind, including unknown ones, needs a non-empty name plus h and v. The kind
        // is kept as sent, and an absent kind becomes "".
        if (Text(e, "name") is not { Length: > 0 } name
            || Number(e, "h") is not { } x || Number(e, "v") is not { } y)
        {
            return null;
        }
        // Survivor-only fields: absent on a moog, so each falls back to its default.
        return new PersonalEntity(id, Text(e, "kind") ?? "", name, x, y,
                                  Number(e, "hp") ?? 0, Number(e, "hp_max") ?? 0, Text(e, "battle") ?? "",
                                  Number(e, "sp") ?? 0, Number(e, "sp_max") ?? 0)
        {
            Size = SpritePresentation.Size(Number(e, "size")),
            Facing = SpritePresentation.Facing(Text(e, "facing")),
            NoDance = e.TryGetProperty("no_dance", out var nd) && SpritePresentation.NoDance(nd),
        };
    }

    /// <summary>
    /// A number or bool where text is expected gives null, while an empty string passes through.
    /// </summary>
    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// A fraction or a value outside int range gives null, so a required field that has one drops
    /// its entity.
    /// </summary>
    private static int? Number(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)
            ? n : (int?)null;
}

/// <summary>A key listed on the end-of-run Account: lifetime kills of one mob.</summary>
public sealed record MobKillCount(string Mob, long Kills);
