/*
 * Finds the non-player figure under the pointer and draws its name above its sprite. Update first
 * checks personal entities flagged as mobs, then world mobs, and keeps the first hit. Draw shows
 * the name only when its frame number matches the one passed to Update. A figure larger than one
 * tile is hit-tested against a square footprint, and a single-tile figure against WorldHover's
 * figure rectangle.
 */
using Microsoft.Xna.Framework;
using ObleFen.Net.Session;
using ObleFen.Net.Wire;
using ObleFen.Game.WorldSim;

namespace ObleFen.Game.Ui;

/// <summary>
/// Hover name tip for non-player figures.
/// </summary>
public sealed class MobHover
{
    private const int TileSize = 32;

    private PresentMob? _mob;
    private int _frame = -1;

    public void Update(WorldFlow flow, PointerTracker pointer, int frame)
    {
        _frame = frame;
        _mob = null;
        foreach (var entity in flow.PersonalEntities)
        {
            if (entity.IsMob && Contains(entity.X, entity.Y, entity.Size, pointer))
            {
                // A personal entity is copied into a PresentMob so Draw handles both sources the
                // same way.
                _mob = new PresentMob(entity.Name, entity.X, entity.Y, entity.Hp, entity.HpMax, 0, false, true)
                {
                    Size = entity.Size,
                    Facing = entity.Facing,
                    NoDance = entity.NoDance
                };
                return;
            }
        }
        foreach (var mob in flow.Mobs)
            if (Contains(mob.X, mob.Y, mob.Size, pointer))
            {
                _mob = mob;
                return;
            }
    }

    public void Draw(IWorldCanvas canvas, int frame)
    {
        if (_frame != frame || _mob is not { } mob)
            return;
        var source = canvas.MobIdleFrame(mob.Name, mob.Facing, mob.HasBattle && !mob.NoDance, frame);
        // A fixed 16×20 box above the anchor is used when sprite bounds cannot be found.
        var sprite = canvas.TryGetSpriteBounds(source, out var parsed) ? parsed : new Rectangle(-8, -20, 16, 20);
        var top = mob.Size > 1
            ? LargeMobSpriteLayout.CanvasBounds(Footprint(mob.X, mob.Y, mob.Size), sprite).Top
            : mob.Y + sprite.Top;
        canvas.TextCentered(mob.Name, mob.X, top - 16, Color.White);
    }

    private static bool Contains(int x, int y, int size, PointerTracker pointer)
    {
        var bounds = size > 1 ? Footprint(x, y, size) : WorldHover.FigureRect(x, y);
        return bounds.Contains(pointer.X, pointer.Y);
    }

    private static Rectangle Footprint(int x, int y, int size)
        => new(x - size * TileSize / 2, y - (size - 1) * TileSize, size * TileSize, size * TileSize);
}
