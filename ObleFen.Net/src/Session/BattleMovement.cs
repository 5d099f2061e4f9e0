namespace ObleFen.Net.Session;

/// <summary>
/// Where a combatant can walk in one move: the cells within `moves` steps over the grid, avoiding occupied and blocked cells. Each reachable cell records how it was reached, so a path can be read back out per cell without running the search again.
/// </summary>
/// <remarks>Breadth-first search over the four-neighbour grid, since every step costs the same.</remarks>
public sealed class BattleMovement
{
    private readonly (int X, int Y) _start;
    /// <summary>
    /// Each ordinarily reached cell maps to the cell it was first reached from. The start has no
    /// entry, and that is what ends a walk back.
    /// </summary>
    private readonly Dictionary<(int X, int Y), (int X, int Y)> _parents = new();

    /// <summary>
    /// Filled in discovery order: ordinary cells by rising step count, then cells that only the
    /// trail search reaches.
    /// </summary>
    private readonly List<(int X, int Y)> _reachable = new();

    /// <summary>
    /// Routes found by the trail search, used in place of the ordinary parent chain for their cells.
    /// </summary>
    private readonly Dictionary<(int X, int Y), IReadOnlyList<(int X, int Y)>> _trailPaths = new();

    private BattleMovement((int X, int Y) start) => _start = start;

    /// <summary>The cells a move can end on.</summary>
    public IReadOnlyCollection<(int X, int Y)> Reachable => _reachable;

    /// <summary>
    /// The route to the first reachable cell from which <paramref name="canActFrom"/> holds, in the order to walk: empty if the start cell already qualifies, null if no reachable cell does.
    /// </summary>
    public IReadOnlyList<(int X, int Y)>? PathIntoRange(Func<int, int, bool> canActFrom)
    {
        // The start is never added to Reachable, so it has to be tested on its own.
        if (canActFrom(_start.X, _start.Y))
        {
            // Empty rather than null: there is nothing to walk.
            return Array.Empty<(int, int)>();
        }

        // Because of the order of Reachable, the first match is a nearest ordinary cell, and cells
        // reached only by trail are tried last.
        foreach (var cell in Reachable)
        {
            if (canActFrom(cell.X, cell.Y))
            {
                return PathTo(cell);
            }
        }

        /* No reachable cell qualifies. */
        return null;
    }

    /// <summary>Searches outward from the start cell, one step per pass, over free cells.</summary>
    /// <remarks>
    /// A footprint of <paramref name="size"/> cells square must fit entirely on free, in-bounds cells at every step. When a <paramref name="trail"/> is given, its routes are searched as well.
    /// </remarks>
    public static BattleMovement Compute((int X, int Y) start, int moves, int cols, int rows, Func<int, int, bool> blocked, IEnumerable<(int X, int Y)> occupied, BattleTrail? trail = null, int size = 1)
    {
        BattleMovement reachable = new(start);
        HashSet<(int, int)> blockedCells = occupied.ToHashSet();
        // Marking the start visited keeps it out of Reachable, even when it is listed in occupied.
        HashSet<(int X, int Y)> visited = new() { start };
        Queue<((int X, int Y) Cell, int Steps)> queue = new();
        queue.Enqueue((start, 0));
        while (queue.TryDequeue(out ((int X, int Y) Cell, int Steps) labelled))
        {
            // Cells reached on the last step stay reachable but are not expanded. With moves 2 on
            // an open grid, at most 4 + 8 = 12 cells are reached.
            if (labelled.Steps >= moves)
            {
                continue;
            }

            var (x, y) = labelled.Cell;
            /* Strictly below the budget: a move costs at least one step, so a cell reached on the last one cannot be left. */
            foreach ((int X, int Y) connected in new[] { (x, y - 1), (x + 1, y), (x, y + 1), (x - 1, y) })
            {
                /* A larger monster stands over every cell its footprint covers, so all of them must be free. */
                if (visited.Contains(connected) || !Fits(connected, size, cols, rows, (cx, cy) => blockedCells.Contains((cx, cy)) || blocked(cx, cy)))
                {
                    continue;
                }

                // Marked when found rather than when dequeued, so each cell keeps its first,
                // shortest parent and is queued only once.
                visited.Add(connected);
                reachable._parents[connected] = labelled.Cell;
                reachable._reachable.Add(connected);
                queue.Enqueue((connected, labelled.Steps + 1));
            }
        }

        if (trail != null)
        {
            reachable.AddTrailPaths(trail, moves, cols, rows, blocked, blockedCells, size);
        }

        return reachable;
    }

    /// <summary>
    /// Searches the cells along <paramref name="trail"/> that can be reached from the start.
    /// </summary>
    /// <remarks>Only runs when the start footprint touches the trail, and only steps onto anchors whose footprint touches it. The step budget is twice the move budget, plus one when <c>trail.ExtraStep</c> is set.</remarks>
    private void AddTrailPaths(BattleTrail trail, int moves, int cols, int rows, Func<int, int, bool> blocked, HashSet<(int X, int Y)> taken, int size)
    {
        HashSet<(int, int)> cells = trail.Cells.ToHashSet();
        if (!touchesTrail(_start))
        {
            return;
        }

        // Built on first use and then reused for every neighbour.
        Func<int, int, bool>? takenCheck = null;
        // Kept apart from _parents because this search also passes through cells that cannot be
        // destinations.
        Dictionary<(int, int), (int, int)> parents = new();
        HashSet<(int, int)> seen = new() { _start };
        Queue<((int X, int Y) Cell, int Steps)> queue = new();
        queue.Enqueue((_start, 0));
        // For example, moves 3 with ExtraStep gives a budget of 7 steps.
        int budget = moves * 2 + (trail.ExtraStep ? 1 : 0);
        while (queue.TryDequeue(out ((int X, int Y) Cell, int Steps) labelled))
        {
            if (labelled.Steps >= budget)
            {
                continue;
            }

            var (x, y) = labelled.Cell;
            foreach ((int X, int Y) connected in new[] { (x, y - 1), (x + 1, y), (x, y + 1), (x - 1, y) })
            {
                if (!touchesTrail(connected))
                {
                    continue;
                }

                /* Every step keeps clear of occupied cells; only cells also free of blocked cells become destinations. */
                if (!Fits(connected, size, cols, rows, takenCheck ?? (takenCheck = isTaken)) || !seen.Add(connected))
                {
                    continue;
                }

                // seen.Add above already rejects repeats, so Add never meets a duplicate key.
                parents.Add(connected, labelled.Cell);
                queue.Enqueue((connected, labelled.Steps + 1));
                if (!Fits(connected, size, cols, rows, blocked))
                {
                    continue;
                }

                List<(int X, int Y)> path = new();
                // Every chain ends at the start, because each parent was itself dequeued from this
                // search.
                for ((int X, int Y) step = connected; step != _start; step = parents[step])
                {
                    path.Add(step);
                }

                path.Reverse();
                _trailPaths[connected] = path;
                // A cell the ordinary search already found is listed only once. Its route still
                // comes from _trailPaths.
                if (!_parents.ContainsKey(connected))
                {
                    _reachable.Add(connected);
                }
            }
        }

        // Both local functions capture cells and size from this call.
        bool touchesTrail((int X, int Y) anchor) => BattleFootprint.Cells(anchor, size).Any(cell => cells.Contains(cell));
        bool isTaken(int x, int y) => taken.Contains((x, y));
    }

    /// <summary>
    /// Whether every cell of a <paramref name="size"/>-square footprint anchored at <paramref name="anchor"/> is in bounds and not blocked.
    /// </summary>
    private static bool Fits((int X, int Y) anchor, int size, int cols, int rows, Func<int, int, bool> blocked) =>
        BattleFootprint.Cells(anchor, size).All(cell => cell.Col >= 1 && cell.Col <= cols && cell.Row >= 1 && cell.Row <= rows && !blocked(cell.Col, cell.Row));

    /// <summary>
    /// The cells stepped over from where the move begins.
    /// </summary>
    public IReadOnlyList<(int X, int Y)> PathTo((int X, int Y) target)
    {
        /* A route found by the trail search takes precedence over the ordinary one. */
        if (_trailPaths.TryGetValue(target, out IReadOnlyList<(int X, int Y)>? trailPath))
        {
            return trailPath;
        }

        // The start cell has no parent entry either, so asking for it also yields an empty path.
        if (!_parents.ContainsKey(target))
        {
            /* Not reachable: nothing to walk. */
            return Array.Empty<(int, int)>();
        }

        List<(int X, int Y)> path = new();
        // The result holds the target but not the start.
        for ((int X, int Y) step = target; step != _start; step = _parents[step])
        {
            path.Add(step);
        }

        path.Reverse();
        return path;
    }
}
