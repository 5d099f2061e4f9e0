/*
 * Maps a context target to the actions it offers, and each action to a menu entry with a label.
 * Players get Whisper, Duel, AddFriend and Block, with Spectate in Duel's place while dueling.
 * Other targets and hirelings get an empty list.
 */
using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

public static class ContextMenu
{
    static readonly ContextAction[] PlayerActions =
    {
        ContextAction.Whisper, ContextAction.Duel, ContextAction.AddFriend, ContextAction.Block,
    };

    static readonly ContextAction[] DuelingPlayerActions =
    {
        ContextAction.Whisper, ContextAction.Spectate, ContextAction.AddFriend, ContextAction.Block,
    };

    /// <summary>
    /// AddFriend and Block pass false with a "Coming with Social" note, where the others pass true
    /// and null. Any action outside these five throws.
    /// </summary>
    public static ContextMenuEntry Entry(ContextAction action) => action switch
    {
        ContextAction.Whisper => new ContextMenuEntry(action, "Whisper", true, null),
        ContextAction.Duel => new ContextMenuEntry(action, "Duel", true, null),
        ContextAction.Spectate => new ContextMenuEntry(action, "Spectate", true, null),
        ContextAction.AddFriend => new ContextMenuEntry(action, "Add friend", false, "Coming with Social"),
        ContextAction.Block => new ContextMenuEntry(action, "Block", false, "Coming with Social"),
        _ => throw new ArgumentOutOfRangeException(nameof(action), action, "No menu entry for this action."),
    };

    public static IReadOnlyList<ContextAction> ForHireling(Hireling hireling)
        => Array.Empty<ContextAction>();

    /// <summary>
    /// isDueling changes the result only for Player targets.
    /// </summary>
    public static IReadOnlyList<ContextAction> For(ContextTarget target, bool isDueling = false) => target switch
    {
        ContextTarget.Player => isDueling ? DuelingPlayerActions : PlayerActions,
        _ => Array.Empty<ContextAction>(),
    };
}
