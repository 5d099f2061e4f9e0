/*
 * Holds the client's view of a battle: arena size, the slot table, the active slot with its moves
 * and range, status effects and trails. Incoming operations arrive through Apply, raw or as a
 * ResolvedBattleEvent carrying the actor and resolved targets, and ApplyState routes each to the
 * slot table or to local fields. Combatants change only by storing modified copies through
 * BattleSlots.SetCombatant. The query methods read that table, and BattleSkillTargeting uses them
 * to judge targets. BattleStatusIcons maps status and aura names to emblem keys.
 */
namespace ObleFen.Net.Session;

/// Client-owned battle model. A loaded snapshot replaces it wholesale.
public sealed class BattleState
{
    /// <summary>
    /// Re-exports the slot bounds of the internal BattleSlots for outside callers.
    /// </summary>
    public const int FirstPartySlot = BattleSlots.FirstPartySlot;
    public const int LastPartySlot = BattleSlots.LastPartySlot;
    public const int LastCombatantSlot = BattleSlots.LastCombatantSlot;
    public const int MaxCombatantSlot = BattleSlots.MaxCombatantSlot;

    public int Cols { get; private set; } = 17;      // default arena: cols 1-17, rows 1-12
    public int Rows { get; private set; } = 12;
    /// Sets the battlefield dimensions; non-positive values are ignored.
    public void SetDims(int cols, int rows) { if (cols > 0) Cols = cols; if (rows > 0) Rows = rows; }

    /// <summary>
    /// The copy gets its own slot table but shares the effects map, which this class only ever
    /// reassigns. Trails are not copied, so the copy starts with none.
    /// </summary>
    internal BattleState CopyForPlayback() => new()
    {
        Cols = Cols,
        Rows = Rows,
        ActiveSlot = ActiveSlot,
        Moves = Moves,
        Range = Range,
        ActiveIsGameControlledAlly = ActiveIsGameControlledAlly,
        _slots = _slots.CopyForPlayback(),
        _effects = _effects,
    };

    // Cell (1-based col,row) -> sprite origin pixels, and back.
    public static (int Col, int Row) CellOf(int px, int py) => ((px + 16) / 32, (py + 32) / 32);
    /// <summary>
    /// Cell (3,2) maps to pixels (80,32), and CellOf(80,32) gives ((80+16)/32, (32+32)/32) = (3,2).
    /// Cell (1,1) maps to (16,0).
    /// </summary>
    public static (int X, int Y) PixelOf(int col, int row) => (col * 32 - 16, row * 32 - 32);

    private BattleSlots _slots = new();
    private IReadOnlyDictionary<int, Combatant> CombatantSlots => _slots.Combatants;
    private IReadOnlyDictionary<int, BattleFieldItem> FieldSlots => _slots.FieldItems;
    public int LastOccupiedCombatantSlot => _slots.LastOccupiedCombatantSlot;
    public static bool IsCombatantSlot(int slot) => BattleSlots.IsCombatantSlot(slot);
    public static bool IsSummonSlot(int slot) => BattleSlots.IsSummonSlot(slot);

    /// <summary>
    /// Keyed by slot; replaced wholesale by an Effects op and emptied by InvalidEffects or a full
    /// load.
    /// </summary>
    private IReadOnlyDictionary<int, IReadOnlyList<ObleFen.Net.Wire.BattleEffect>> _effects = new Dictionary<int, IReadOnlyList<ObleFen.Net.Wire.BattleEffect>>();
    /// The effects last reported for a slot; empty where none were reported.
    public IReadOnlyList<ObleFen.Net.Wire.BattleEffect> EffectsAt(int slot) => _effects.GetValueOrDefault(slot) ?? [];

    /// <summary>
    /// Sorted by slot on each enumeration, since the table itself is unordered.
    /// </summary>
    public IEnumerable<Combatant> Combatants => _slots.CombatantValues.OrderBy(c => c.Slot);

    /// <summary>
    /// Clears destination and refills it in slot order from slots 1 to 53, so mob slots are scanned
    /// too and summons above 53 are not.
    /// </summary>
    public void CopyPartyTo(string owner, List<Combatant> destination)
    {
        destination.Clear();
        for (int slot = 1; slot <= LastPartySlot; slot++)
        {
            if (CombatantSlots.TryGetValue(slot, out var combatant) &&
                BattleSlots.IsOwnedBy(combatant, owner))
                destination.Add(combatant);
        }
    }
    public IEnumerable<BattleFieldItem> FieldItems => FieldSlots.Values.OrderBy(i => i.Slot);
    public IReadOnlyList<string> Aura => _slots.Aura;
    public int ActiveSlot { get; private set; }
    internal bool ActiveIsGameControlledAlly { get; private set; }
    public int Moves { get; private set; }
    public int Range { get; private set; }

    public Combatant At(int slot) => CombatantSlots.GetValueOrDefault(slot);
    internal BattleFieldItem FieldAt(int slot) => FieldSlots.GetValueOrDefault(slot);
    public Combatant Active => CombatantSlots.GetValueOrDefault(ActiveSlot);
    public int CasterSlotOf(BattleOp.Mgc cast) => cast.CasterSlot == 0 ? ActiveSlot : cast.CasterSlot;
    /// <summary>
    /// Needs an exact pixel match. A living combatant beats a dead one on the same spot, then the
    /// lowest slot wins: a dead slot 3 and a living slot 20 give slot 20.
    /// </summary>
    public Combatant AtPixels(int x, int y)
    {
        Combatant best = null;
        foreach (var candidate in _slots.CombatantValues)
        {
            if (candidate.X != x || candidate.Y != y) continue;
            if (best is null || (best.Dead && !candidate.Dead)
                || (best.Dead == candidate.Dead && candidate.Slot < best.Slot))
                best = candidate;
        }
        return best;
    }
    /// Whether any living combatant belongs to another owner.
    public bool HasLivingEnemy(string localOwner) =>
        _slots.CombatantValues.Any(c => !c.Dead && !BattleSlots.IsOwnedBy(c, localOwner));
    /// The living combatant whose body footprint covers a cell, lowest slot first.
    public Combatant LivingAt(int col, int row, string excludedOwner = null)
    {
        Combatant best = null;
        foreach (var candidate in _slots.CombatantValues)
        {
            // When excludedOwner is given, that owner's combatants are skipped.
            if (candidate.Dead || (excludedOwner is not null && BattleSlots.IsOwnedBy(candidate, excludedOwner))
                || !BattleFootprint.Contains(candidate, col, row)) continue;
            if (best is null || candidate.Slot < best.Slot) best = candidate;
        }
        return best;
    }

    /// <summary>
    /// Accepts only a living "Spectre Illusion" of the caster's owner whose name carries the
    /// caster's slot, "Illusion 15" for a caster in slot 15; other casters' illusions on the same
    /// side are skipped.
    /// </summary>
    internal Combatant LivingIllusionAt(int col, int row, Combatant caster)
    {
        Combatant best = null;
        foreach (var candidate in _slots.CombatantValues)
        {
            if (candidate is null || candidate.Dead || candidate.Class != "Spectre Illusion"
                || !BattleSlots.IsOwnedBy(candidate, caster.Owner)
                || !BattleFootprint.Contains(candidate, col, row)) continue;
            if (candidate.Name != $"Illusion {caster.Slot}") continue;
            if (best is null || candidate.Slot < best.Slot) best = candidate;
        }
        return best;
    }

    /// <summary>
    /// ally true matches living bodies of owner, false those of any other owner; the first match
    /// returns.
    /// </summary>
    internal bool HasLivingTargetAt(int col, int row, string owner, bool ally)
    {
        foreach (var candidate in _slots.CombatantValues)
        {
            if (candidate.Dead || !BattleFootprint.Contains(candidate, col, row)
                || BattleSlots.IsOwnedBy(candidate, owner) != ally) continue;
            return true;
        }
        return false;
    }

    public IReadOnlyList<BattleTrail> Trails { get; private set; } = [];

    // One resolved action advances the battle; a strike faces its actor toward the first resolved target.
    public void Apply(BattleOp op)
    {
        // A raw op has no resolved targets, so a Dmg faces its actor toward the op's own ToX, ToY.
        ApplyState(op, ResolvedBattleEvent.ActorSlotFor(op, this), null);
    }

    /// <summary>
    /// A Dmg event must carry at least one resolved target; the actor faces the first one's pixels.
    /// </summary>
    public void Apply(ResolvedBattleEvent resolved)
    {
        ApplyState(resolved.Operation, resolved.ActorSlot, resolved.Operation is BattleOp.Dmg
            ? (resolved.Targets[0].X, resolved.Targets[0].Y) : null);
    }

    /// <summary>
    /// Ops not listed here leave the state unchanged.
    /// </summary>
    private void ApplyState(BattleOp op, int actorSlot, (int X, int Y)? attackTarget)
    {
        switch (op)
        {
            case BattleOp.Trails trails:
                Trails = trails.Snapshot;
                break;
            case BattleOp.Effects effects:
                _effects = effects.Snapshot.Combatants;
                break;
            case BattleOp.InvalidEffects:
                _effects = new Dictionary<int, IReadOnlyList<ObleFen.Net.Wire.BattleEffect>>();
                break;
            case BattleOp.Load l: LoadFrom(l.Stats); break;
            case BattleOp.Roster r: _slots.Apply(r); break;
            // ActiveSlot is set before the game-controlled flag is read, because Active resolves
            // through it.
            case BattleOp.Nxt n:
                ActiveSlot = n.Slot;
                ActiveIsGameControlledAlly = Active?.IsGameControlledAlly == true;
                Moves = n.Moves; Range = n.Range; break;
            // Act hands the turn to a slot with moves and range at zero.
            case BattleOp.Act a:
                ActiveSlot = a.Slot;
                ActiveIsGameControlledAlly = Active?.IsGameControlledAlly == true;
                Moves = Range = 0; break;
            case BattleOp.Upd u: _slots.Apply(u); break;
            // A single death zeroes that slot's HP; a party wipe marks every party member of the
            // named owner.
            case BattleOp.Ded d when !d.PartyWipe: MarkDead(d.Slot); break;
            case BattleOp.Ded d: MarkPartyDead(d.Owner); break;
            case BattleOp.Move m: ApplyMove(m.Slot, m.LocH, m.LocV, m.Dir); break;
            case BattleOp.Dmg dmg: var (tx, ty) = attackTarget ?? (dmg.ToX, dmg.ToY); FaceToward(actorSlot, tx, ty); break;
            case BattleOp.Mgc mgc:
                // The target cell is turned into sprite pixels so FaceToward can compare it with
                // the actor's pixel position.
                var (mx, my) = PixelOf(mgc.CellX, mgc.CellY);
                FaceToward(actorSlot, mx, my); break;
            case BattleOp.Btc btc: _slots.SetAura(btc.Aura); break;
            case BattleOp.Pickup p: _slots.RemoveFieldItem(p.Slot); break;
        }
    }

    /// <summary>
    /// A full load also clears the turn, trails and effects; LoadActionSnapshot replaces only the
    /// slots and keeps them.
    /// </summary>
    public void LoadFrom(string stats) { Moves = Range = 0; ActiveSlot = 0; ActiveIsGameControlledAlly = false; Trails = []; _effects = new Dictionary<int, IReadOnlyList<ObleFen.Net.Wire.BattleEffect>>(); LoadActionSnapshot(stats); }
    internal void LoadActionSnapshot(string stats)
    {
        _slots.Apply(new BattleOp.Load(stats));
    }

    private void MarkDead(int slot)
    {
        // Unknown slots are ignored; the combatant is replaced by a copy with Dead set and CurHp
        // 0.
        if (CombatantSlots.TryGetValue(slot, out var combatant)) _slots.SetCombatant(combatant with { Dead = true, CurHp = 0 });
    }
    private void MarkPartyDead(string owner)
    {
        // Keys are collected into a list first so the dictionary is not written while it is being
        // enumerated.
        foreach (var slot in CombatantSlots.Where(kv => kv.Value.IsPartyMember && BattleSlots.IsOwnedBy(kv.Value, owner)).Select(kv => kv.Key).ToList())
            _slots.SetCombatant(CombatantSlots[slot] with { Dead = true, CurHp = 0 });
    }
    private void ApplyMove(int slot, int locH, int locV, char dir)
    {
        // Move positions are sprite pixels, not cells.
        if (CombatantSlots.TryGetValue(slot, out var combatant)) _slots.SetCombatant(combatant with { X = locH, Y = locV, Dir = dir });
    }
    /// <summary>
    /// Also returns unchanged for unknown slots and when the target lies on the actor's own pixels.
    /// </summary>
    private void FaceToward(int slot, int x, int y)
    {
        // Large mobs keep their facing.
        if (!CombatantSlots.TryGetValue(slot, out var a)
            || a is { IsMob: true, Size: 3 } || (a.X == x && a.Y == y)) return;
        // Facing comes from both positions, with the current direction passed along.
        char facing = BattleFacing.Toward(a.X, a.Y, x, y, a.Dir);
        _slots.SetCombatant(a with { Dir = facing });
    }
}

/// Pure mapping from aura/status content to emblem keys.
public static class BattleStatusIcons
{
    /// <summary>
    /// Lookups ignore case, and several names share an emblem: Guard and Brace, Regen and
    /// Regeneration, and both spellings of each aura.
    /// </summary>
    private static readonly Dictionary<string, string> Icons = new(StringComparer.OrdinalIgnoreCase) {
        ["Poison"] = "ui.status.poison", ["MagicShield"] = "ui.status.magic_shield", ["Hold"] = "ui.status.hold",
        ["Mute"] = "ui.status.mute", ["Move"] = "ui.status.move", ["Slow"] = "ui.status.slow",
        ["ShadowRange"] = "ui.status.shadow_range", ["Brace"] = "ui.status.brace", ["Guard"] = "ui.status.brace",
        ["Rally"] = "ui.status.rally", ["Taunt"] = "ui.status.taunt", ["Retaliate"] = "ui.status.retaliate",
        ["Weaken"] = "ui.status.weaken", ["Stun"] = "ui.status.stun", ["Bleed"] = "ui.status.bleed",
        ["Regen"] = "ui.status.regen", ["Regeneration"] = "ui.status.regen",
        ["Aegis Aura"] = "skill.aegis", ["AegisAura"] = "skill.aegis",
        ["Sanctity Aura"] = "skill.sanctity", ["SanctityAura"] = "skill.sanctity", ["Aura"] = "ui.status.aura",
    };
    /// Every emblem this mapping can name.
    public static IReadOnlyCollection<string> IconKeys { get; } = [.. Icons.Values.Distinct()];

    /// An aura effect maps by its name, an effect with a skill by that skill, any other effect by its name.
    public static string EffectKey(ObleFen.Net.Wire.BattleEffect effect) =>
        effect.Category == "aura" ? Key(effect.Name) ?? "ui.status.aura"
        : effect.Skill.Length > 0 ? HirelingSkills.EmblemFor(effect.Skill)
        : Key(effect.Name) ?? "ui.icon.skills";

    /// <summary>
    /// Blank tokens give null. An unlisted normalized name ending in "Aura" falls back to the
    /// generic emblem: "Holy Aura" gives ui.status.aura, "Stone" gives null.
    /// </summary>
    public static string Key(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        string normalized = Normalize(token);
        if (Icons.TryGetValue(normalized, out string key)) return key;
        return normalized.EndsWith("Aura", StringComparison.OrdinalIgnoreCase) ? "ui.status.aura" : null;
    }

    /// <summary>
    /// Cuts at the first ';', trims and strips trailing ASCII digits: " Poison3; 2 " becomes
    /// "Poison". An all-digit token is returned whole, since stripping would leave nothing.
    /// </summary>
    private static string Normalize(string token)
    {
        string clean = token.Trim();
        int separator = clean.IndexOf(';');
        if (separator >= 0) clean = clean[..separator].Trim();
        int end = clean.Length;
        while (end > 0 && char.IsAsciiDigit(clean[end - 1])) end--;
        return end > 0 ? clean[..end] : clean;
    }
}
