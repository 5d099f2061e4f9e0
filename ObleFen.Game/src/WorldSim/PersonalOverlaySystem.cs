/*
 * Mirrors a snapshot of personal entities into ECS entities, one per id, compared ordinally. Each
 * Sync keeps only mobs, hirelings and blockers. It creates or overwrites their components through
 * Upsert and rebuilds any entity whose kind changed. It then destroys every tracked entity whose
 * id was absent from that snapshot.
 */
using Arch.Core;
using ObleFen.Net.Wire;

namespace ObleFen.Game.WorldSim;

/// <summary>
/// Keeps personal-overlay entities (mobs, hirelings and blockers) aligned with
/// the latest snapshot. Entities missing from the snapshot are destroyed.
/// </summary>
public sealed class PersonalOverlaySystem
{
    private World _world;
    private readonly Dictionary<string, Entity> _entities;
    /// <summary>
    /// Scratch list reused across calls: ids are collected here first because the dictionary cannot
    /// be modified while its keys are being enumerated.
    /// </summary>
    private readonly List<string> _retiredIds;

    public PersonalOverlaySystem(World world)
    {
        _world = world;
        _entities = new Dictionary<string, Entity>(StringComparer.Ordinal);
        _retiredIds = [];
    }

    public void Sync(IReadOnlyList<PersonalEntity> snapshot)
    {
        var present = new HashSet<string>(StringComparer.Ordinal);

        foreach (var entity in snapshot)
        {
            // Entities with none of the three flags are not counted as present, so one tracked
            // earlier is retired below.
            if (!entity.IsMob && !entity.IsHireling && !entity.IsBlocker)
                continue;

            present.Add(entity.Id);
            // Upsert only overwrites components, so a kind change, such as mob to hireling (which
            // carries no Facing), destroys the entity and lets Upsert create a fresh one.
            if (_entities.TryGetValue(entity.Id, out var existing) &&
                (_world.Has<GroundHirelingMarker>(existing) != entity.IsHireling ||
                 _world.Has<BlockerMarker>(existing) != entity.IsBlocker))
            {
                _world.Destroy(existing);
                _entities.Remove(entity.Id);
            }
            var position = new Position(entity.X, entity.Y);
            // When several flags are set, blocker takes precedence over hireling and hireling over
            // mob.
            if (entity.IsBlocker)
                Upsert(entity.Id, position, new BlockerMarker(entity.Name), new Facing(entity.Facing));
            else if (entity.IsHireling)
                Upsert(
                    entity.Id,
                    position,
                    new GroundHirelingMarker(entity.Name, entity.Hp, entity.HpMax));
            else
                Upsert(
                    entity.Id,
                    position,
                    new MobMarker(entity.Name, true, entity.NoDance, entity.Size),
                    new Facing(entity.Facing));
        }

        _retiredIds.Clear();
        foreach (var existingId in _entities.Keys)
            if (!present.Contains(existingId)) _retiredIds.Add(existingId);

        foreach (var retiredId in _retiredIds)
        {
            _world.Destroy(_entities[retiredId]);
            _entities.Remove(retiredId);
        }
    }

    private void Upsert<T>(string id, Position position, T marker)
    {
        // A repeated id in one snapshot reaches this branch, so the later entry's values win.
        if (_entities.TryGetValue(id, out var existing))
        {
            _world.Set(existing, position, marker);
            return;
        }

        _entities[id] = _world.Create(position, marker);
    }

    private void Upsert<T>(string id, Position position, T marker, Facing facing)
    {
        if (_entities.TryGetValue(id, out var existing))
        {
            _world.Set(existing, position, marker, facing);
            return;
        }

        _entities[id] = _world.Create(position, marker, facing);
    }
}
