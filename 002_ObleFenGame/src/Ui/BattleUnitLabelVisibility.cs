namespace ObleFen.Game.Ui;

/// <summary>
/// Which nameplates draw this frame: a per-slot flag set, indexed by battle slot.
/// </summary>
public readonly struct BattleUnitLabelVisibility
{
    /// <summary>
    /// Scratch-buffer headroom for per-slot bool buffers, so slots beyond the battle map's width
    /// can be indexed without overrunning.
    /// </summary>
    internal const int StackBufferSlotLimit = 256;

    /// <summary>
    /// A null array shows no names. Slot 0, negative slots and slots past the array's length always
    /// read false.
    /// </summary>
    private readonly bool[]? _names;

    private BattleUnitLabelVisibility(bool[]? names) => _names = names;

    /// <summary>True when slot's nameplate draws this frame — the caller's name-pass switch.</summary>
    public bool ShowsName(int slot) =>
        _names is not null && slot >= 1 && slot < _names.Length && _names[slot];
}
