/*
 * Answers tile questions for the current map by scanning the collections on the shared WorldFlow
 * on each call: what sits on a cell, whether a cell can be walked, which mob or exit is there, and
 * whether the player stands close enough to a recruit, bench or NPC. Nothing is cached, so every
 * answer reflects the flow's lists at the moment of the call. Most lookups turn world positions
 * into tiles with WorldAnchor.TileOf and compare them to the requested column and row, while
 * benches and mobs go through their own footprint helpers and blockers compare their stored cells
 * directly.
 */
using ObleFen.Net.Wire;
using ObleFen.Net;
using ObleFen.Net.Workbench;

namespace ObleFen.Net.Session;

public sealed class SalaInteraction
{
    /// <summary>
    /// Supplies every collection and the player's position; each query reads it afresh.
    /// </summary>
    private readonly WorldFlow _flow;

    public SalaInteraction(WorldFlow flow)
    {
        _flow = flow;
    }

    // Hit-testing is an exact-cell match: each kind of thing on the map reports whether it sits on the tile.
    public SalaHit HitTest(int col, int row)
    {
        // Null whenever a blocker covers the tile, because FindMobAt defers to blockers.
        var mob = FindMobAt(col, row);
        var blocker = BlockerAt(col, row);

        // The mob size passed here is 0 when no mob covers the tile.
        return new SalaHit(
            blocker,
            mob is { } m ? m.Target : (BattleTarget?)null,
            mob?.Size ?? 0)
        {
            Npc = NpcAt(col, row),
            Recruit = RecruitAt(col, row),
            Bench = BenchAt(col, row),
            MapObject = MapObjectAt(col, row)
        };
    }

    public bool IsBlockedTile(int col, int row)
    {
        // Mobs are not part of this test, so a tile holding only a mob counts as walkable. A flow
        // with no geometry leaves geometry out of the test.
        return BlockerAt(col, row) != null
            || (_flow.Geometry?.IsBlocked(col, row) ?? false)
            || NpcAt(col, row) != null
            || RecruitAt(col, row) != null
            || BenchAt(col, row) != null
            || FurnitureAt(col, row);
    }

    public BattleTarget? BattleTargetAt(int col, int row)
    {
        var mob = FindMobAt(col, row);
        return mob is { } m ? m.Target : null;
    }

    public BattleTarget? ClickBattleTargetAt(int col, int row) => HitTest(col, row).ClickBattleTarget;

    /// <summary>
    /// Entity cells are stored one above the queried coordinates, so a cell at (5,3) matches col 4,
    /// row 2. The first blocker in list order is returned.
    /// </summary>
    public PersonalEntity? BlockerAt(int col, int row)
    {
        foreach (var entity in _flow.PersonalEntities)
        {
            if (!entity.IsBlocker) continue;
            foreach (var cell in entity.Cells)
                if (cell.Col - 1 == col && cell.Row - 1 == row) return entity;
        }
        return null;
    }

    private (BattleTarget Target, int Size)? FindMobAt(int col, int row)
    {
        // A blocker wins every overlap: whatever draws over a mob on a shared anchor is what the
        // player sees and clicks.
        if (BlockerAt(col, row) != null) return null;

        // Personal mobs are checked before shared ones, so when both cover the tile the personal
        // target is returned.
        foreach (var mob in _flow.PersonalEntities)
        {
            if (!mob.IsMob) continue;
            // Whether the tile counts is decided by MobFootprint from the mob's position and size,
            // not by the anchor tile alone.
            if (MobFootprint.Contains(mob.X, mob.Y, mob.Size, col, row))
                return (BattleTarget.Personal(mob.Id), mob.Size);
        }

        foreach (var mob in _flow.Mobs)
        {
            if (MobFootprint.Contains(mob.X, mob.Y, mob.Size, col, row))
                return (BattleTarget.Shared(mob.Slot), mob.Size);
        }

        return null;
    }

    private MapNpc? NpcAt(int col, int row)
    {
        foreach (var npc in _flow.MapNpcs)
        {
            var (ax, ay) = WorldAnchor.TileOf(npc.X, npc.Y);
            if (ax == col && ay == row) return npc;
        }
        return null;
    }

    private RecruitCandidate? RecruitAt(int col, int row)
    {
        foreach (var candidate in _flow.RecruitCandidates)
        {
            var (ax, ay) = WorldAnchor.TileOf(candidate.X, candidate.Y);
            if (ax == col && ay == row) return candidate;
        }
        return null;
    }

    public Bench? BenchAt(int col, int row)
    {
        foreach (var bench in _flow.Benches)
            foreach (var (cc, cr) in BenchFootprint.Cells(bench))
                if (cc == col && cr == row) return bench;
        return null;
    }

    private MapItem? MapObjectAt(int col, int row)
    {
        foreach (var item in _flow.MapObjects)
        {
            var (ax, ay) = WorldAnchor.TileOf(item.X, item.Y);
            if (ax != col || ay != row) continue;
            // A spawn marker on the tile is skipped rather than ending the search, so a later
            // object on the same tile can still be returned.
            if (ClassifyObject(item.Name) == SalaObjectKind.SpawnMarker) continue;
            return item;
        }
        return null;
    }

    // A map object's name selects its behavior: a numeric name is a spawn marker and never
    // clickable; exit markers, "sign", "mailbox" and "adventurebook" pick their own kinds.
    public static SalaObjectKind ClassifyObject(string name)
    {
        // Substring, not prefix.
        if (name.Length > 0 && name.All(char.IsDigit)) return SalaObjectKind.SpawnMarker;
        // Exit markers are tested before sign, mailbox and adventurebook, so a name such as "exit
        // sign" classifies as Exit. An empty name is not a spawn marker and ends as MapObject.
        foreach (var marker in ExitMarkers)
            if (name.Contains(marker, StringComparison.OrdinalIgnoreCase)) return SalaObjectKind.Exit;
        if (name.Contains("sign", StringComparison.OrdinalIgnoreCase)) return SalaObjectKind.Sign;
        if (name.Contains("mailbox", StringComparison.OrdinalIgnoreCase)) return SalaObjectKind.Mailbox;
        if (name.Contains("adventurebook", StringComparison.OrdinalIgnoreCase))
            return SalaObjectKind.AdventureBook;
        return SalaObjectKind.MapObject;
    }

    private static readonly string[] ExitMarkers =
        { "exit", "hidden stairs", "hidden door", "hidden slammer", "house", "visible stairs", "visible door", "visible slammer", "portal" };

    /// <summary>
    /// Only exits are considered, so an exit is found even when another object earlier in the list
    /// shares its tile.
    /// </summary>
    public MapItem? ExitAt(int col, int row)
    {
        foreach (var item in _flow.MapObjects)
        {
            var (ax, ay) = WorldAnchor.TileOf(item.X, item.Y);
            if (ax == col && ay == row && ClassifyObject(item.Name) == SalaObjectKind.Exit)
                return item;
        }
        return null;
    }

    // A map object blocks walking when its name is one of the blocking furniture names.
    private bool FurnitureAt(int col, int row)
    {
        foreach (var item in _flow.MapObjects)
        {
            if (!BlockingFurniture.IsBlocking(item.Name)) continue;
            var (ax, ay) = WorldAnchor.TileOf(item.X, item.Y);
            if (ax == col && ay == row) return true;
        }
        return false;
    }

    // Reach is Chebyshev distance, so a diagonal tile counts as 1.
    public bool IsWithinRecruitRange(RecruitCandidate candidate) => WithinTiles(candidate.X, candidate.Y, 2);
    public bool IsWithinBenchRange(Bench bench) => WithinTiles(bench.X, bench.Y, 2);
    /// <summary>
    /// NPC services reach one tile farther than recruits and benches.
    /// </summary>
    public bool IsWithinServiceRange(MapNpc npc) => WithinTiles(npc.X, npc.Y, 3);

    public bool AtAnvil
    {
        get
        {
            // True as soon as any enhancement bench lies within bench range.
            foreach (var bench in _flow.Benches)
                if (bench.IsEnhancement && IsWithinBenchRange(bench)) return true;
            return false;
        }
    }

    /// <summary>
    /// Both positions go through WorldAnchor.TileOf before comparing. Example: self on tile (10,10)
    /// and a bench on tile (12,11) gives dx 2 and dy 1, so the maximum 2 is within the bench reach
    /// of 2.
    /// </summary>
    private bool WithinTiles(int x, int y, int reach)
    {
        var (sx, sy) = WorldAnchor.TileOf(_flow.SelfX, _flow.SelfY);
        var (tx, ty) = WorldAnchor.TileOf(x, y);
        var dx = Math.Abs(sx - tx);
        var dy = Math.Abs(sy - ty);
        return Math.Max(dx, dy) <= reach;
    }
}
