// Stand-in for the Arch ECS package (Arch.Core), which NuGet does not serve: the members the game
// uses, backed by one Dictionary<int, T> per component type instead of archetype chunks.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Arch.Core;

/// <summary>An entity handle; ids are never reused, so a stale handle matches nothing.</summary>
public readonly record struct Entity(int Id);

/// <summary>Entities that carry every component type given to <see cref="WithAll{T0}"/>.</summary>
public readonly struct QueryDescription
{
    private readonly Type[]? _all;

    public QueryDescription() => _all = [];

    private QueryDescription(Type[] all) => _all = all;

    internal Type[] All => _all ?? [];

    public QueryDescription WithAll<T0>() => new([typeof(T0)]);
    public QueryDescription WithAll<T0, T1>() => new([typeof(T0), typeof(T1)]);
    public QueryDescription WithAll<T0, T1, T2>() => new([typeof(T0), typeof(T1), typeof(T2)]);
}

public delegate void ForEach(Entity entity);
public delegate void ForEach<T0>(ref T0 t0);
public delegate void ForEach<T0, T1>(ref T0 t0, ref T1 t1);
public delegate void ForEach<T0, T1, T2>(ref T0 t0, ref T1 t1, ref T2 t2);
public delegate void ForEachWithEntity<T0>(Entity entity, ref T0 t0);
public delegate void ForEachWithEntity<T0, T1>(Entity entity, ref T0 t0, ref T1 t1);
public delegate void ForEachWithEntity<T0, T1, T2>(Entity entity, ref T0 t0, ref T1 t1, ref T2 t2);

public sealed class World
{
    private interface IStore
    {
        bool Has(int id);
        void Remove(int id);
        void Clear();
    }

    private sealed class Store<T> : IStore
    {
        public readonly Dictionary<int, T> Values = [];
        public bool Has(int id) => Values.ContainsKey(id);
        public void Remove(int id) => Values.Remove(id);
        public void Clear() => Values.Clear();
    }

    private readonly Dictionary<Type, IStore> _stores = [];
    /// <summary>Live ids in creation order.</summary>
    private readonly SortedSet<int> _alive = [];
    private int _nextId;

    private World() { }

    /// <summary>The sizing arguments tune Arch's chunks; this store has none and ignores them.</summary>
    public static World Create(int chunkSizeInBytes = 16_384, int minimumAmountOfEntitiesPerChunk = 100,
        int archetypeCapacity = 2, int entityCapacity = 64) => new();

    public static void Destroy(World world)
    {
        foreach (var store in world._stores.Values) store.Clear();
        world._alive.Clear();
    }

    public Entity Create<T0, T1>(in T0 t0, in T1 t1)
    {
        var entity = NewEntity();
        Add(entity, t0);
        Add(entity, t1);
        return entity;
    }

    public Entity Create<T0, T1, T2>(in T0 t0, in T1 t1, in T2 t2)
    {
        var entity = Create(t0, t1);
        Add(entity, t2);
        return entity;
    }

    private Entity NewEntity()
    {
        var entity = new Entity(_nextId++);
        _alive.Add(entity.Id);
        return entity;
    }

    public void Destroy(Entity entity)
    {
        if (!_alive.Remove(entity.Id)) return;
        foreach (var store in _stores.Values) store.Remove(entity.Id);
    }

    public bool Has<T>(Entity entity) => StoreOf<T>().Has(entity.Id);

    /// <summary>A reference into the store, valid until the next structural change of that type.</summary>
    public ref T Get<T>(Entity entity)
    {
        ref T value = ref CollectionsMarshal.GetValueRefOrNullRef(StoreOf<T>().Values, entity.Id);
        if (Unsafe.IsNullRef(ref value))
            throw new InvalidOperationException($"Entity {entity.Id} has no {typeof(T).Name}.");
        return ref value;
    }

    /// <summary>Overwrites components the entity already has.</summary>
    public void Set<T0>(Entity entity, in T0 t0) => Get<T0>(entity) = t0;

    public void Set<T0, T1>(Entity entity, in T0 t0, in T1 t1)
    {
        Set(entity, t0);
        Set(entity, t1);
    }

    public void Set<T0, T1, T2>(Entity entity, in T0 t0, in T1 t1, in T2 t2)
    {
        Set(entity, t0, t1);
        Set(entity, t2);
    }

    /// <summary>Adds the component, or replaces it when the entity already has one.</summary>
    public void Add<T>(Entity entity, in T component = default!)
    {
        if (!_alive.Contains(entity.Id))
            throw new InvalidOperationException($"Entity {entity.Id} is not alive.");
        StoreOf<T>().Values[entity.Id] = component;
    }

    public void Remove<T>(Entity entity) => StoreOf<T>().Remove(entity.Id);

    public int CountEntities(in QueryDescription query) => Matching(query.All).Count();

    public void Query(in QueryDescription query, ForEach forEntity)
    {
        foreach (var e in Matching(query.All)) forEntity(e);
    }

    public void Query<T0>(in QueryDescription query, ForEach<T0> forEach)
    {
        foreach (var e in Matching(query.All)) forEach(ref Get<T0>(e));
    }

    public void Query<T0, T1>(in QueryDescription query, ForEach<T0, T1> forEach)
    {
        foreach (var e in Matching(query.All)) forEach(ref Get<T0>(e), ref Get<T1>(e));
    }

    public void Query<T0, T1, T2>(in QueryDescription query, ForEach<T0, T1, T2> forEach)
    {
        foreach (var e in Matching(query.All)) forEach(ref Get<T0>(e), ref Get<T1>(e), ref Get<T2>(e));
    }

    public void Query<T0>(in QueryDescription query, ForEachWithEntity<T0> forEach)
    {
        foreach (var e in Matching(query.All)) forEach(e, ref Get<T0>(e));
    }

    public void Query<T0, T1>(in QueryDescription query, ForEachWithEntity<T0, T1> forEach)
    {
        foreach (var e in Matching(query.All)) forEach(e, ref Get<T0>(e), ref Get<T1>(e));
    }

    public void Query<T0, T1, T2>(in QueryDescription query, ForEachWithEntity<T0, T1, T2> forEach)
    {
        foreach (var e in Matching(query.All)) forEach(e, ref Get<T0>(e), ref Get<T1>(e), ref Get<T2>(e));
    }

    /// <summary>
    /// Walks a snapshot of the live ids and checks each one when reached, so a callback may
    /// create, destroy or change entities: destroyed ones are skipped, new ones wait for the next query.
    /// </summary>
    private IEnumerable<Entity> Matching(Type[] all)
    {
        foreach (int id in _alive.ToArray())
            if (_alive.Contains(id) && all.All(type => _stores.TryGetValue(type, out var store) && store.Has(id)))
                yield return new Entity(id);
    }

    private Store<T> StoreOf<T>()
    {
        if (!_stores.TryGetValue(typeof(T), out var store))
            _stores[typeof(T)] = store = new Store<T>();
        return (Store<T>)store;
    }
}
