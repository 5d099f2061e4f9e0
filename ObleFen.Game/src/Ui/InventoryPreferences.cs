using System;

namespace ObleFen.Game.Ui;

/// <summary>
/// Player preferences consumed by the inventory window. The bag row is on by default;
/// a player can still collapse it. <see cref="Changed"/> fires whenever a value changes.
/// </summary>
public sealed class InventoryPreferences
{
    internal event Action? Changed;

    public bool BagsVisible
    {
        get => _bagsVisible;
        set
        {
            // Assigning the current value returns early, so Changed fires only on a real change.
            if (_bagsVisible == value) return;
            _bagsVisible = value;
            Changed?.Invoke();
        }
    }
    /// <summary>
    /// Starts true, so the bag row shows until the player collapses it.
    /// </summary>
    private bool _bagsVisible = true;
}
