namespace ObleFen.Game.Ui;

/// <summary>
/// A combo-mode quick-slot assignment: which action id occupies which bottom-row hand key (1-based, so it
/// parses straight back into one). Persisted client-side only.
/// </summary>
/// <param name="ActionId">A production OB action id, never empty.</param>
/// <param name="Slot">The bottom-row hand key this action answers once combo mode is lit.</param>
public readonly record struct BindingSlot(string ActionId, int Slot);
