/*
 * Keeps one entity per drawn segment of each caster's dagger trail in step with the latest trail
 * list. Apply compares the incoming trails with the stored ones by caster slot. It redraws trails
 * whose cells changed and sets pieces of vanished trails fading. Update advances each piece's
 * tick, looping live pieces and removing faded ones. Destruction is deferred through a shared list
 * that DestroyFinished empties after each query.
 */
using Arch.Core;
using ObleFen.Net.Session;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObleFen.Game.WorldSim;

/// <summary>Fantasia's thrown-dagger Edge of Blenheim animation: three persistent locked path pieces.</summary>
public sealed class DaggerTrailSystem
{
    private const int AnimationFrames = 3;
    private const int AnimationTicks = 27; // 3 frames × 100ms = 0.3s at 90Hz
    private const int GroundCenterOffsetY = 16; // Fantasia adds 8 for sprite height, then +8 for Ground priority.
    /// <summary>
    /// Keys are direction pairs in ordinal order, as Shape builds them, so each unordered pair of
    /// neighbours appears once.
    /// </summary>
    private static readonly Dictionary<(string First, string Second), string> Shapes = new()
    {
        [("N", "S")] = "V", [("E", "W")] = "H", [("NE", "SW")] = "D1", [("NW", "SE")] = "D2",
        [("E", "N")] = "NE", [("N", "W")] = "NW", [("E", "S")] = "SE", [("S", "W")] = "SW",
        [("N", "NW")] = "N-NW", [("N", "NE")] = "N-NE", [("N", "SE")] = "N-SE", [("N", "SW")] = "N-SW", [("NW", "S")] = "S-NW", [("NE", "S")] = "S-NE", [("S", "SE")] = "S-SE", [("S", "SW")] = "S-SW",
        [("E", "NW")] = "E-NW", [("E", "NE")] = "E-NE", [("E", "SE")] = "E-SE", [("E", "SW")] = "E-SW", [("NW", "W")] = "W-NW", [("NE", "W")] = "W-NE", [("SE", "W")] = "W-SE", [("SW", "W")] = "W-SW",
        [("NE", "NW")] = "NW-NE", [("NE", "SE")] = "NE-SE", [("SE", "SW")] = "SE-SW", [("NW", "SW")] = "SW-NW",
    };
    private readonly QueryDescription _pieces;
    /// <summary>
    /// Last applied trail per caster slot; Apply compares against it to decide which trails to
    /// redraw.
    /// </summary>
    private readonly Dictionary<int, BattleTrail> _trails = [];
    /// <summary>
    /// Entities gathered during a query and destroyed afterwards by DestroyFinished, so the world
    /// is not changed structurally mid-iteration.
    /// </summary>
    private readonly List<Entity> _finished = [];
    private World world;

    public DaggerTrailSystem(World world)
    {
        this.world = world;
        _pieces = new QueryDescription().WithAll<DaggerTrailPiece>();
    }

    public void Clear()
    {
        world.Query(in _pieces, (Entity entity, ref DaggerTrailPiece _) => _finished.Add(entity));
        DestroyFinished();
        _trails.Clear();
    }

    public void Apply(IReadOnlyList<BattleTrail> trails)
    {
        // ToDictionary throws if two trails share a caster slot.
        var incoming = trails.ToDictionary(t => t.CasterSlot);
        world.Query(in _pieces, (Entity entity, ref DaggerTrailPiece piece) =>
        {
            // Fading pieces are left to Update, even if their caster reappears.
            if (piece.Fading)
                return;
            if (!incoming.TryGetValue(piece.CasterSlot, out var updated))
            {
                // A caster missing from the new list keeps its pieces but restarts them at tick 0
                // in fade mode.
                piece.Fading = true; piece.Tick = 0;
            }
            else if (!_trails[piece.CasterSlot].Cells.SequenceEqual(updated.Cells))
                _finished.Add(entity);
        });
        DestroyFinished();
        foreach (var trail in trails)
        {
            // An unchanged trail keeps its existing pieces; a changed or new one is drawn from
            // scratch, since its old pieces were just destroyed.
            if (_trails.TryGetValue(trail.CasterSlot, out var previous) &&
                previous.Cells.SequenceEqual(trail.Cells))
                continue;
            var emitted = new HashSet<(int X, int Y, string Shape)>();
            for (var i = 0; i < trail.Cells.Count; i++)
            {
                var cell = trail.Cells[i];
                var first = i > 0 ? Direction(cell, trail.Cells[i - 1]) : "";
                var second = i + 1 < trail.Cells.Count ? Direction(cell, trail.Cells[i + 1]) : "";
                var shape = Shape(first, second);
                // A single-cell trail has no neighbours and yields no shape, so it draws nothing.
                if (shape.Length == 0)
                    continue;
                // A repeated cell and shape pair produces only one entity.
                if (!emitted.Add((cell.Col, cell.Row, shape))) continue;
                var (x, y) = BattleState.PixelOf(cell.Col, cell.Row);
                world.Create(new Position(x, y + GroundCenterOffsetY), new DaggerTrailPiece(trail.CasterSlot, shape));
            }
        }
        _trails.Clear();
        foreach (var trail in trails)
            _trails.Add(trail.CasterSlot, trail);
    }

    public IReadOnlyCollection<string> AssetKeys()
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        world.Query(in _pieces, (ref DaggerTrailPiece piece) =>
        {
            for (var frame = 1; frame <= AnimationFrames; frame++)
            {
                keys.Add($"SkThrownDaggerTrail-{piece.Shape}-{frame}");
                keys.Add($"SkThrownDaggerTrailFade-{piece.Shape}-{frame}");
            }
        });
        return keys;
    }

    private static string Direction((int X, int Y) from, (int X, int Y) to) => (Math.Sign(to.X - from.X), Math.Sign(to.Y - from.Y)) switch
    {
        (0, -1) => "N", (1, -1) => "NE", (1, 0) => "E", (1, 1) => "SE",
        (0, 1) => "S", (-1, 1) => "SW", (-1, 0) => "W", (-1, -1) => "NW", _ => "",
    };

    /// <summary>
    /// An end cell, or one whose two neighbours lie in the same direction, gives End-{dir}.
    /// Otherwise the pair is sorted ordinally: previous cell to the west (W) and next to the east
    /// (E) looks up (E, W) and gives H. Pairs not in the table give an empty shape.
    /// </summary>
    private static string Shape(string first, string second) =>
        first.Length == 0 || second.Length == 0 || first == second
            ? (first.Length == 0 ? second : first) is { Length: > 0 } end ? $"End-{end}" : ""
            : Shapes.GetValueOrDefault(string.CompareOrdinal(first, second) < 0 ? (first, second) : (second, first), "");

    public void Update()
    {
        world.Query(in _pieces, (Entity entity, ref DaggerTrailPiece piece) =>
        {
            piece.Tick++;
            // Fading pieces play through once and are destroyed at tick 27; live pieces wrap so
            // the three frames loop.
            if (piece.Fading && piece.Tick >= AnimationTicks)
                _finished.Add(entity);
            else if (!piece.Fading)
                piece.Tick %= AnimationTicks;
        });
        DestroyFinished();
    }

    private void DestroyFinished()
    {
        foreach (var entity in _finished)
            world.Destroy(entity);
        _finished.Clear();
    }
}
