/*
 * Keeps the battle's slot table of combatants, field items and the aura list, each filed by the
 * slot Classify reads from its position and record. Apply takes three kinds of arrival: a Load
 * snapshot rebuilds everything, a Roster only fills slots still empty, and an Upd replaces or
 * removes one combatant through AfterUpdate. Stored and replaced combatants go through
 * SetCombatant, which keeps LastOccupiedCombatantSlot as a high-water mark. BattleState owns an
 * instance and copies it for playback.
 */
namespace ObleFen.Net.Session;

/// Owner of the battle's slot table. A line's slot says what it is: 1-13 mobs, 14-53 party, 54-59 and 71+ summons, 60-69 field items, 70 the aura, 71+ also overflow loot.
internal sealed class BattleSlots
{
    public const int FirstPartySlot = 14, LastPartySlot = 53, LastCombatantSlot = 59, MaxCombatantSlot = 4096;
    const int FirstFieldSlot = 60, LastFieldSlot = 69, AuraSlot = 70;

    private readonly Dictionary<int, Combatant> _combatants = new();
    private readonly Dictionary<int, BattleFieldItem> _field = new();
    private readonly List<string> _aura = new();

    internal Dictionary<int, Combatant>.ValueCollection CombatantValues => _combatants.Values;
    internal IReadOnlyDictionary<int, Combatant> Combatants => _combatants;
    internal IReadOnlyDictionary<int, BattleFieldItem> FieldItems => _field;
    internal IReadOnlyList<string> Aura => _aura;

    /// <summary>
    /// Starts at 59 and only rises as higher summon slots fill; a snapshot resets it, and removals
    /// do not lower it.
    /// </summary>
    internal int LastOccupiedCombatantSlot { get; private set; } = LastCombatantSlot;

    public static bool IsBeforePartySlots(int slot) => slot < FirstPartySlot;
    public static bool IsMobSlot(int slot) => slot is >= 1 and < FirstPartySlot;
    public static bool IsPartySlot(int slot) => slot is >= FirstPartySlot and <= LastPartySlot;
    /// <summary>
    /// Combatant slots are 1-59 and 71-4096; 60-70 hold field items and the aura.
    /// </summary>
    public static bool IsCombatantSlot(int slot) =>
        slot is >= 1 and <= LastCombatantSlot or > AuraSlot and <= MaxCombatantSlot;
    public static bool IsSummonSlot(int slot) => slot > LastPartySlot && IsCombatantSlot(slot);
    /// <summary>
    /// A combatant counts as its side's commander when its name equals its owner.
    /// </summary>
    public static bool IsCommander(Combatant combatant) => combatant.Name == combatant.Owner;
    public static bool IsOwnedBy(Combatant combatant, string owner) => combatant.Owner == owner;
    internal static bool IsComputerOwner(string owner) => owner == "Computer";
    public static bool IsMob(Combatant combatant) => IsComputerOwner(combatant.Owner);
    public static bool IsLocalPartyMember(Combatant combatant, string owner) => IsPartySlot(combatant.Slot) && IsOwnedBy(combatant, owner);

    /// <summary>
    /// Position decides first: 60-69 is a field item and 70 the aura, whatever the record says.
    /// Elsewhere a record whose fourth colon-separated field is "~" is overflow loot above slot 70
    /// and nothing below it, so it never becomes a combatant.
    /// </summary>
    private static BattleSlotKind Classify(int slot, string record)
    {
        if (slot is >= FirstFieldSlot and <= LastFieldSlot) return BattleSlotKind.FieldItem;
        if (slot == AuraSlot) return BattleSlotKind.Aura;

        var tokens = record.Split(':');
        if (tokens is { Length: >= 4 } && tokens[3] == "~")
            return slot > AuraSlot ? BattleSlotKind.OverflowLoot : BattleSlotKind.None;
        if (IsMobSlot(slot)) return BattleSlotKind.Mob;
        if (IsPartySlot(slot)) return BattleSlotKind.Party;
        return IsSummonSlot(slot) ? BattleSlotKind.Summon : BattleSlotKind.None;
    }

    private static bool IsCombatantKind(BattleSlotKind kind) =>
        kind is BattleSlotKind.Mob or BattleSlotKind.Party or BattleSlotKind.Summon;

    internal void Apply(BattleOp arrival)
    {
        switch (arrival)
        {
            case BattleOp.Load load:
                ApplySnapshot(load.Stats);
                break;
            case BattleOp.Roster roster:
                ApplyRoster(roster.Stats);
                break;
            case BattleOp.Upd update:
                ApplyUpdate(update.Slot, update.Record);
                break;
            default:
                throw new ArgumentException("Expected a slot snapshot, roster or update.", nameof(arrival));
        }
    }

    /// <summary>
    /// Cards are positional, index 0 being slot 1, so the 70th card is the aura. Everything is
    /// reset first, so slots absent from the snapshot end up empty.
    /// </summary>
    private void ApplySnapshot(string records)
    {
        _combatants.Clear();
        _field.Clear();
        _aura.Clear();
        LastOccupiedCombatantSlot = LastCombatantSlot;
        var cards = records.Split('|');
        for (int index = 0; index < cards.Length; index++)
        {
            int slot = index + 1;
            var kind = Classify(slot, cards[index]);
            if (kind == BattleSlotKind.Aura) SetAura(cards[index]);
            else StoreRecord(slot, cards[index], kind);
        }
    }

    /// <summary>
    /// Stored combatants and field items are kept; only empty slots take the roster's record. The
    /// aura card reaches StoreRecord, which stores nothing for it, so a roster never changes the
    /// aura.
    /// </summary>
    private void ApplyRoster(string records)
    {
        var cards = records.Split('|');
        for (int index = 0; index < cards.Length; index++)
        {
            int slot = index + 1;
            if (!_combatants.ContainsKey(slot) && !_field.ContainsKey(slot))
                StoreRecord(slot, cards[index], Classify(slot, cards[index]));
        }
    }

    private void ApplyUpdate(int slot, string record)
    {
        // Updates to field, aura or out-of-range slots are ignored.
        if (!IsCombatantSlot(slot)) return;

        var combatant = AfterUpdate(slot, record,
            _combatants.GetValueOrDefault(slot));
        // A null result empties the slot; the high-water mark stays where it was.
        if (combatant is null) { _combatants.Remove(slot); return; }
        SetCombatant(combatant);
    }

    /// <summary>
    /// Records that fail to parse, and kinds None and Aura, store nothing.
    /// </summary>
    private void StoreRecord(int slot, string record, BattleSlotKind kind)
    {
        if (kind is BattleSlotKind.FieldItem or BattleSlotKind.OverflowLoot)
        {
            if (BattleFieldItem.Parse(slot, record) is { } item) _field[slot] = item;
        }
        else if (IsCombatantKind(kind)
            && Combatant.ParseClassified(slot, record, out _) is { } combatant)
            SetCombatant(combatant);
    }

    /// <summary>
    /// Returns what the slot should hold after a record arrives: prior unchanged for non-combatant
    /// slots and overflow loot, null when the record classifies as nothing or fails to parse, else
    /// the parsed combatant.
    /// </summary>
    internal static Combatant AfterUpdate(int slot, string record, Combatant prior)
    {
        var kind = Classify(slot, record);
        if (!IsCombatantSlot(slot) || kind == BattleSlotKind.OverflowLoot) return prior;
        if (!IsCombatantKind(kind)) return null;
        var combatant = Combatant.ParseClassified(slot, record, out bool classified);
        if (combatant is null || classified || prior is null) return combatant;
        // An unclassified record keeps the last direction known locally.
        return combatant with { Dir = prior.Dir };
    }

    internal void SetCombatant(Combatant combatant)
    {
        _combatants[combatant.Slot] = combatant;
        // Storing slot 75 lifts the mark from 59 to 75; storing slot 20 afterwards leaves it at
        // 75.
        LastOccupiedCombatantSlot = Math.Max(
            LastOccupiedCombatantSlot, combatant.Slot);
    }

    internal void RemoveFieldItem(int slot) => _field.Remove(slot);

    internal void SetAura(string tokens)
    {
        _aura.Clear();
        // Empty tokens from doubled or trailing '*' are dropped, and an empty string clears the
        // aura.
        _aura.AddRange(tokens.Split('*', StringSplitOptions.RemoveEmptyEntries));
    }

    internal BattleSlots CopyForPlayback()
    {
        // The copy has its own dictionaries and list holding the same entries, so later writes to
        // either table do not reach the other.
        var copy = new BattleSlots { LastOccupiedCombatantSlot = LastOccupiedCombatantSlot };
        foreach (var (slot, combatant) in _combatants) copy._combatants.Add(slot, combatant);
        foreach (var (slot, item) in _field) copy._field.Add(slot, item);
        copy._aura.AddRange(_aura);
        return copy;
    }
}
