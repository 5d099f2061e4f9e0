namespace ObleFen.Game.Ui;

using System.Collections.Frozen;
using ObleFen.Game.WorldSim;
using ObleFen.Net.Session;
using ObleFen.Net.Wire;
using Microsoft.Xna.Framework;

/// <summary>
/// One live character aura and the battle rows inside its ordered readable snapshot.
/// </summary>
public sealed record BattleAuraView(string Name, Combatant Source, string Scope, IReadOnlyList<int> CoveredSlots, BattleEffect Effect)
{
    /// <summary>Returned only for ambiguous source identity; it never matches a mob battle slot.</summary>
    private const int AmbiguousSourceSlot = 0;
    /// <summary>
    /// This is the reference-keyed effect-to-source-slot map shared by all views from one From
    /// call. While it is empty, Matches is always false.
    /// </summary>
    private IReadOnlyDictionary<BattleEffect, int> EffectSources { get; init; } = FrozenDictionary<BattleEffect, int>.Empty;

    /// <summary>Whether this effect is the source-keyed projection of this aura.</summary>
    internal bool Matches(BattleEffect effect)
    {
        // The effect must be the same instance that From matched to this aura's source slot.
        return effect.Category == "aura"
            && effect.Name == Name
            && EffectSources.TryGetValue(effect, out var source)
            && source == Source.Slot;
    }

    /// <summary>
    /// Derives actual target cells from the source declaration without treating every
    /// protected cell as a hover target.
    /// </summary>
    public IReadOnlySet<Point> RangeCells(BattleState state)
    {
        // Any other scope covers no cells.
        if (Scope != "party" && Scope != "self_adjacent")
        {
            return new HashSet<Point>();
        }
        var cells = new HashSet<Point>();
        var (sourceCol, sourceRow) = BattleState.CellOf(Source.X, Source.Y);
        for (var row = 1; row <= state.Rows; row++)
        {
            for (var col = 1; col <= state.Cols; col++)
            {
                // Party covers every grid cell. For self_adjacent, a source at (3,2) covers
                // columns 2-4 and rows 1-3, clipped to the grid.
                if (Scope == "party" || Math.Max(Math.Abs(col - sourceCol), Math.Abs(row - sourceRow)) <= 1)
                {
                    cells.Add(new Point(col, row));
                }
            }
        }
        return cells;
    }

    /// <summary>Finds the one source-matched aura for the effect line under the pointer.</summary>
    internal static BattleAuraView? Find(IReadOnlyList<BattleAuraView> auras, BattleEffect effect)
    {
        foreach (var aura in auras)
        {
            if (aura.Matches(effect))
            {
                return aura;
            }
        }
        return null;
    }

    /// <summary>An effect-line match wins; a source badge projects every aura from that mob.</summary>
    /// <param name="effectTooltip">Whether the retained tooltip - not merely the cursor - is the effect tooltip.</param>
    public static IReadOnlyList<BattleAuraView> ForHover(
        IReadOnlyList<BattleAuraView> auras, int? slot, BattleEffect? effect, bool effectTooltip = false)
    {
        // A retained effect tooltip without an effect yields nothing instead of falling back to
        // slot matching.
        if (auras.Count == 0 || effectTooltip && effect == null)
        {
            return [];
        }
        if (effect != null)
        {
            var match = Find(auras, effect);
            // The copy carries the hovered effect, so the card describes that exact line.
            return match == null ? [] : [match with { Effect = effect }];
        }
        var projections = new List<BattleAuraView>();
        foreach (var aura in auras)
        {
            if (aura.Source.Slot == slot)
            {
                projections.Add(aura);
            }
        }
        return projections;
    }

    /// <summary>Projects all live aura entries against current source occupancy and ordered effects.</summary>
    public static IReadOnlyList<BattleAuraView> From(BattleState state, string viewingOwner)
    {
        if (state.Aura.Count == 0)
        {
            return [];
        }
        var sources = new List<SourceProjection>();
        var ownSources = new Dictionary<(string Name, int Slot), SourceProjection>();
        // A source stops naming one mob when its occupancy becomes ambiguous.
        var sourceOwners = new Dictionary<(string Name, string Source), int>();
        var stale = new HashSet<string>(StringComparer.Ordinal);
        foreach (var encoded in state.Aura)
        {
            // Only entries with exactly five semicolon fields count: name, slot digits with no
            // sign or whitespace, then scope.
            var part = encoded.Split(';');
            if (part.Length != 5
                || !int.TryParse(part[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var slot)
                || !BattleState.IsCombatantSlot(slot))
            {
                continue;
            }
            var source = state.At(slot);
            if (source == null)
            {
                // An empty source slot marks the whole aura name stale, dropping its effects from
                // every source.
                stale.Add(part[0]);
                continue;
            }
            // Duplicate identities are ambiguous at this client boundary;
            // retaining the first would bind an aura to the wrong body.
            var identity = (Name: part[0], source.Name);
            // One identity seen at two slots becomes 0 and stays 0, since no real slot is 0. A
            // repeat at the same slot keeps that slot.
            sourceOwners[identity] = sourceOwners.TryGetValue(identity, out var owner) && owner != slot ? AmbiguousSourceSlot : slot;
            // Dead sources still take part in ambiguity but get no view. Repeated name and slot
            // entries collapse to the first.
            if (source.Dead || ownSources.ContainsKey((part[0], slot)))
            {
                continue;
            }
            var projection = new SourceProjection(part[0], part[2], source);
            sources.Add(projection);
            ownSources.Add((part[0], slot), projection);
        }
        var matches = new Dictionary<BattleEffect, int>(ReferenceEqualityComparer.Instance);
        // Covered slots are recomputed each tick from ordered state; no retained buffs.
        for (var slot = 1; slot <= state.LastOccupiedCombatantSlot; slot++)
        {
            var combatant = state.At(slot);
            if (combatant == null || combatant.Dead)
            {
                continue;
            }
            foreach (var effect in state.EffectsAt(slot))
            {
                if (effect.Category != "aura"
                    || stale.Contains(effect.Name)
                    || !sourceOwners.TryGetValue((effect.Name, effect.Source), out var sourceSlot)
                    || sourceSlot == AmbiguousSourceSlot
                    || !ownSources.TryGetValue((effect.Name, sourceSlot), out var source))
                {
                    continue;
                }
                // Slots are walked in ascending order, so checking only the last entry drops
                // repeats from one combatant's several effects.
                if (source.Covered.Count == 0 || source.Covered[^1] != slot)
                {
                    source.Covered.Add(slot);
                }
                // The first matched effect becomes the view's effect.
                source.Effect ??= effect;
                matches[effect] = sourceSlot;
            }
        }
        var projected = new List<BattleAuraView>(sources.Count);
        var badges = new Dictionary<int, int>();
        foreach (var source in sources)
        {
            // Badge indices count earlier auras from the same source slot in entry order: 0, 1, 2.
            var badgeIndex = badges.GetValueOrDefault(source.Source.Slot);
            badges[source.Source.Slot] = badgeIndex + 1;
            projected.Add(new BattleAuraView(source.Name, source.Source, source.Scope, source.Covered, source.Effect!)
            {
                ViewingOwner = viewingOwner,
                EffectSources = matches,
                SourceBadgeIndex = badgeIndex
            });
        }
        return projected;
    }
    public int SourceBadgeIndex { get; internal init; }
    public string? Emblem => BattleStatusIcons.Key(Name) ?? "ui.status.aura";
    public required string ViewingOwner { get; init; }
    public Color Tint => TintFor(Name, Source, ViewingOwner);

    /// <summary>The aura tint for a source as seen by the viewing owner.</summary>
    public static Color TintFor(string name, Combatant? source, string viewingOwner) =>
        source == null || source.IsGameControlledAlly || (!source.IsMob && (viewingOwner.Length <= 0 || source.Owner == viewingOwner))
            ? (BattleStatusIcons.Key(name) == "skill.sanctity" ? new Color(235, 196, 92) : new Color(110, 162, 198))
            : Color.IndianRed;
    /// <summary>
    /// The first line is the name, which the card skips in its text body.
    /// </summary>
    public IReadOnlyList<string> CardLines => new[]
    {
        Name,
        "Source: " + Source!.Name,
        Effect?.Description ?? "Effect details unavailable",
        Scope switch { "party" => "Range: whole party", "self_adjacent" => "Range: self + adjacent", _ => "Range: unavailable" },
        "While " + Source.Name + " stands"
    };

    /// <summary>
    /// This accumulates one aura's covered slots and first effect while From runs.
    /// </summary>
    private sealed class SourceProjection
    {
        public SourceProjection(string name, string scope, Combatant source)
        {
            Name = name;
            Scope = scope;
            Source = source;
            Covered = [];
        }

        public string Name { get; }
        public string Scope { get; }
        public Combatant Source { get; }
        public List<int> Covered { get; }
        public BattleEffect? Effect { get; set; }
    }
}
