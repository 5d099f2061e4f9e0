/*
 * Keeps the hireling inspection panel's state: the party sorted by slot, their views, the selected
 * slot, a two-step dismiss confirmation and a pending dismissal. After DismissSucceeded records a
 * removal, Apply waits for a party that matches it and then reselects the hireling at the
 * remembered position. A party that still matches the original is treated as stale and left
 * pending. Dismiss and auto-equip messages are built only while the panel is open.
 */
using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

/// <summary>The owned Hireling presentation model. External code sees only immutable presentations.</summary>
public sealed class HirelingInspection
{
    private Hireling[] _party = [];
    private HirelingView[] _views = [];
    private Hireling? _confirmation;
    private PendingHirelingDismissal? _pendingDismissal;

    public bool Open { get; private set; }
    public int Slot { get; private set; } = -1;
    public Hireling? Selected => SelectedView?.Hireling;
    public HirelingView? SelectedView => _views.FirstOrDefault(v => v.Hireling.Slot == Slot);
    public int Count => _party.Length;
    public int Index => Array.FindIndex(_party, hireling => hireling.Slot == Slot);
    public bool CanPage => Count > 1;
    public bool CanDismiss => Selected is { IsQuestBound: false };
    public string? DismissName => _confirmation?.Name;

    public void Apply(IReadOnlyList<Hireling> party)
    {
        var updated = party.OrderBy(h => h.Slot).ToArray();
        if (_pendingDismissal is { } pending)
        {
            if (pending.MatchesRemoval(updated))
            {
                _pendingDismissal = null;
                // Wraps the remembered position: removing the last of three leaves two, and 2 % 2
                // selects the first.
                if (updated.Length > 0) Slot = updated[pending.SelectionIndex % updated.Length].Slot;
            }
            else if (!pending.MatchesOriginal(updated))
            {
                _pendingDismissal = null;
            }
        }
        _party = updated;
        _views = _party.Select(HirelingView.From).ToArray();
        // Without a matched pending dismissal, losing the selected hireling closes the panel.
        if (Open && Selected is null) Close();
        if (_confirmation is not null && !IsConfirmedHireling()) CancelDismiss();
    }

    public void Show(int slot)
    {
        if (Open && Slot == slot) { Close(); return; }
        CancelDismiss();
        SelectSlot(slot);
        Open = true;
    }

    public void Close()
    {
        Open = false;
        Slot = -1;
        _pendingDismissal = null;
        CancelDismiss();
    }

    public void Page(int step)
    {
        if (!Open || !CanPage) return;
        // The double modulo keeps negative steps in range: with 3 hirelings at index 0, step -1
        // gives ((-1 % 3) + 3) % 3 = 2.
        SelectSlot(_party[((Index + step) % Count + Count) % Count].Slot);
        CancelDismiss();
    }

    private void SelectSlot(int slot)
    {
        Slot = slot;
        if (_pendingDismissal is { } pending)
        {
            var index = Index;
            // Shifts the position down when the selection comes after the removed entry, since the
            // party will be one shorter.
            _pendingDismissal = index < 0
                ? null
                : pending with { SelectionIndex = index > pending.RemovedIndex ? index - 1 : index };
        }
    }

    public void RequestDismiss() => _confirmation = Open && CanDismiss ? Selected : null;
    public void CancelDismiss() => _confirmation = null;

    public OutgoingMessage? ConfirmDismiss()
    {
        if (!Open || !IsConfirmedHireling()) return null;
        var slot = Slot;
        CancelDismiss();
        return new("hirelings/dismiss", "system.script", $"{slot}");
    }

    /// <summary>
    /// Checking slot, name and class keeps a confirmation from applying to a different hireling
    /// that now holds the slot.
    /// </summary>
    private bool IsConfirmedHireling() => CanDismiss
        && _confirmation is { } confirmed
        && Selected is { } selected
        && selected.Slot == confirmed.Slot
        && selected.Name == confirmed.Name
        && selected.Class == confirmed.Class;

    /// The authenticated reply applies the dismissal; a later stale inventory cannot erase it.
    public void DismissSucceeded(int slot)
    {
        var index = Array.FindIndex(_party, hireling => hireling.Slot == slot);
        if (!Open || index < 0) return;
        // Snapshots the current party. Removed and selection index both start at the dismissed
        // entry, and SelectSlot then adjusts the selection index.
        _pendingDismissal = new(_party, index, index);
        SelectSlot(Slot);
        CancelDismiss();
    }

    public OutgoingMessage? AutoEquip() => Open && Selected is { } hireling
        ? new("hirelings/autoEquip", "system.script", $"{hireling.Slot}")
        : null;
}
