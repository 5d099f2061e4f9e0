/*
 * Turns the player's actions and incoming battle operations into readable lines for a capped log
 * and for the chat's Battle tab. NoteAction stores the player's skill or item as a pending effect.
 * BeforeApply then matches incoming operations against that effect and logs damage, magic, deaths
 * and pickups, while AfterApply logs turn changes and text once state is applied. A pending effect
 * is confirmed by a bare Mgc or by an Upd on its target, and the reported flag stops FlushEffect
 * from repeating an effect a number already described. Complete and RestoreChatTab switch chat
 * back to the tab that was active before Load.
 */
using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

internal sealed class BattleLogNarrator
{
    private readonly List<string> _log = new();
    /// <summary>
    /// Read through State on every access, so each line uses whatever state the delegate returns at
    /// that moment.
    /// </summary>
    private readonly Func<BattleState> _displayState;
    private BattleState State => _displayState();
    private readonly string _userName;
    /// <summary>
    /// Slots whose defeat was logged. AfterApply removes a slot once an Upd, Load or Roster shows
    /// it alive, so a later death of that slot is logged again.
    /// </summary>
    private readonly HashSet<int> _loggedDeaths = new();
    /// <summary>
    /// Slots hit by reflected or poison damage. The next Upd for such a slot is consumed without
    /// confirming the pending effect.
    /// </summary>
    private readonly List<int> _secondaryDamageUpdateSlots = new();
    private readonly Dictionary<string, string> _lootTiers = new(StringComparer.Ordinal);
    /// <summary>
    /// Non-null while the Battle tab is forced. A repeated Load therefore neither overwrites the
    /// saved tab nor logs "Battle started." twice.
    /// </summary>
    private ChatTab? _previousChatTab;
    private PendingEffect? _effect;
    private bool _effectConfirmed;
    private bool _effectReported;
    private string? _fleeActor;
    private bool _fleeConfirmed;
    private bool _leavingEmptyField;

    public BattleLogNarrator(Func<BattleState> displayState, string userName, ChatModel chat)
    {
        _displayState = displayState;
        _userName = userName;
        Chat = chat;
    }

    public ChatModel Chat { get; }

    public IReadOnlyList<string> Log => _log;

    public void ReadInventory(IReadOnlyList<InventorySlot> items)
    {
        foreach (var item in items)
        {
            var rarity = ItemSprites.RarityLabel(item.Catalog);
            if (rarity.Length > 0)
                _lootTiers[item.Item] = rarity;
            else _lootTiers.Remove(item.Item);
        }
    }

    public void Notice(string content)
    {
        // A rejection means the pending action did not happen, so a later number or update must
        // not be credited to it.
        if (IsActionRejection(content)) _effect = null;
        AppendLog(content);
    }
    public void ConfirmFlee() => _fleeConfirmed = true;

    public void NoteAction(OutgoingMessage message, string itemName = "")
    {
        // The limit of four keeps dashes inside a skill name. For example, "Skill-3-4-Fire-Ball"
        // gives Skill, 3, 4 and "Fire-Ball".
        var parts = message.Content.Split('-', 4);
        var actor = State.Active?.Name ?? _userName;
        if (parts[0] == "Defend") AppendLog(actor + " defends.");
        if (parts[0] == "Flee")
        {
            _fleeActor = actor;
            _fleeConfirmed = false;
            // Captured at flee time so that Complete can say "You left the battle." when no enemy
            // was alive.
            _leavingEmptyField = !State.HasLivingEnemy(_userName);
        }
        _effectConfirmed = _effectReported = false;
        // The name falls back to "the target" when there are fewer than three parts, a coordinate
        // fails to parse, or no living combatant stands there.
        var targetName = parts.Length < 3 || !int.TryParse(parts[1], out var col) || !int.TryParse(parts[2], out var row)
            ? "the target"
            : State.LivingAt(col, row)?.Name ?? "the target";
        // Only a named Skill or an Item becomes pending; Defend, Flee and anything else clear it.
        _effect = parts[0] switch
        {
            "Skill" when parts.Length == 4 => new(actor, parts[3], false, targetName),
            "Item" => new(actor, itemName.Length > 0 ? itemName : "an item", true, targetName),
            _ => null,
        };
    }

    public void ResetSecondaryDamageUpdates() => _secondaryDamageUpdateSlots.Clear();

    public void BeforeApply(ResolvedBattleEvent resolved)
    {
        var op = resolved.Operation;
        if (op is BattleOp.Mgc { IsPassiveOpening: true }) return;
        // Load and Nxt begin a new exchange, so secondary-damage slots left from the previous one
        // are dropped.
        if (op is BattleOp.Load or BattleOp.Nxt) ResetSecondaryDamageUpdates();
        switch (op)
        {
            case BattleOp.Load:
                if (_previousChatTab is null)
                {
                    _previousChatTab = Chat.Active;
                    Chat.SetActive(ChatTab.Battle);
                    AppendLog("Battle started.");
                }
                break;
            // This case must stay above the general Mgc case. An Mgc without Reached only confirms
            // the effect, creating one from the event if NoteAction made none, so that Nxt or a
            // matching Upd can flush it.
            case BattleOp.Mgc { Reached: null } damageEffect:
                _effect ??= new(resolved.ActorName, damageEffect.Anim, false, resolved.ClickedTarget?.Name ?? "the target");
                _effectConfirmed = true;
                break;
            case BattleOp.Mgc magic:
                LogMagic(resolved, magic);
                break;
            case BattleOp.FloatNumber:
                LogNumber(resolved);
                break;
            case BattleOp.Dmg damage:
                LogDamage(resolved, damage);
                break;
            case BattleOp.Ded death:
                LogDeath(death);
                break;
            case BattleOp.Pickup pickup:
                LogPickup(pickup);
                break;
            case BattleOp.Nxt:
                FlushEffect();
                break;
            case BattleOp.Upd update:
                ConfirmUpdate(update);
                break;
        }
    }

    public void AfterApply(BattleOp op, bool continuesMove)
    {
        // After these operations state is fresh, so every living occupied slot becomes eligible
        // for a new defeat line.
        if (op is BattleOp.Upd or BattleOp.Load or BattleOp.Roster)
            for (int i = 1; i <= State.LastOccupiedCombatantSlot; i++)
            {
                var combatant = State.At(i);
                if (combatant is not null && !combatant.Dead) _loggedDeaths.Remove(i);
            }
        // While the same move continues, the pending effect survives and no turn line is written.
        if (op is BattleOp.Nxt && !continuesMove)
        {
            _effect = null; _effectReported = _effectConfirmed = false;
            AppendLog((State.Active?.Name ?? "Someone") + "'s turn.");
        }
        if (op is BattleOp.Txt line) AppendLog(line.Line);
        if (op is BattleOp.InvalidEffects) AppendLog("Active effects are unavailable until the next update.");
        if (op is BattleOp.InvalidTrails) AppendLog("Dagger trails are unavailable until the next update.");
    }

    private void LogNumber(ResolvedBattleEvent resolved)
    {
        var hit = resolved.Targets[0];
        // Pure health damage is logged as reflected, and its slot is marked so that its Upd does
        // not confirm the effect.
        if (hit.DamageType == DamageType.Pure && hit.Resource == BattleResourceKind.Health)
        {
            AppendLog((hit.Target?.Name ?? "the target") + " took " + hit.Amount + " reflected damage.", hit.Rgb);
            _secondaryDamageUpdateSlots.Add(hit.Slot);
            return;
        }
        var effect = _effect ?? new(resolved.ActorName, "an effect", false, "the target");
        _effectReported = true;
        AppendLog(DescribeEffect(effect.Caster, effect.Name, hit, effect.Item), hit.Rgb);
        _effect = null;
    }

    private void LogDamage(ResolvedBattleEvent resolved, BattleOp.Dmg damage)
    {
        var hit = resolved.Targets[0];
        var target = hit.Target;
        var selfTargeted = damage.FromX == damage.ToX && damage.FromY == damage.ToY;
        var color = hit.Rgb;
        // Self-targeted damage on a poisoned target counts as poison unless a confirmed effect is
        // pending.
        if (selfTargeted && target?.Status.Contains("Poison", StringComparison.Ordinal) == true &&
            (_effect is null || !_effectConfirmed))
        {
            AppendLog($"{target.Name} took {damage.Amount} damage from poison.", color);
            _secondaryDamageUpdateSlots.Add(target.Slot);
            return;
        }
        var effect = _effect;
        if (effect is not null && selfTargeted)
        {
            _effectReported = true;
            AppendLog(DescribeEffect(effect.Caster, effect.Name, hit, effect.Item), color);
            _effect = null;
            return;
        }
        var actor = resolved.ActorName;
        var message = hit.Outcome != BattleHitOutcome.Miss
            ? $"{actor} attacked {target?.Name ?? "the target"} for {damage.Amount} damage."
            : actor + " attacked " + (target?.Name ?? "the target") + " and missed.";
        AppendLog(message, color);
    }

    private void LogMagic(ResolvedBattleEvent resolved, BattleOp.Mgc magic)
    {
        // Hits carried by the Mgc itself describe the action, so the pending effect is dropped
        // rather than reported a second time.
        _effect = null;
        var actor = resolved.ActorName;
        var hits = resolved.Targets;
        if (hits.Count == 0) AppendLog(actor + " used " + magic.Anim + ".");
        foreach (var hit in hits) AppendLog(DescribeEffect(actor, magic.Anim, hit), hit.HasNumber ? hit.Rgb : null);
    }

    private void LogDeath(BattleOp.Ded death)
    {
        for (int slot = 1; slot <= State.LastOccupiedCombatantSlot; slot++)
        {
            var combatant = State.At(slot);
            if (combatant is null) continue;
            // A party wipe matches every party member owned by death.Owner; otherwise only
            // death.Slot matches. Add returns false for slots already logged.
            if (!(death.PartyWipe ? combatant.IsPartyMember && BattleSlots.IsOwnedBy(combatant, death.Owner) : slot == death.Slot)) continue;
            if (_loggedDeaths.Add(slot)) AppendLog(combatant.Name + " was defeated.");
        }
    }

    private void LogPickup(BattleOp.Pickup pickup)
    {
        var item = State.FieldAt(pickup.Slot);
        if (item is null) return;
        var active = State.Active;
        var picker = active is null || BattleSlots.IsOwnedBy(active, _userName) ? "You" : active.Name;
        // The stored tier is never empty. For example, tier "rare" with amount 3 prints "3 Potion
        // (Rare)".
        var label = _lootTiers.TryGetValue(item.Name, out var tier)
            ? $"{item.Name} ({char.ToUpperInvariant(tier[0])}{tier[1..]})"
            : item.Name;
        if (item.Amount > 1) label = $"{item.Amount} {label}";
        AppendLog(picker + " picked up " + label + ".");
    }

    private void ConfirmUpdate(BattleOp.Upd update)
    {
        // Remove consumes one marked entry, so only a single Upd per secondary hit is skipped.
        if (_secondaryDamageUpdateSlots.Remove(update.Slot)) return;
        var effect = _effect;
        // An update confirms the effect only when the updated combatant's name equals the effect's
        // target name.
        if (effect is null || State.At(update.Slot)?.Name != effect.Target) return;
        _effectConfirmed = true;
        FlushEffect();
        _effect = null;
    }

    public void Complete()
    {
        FlushEffect();
        // A flee is reported only after ConfirmFlee.
        if (_fleeConfirmed && _fleeActor is { } fleeActor)
            AppendLog(_leavingEmptyField ? "You left the battle." : fleeActor + " fled.");
        AppendLog("Battle ended.");
        RestoreChatTab();
    }

    public void RestoreChatTab()
    {
        if (_previousChatTab is not { } tab) return;
        Chat.SetActive(tab);
        _previousChatTab = null;
    }

    private static string DescribeEffect(string caster, string name, ResolvedBattleHit hit, bool item = false)
    {
        var target = hit.Target?.Name ?? "the target";
        var amount = hit.Amount;
        var resource = hit.ResourceLabel;
        var statuses = hit.Statuses;
        var text = caster + " used " + name;
        if (hit.Outcome == BattleHitOutcome.Miss) return text + " on " + target + " and missed.";
        if (hit.HasNumber)
        {
            if (item && hit.Resource != BattleResourceKind.Health)
                return $"{text} on {target} ({(amount.StartsWith('-') ? "" : "+")}{amount} {resource}).";
            // For other cases, Health reads as healing, ClassResource is printed unsigned, and any
            // other resource reads as damage.
            return hit.Resource switch
            {
                BattleResourceKind.Health => $"{text} and healed {target} for {amount}.",
                BattleResourceKind.ClassResource => $"{text} on {target} ({amount} {resource}).",
                _ => $"{text} on {target} for {amount} damage.",
            };
        }
        return statuses.Count > 0
            ? $"{text} on {target} ({string.Join(", ", statuses)})."
            : text + " on " + target + ".";
    }

    /// <summary>
    /// Case-insensitive phrase matching on the notice text.
    /// </summary>
    private static bool IsActionRejection(string text) =>
        text.Contains("cannot", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("can't", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("do not", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("have not", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("not experienced", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("no one", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("held in place", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("path is blocked", StringComparison.OrdinalIgnoreCase);

    private void FlushEffect()
    {
        var effect = _effect;
        // Reports only an effect that is confirmed and not yet described, then marks it so that
        // later flushes stay silent.
        if (effect is not null && _effectConfirmed && !_effectReported)
        {
            AppendLog($"{effect.Caster} used {effect.Name} on {effect.Target}.");
            _effectReported = true;
        }
    }

    public void AppendLog(string line, int? rgb = null)
    {
        _log.Add(line);
        // The list keeps the newest BattleFlow.LogCapacity lines, while chat receives every line.
        if (_log.Count > BattleFlow.LogCapacity) _log.RemoveAt(0);
        Chat.Append(ChatTab.Battle, new(1, line, null, rgb));
    }

    private sealed record PendingEffect(string Caster, string Name, bool Item, string Target);
}
