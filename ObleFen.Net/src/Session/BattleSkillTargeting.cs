/*
 * Decides which arena cells a skill may be aimed at from a caster's cell. RangeCells scans the
 * arena and keeps the cells InRange accepts by distance and shape. CanTargetFrom adds a bounds
 * check and, for skills that need a target, HasLegalTargetAt's test for a living ally, foe or the
 * caster's own illusion. ValidCells chains the two. Cells are 1-based columns and rows, and the
 * caster's cell comes from its sprite pixels through BattleState.CellOf.
 */
using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

public static class BattleSkillTargeting
{
    public static IEnumerable<(int Col, int Row)> RangeCells(BattleState state, Combatant caster, SkillTargeting targeting)
    {
        var (casterCol, casterRow) = BattleState.CellOf(caster.X, caster.Y);
        // The radius is the larger arena side, so once CellsWithin clips it the square covers the
        // whole arena; distance limits are left to InRange.
        int radius = Math.Max(state.Cols, state.Rows);
        foreach (var (col, row) in CellsWithin(state, casterCol, casterRow, radius))
            if (InRange(state, targeting, caster, casterCol, casterRow, col, row))
                yield return (col, row);
    }

    static bool InRange(BattleState state, SkillTargeting targeting, Combatant caster, int casterCol, int casterRow, int col, int row)
    {
        // For a living size-3 body, distance is measured to its footprint cell nearest the caster,
        // so a large target is in range when any part of it is.
        if (targeting.RequiresTarget && state.LivingAt(col, row) is { } body && body.Size == 3)
        {
            var nearest = BattleFootprint.Nearest(body, casterCol, casterRow);
            col = nearest.Col;
            row = nearest.Row;
        }
        int dx = Math.Abs(col - casterCol);
        int dy = Math.Abs(row - casterRow);
        // A skill with no target only applies on the caster's own cell.
        if (!targeting.RequiresTarget) return dx == 0 && dy == 0;
        // An ally-targeting skill may be cast on the caster's own cell even when its shape
        // excludes zero distance.
        if (dx == 0 && dy == 0 && targeting.TargetAllegiance == SkillAllegiance.Ally) return true;
        // With the caster at (5,5) and Range 2, orthogonal accepts (5,7) but not (6,6), while
        // chebyshev accepts both. Orthogonal rejects the cell the caster stands on, read from its
        // pixels rather than casterCol and casterRow, and with WholeArena accepts every other
        // cell. An unknown shape accepts cells only with WholeArena.
        return targeting.RangeShape switch
        {
            "orthogonal" => col == BattleState.CellOf(caster.X, caster.Y).Col && row == BattleState.CellOf(caster.X, caster.Y).Row
                ? false
                : targeting.WholeArena || ((dx == 0 || dy == 0) && dx + dy > 0 && dx + dy <= targeting.Range),
            "chebyshev" => targeting.WholeArena || Math.Max(dx, dy) <= targeting.Range,
            _ => targeting.WholeArena
        };
    }

    public static bool CanTarget(BattleState state, Combatant caster, SkillTargeting targeting, int col, int row)
    {
        var (casterCol, casterRow) = BattleState.CellOf(caster.X, caster.Y);
        return CanTargetFrom(state, caster, targeting, casterCol, casterRow, col, row);
    }

    public static bool CanTargetFrom(BattleState state, Combatant caster, SkillTargeting targeting, int casterCol, int casterRow, int col, int row)
    {
        // Cells outside 1..Cols and 1..Rows are rejected before any distance work.
        if (col < 1 || row < 1 || col > state.Cols || row > state.Rows) return false;
        if (!InRange(state, targeting, caster, casterCol, casterRow, col, row)) return false;
        return !targeting.RequiresTarget || HasLegalTargetAt(state, caster, targeting, col, row);
    }

    public static IEnumerable<(int Col, int Row)> ValidCells(BattleState state, Combatant caster, SkillTargeting targeting)
    {
        foreach (var cell in RangeCells(state, caster, targeting))
            if (CanTarget(state, caster, targeting, cell.Col, cell.Row)) yield return cell;
    }

    /// <summary>
    /// Illusion-scoped skills need the caster's own living illusion; otherwise allegiance picks
    /// same-owner or other-owner bodies, and any other allegiance has no legal target.
    /// </summary>
    public static bool HasLegalTargetAt(BattleState state, Combatant caster, SkillTargeting targeting, int col, int row) => targeting.Scope == "illusion"
        ? state.LivingIllusionAt(col, row, caster) is not null
        : targeting.TargetAllegiance switch
        {
            SkillAllegiance.Ally   => state.HasLivingTargetAt(col, row, caster.Owner, ally: true),
            SkillAllegiance.Foe    => state.HasLivingTargetAt(col, row, caster.Owner, ally: false),
            _                      => false
        };

    /// <summary>
    /// Yields the cells within radius of (col,row), clipped to the arena, row by row.
    /// </summary>
    static IEnumerable<(int Col, int Row)> CellsWithin(BattleState state, int col, int row, int radius)
    {
        for (int y = Math.Max(1, row - radius); y <= Math.Min(state.Rows, row + radius); y++)
            for (int x = Math.Max(1, col - radius); x <= Math.Min(state.Cols, col + radius); x++)
                yield return (x, y);
    }
}
