/*
 * Keeps a set of enabled command ids apart from the fixed display order in Buttons. World enables
 * every button except Social and Guild, which IsEnabled then reports as off.
 */
namespace ObleFen.Net.Session;

/// Vocabulary for the world's bottom command bar.
public sealed class CommandBar
{
    readonly HashSet<CommandId> _enabled;

    public CommandBar(IEnumerable<CommandId> enabled)
    {
        // Copies the sequence into a set, so repeated ids collapse and later changes to the
        // caller's collection have no effect.
        _enabled = new HashSet<CommandId>(enabled);
    }

    public static CommandBar World() => new(new[]
    {
        CommandId.Inventory, CommandId.Character, CommandId.Skills, CommandId.Craft,
        CommandId.Quests, CommandId.Map, CommandId.Settings
    });

    /// Every button in display order.
    public static IReadOnlyList<CommandId> Buttons => Order;

    public bool IsEnabled(CommandId id) => _enabled.Contains(id);

    static readonly CommandId[] Order =
    {
        CommandId.Inventory, CommandId.Character, CommandId.Skills,
        CommandId.Craft, CommandId.Quests, CommandId.Map,
        CommandId.Social, CommandId.Guild, CommandId.Settings,
    };
}
