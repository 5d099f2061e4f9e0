using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

/// <summary>The player's active quests and their objectives.
/// <see cref="Changed"/> fires when a push replaces the journal or the row under the cursor
/// moves; abandonment is confirmed in place, on the row the player named.</summary>
public sealed class QuestJournal
{
    /// <summary>
    /// The quest awaiting a second press, by name. Null when none is waiting.
    /// </summary>
    string? _abandonQuest;

    public IReadOnlyList<ActiveQuest> Entries { get; private set; } = [];
    public ActiveQuest? Selected { get; private set; }
    public event Action? Changed;

    public int SelectedIndex
    {
        get
        {
            // Matched by name. Returns -1 when nothing is selected or the selected quest has left
            // the journal.
            for (int i = 0; i < Entries.Count; i++)
                if (Entries[i].Name == Selected?.Name) return i;
            return -1;
        }
    }

    public bool ConfirmingAbandon => _abandonQuest is not null;

    /// <summary>A fresh journal, in the author's order. The cursor stays with its quest; a
    /// quest finished elsewhere takes the confirmation with it.</summary>
    public void Apply(IReadOnlyList<ActiveQuest> quests)
    {
        var name = Selected?.Name;
        Entries = quests;
        // The cursor follows its quest by name. Otherwise it falls to the first row, or to null
        // when the journal is empty.
        Selected = quests.FirstOrDefault(q => q.Name == name) ?? (quests.Count > 0 ? quests[0] : null);
        // A confirmation survives only while its quest is still the selected one.
        if (_abandonQuest != Selected?.Name) CancelAbandon();
        Changed?.Invoke();
    }

    public void Select(string name)
    {
        var quest = Entries.FirstOrDefault(q => q.Name == name);
        // An unknown name changes nothing and raises no event.
        if (quest is null) return;
        // Moving to another row cancels a pending abandon. Reselecting the same row keeps it.
        if (Selected?.Name != name) CancelAbandon();
        Selected = quest;
        Changed?.Invoke();
    }

    /// <summary>First press asks, on the row under the cursor.</summary>
    public void RequestAbandon() => _abandonQuest = Selected?.Name;

    public void CancelAbandon() => _abandonQuest = null;

    /// <summary>Second press sends the wire line.</summary>
    public OutgoingMessage? ConfirmAbandon()
    {
        var quest = _abandonQuest;
        // The confirmation is consumed either way, so another abandon needs a fresh first press.
        // Null is returned if the cursor has left the named quest.
        CancelAbandon();
        return quest is null || quest != Selected?.Name ? null : new OutgoingMessage("quests/abandon", "system.script", quest);
    }
}
