using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

/// <summary>
/// A consumable the character is carrying, with the catalog entry and the
/// effect the server authored for it. The slot is one-based and wire-exact.
/// </summary>
public sealed record HeldConsumable(int Slot, string Name, string Tier, int Count)
{
    public ItemCatalogData Catalog { get; init; } = ItemCatalogData.Empty;
    public ConsumableEffect Effect { get; init; } = new("", 0, 0, 0);
}

/// <summary>
/// A skill book the character is carrying and can present to a teacher. The
/// slot is one-based and wire-exact.
/// </summary>
public sealed record HeldBook(int Slot, string Name, string TargetSkill, string Tier, int Count);

/// <summary>
/// The character's own inventory strip: 30 cells at base, more with
/// rucksacks. The list is filled from whichever inventory push last landed.
/// </summary>
public sealed class Inventory
{
    /// <summary>
    /// Capacity always stays within 30..80.
    /// </summary>
    public const int BaseSlots = 30;
    private const int MaxSlots = 80;

    /// <summary>
    /// These arrays run in parallel, indexed by slot − 1. Capacity reads _names, so all six must
    /// keep the same length.
    /// </summary>
    private InventorySlot?[] _slots = new InventorySlot?[BaseSlots];
    /// <summary>
    /// String cells start as "", never null, so the Length checks and comparisons below never see
    /// null.
    /// </summary>
    private string[] _names = FilledNames(BaseSlots);
    private int[] _counts = new int[BaseSlots];
    private string[] _tiers = FilledNames(BaseSlots);
    private string[] _categories = FilledNames(BaseSlots);
    private string[] _targetSkills = FilledNames(BaseSlots);

    /// <summary>How many cells are visible.</summary>
    public int Capacity => _names.Length;

    public IReadOnlyList<string> Names => _names;
    public IReadOnlyList<InventorySlot?> Slots => _slots;
    public IReadOnlyList<int> Counts => _counts;
    public IReadOnlyList<string> Tiers => _tiers;
    public IReadOnlyList<string> Categories => _categories;

    public IReadOnlyList<HeldBook> Books
    {
        get
        {
            var books = new List<HeldBook>();
            for (var i = 0; i < Capacity; i++)
            {
                // A book cell needs a non-empty name. The reported slot is one-based.
                if (string.Equals(_categories[i], "book", StringComparison.OrdinalIgnoreCase)
                    && _names[i].Length > 0)
                {
                    books.Add(new HeldBook(i + 1, _names[i], _targetSkills[i], _tiers[i], _counts[i]));
                }
            }

            return books;
        }
    }

    /// <summary>Consumables on hand, slot-ordered, each with its server-authored effect.</summary>
    public IReadOnlyList<HeldConsumable> Consumables
    {
        get
        {
            var consumables = new List<HeldConsumable>();
            for (var i = 0; i < Capacity; i++)
            {
                if (string.Equals(_categories[i], "consumable", StringComparison.OrdinalIgnoreCase)
                    && _names[i].Length > 0)
                {
                    consumables.Add(new HeldConsumable(i + 1, _names[i], _tiers[i], _counts[i])
                    {
                        Catalog = _slots[i]?.Catalog ?? ItemCatalogData.Empty,
                        Effect = _slots[i]?.Effect ?? new ConsumableEffect("", 0, 0, 0),
                    });
                }
            }

            return consumables;
        }
    }

    /// <summary>Total count across the stacks of an item name (case-sensitive).</summary>
    public int CountOf(string name)
    {
        var total = 0;
        for (var i = 0; i < Capacity; i++)
        {
            // Equipped items are stored with a "W-" prefix, so a plain name never counts equipped
            // stacks.
            if (string.Equals(_names[i], name, StringComparison.Ordinal))
            {
                total += _counts[i];
            }
        }

        return total;
    }

    public void ApplyStructured(IReadOnlyList<InventorySlot> items)
    {
        // Grow to fit the highest slot pushed, at most 80. A push never shrinks the strip.
        var highest = 0;
        foreach (var item in items)
        {
            if (item.Slot > highest)
            {
                highest = item.Slot;
            }
        }

        if (highest > Capacity)
        {
            Resize(Math.Min(highest, MaxSlots));
        }

        // Each push replaces the whole strip, so a cell left out of the push becomes empty.
        Array.Clear(_slots);
        Array.Fill(_names, "");
        Array.Fill(_counts, 0);
        Array.Fill(_tiers, "");
        Array.Fill(_categories, "");
        Array.Fill(_targetSkills, "");

        foreach (var item in items)
        {
            var index = item.Slot - 1;
            // Slots of 0 or below, or past capacity (above 80), are dropped.
            if (index >= 0 && index < Capacity)
            {
                _slots[index] = item;
                // The "W-" prefix marks equipped items.
                _names[index] = item.Equipped ? "W-" + item.Item : item.Item;
                _counts[index] = item.Count;
                _tiers[index] = item.Tier;
                _categories[index] = item.Category;
                _targetSkills[index] = item.TargetSkill;
            }
        }
    }

    /// <summary>Grow the strip: 30 plus the sum of the carried rucksacks.</summary>
    public void SetCapacity(int capacity)
    {
        // Unlike a push, this can shrink the strip and drops the cells past the new size.
        Resize(Math.Clamp(capacity, BaseSlots, MaxSlots));
    }

    private void Resize(int capacity)
    {
        // Same size: contents stay untouched.
        if (capacity == Capacity)
        {
            return;
        }

        Array.Resize(ref _slots, capacity);
        Array.Resize(ref _names, capacity);
        Array.Resize(ref _counts, capacity);
        Array.Resize(ref _tiers, capacity);
        Array.Resize(ref _categories, capacity);
        Array.Resize(ref _targetSkills, capacity);
        // Array.Resize leaves new string cells null; refill them with "".
        for (var i = 0; i < capacity; i++)
        {
            _names[i] ??= "";
            _tiers[i] ??= "";
            _categories[i] ??= "";
            _targetSkills[i] ??= "";
        }
    }

    private static string[] FilledNames(int slots)
    {
        var names = new string[slots];
        Array.Fill(names, "");
        return names;
    }
}

/// <summary>
/// The inventory strip's player-visible feedback for <c>items/split</c> and
/// bag changes: the outcome is authoritative and lands as the usual inventory
/// push. Failure is the server's own reason, shown until the next change of
/// inventory state.
/// </summary>
internal sealed class InventoryFeedback
{
    private string? _pendingAction;
    private BagContainer? _inventoryBagsBeforeChange;
    /// <summary>The inventory as it stood when the split was sent; an
    /// unchanged push is a late snapshot and is dropped without touching the
    /// banner.</summary>
    private InventorySlot[]? _inventoryBeforeSplit;

    /// <summary>
    /// Only one action is pending at a time. Starting one drops any earlier notice.
    /// </summary>
    public void BeginSplit(IReadOnlyList<InventorySlot> inventory)
    {
        Clear();
        _pendingAction = "items/split";
        _inventoryBeforeSplit = inventory.ToArray();
    }

    public void BeginBagChange(string container, string action, BagContainer bags)
    {
        Clear();
        // Other containers or actions leave nothing pending.
        if (container == "inventory" && action is "bank/bagFit" or "bank/bagUnfit")
        {
            _pendingAction = action;
            _inventoryBagsBeforeChange = bags;
        }
    }

    public void Clear()
    {
        Notice = "";
        _pendingAction = null;
        _inventoryBagsBeforeChange = null;
        _inventoryBeforeSplit = null;
    }

    public void ApplyResult(InventoryActionResult result)
    {
        // Results with nothing pending, for another action, or for another container are ignored.
        if (_pendingAction is null || result.Action != _pendingAction || result.Container != "inventory")
        {
            return;
        }

        // Clearing first leaves an empty notice on success. A failure message stays until the next
        // inventory push, because nothing is pending by then.
        Clear();
        if (!result.Ok)
        {
            Notice = result.Message;
        }
    }

    public void ApplyInventory(IReadOnlyList<InventorySlot> inventory)
    {
        // While a bag change is pending, every inventory push is ignored. While a split is
        // pending, only a push equal element by element to the snapshot is ignored. Any other push
        // ends the action and its notice.
        if (_pendingAction is not null
            && (_inventoryBeforeSplit is null || _inventoryBeforeSplit.SequenceEqual(inventory)))
        {
            return;
        }

        Clear();
    }

    public void ApplyBags(BagContainer bag)
    {
        // Bag pushes never affect a pending split.
        if (_pendingAction == "items/split")
        {
            return;
        }

        // Any other bag push clears the notice. A pending bag change survives only if capacity and
        // bags are unchanged.
        Notice = "";
        if (_inventoryBagsBeforeChange is null
            || _inventoryBagsBeforeChange.Capacity != bag.Capacity
            || !_inventoryBagsBeforeChange.Bags.SequenceEqual(bag.Bags))
        {
            Clear();
        }
    }

    public string Notice { get; private set; } = "";
}
