/*
 * Tracks the selected inventory cell and turns it into use, equip, read, profession-change, split
 * and discard requests for the caller to send. Cell, gold and party data are read live from the
 * WorldFlow each time. Refresh caches the use rules and book targets, and recomputes them only
 * when the selected item, its details or the party members change by reference. Every action takes
 * two steps: a Request method records the pending item and sets a mode flag, then UseOn,
 * UseProfession or Confirm builds a message only if that same item is still selected. Cancel
 * clears every mode at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

/// <summary>UI-independent inventory/crafting inspector state.</summary>
public sealed class InventoryViewModel(WorldFlow flow)
{
    private WorldFlow flow = flow;

    private const string ProfessionChangeUseKind = "profession_change";
    private const string BookCategory = "book";
    /// <summary>
    /// Inputs of the last Refresh. When the item, its details and every party member are the same
    /// references, Refresh returns early and keeps the current Targets and UseReason.
    /// </summary>
    private InventoryUseSnapshot? _useSnapshot;
    /// <summary>
    /// Item captured when a two-step action starts. The confirming call requires Selected to still
    /// be this instance, so a cell that changed between the steps yields no message.
    /// </summary>
    private InventorySlot? _pending;
    /// <summary>
    /// -1 means nothing is selected; Select stores -1 for any out-of-range index.
    /// </summary>
    public int SelectedSlot { get; private set; } = -1;
    public IReadOnlyList<InventorySlot?> Cells => flow.InventorySlots;
    public int Gold => flow.Gold;
    public string? Notice => flow.InventoryNotice;
    public void ClearNotice() => flow.ClearInventoryNotice();
    public int UsedSlots => Cells.Count(cell => cell != null);
    /// <summary>
    /// The bounds check also covers a SelectedSlot left stale after Cells shrinks.
    /// </summary>
    public InventorySlot? Selected =>
        SelectedSlot >= 0 && SelectedSlot < Cells.Count ? Cells[SelectedSlot] : null;
    /// <summary>Whether the focused item occupies an equipment slot. Selection is
    /// not changed by equipping, so rebinding surfaces need this stable signal.</summary>
    public bool SelectedEquipped => Selected is { Equipped: true };
    public ItemInfo? Info => Selected is { } item ? InfoFor(item.Item) : null;
    public ItemInfo? InfoFor(string item) => flow.ItemInfoFor(item);
    public bool CanSplit => Selected is { Stackable: true, Count: > 1 };
    private bool IsBook => Selected?.Category == BookCategory;
    /// <summary>
    /// Order matters: an equipped item maps to Use even when it has an EquipSlot. Any other item
    /// with an equip slot is Equip before its category is looked at.
    /// </summary>
    private InventoryPrimaryAction PrimaryAction =>
        Selected is { Equipped: true } ? InventoryPrimaryAction.Use :
        Info is { EquipSlot.Length: > 0 } ? InventoryPrimaryAction.Equip :
        Selected?.Category switch
        {
            BookCategory => InventoryPrimaryAction.Read,
            "consumable" => InventoryPrimaryAction.Use,
            _ => InventoryPrimaryAction.None,
        };
    public string PrimaryLabel => PrimaryAction switch
    {
        InventoryPrimaryAction.Use => "USE",
        InventoryPrimaryAction.Equip => "EQUIP",
        InventoryPrimaryAction.Read => "READ",
        _ => "",
    };
    /// <summary>
    /// UseReason changes only in Refresh, so this is current only after a Refresh.
    /// </summary>
    public bool CanUse => PrimaryAction != InventoryPrimaryAction.None && UseReason.Length == 0;
    public string UseReason { get; private set; } = "Select an item.";

    /// <summary>
    /// Explains why no hireling can take the book; an empty result means it is usable. For example,
    /// if no party skill matches the target name, it reports that nobody can learn it.
    /// </summary>
    private static string BuildBookUseReason(
        InventorySlot book, ItemInfo? info, SkillBookView view, int targetCount)
    {
        if (targetCount > 0)
            return "";
        // The slot's own target skill wins, and the catalog details are the fallback.
        string name = book.TargetSkill.Length > 0 ? book.TargetSkill : info?.TargetSkill ?? "";
        var skills = view.Sections.SelectMany(section => section.Skills).Select(skill => skill.State)
            .Where(skill => string.Equals(skill.Name, name, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (skills.Length == 0)
            return "No hireling in your party can learn " + name;
        if (skills.All(skill => skill.LevelCap > 0 && skill.Level >= skill.LevelCap))
            return "All party hirelings with " + name + " are at its level cap.";
        // The book count/rarity are not retained by the target filter, so report
        // the best remaining practical constraint rather than guessing details.
        if (skills.Any(skill => skill.Unlocked && skill.CanTrain && skill.Level < skill.LevelCap &&
            skill.BookCost > book.Count &&
            string.Equals(skill.BookRarity, book.Tier, StringComparison.OrdinalIgnoreCase)))
            return "Not enough books to train " + name + ".";
        return "No party hireling can train " + name + " with this book right now.";
    }
    public bool CanDiscard => Selected is { CanDiscard: true };
    public string DiscardReason => Selected is { } item
        ? (item.CanDiscard ? "" : item.DiscardReason.Length > 0
            ? item.DiscardReason : "This item cannot be discarded.")
        : "Select an item.";
    /// <summary>
    /// Checked from most to least specific, so a stackable stack of one gets the "at least two"
    /// message.
    /// </summary>
    public string SplitReason => Selected is { Stackable: true, Count: >= 2 } ? ""
        : Selected is { Stackable: true } ? "At least two items are needed."
        : Selected is not null ? "This item is not stackable."
        : "Select an item.";
    public bool ChoosingTarget { get; private set; }
    public bool ChoosingProfession { get; private set; }
    public IReadOnlyList<string> Professions => flow.Crafting?.Professions ?? [];
    public string ProfessionPrompt => flow.Crafting is null ? "Loading professions…"
        : Professions.Count == 0 ? "No professions available." : "Choose a profession (resets crafting):";
    public IReadOnlyList<Hireling> Targets { get; private set; } = [];

    /// <summary>
    /// Every action method calls this first, so its checks run against current data.
    /// </summary>
    public void Refresh()
    {
        var item = Selected;
        var info = Info;
        if (_useSnapshot is { } previous && ReferenceEquals(item, previous.Item) &&
            ReferenceEquals(info, previous.Info) && SameParty(previous.Party))
            return;

        // Copied to an array so that the snapshot keeps the party as it was for SameParty to
        // compare against.
        var hirelings = flow.Party.ToArray();
        _useSnapshot = new InventoryUseSnapshot(item, info, hirelings);
        // Non-book items may target any party member.
        Targets = hirelings;
        string reason = "";
        if (item?.Category == BookCategory)
        {
            var books = new SkillBookView(hirelings, flow.Books);
            // A book narrows the targets to hirelings whose skills list a book at this item's
            // inventory slot.
            Targets = BookTargets(item, books);
            reason = BuildBookUseReason(item, info, books, Targets.Count);
        }
        // Priority: no selection, then missing catalog details, then the book reason, which is
        // empty for non-books.
        UseReason = item is null ? "Select an item." : info is null ? "Loading item details." : reason;
    }
    private static Hireling[] BookTargets(InventorySlot book, SkillBookView view) =>
        view.Sections.Where(section => section.Skills.Any(skill => skill.Books.Any(
            b => b.InvSlot == book.Slot))).Select(section => section.Hireling).ToArray();

    /// <summary>
    /// Compares element by element by reference, so a replaced hireling object counts as a change
    /// even when its data is equal.
    /// </summary>
    private bool SameParty(Hireling[] previous)
    {
        var current = flow.Party;
        if (previous.Length != current.Count)
            return false;
        for (int i = 0; i < previous.Length; i++)
        {
            if (!ReferenceEquals(previous[i], current[i]))
                return false;
        }
        return true;
    }

    /// <summary>Pass 1 of the use flow; null when there is nothing to send yet.</summary>
    public OutgoingMessage? RequestPrimary()
    {
        Refresh();
        // Clears any earlier split, discard or target choice so that only one mode is active.
        Cancel();
        if (!CanUse || Selected is not { } item) return null;
        _pending = item;
        // A profession change first requests the crafting data; the player's choice arrives later
        // through UseProfession.
        if (item.UseKind == ProfessionChangeUseKind)
        {
            ChoosingProfession = true;
            return WorldFlow.BuildCraftRefresh();
        }
        ChoosingTarget = true;
        // An unequipped item with targets waits for the caller to pick a hireling through UseOn.
        // Otherwise the item is used on wire slot 1 at once.
        return !item.Equipped && Targets.Count > 0 ? null : UseOn(1);
    }

    /// <summary>Pass 2: any wire slot outside the visible 1..4 Hireling window.</summary>
    public OutgoingMessage? UseOn(int hirelingSlot)
    {
        Refresh();
        // Rejects a stale pick: the item must still be selected and usable, the slot must be at
        // least 1, and a book may only go to a hireling listed in Targets.
        if (!ChoosingTarget || _pending is null || Selected != _pending || !CanUse ||
            hirelingSlot < 1 || (IsBook && !Targets.Any(h => h.Slot == hirelingSlot)))
            return null;
        // Equip sends the hireling-equip request; every other action goes through the book-use
        // request.
        var request = PrimaryAction == InventoryPrimaryAction.Equip
            ? WorldFlow.BuildHirelingEquip(hirelingSlot, _pending.Slot)
            : WorldFlow.BuildBookUse(_pending.Slot, hirelingSlot);
        Cancel();
        return request;
    }

    public OutgoingMessage? UseProfession(string profession)
    {
        Refresh();
        // Only a profession in the current crafting list is accepted.
        if (!ChoosingProfession || _pending is null || Selected != _pending || !CanUse ||
            !Professions.Contains(profession)) return null;
        var request = WorldFlow.BuildProfessionChange(_pending.Slot, profession); Cancel(); return request;
    }

    public bool Splitting { get; private set; }
    public bool Discarding { get; private set; }
    public int SplitCount { get; private set; }
    public string Confirmation => _pending is null ? "" : Discarding
        ? $"Discard {_pending.Item} ×{_pending.Count}? This destroys the item."
        : Splitting ? $"Split {_pending.Item}: move {SplitCount} of {_pending.Count}." : "";

    public void RequestSplit()
    {
        Cancel();
        if (!CanSplit) return;
        _pending = Selected;
        // Starts at half, rounded down: a stack of 5 starts at 2. Because CanSplit requires a
        // Count of at least 2, the start is at least 1.
        SplitCount = _pending!.Count / 2;
        Splitting = true;
    }

    public void AdjustSplit(int delta)
    {
        // Widening to long keeps SplitCount + delta from overflowing, and the result stays within
        // 1..Count-1 so that both stacks keep an item. For a stack of 5, +10 from 2 gives 4.
        if (Splitting && _pending is not null)
            SplitCount = (int)Math.Clamp((long)SplitCount + delta, 1, _pending.Count - 1);
    }

    public void RequestDiscard()
    {
        Cancel();
        if (!CanDiscard) return;
        _pending = Selected;
        Discarding = true;
    }

    public OutgoingMessage? Confirm()
    {
        OutgoingMessage? request = null;
        // The split is checked again against the live selection. The flow is told that a split is
        // starting in the same step that builds the message.
        if (_pending is not null && Selected == _pending && Splitting && CanSplit)
        {
            // The payload is "slot:count" with the chosen count; a discard sends the whole stack
            // count instead.
            request = new OutgoingMessage("items/split", "system.script", $"{_pending.Slot}:{SplitCount}");
            flow.BeginInventorySplit();
        }
        else if (_pending is not null && Selected == _pending && Discarding && CanDiscard)
        {
            request = new OutgoingMessage("items/trash", "system.script", $"{_pending.Slot}:{_pending.Count}");
        }
        // Modes are cleared whether or not a message was built.
        Cancel();
        return request;
    }

    public void Cancel()
    {
        Splitting = false;
        Discarding = false;
        ChoosingTarget = false;
        ChoosingProfession = false;
        _pending = null;
    }

    public void Select(int slot)
    {
        Cancel();
        // An out-of-range slot clears the selection instead of throwing; Refresh then sets
        // UseReason to "Select an item."
        SelectedSlot = slot >= 0 && slot < Cells.Count ? slot : -1;
        Refresh();
    }
}
