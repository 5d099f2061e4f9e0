/*
 * Computes which grid cells a combatant covers and which strip lies in front of a large mob. A
 * footprint is a box anchored at the cell BattleState.CellOf gives for the combatant's position.
 * The anchor is the bottom row and the centre column, so rows run from anchor-size+1 to anchor and
 * columns from anchor-size/2 to anchor+size/2. Cells lists that box, Nearest clamps a cell into
 * it, and Contains tests membership by checking whether clamping leaves the cell unchanged.
 */
namespace ObleFen.Net.Session;

public static class BattleFootprint
{
    public static IEnumerable<(int Col, int Row)> FrontalArea(Combatant combatant, int cols, int rows)
    {
        if (!combatant.IsMob || combatant.Size != 3 || combatant.Dead)
            yield break;
        var (col, row) = BattleState.CellOf(combatant.X, combatant.Y);
        // Starts from the mob's own 3x3 box and then moves it two cells past the facing side. For
        // example, anchor (5,10) facing N gives columns 4..6 and rows 6..7, and facing E gives
        // columns 7..8 and rows 8..10.
        int left = col - 1, right = col + 1, top = row - 2, bottom = row;
        switch (combatant.Dir)
        {
            case 'N': bottom = top - 1; top -= 2; break;
            case 'S': top = bottom + 1; bottom += 2; break;
            case 'E': left = right + 1; right += 2; break;
            case 'W': right = left - 1; left -= 2; break;
            // Any other direction yields no cells.
            default: yield break;
        }
        // Clipping to 1..cols and 1..rows drops cells that fall off a 1-based grid, so a mob at an
        // edge can yield fewer cells or none.
        for (int r = Math.Max(1, top); r <= Math.Min(rows, bottom); r++)
            for (int c = Math.Max(1, left); c <= Math.Min(cols, right); c++)
                yield return (c, r);
    }

    public static (int Col, int Row) Nearest(Combatant combatant, int col, int row)
    {
        var (anchorCol, anchorRow) = BattleState.CellOf(combatant.X, combatant.Y);
        int size = combatant.Size;
        // Example: size 3 with anchor (5,10) clamps cell (9,2) to (6,8), the box cell closest to
        // it.
        return (
            Math.Clamp(col, anchorCol - size / 2, anchorCol + size / 2),
            Math.Clamp(row, anchorRow - size + 1, anchorRow));
    }

    public static bool Contains(Combatant combatant, int col, int row)
    => Nearest(combatant, col, row) == (col, row);

    public static IEnumerable<(int Col, int Row)> Cells(Combatant combatant)
    => Cells(BattleState.CellOf(combatant.X, combatant.Y), combatant.Size);

    public static IEnumerable<(int Col, int Row)> Cells((int Col, int Row) anchor, int size)
    {
        for (int row = anchor.Row - size + 1; row <= anchor.Row; row++)
            for (int col = anchor.Col - size / 2; col <= anchor.Col + size / 2; col++)
                yield return (col, row);
    }
}
