/*
 * Plays one battle cue at a time as an entity holding a Position and a BattleAnimation. Start
 * replaces any running cue. Each Update moves the entity along a straight or arc path and removes
 * it after the flight and impact ticks. Draw shows the flight sprite before arrival and the impact
 * sprite after it.
 */
using Arch.Core;
using Arch.Core.Extensions;
using ObleFen.Net.Session;
using Microsoft.Xna.Framework;

namespace ObleFen.Game.WorldSim;

public record struct BattleAnimation(BattleAnimationCue Cue, int FlightTicks, int ImpactTicks, int Tick);

public sealed class BattleAnimationSystem(World world)
{
    private World world = world;

    const int FlightPlaceholderSize = 12; // placeholder art: a magenta square while in flight
    const int ImpactPlaceholderSize = 20; // placeholder art: a gold square on impact
    const int ArcPeakScale = 4; // 4 * t * (1 - t) peaks at 1, so an arc rises by the cue's arc height at mid-flight

    private readonly QueryDescription _animations = new QueryDescription()
        .WithAll<Position, BattleAnimation>();

    // Entities collected during a query, destroyed once it has finished.
    private readonly List<Entity> _finished = [];

    public bool IsPlaying => world.CountEntities(_animations) > 0;

    public void Start(BattleAnimationCue cue)
    {
        // Clearing first keeps at most one animation entity alive, so IsPlaying reflects only this
        // cue.
        Clear();
        world.Create(new Position(cue.StartX, cue.StartY), new BattleAnimation(
            cue,
            BattlePlaybackTiming.MillisecondsToTicks(cue.Duration),
            BattlePlaybackTiming.MillisecondsToTicks(cue.ImpactDuration),
            0));
    }

    public void Update()
    {
        world.Query(in _animations, (Entity entity, ref Position position, ref BattleAnimation animation) =>
        {
            animation.Tick++;
            var cue = animation.Cue;
            // Gives flight progress from 0 to 1; with 10 flight ticks, tick 5 gives 0.5, and later
            // ticks clamp to 1.
            var flight = System.Math.Min(1f, (float) animation.Tick / animation.FlightTicks);
            // Path can never break the flight: every sprite still arrives at the target.
            position.X = (int) System.MathF.Round(cue.StartX + (cue.EndX - cue.StartX) * flight);
            // The arc offset is zero at flight 0 and 1, so the path leaves the start and lands on
            // the end exactly; subtracting it lowers Y.
            position.Y = (int) System.MathF.Round(cue.StartY + (cue.EndY - cue.StartY) * flight
                - (cue.Path == "arc" ? ArcPeakScale * cue.ArcHeight * flight * (1 - flight) : 0));
            // After arriving, the entity holds at the target for ImpactTicks; 10 flight plus 5
            // impact ticks finishes on tick 15.
            if (animation.Tick >= animation.FlightTicks + animation.ImpactTicks)
            {
                _finished.Add(entity);
            }
        });
        DestroyFinished();
    }

    public void Draw(IWorldCanvas canvas)
    {
        world.Query(in _animations, (ref Position position, ref BattleAnimation animation) =>
        {
            // Uses the same threshold as Update, so the impact sheet appears on the tick the
            // sprite reaches the target.
            var impact = animation.Tick >= animation.FlightTicks;
            var sheet = impact ? animation.Cue.Impact : animation.Cue.Sprite;
            // An empty sheet name or a failed anchored draw falls back to a square centred on the
            // position.
            if (sheet.Length == 0 || !canvas.DrawAnchored(sheet, position.X, position.Y, Color.White))
            {
                var size = impact ? ImpactPlaceholderSize : FlightPlaceholderSize;
                canvas.FillWorldRect(new Rectangle(position.X - size / 2, position.Y - size / 2, size, size),
                    impact ? Color.Gold : Color.Magenta);
            }
        });
    }

    public void Clear()
    {
        // Reuses the finished list to destroy every animation entity, whatever its tick.
        world.Query(in _animations, (Entity entity) => _finished.Add(entity));
        DestroyFinished();
    }

    private void DestroyFinished()
    {
        foreach (var entity in _finished)
        {
            world.Destroy(entity);
        }

        _finished.Clear();
    }
}
