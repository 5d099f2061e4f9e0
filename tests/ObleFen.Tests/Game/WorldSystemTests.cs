/*
 * Tests how peers and skill effects move in an Arch World. The Tick helper follows a scene tick:
 * it creates an entity for each new roster peer, or syncs a known one through PeerMotionSystem,
 * then advances every Walk. Two single-tile steps are walked in turn, a jump of several tiles is
 * placed at once, and a finished skill effect entity is destroyed.
 */
using Arch.Core;
using ObleFen.Game.WorldSim;
using ObleFen.Net.Session;
using ObleFen.Net.Wire;
using Xunit;

namespace ObleFen.Tests.Game;

public sealed class WorldSystemTests
{
    /// <summary>One WorldScene tick for the peers: SyncPeers, then AdvanceWalks (22-tick slide, Walk dropped on arrival).</summary>
    private static void Tick(World world, PeerRoster roster, Dictionary<string, Entity> entities)
    {
        // A new peer's entity starts where the roster places it, and its queued steps are dropped,
        // so nothing received before it existed is replayed.
        foreach (var peer in roster.Peers)
            if (entities.TryGetValue(peer.Name, out var entity)) PeerMotionSystem.Sync(world, entity, peer);
            else
            {
                entities[peer.Name] = world.Create(new Position(peer.X, peer.Y), new Facing(peer.Dir));
                peer.PendingSteps.Clear();
            }
        List<Entity> done = [];
        world.Query(new QueryDescription().WithAll<Position, Walk>(), (Entity entity, ref Position pos, ref Walk walk) =>
        {
            // Tick goes up before the clamp, so progress runs from 1 to Walk.Ticks. With integer
            // maths, going from x 48 to 80 at tick 11 of 22 gives 48 + 32 * 11 / 22 = 64.
            int progress = Math.Min(++walk.Tick, Walk.Ticks);
            pos = new(walk.FromX + (walk.ToX - walk.FromX) * progress / Walk.Ticks, walk.FromY + (walk.ToY - walk.FromY) * progress / Walk.Ticks);
            if (walk.Tick >= Walk.Ticks) done.Add(entity);
        });
        // Entities are collected during the query and lose Walk afterwards, so the world's
        // structure does not change while the query iterates.
        foreach (var entity in done) world.Remove<Walk>(entity);
    }

    [Fact]
    public void WalkingPeerReachesItsTargetTile()
    {
        var (world, roster, entities) = (World.Create(), new PeerRoster("me"), new Dictionary<string, Entity>());
        roster.Upsert("Ann", AvatarWire.BuildAvatar("b", 48, 64, "h", 'S'));
        Tick(world, roster, entities);
        roster.ApplyStep(new MoveStep("Ann", 48, 64, 80, 64));
        roster.ApplyStep(new MoveStep("Ann", 80, 64, 80, 96));
        Tick(world, roster, entities);
        // After one tick the first step, east, has set the facing.
        Assert.Equal(new Facing('E'), world.Get<Facing>(entities["Ann"]));
        // 2 * Walk.Ticks more ticks are enough to finish both walks, which take Walk.Ticks each.
        for (var tick = 0; tick < 2 * Walk.Ticks; tick++) Tick(world, roster, entities);
        Assert.Equal(new Position(80, 96), world.Get<Position>(entities["Ann"]));
        Assert.Equal(new Facing('S'), world.Get<Facing>(entities["Ann"]));
        Assert.False(world.Has<Walk>(entities["Ann"]));
    }

    [Fact]
    public void JumpOfMoreThanATileIsPlacedAtOnce()
    {
        var (world, roster, entities) = (World.Create(), new PeerRoster("me"), new Dictionary<string, Entity>());
        roster.Upsert("Ann", AvatarWire.BuildAvatar("b", 48, 64, "h", 'S'));
        Tick(world, roster, entities);
        roster.ApplyStep(new MoveStep("Ann", 48, 64, 80, 64));
        // The second step covers 128 pixels, well over one tile.
        roster.ApplyStep(new MoveStep("Ann", 80, 64, 208, 64));
        Tick(world, roster, entities);
        // One tick settles the whole queue: Ann ends at 208,64 with no Walk, even though the
        // one-tile step came first.
        Assert.Equal(new Position(208, 64), world.Get<Position>(entities["Ann"]));
        Assert.False(world.Has<Walk>(entities["Ann"]));
    }

    [Fact]
    public void FinishedSkillEffectIsDestroyed()
    {
        var world = World.Create();
        var skills = new SkillAnimationSystem(world);
        var caster = world.Create(new Position(48, 64), new BattleCombatant(1, "Spectre", "Ann", false, false), new Facing('S'));
        var swap = new ResolvedBattleEvent(new BattleOp.Mgc("Swap", 1, 2, 1), null, 1, "Ann", null, []);
        Assert.True(skills.TryStart(swap, new Dictionary<int, Entity> { [1] = caster }));
        var effects = new QueryDescription().WithAll<SkillEffect>();
        // Swap casts 4 frames of 9 ticks: the effect shows through tick 35 and is gone after tick 36.
        for (var tick = 1; tick < 4 * SkillAnimationSystem.FrameTicks; tick++) skills.Update((_, _) => { });
        Assert.Equal(1, world.CountEntities(effects));
        skills.Update((_, _) => { });
        Assert.Equal(0, world.CountEntities(effects));
        Assert.False(skills.IsPlaying);
        // Once the effect is gone the system is idle, and the caster has no body frame from it.
        Assert.Null(skills.BodyFrame(caster));
    }
}
