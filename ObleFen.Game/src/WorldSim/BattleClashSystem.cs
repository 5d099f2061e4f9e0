/*
 * Mirrors battle markers into Arch entities that carry a Position and a BattleClashMarker, then
 * turns those entities into depth-keyed draw callbacks that paint a looping clash animation over
 * each fighter. Sync must run before AddDrawables to keep the entities current. When any input
 * changed, it destroys every entity it created and rebuilds them from the current flow.
 * BattleRenderSystem draws and measures a combatant through one shared sprite path and falls back
 * to coloured placeholder rectangles. BattlePlaybackTiming converts milliseconds into
 * 60-per-second ticks.
 */
using Arch.Core;
using Arch.Core.Extensions;
using ObleFen.Net.Wire;
using ObleFen.Net.Session;
using Microsoft.Xna.Framework;

namespace ObleFen.Game.WorldSim;

/// <summary>Keeps one clash entity per battle marker so that drawables stay in
/// normal Position/depth order.</summary>
public sealed class BattleClashSystem
{
    /// <summary>The eight-frame looping clash cycle.</summary>
    private static readonly string[] _frames = Enumerable.Range(1, 8)
        .Select(frame => $"battle-clash-{frame}")
        .ToArray();
    public static IReadOnlyList<string> SpriteKeys => _frames;
    /// <summary>
    /// Matches every world entity that has both components, not only the ones this instance
    /// created.
    /// </summary>
    private static readonly QueryDescription _query = new QueryDescription().WithAll<Position, BattleClashMarker>();
    private World _world;
    /// <summary>
    /// Owns the entities this instance created, so the next rebuild can destroy exactly those.
    /// </summary>
    private readonly List<Entity> _entities;
    /// <summary>
    /// The marker and personal-entity lists are compared by reference, so only a new list instance
    /// triggers a rebuild; changing the same list in place does not.
    /// </summary>
    private IReadOnlyList<WorldBattleMarker> _markerSnapshot;
    /// <summary>
    /// Mobs are copied rather than referenced, because MobsUnchanged compares them item by item.
    /// </summary>
    private readonly List<PresentMob> _mobSnapshot;
    private IReadOnlyList<PersonalEntity> _personalSnapshot;

    public BattleClashSystem(World world)
    {
        _world = world;
        _entities = [];
        _mobSnapshot = [];
    }

    /// <summary>Rebuilds the clash entities whenever the battle markers, mobs or
    /// personal entities have changed.</summary>
    public void Sync(WorldFlow flow)
    {
        // Any single change rebuilds everything, so the snapshots must be refreshed before the
        // early return can succeed on the next call.
        if (ReferenceEquals(_markerSnapshot, flow.BattlePresence.Markers) &&
            MobsUnchanged(flow.Mobs) &&
            ReferenceEquals(_personalSnapshot, flow.PersonalEntities))
            return;
        _markerSnapshot = flow.BattlePresence.Markers;
        _mobSnapshot.Clear(); _mobSnapshot.AddRange(flow.Mobs);
        _personalSnapshot = flow.PersonalEntities;
        // Without this, stale clash entities would stay in the world and be drawn next to the
        // rebuilt ones.
        foreach (Entity entity in _entities) _world.Destroy(entity);
        _entities.Clear();
        foreach (WorldBattleMarker battle in flow.BattlePresence.Markers)
        {
            Position position = new(battle.X, battle.Y);
            // The default has an empty sprite, so a marker with neither Slot nor Entity draws the
            // clash at its own X/Y with no body adjustment.
            BattleClashMarker marker = new(string.Empty, 1, 'S', false);
            // Slot takes priority over Entity; if the referenced mob or personal entity is absent,
            // the marker is skipped and no entity is made.
            if (battle.Slot is { } slot)
            {
                PresentMob? mob = flow.Mobs.FirstOrDefault(mob => mob.Slot == slot);
                if (mob is null) continue;
                position = new(mob.X, mob.Y);
                // A present mob dances only while it has a battle and NoDance is off; personal
                // entities ignore any battle flag.
                marker = new(mob.Name, mob.Size, mob.Facing, mob.HasBattle && !mob.NoDance);
            }
            else if (battle.Entity is { } id)
            {
                // Only personal entities flagged IsMob can anchor a clash.
                PersonalEntity? entity = flow.PersonalEntities.FirstOrDefault(entity => entity.Id == id && entity.IsMob);
                if (entity is null) continue;
                position = new(entity.X, entity.Y);
                marker = new(entity.Name, entity.Size, entity.Facing, !entity.NoDance);
            }
            _entities.Add(_world.Create(position, marker));
        }
    }

    private bool MobsUnchanged(IReadOnlyList<PresentMob> mobs)
    {
        // A count mismatch means a change without comparing any items.
        if (_mobSnapshot.Count != mobs.Count) return false;
        for (int index = 0; index < mobs.Count; index++)
            if (_mobSnapshot[index] != mobs[index]) return false;
        return true;
    }

    public static void AddDrawables(
        World world,
        IWorldCanvas canvas,
        int animationTick,
        List<(int Depth, Action Draw)> drawables)
    {
        // Each frame shows for 6 ticks, so the cycle is 48 ticks, and negative ticks clamp to 0.
        // Tick 13 gives 13/6=2, which selects battle-clash-3; tick 50 gives 8%8=0, which selects
        // battle-clash-1.
        string frame = _frames[Math.Max(0, animationTick) / 6 % _frames.Length];
        world.Query(in _query, (ref Position position, ref BattleClashMarker marker) =>
        {
            int x = position.X;
            int top = position.Y;
            if (marker.Sprite.Length > 0)
            {
                // The body frame key is used only to look up bounds; the body itself is not drawn
                // here.
                string body = canvas.MobIdleFrame(marker.Sprite, marker.Facing, marker.Dances, animationTick);
                // Start from the mob's standing anchor.
                top = WorldMobSpriteLayout.PlaceholderBounds(x, position.Y, 1).Top;
                // Larger bodies centre the clash on the scaled body art.
                if (canvas.TryGetSpriteBounds(body, out Rectangle bodyBounds))
                {
                    // For multi-tile bodies the clash moves to the horizontal centre and top of
                    // the scaled art. For size 1 it sits at the body sprite's top offset from the
                    // feet.
                    if (marker.Size > 1)
                    {
                        Rectangle bounds = LargeMobSpriteLayout.CanvasBounds(
                            WorldMobSpriteLayout.PlaceholderBounds(x, position.Y, marker.Size), bodyBounds);
                        x = bounds.Left + bounds.Width / 2;
                        top = bounds.Top;
                    }
                    else
                    {
                        top = position.Y + bodyBounds.Top;
                    }
                }
            }
            // The depth is the unmodified ground Y, so the clash sorts with other drawables by
            // feet position even after x and top are shifted.
            drawables.Add((position.Y, () => canvas.DrawAnchored(frame, x, top, Color.White)));
        });
    }
}

/// <summary>A combatant in a fixed-tick combat frame.</summary>
public record struct BattleCombatant(int Slot, string Key, string Name, bool IsMob, bool Dead,
    int Size = 1, bool IsGameControlledAlly = false, bool IsExposed = false);

/// <summary>Converts milliseconds to playback ticks, rounding up.</summary>
internal static class BattlePlaybackTiming
{
    private const int TicksPerSecond = 60;
    private const int MillisecondsPerSecond = 1000;

    /// <summary>
    /// Ceiling division: 1 ms gives (60+999)/1000=1 tick, 1000 ms gives 60 and 0 gives 0.
    /// milliseconds*60 overflows int above roughly 35.79 million ms.
    /// </summary>
    public static int MillisecondsToTicks(int milliseconds) =>
        (milliseconds * TicksPerSecond + MillisecondsPerSecond - 1) /
        MillisecondsPerSecond;
}

/// <summary>Draws combatants onto the world canvas, falling back to placeholder
/// rectangles when no sprite is available.</summary>
public static class BattleRenderSystem
{
    public static void Draw(
        IWorldCanvas canvas,
        Position position,
        BattleCombatant combatant,
        char direction,
        int frame,
        string? bodyFrame = null,
        int footOffset = 0)
    {
        // Dead combatants get no sprite and no placeholder.
        if (combatant.Dead) return;
        int centerX = position.X;
        int x = centerX;
        int y = position.Y;
        // The gold ally bar and purple exposed bar are filled before the sprite, so the sprite
        // draws over them.
        if (combatant.IsGameControlledAlly)
            canvas.FillWorldRect(new Rectangle(x - 10, y - 1, 20, 3), Color.Gold);
        if (combatant.IsExposed)
            canvas.FillWorldRect(new Rectangle(x - 12, y, 24, 3), Color.MediumPurple);
        ResolveSprite(position, combatant, direction, frame, bodyFrame, footOffset, canvas, null);
    }

    public static Rectangle SpriteBounds(
        Position position,
        BattleCombatant combatant,
        char direction,
        int frame,
        Func<string, Rectangle?> lookup,
        string? bodyFrame = null,
        int footOffset = 0)
    {
        // Measuring passes no canvas, so ResolveSprite only looks up bounds and draws nothing.
        return combatant.Dead
            ? Rectangle.Empty
            : ResolveSprite(position, combatant, direction, frame, bodyFrame, footOffset, null, lookup);
    }

    private static Rectangle ResolveSprite(
        Position position,
        BattleCombatant combatant,
        char direction,
        int frame,
        string? bodyFrame,
        int footOffset,
        IWorldCanvas? canvas,
        Func<string, Rectangle?>? lookup)
    {
        // Only size-3 mobs use the 96x96 large layout; other sizes use the 16x24 small one.
        bool large = combatant.IsMob && combatant.Size == 3;
        Rectangle resolved = PlaceholderBounds(position, large);
        // A given bodyFrame is the only key tried, and it uses footOffset. Otherwise the code
        // tries "Key-F{frame}-{dir}", then the F1 frame, both with offset 0. An empty Key goes
        // straight to the placeholder.
        if (bodyFrame != null
            ? TryDraw(bodyFrame, footOffset, out resolved)
            : combatant.Key.Length > 0 &&
              (TryDraw($"{combatant.Key}-F{frame}-{direction}", 0, out resolved) ||
               TryDraw($"{combatant.Key}-F1-{direction}", 0, out resolved)))
        {
            return resolved;
        }
        Rectangle fallback = PlaceholderBounds(position, large);
        // In measure mode the canvas is null, so only the fallback rectangle is returned.
        canvas?.FillWorldRect(fallback, combatant.IsMob ? Color.IndianRed : Color.CornflowerBlue);
        return fallback;

        bool TryDraw(string key, int offset, out Rectangle bounds)
        {
            // A supplied lookup takes precedence over querying the canvas.
            Rectangle? sprite = lookup is not null
                ? lookup(key)
                : canvas is { } source && source.TryGetSpriteBounds(key, out Rectangle native)
                    ? native : null;
            bounds = FrameBounds(position, sprite, large, offset);
            // In measure mode, success means the sprite's bounds were found.
            if (canvas is null) return sprite.HasValue;
            // In draw mode, success is whatever the canvas draw call reports, so a failed draw
            // still falls through to the placeholder.
            return large
                ? canvas.DrawScaled(key, bounds, Color.White)
                : canvas.DrawAnchored(key, position.X, position.Y + offset, Color.White);
        }
    }

    internal static Rectangle PlaceholderBounds(Position position, bool large)
    {
        // Both boxes are centred on X. The large one runs from Y-64 to Y+32, and the small one
        // ends at Y, the feet.
        return large
            ? new Rectangle(position.X - 48, position.Y - 64, 96, 96)
            : new Rectangle(position.X - 8, position.Y - 24, 16, 24);
    }

    internal static Rectangle FrameBounds(
        Position position,
        Rectangle? sprite,
        bool large,
        int footOffset = 0)
    {
        Rectangle bounds = PlaceholderBounds(position, large);
        if (sprite is Rectangle s)
        {
            bounds = large
                ? LargeMobSpriteLayout.CanvasBounds(PlaceholderBounds(position, true), s)
                : new Rectangle(position.X + s.X, position.Y + s.Y, s.Width, s.Height);
        }
        // The foot offset shifts the sprite bounds and the placeholder alike.
        bounds.Y += footOffset;
        return bounds;
    }
}

/// <summary>A barrier tile's sprite.</summary>
public record struct BlockerMarker(string Sprite);

/// <summary>One fading-line copy owned by a single dagger cast.</summary>
public record struct DaggerTrailPiece(
    int CasterSlot,
    string Shape,
    int Tick = 0,
    bool Fading = false);
