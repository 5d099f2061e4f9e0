namespace ObleFen.Game.Ui;

/// <summary>Nine-slice sprite keys of the inventory panel's frame, rule and slots.</summary>
public static class FenceArt
{
    public const string Panel = "ui.panel";
    public const string Divider = "ui.divider";
    public const string EmptySlot = "ui.slot.empty";
    public const string SlotHighlight = "ui.slot.highlight";
}
