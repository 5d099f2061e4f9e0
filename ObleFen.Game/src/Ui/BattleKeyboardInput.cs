using ObleFen.Net.Session;
using Microsoft.Xna.Framework.Input;

namespace ObleFen.Game.Ui;

/// <summary>
/// Keyboard battle movement: arrows click the tile next to the current active,
/// so keyboard and mouse share one request. Sets the intent to the resulting
/// workflow intent when movement starts.
/// </summary>
public static class BattleKeyboardInput
{
    public static bool TryHandle(KeyTracker keys, InputMap bindings, BattleFlow flow,
        bool inputOwned, bool animationReady, out BattleClickResult? intent)
    {
        intent = null;
        // The first pressed binding wins, in west, east, north, south order, so a diagonal step is
        // impossible.
        var step = bindings.Pressed("world.move.west", keys) ? (-1, 0)
            : bindings.Pressed("world.move.east", keys) ? (1, 0)
            : bindings.Pressed("world.move.north", keys) ? (0, -1)
            : bindings.Pressed("world.move.south", keys) ? (0, 1) : (0, 0);
        if (step == (0, 0)) return false;
        // The key counts as handled even when no intent results (input owned elsewhere, target not
        // submittable, no active fighter); intent stays null then.
        if (!inputOwned && flow.CanSubmitTarget(animationReady) && flow.State.Active is { } active)
        {
            var (activeCol, activeRow) = BattleState.CellOf(active.X, active.Y);
            // This goes through the same ClickTile path as a mouse click on the neighbouring cell.
            intent = flow.ClickTile(activeCol + step.Item1, activeRow + step.Item2, false, animationReady);
        }
        return true;
    }
}
