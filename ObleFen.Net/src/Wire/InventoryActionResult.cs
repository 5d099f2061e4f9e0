/*
 * Immutable outcome of an inventory action: action, container, success flag and message.
 */
namespace ObleFen.Net.Wire;

public sealed record InventoryActionResult(
    string Action,
    string Container,
    bool Ok,
    string Message);
