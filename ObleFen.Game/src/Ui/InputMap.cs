/*
 * Keeps two key bindings per input action, a primary and a secondary slot, over a fixed static
 * action list, and loads and saves them as a JSON override subtree. The constructor reads that
 * subtree and Overrides writes it back, storing only slots that differ from the defaults. TryBind
 * and Reset send each interactive change through TryChange, which builds a proposed copy of the
 * whole table, can hand the displaced binding to conflicting slots, validates the result with
 * CanApply and only then commits it. A commit in TryChange, and ResetAll, clear the owned-key
 * cache before raising Changed, while Pressed and Down match live input against either slot.
 */
using System.Text.Json.Nodes;

using Microsoft.Xna.Framework.Input;

namespace ObleFen.Game.Ui;

/// <summary>Stable action IDs and validation for the owned input context.</summary>
public sealed class InputMap
{
    /// <summary>
    /// Linear scan of Actions; First throws InvalidOperationException for an unknown id, so TryBind
    /// and Reset throw rather than return false for ids outside the action list.
    /// </summary>
    internal static InputAction FindAction(string id) => Actions.First(action => action.Id == id);

    /// <summary>Per action and slot: null key means explicitly unbound.</summary>
    private readonly Dictionary<string, KeyBinding?[]> _bindings = Actions.ToDictionary(
        a => a.Id,
        a => new KeyBinding?[]
        {
            new KeyBinding(a.DefaultKey, false, false, false),
            null
        });
    /// <summary>
    /// Cache for OwnedKeys, keyed by context, fixed-key set and modifier mask; the set part uses
    /// that set's own Equals, which for a HashSet is reference identity, so a cache hit needs the
    /// same set instance. NotifyChanged empties it.
    /// </summary>
    private readonly Dictionary<(string Context, IReadOnlySet<Keys> Fixed, KeyBinding? Frame), IReadOnlySet<Keys>> _ownedKeys = [];

    /// <summary>Default bindings with one primary and one secondary slot for every action.</summary>
    public InputMap()
    {
    }

    /// <summary>Built from the config override subtree: unknown actions drop silently, unknown bindings fall back.</summary>
    internal InputMap(JsonObject? overrides)
    {
        // A null subtree leaves the defaults from the field initializer untouched.
        if (overrides == null)
            return;
        // True only when the flag is present and reads as boolean true; a missing or other value
        // means no modifier.
        bool Flag(string flag, ref JsonObject chord) =>
            chord[flag] is JsonValue value && value.TryGetValue<bool>(out var set) && set;
        foreach (InputAction action in Actions)
            if (overrides[action.Id] is JsonObject each)
                for (int slot = 0; slot < 2; slot++)
                {
                    // The fixed primary is never read from config, so it keeps its default.
                    if (action.FixedPrimary && slot == 0) 
                        continue;

                    string property = slot == 0 ? "primary" : "secondary";
                    // An absent property keeps the default slot, which is why Overrides can omit
                    // default slots.
                    if (!each.TryGetPropertyValue(property, out var value)) 
                        continue;

                    // A JSON null is how Overrides writes an explicit unbind when the slot object
                    // holds nothing else.
                    if (value == null)
                    {
                        _bindings[action.Id][slot] = null;
                        continue;
                    }

                    // The {"key": null} form is the unbind Overrides writes when the slot object
                    // carries extra properties it must keep.
                    if (value is JsonObject { } cleared && cleared.ContainsKey("key") && cleared["key"] == null)
                    {
                        _bindings[action.Id][slot] = null;
                        continue;
                    }

                    // Only a string that Enum.TryParse accepts (case-sensitively) as a Keys value
                    // and that passes CanBind is taken; anything else leaves the default in place.
                    if (value is JsonObject { } chord &&
                        chord["key"] is JsonValue k &&
                        k.TryGetValue<string>(out var name) &&
                        Enum.TryParse<Keys>(name, out var key) &&
                        CanBind(action, key))
                        _bindings[action.Id][slot] = new KeyBinding(key, Flag("ctrl", ref chord), Flag("shift", ref chord), Flag("alt", ref chord));
                }
    }

    /// <summary>Per-action overrides merged into a copy of the given original (default slots omitted); other content kept verbatim.</summary>
    internal JsonObject Overrides(JsonObject? original)
    {
        // Works on a deep clone so the caller's tree is left as it was and unrelated content under
        // it survives.
        JsonObject obj = original == null ? new JsonObject() : (JsonObject)original.DeepClone();
        foreach (InputAction action in Actions)
        {
            // Existing action objects are reused so their extra properties are kept; a fresh
            // object is attached only if it ends up non-empty.
            JsonObject each = (obj[action.Id] as JsonObject) ?? new JsonObject();
            for (int slot = 0; slot < 2; slot++)
            {
                string property = slot == 0 ? "primary" : "secondary";
                KeyBinding? binding = Binding(action.Id, slot);
                // A slot stored as JSON null is not a JsonObject, so it becomes a detached empty
                // object here; if the slot is now default, that object stays detached and the null
                // property is removed.
                JsonObject value = (each[property] as JsonObject) ?? new JsonObject();
                // Only the binding fields are cleared, so any other properties in the slot object
                // survive the rewrite.
                foreach (string flag in new[] { "key", "ctrl", "shift", "alt" })
                    value.Remove(flag);

                // Default means the unmodified DefaultKey for the primary and unbound for the
                // secondary; such slots are dropped when nothing else is left in them. The last
                // branch is a non-default unbind, which only a primary can be, written as key null
                // beside other content or as JSON null otherwise, the two forms the constructor
                // reads as unbound.
                if (binding == (slot == 0 ? new KeyBinding(action.DefaultKey, false, false, false) : (KeyBinding?)null))
                {
                    if (value.Count == 0) each.Remove(property);
                    else if (value.Parent == null) each[property] = value;
                }
                else if (binding is { } set)
                {
                    // Example: Ctrl+J on a primary writes {"key": "J", "ctrl": true}; false
                    // modifiers are left out, matching the constructor reading absent flags as
                    // false.
                    value["key"] = set.Key.ToString();
                    if (set.Ctrl) value["ctrl"] = true;
                    if (set.Shift) value["shift"] = true;
                    if (set.Alt) value["alt"] = true;
                    if (value.Parent == null) each[property] = value;
                }
                else if (value.Count > 0) 
                    value["key"] = null;
                else 
                    each[property] = null;
            }

            // Action objects left empty are removed, so an all-default action produces no entry.
            if (each.Count == 0) 
                obj.Remove(action.Id);
            else if (each.Parent == null) 
                obj[action.Id] = each;
        }

        return obj;
    }

    /// <summary>null = unbound.</summary>
    public KeyBinding? Binding(string id, int slot = 0) => _bindings[id][slot];

    /// <summary>Primary if bound else secondary, "" if none.</summary>
    public string Label(string id) => (Binding(id, 0) ?? Binding(id, 1))?.ToString() ?? "";

    /// <summary>
    /// A focused text field suppresses action input; Pressed asks each slot's binding with held
    /// false, Down with held true.
    /// </summary>
    public bool Pressed(string id, KeyTracker keys, bool textFocused = false) => !textFocused && Matches(id, keys, false);
    public bool Down(string id, KeyTracker keys, bool textFocused = false) => !textFocused && Matches(id, keys, true);

    /// <summary>
    /// Either slot matching is enough; an unbound slot adds nothing, and unlike Binding an unknown
    /// id yields false instead of throwing.
    /// </summary>
    private bool Matches(string id, KeyTracker keys, bool held) =>
        _bindings.TryGetValue(id, out var both) &&
        (both[0]?.Matches(keys, held) == true ||
         both[1]?.Matches(keys, held) == true);

    /// <summary>Keys bound in a context plus the fixed keys; with a frame, only bindings whose modifiers match it. Cached until the bindings change.</summary>
    public IReadOnlySet<Keys> OwnedKeys(string context, IReadOnlySet<Keys> fixedKeys, KeyTracker? frame = null)
    {
        // The mask is captured with key 0, so only its non-key fields matter for the filter below.
        KeyBinding? mask = frame is { } k ? KeyBinding.Capture(0, k) : null;
        if (_ownedKeys.TryGetValue((context, fixedKeys, mask), out var keys))
            return keys;

        // Fixed keys are always in the result, whatever the mask.
        HashSet<Keys> set = new(fixedKeys);
        // The with-copy gives the mask the binding's key, so equality holds exactly when every
        // other field matches; with a mask carrying only Ctrl, a Ctrl+J binding adds J but a plain
        // J binding does not.
        foreach (InputAction action in Actions)
            if (action.Context == context)
                for (int slot = 0; slot < 2; slot++)
                    if (Binding(action.Id, slot) is { } binding &&
                        (mask == null || mask.Value with { Key = binding.Key } == binding))
                        set.Add(binding.Key);

        // The same set instance is returned to later callers with this key until NotifyChanged
        // clears the cache.
        _ownedKeys[(context, fixedKeys, mask)] = set;
        return set;
    }

    private void NotifyChanged()
    {
        // Cleared before handlers run so any OwnedKeys call from a Changed handler sees the new
        // bindings.
        _ownedKeys.Clear();
        Changed?.Invoke();
    }

    /// <summary>Fires after every accepted rebind or reset (TryBind, Reset, ResetAll).</summary>
    public event Action? Changed;

    /// <summary>Whether two contexts' keys can arrive on the same frame; only the in-game contexts combine (world+inventory+vault).</summary>
    private static bool Overlaps(string left, string right) =>
        left == right ||
        left == "world" && (right == "inventory" || right == "vault") ||
        right == "world" && (left == "inventory" || left == "vault");

    /// <summary>Every binding exactly equal to the given one in an overlapping context, excluding the row itself; in action order, then slot.</summary>
    public IReadOnlyList<BindingSlot> Conflicts(string id, int slot, KeyBinding? binding) =>
        binding is not { } b || !CanBind(FindAction(id), b.Key)
            ? Array.Empty<BindingSlot>()
            : FindConflicts(_bindings, new BindingSlot(id, slot), b);

    /// <summary>Conflict scan against an explicit table, so proposed states are checked with the same code path.</summary>
    private static List<BindingSlot> FindConflicts(IReadOnlyDictionary<string, KeyBinding?[]> bindings, BindingSlot target, KeyBinding binding)
    {
        List<BindingSlot> conflicts = [];
        InputAction targetAction = FindAction(target.ActionId);
        foreach (InputAction action in Actions)
            if (Overlaps(targetAction.Context, action.Context))
                for (int slot = 0; slot < 2; slot++)
                    if ((action.Id != target.ActionId || slot != target.Slot) &&
                        bindings[action.Id][slot] == binding)
                        conflicts.Add(new BindingSlot(action.Id, slot));

        return conflicts;
    }

    /// <summary>Reserved keys are never bindable; arrows stay free in the inventory, vault and mailbox, Tab in the mailbox. Shift is always bindable for engaging.</summary>
    private static bool CanBind(InputAction action, Keys key)
    {
        // Checked first so engage can take a shift key whatever IsBindable says about it.
        if (action.Id == "world.engage" && KeyBinding.IsShift(key))
            return true;

        // These reserved keys are refused for all other actions, which is why the Escape fixed
        // primary needs its exemption in CanApply.
        if (!KeyBinding.IsBindable(key) || key is Keys.Escape or Keys.Enter or Keys.Back or Keys.PageUp or Keys.PageDown or Keys.Delete)
            return false;

        // Left through Down is the contiguous Keys range holding all four arrows.
        if (action.Context is "inventory" or "vault" or "mailbox" && key is >= Keys.Left and <= Keys.Down)
            return false;

        return action.Context != "mailbox" || key != Keys.Tab;
    }

    /// <summary>False changes nothing: fixed slot, invalid binding, or conflict without `swap`.</summary>
    public bool TryBind(string id, int slot, KeyBinding? binding, bool swap = false)
    {
        InputAction action = FindAction(id);
        // A null binding skips the key check, and since Conflicts returns nothing for null, an
        // unbind on a valid slot goes to TryChange with no conflicts.
        if (slot is < 0 or > 1 || action.FixedPrimary && slot == 0 || binding is { } candidate && !CanBind(action, candidate.Key))
            return false;

        KeyBinding?[] replacement = (KeyBinding?[])_bindings[id].Clone();
        replacement[slot] = binding;
        // Conflicts are measured against the current table, not the replacement row.
        return TryChange(new BindingSlot(id, slot), replacement, Conflicts(id, slot, binding), swap);
    }

    private bool TryChange(BindingSlot target, KeyBinding?[] replacement, IReadOnlyList<BindingSlot> conflicts, bool swap)
    {
        if (conflicts.Count > 0 && !swap)
            return false;

        // The binding being displaced; with swap it goes to every conflicting slot.
        KeyBinding? replaced = Binding(target.ActionId, target.Slot);
        // Each row array is cloned so a rejected proposal leaves the live bindings unchanged.
        Dictionary<string, KeyBinding?[]> proposed = _bindings.ToDictionary(p => p.Key, p => (KeyBinding?[])p.Value.Clone());
        proposed[target.ActionId] = replacement;
        foreach (BindingSlot conflict in conflicts)
        {
            // A fixed primary cannot receive the displaced binding, so a conflict with it rejects
            // the whole change.
            if (FindAction(conflict.ActionId).FixedPrimary && conflict.Slot == 0)
                return false;

            proposed[conflict.ActionId][conflict.Slot] = replaced;
        }

        // Rechecks the target and every slot that took the displaced key; two overlapping
        // conflicts both receiving the same old key clash with each other, and a displaced arrow
        // landing on an inventory action fails CanBind, so either case rejects the change.
        if (!CanApply(proposed, conflicts.Append(target)))
            return false;

        // The commit runs only after validation and swaps in every row's proposed array.
        foreach (var entry in proposed)
            _bindings[entry.Key] = entry.Value;

        NotifyChanged();
        return true;
    }

    private static bool CanApply(IReadOnlyDictionary<string, KeyBinding?[]> proposed, IEnumerable<BindingSlot> changedSlots)
    {
        foreach (BindingSlot slot in changedSlots)
        {
            InputAction action = FindAction(slot.ActionId);
            KeyBinding? changed = proposed[slot.ActionId][slot.Slot];
            // Unbound slots always pass; only the fixed primary, Settings on Escape, is exempt
            // from CanBind, yet it is still checked for conflicts.
            if (changed is { } binding && (!CanBind(action, binding.Key) && !(action.FixedPrimary && slot.Slot == 0) || FindConflicts(proposed, slot, binding).Count > 0))
                return false;
        }

        return true;
    }

    /// <summary>Conflicts the reset of `id` to its default would create, in Conflicts order; empty when it costs no other action.</summary>
    public IReadOnlyList<BindingSlot> ResetConflicts(string id) =>
        Conflicts(id, 0, new KeyBinding(FindAction(id).DefaultKey, false, false, false)).Where(c => c.ActionId != id).ToArray();

    /// <summary>False (no-op) if it would collide without `swap`; conflicts are undone in the same step.</summary>
    public bool Reset(string id, bool swap = false) =>
        TryChange(new BindingSlot(id, 0), [new KeyBinding(FindAction(id).DefaultKey, false, false, false), null], ResetConflicts(id), swap);

    /// <summary>
    /// Restores each row to its default primary and an empty secondary with no conflict check, and
    /// always raises Changed.
    /// </summary>
    public void ResetAll()
    {
        foreach (InputAction action in Actions)
            _bindings[action.Id] = [new KeyBinding(action.DefaultKey, false, false, false), null];

        NotifyChanged();
    }

    /// <summary>Fixed defaults.</summary>
    private static List<InputAction> CreateActions()
    {
        List<InputAction> actions = [];
        void Add(string context, string id, string name, Keys key, bool fixedPrimary = false) =>
            actions.Add(new InputAction(context + "." + id, name, context, key, fixedPrimary));
        foreach ((string id, string name, Keys key) in new[]
        {
            ("inventory", "Inventory", Keys.I), ("character", "Character", Keys.C),
            ("skills", "Skills", Keys.K), ("craft", "Craft", Keys.R),
            ("quests", "Quests", Keys.Q), ("map", "Map", Keys.M),
            ("social", "Social", Keys.O), ("guild", "Guild", Keys.G)
        })
            Add("world", "open." + id, name, key);

        // The only fixed primary; CanBind reserves Escape, so this default stands only through the
        // fixedPrimary exemption.
        Add("world", "open.settings", "Settings", Keys.Escape, fixedPrimary: true);
        Add("world", "move.west", "Walk west", Keys.Left);
        Add("world", "move.east", "Walk east", Keys.Right);
        Add("world", "move.north", "Walk north", Keys.Up);
        Add("world", "move.south", "Walk south", Keys.Down);

        Add("world", "engage", "Engage", Keys.LeftShift);
        foreach ((string id, string name, Keys key) in new[]
        {
            ("move", "Move mode", Keys.M), ("attack", "Attack mode", Keys.A),
            ("skills", "Skills", Keys.S), ("items", "Items", Keys.I),
            ("defend", "Defend", Keys.D), ("flee", "Flee", Keys.F)
        })
            Add("battle", id, name, key);

        // Keys.D0 + pick gives D1 through D9, matching BattlePickActions in order.
        for (int pick = 1; pick <= BattlePickActions.Count; pick++)
            actions.Add(new InputAction(BattlePickActions[pick - 1], $"Pick {pick}", "battle", Keys.D0 + pick, false));

        Add("inventory", "bags", "Show bags", Keys.B);
        // Both bags actions default to B without conflict, since inventory and vault each overlap
        // only world.
        Add("vault", "bags", "Show bags", Keys.B);
        Add("vault", "pane", "Next pane", Keys.Tab);
        Add("mailbox", "compose", "Compose", Keys.C);
        Add("mailbox", "reply", "Reply", Keys.R);
        Add("mailbox", "confirm", "Confirm", Keys.K);
        Add("global", "debug", "Debug overlay", Keys.F3);
        return actions;
    }

    /// <summary>
    /// Must stay above Actions: static initializers run in textual order, and CreateActions reads
    /// BattlePickActions.Count, which would otherwise still be null.
    /// </summary>
    internal static IReadOnlyList<string> BattlePickActions { get; } =
        Enumerable.Range(1, 9).Select(n => $"battle.pick.{n}").ToArray().AsReadOnly();

    public static IReadOnlyList<InputAction> Actions { get; } = CreateActions().AsReadOnly();

    /// <summary>
    /// The action list without the debug overlay entry.
    /// </summary>
    public static IReadOnlyList<InputAction> ControlsActions { get; } =
        Actions.Where(a => a.Id != "global.debug").ToArray().AsReadOnly();
}
