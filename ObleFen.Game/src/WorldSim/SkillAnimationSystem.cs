/*
 * Plays skill visuals in the ECS world from resolved battle events, using the static catalog of
 * frame counts and asset stems. TryStart attaches a body animation to the caster and spawns cast,
 * impact, flight, number and status-overlay entities, each with a start delay. Update advances all
 * of them by one tick per call, moves flights, fires numbers through a callback and removes
 * finished ones. RemainingTicks holds the length of the longest scheduled piece, so IsPlaying
 * reports whether the sequence is still running.
 */
using Arch.Core;
using ObleFen.Net.Session;
using static ObleFen.Net.Session.BattleOp;
using System.Collections.Frozen;

namespace ObleFen.Game.WorldSim;

public record struct Position(int X, int Y);

/// <summary>
/// PeakFrame is the 1-based impact frame at which damage numbers and status overlays appear;
/// RicochetFlight makes the cast effect fly from one target to the next.
/// </summary>
public sealed record SkillAnimation(
    string Body,
    int BodyFrames,
    string Cast,
    int CastFrames,
    string Impact,
    int ImpactFrames,
    int PeakFrame,
    bool RicochetFlight = false);

public static class SkillAnimationCatalog
{
    /// <summary>
    /// Frame numbers are 1-based and body keys add a direction letter, so "Swap" yields
    /// Spectre-SkSwap-N-1 through Spectre-SkSwap-W-4 and then SkSwap-1 to SkSwap-4; entries with
    /// zero frames yield nothing, and shared stems such as SkSwap are yielded more than once.
    /// </summary>
    public static IEnumerable<string> AllFrameKeys()
    {
        foreach (var skill in Skills.Values)
        {
            foreach (var dir in "NESW")
                for (var frame = 1; frame <= skill.BodyFrames; frame++)
                    yield return $"{skill.Body}-{dir}-{frame}";
            for (var frame = 1; frame <= skill.CastFrames; frame++)
                yield return $"{skill.Cast}-{frame}";
            for (var frame = 1; frame <= skill.ImpactFrames; frame++)
                yield return $"{skill.Impact}-{frame}";
        }
        foreach (var (stem, frames) in Overlays.Values)
            for (var frame = 1; frame <= frames; frame++)
                yield return $"{stem}-{frame}";
    }

    /// <summary>Idle foot offsets keyed by class, first frame and facing.</summary>
    public static IReadOnlyDictionary<string, int> IdleFootOffsets { get; } = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["Squire-F1-N"] = 20, ["Squire-F1-E"] = 18, ["Squire-F1-S"] = 22, ["Squire-F1-W"] = 20,
        ["Priest-F1-N"] = 20, ["Priest-F1-E"] = 20, ["Priest-F1-S"] = 21, ["Priest-F1-W"] = 20,
        ["Knight-F1-N"] = 20, ["Knight-F1-E"] = 20, ["Knight-F1-S"] = 23, ["Knight-F1-W"] = 21,
        ["Spectre-F1-N"] = 22, ["Spectre-F1-E"] = 21, ["Spectre-F1-S"] = 22, ["Spectre-F1-W"] = 21,
    }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// Keyed by the Mgc operation's Anim name.
    /// </summary>
    public static IReadOnlyDictionary<string, SkillAnimation> Skills { get; } = new Dictionary<string, SkillAnimation>(StringComparer.Ordinal)
    {
        ["Thrown Dagger"] = new("Spectre-SkThrownDagger", 7, "SkThrownDaggerCast", 7, "SkThrownDaggerHit", 4, 2, true),
        ["Illusion"] = new("Spectre-SkIllusion", 7, "", 0, "", 0, 1),
        ["Swap"] = new("Spectre-SkSwap", 4, "SkSwap", 4, "", 0, 1),
        ["Illusion Explosion"] = new("", 0, "SkSwap", 4, "", 0, 1),
        ["Bandage"] = new("Squire-SkBandage", 7, "SkBandageCast", 8, "SkBandageHit", 8, 4),
        ["Brace"] = new("Squire-SkBrace", 7, "SkBraceCast", 7, "SkBraceHit", 8, 4),
        ["Lunge"] = new("Squire-SkLunge", 7, "SkLungeCast", 6, "SkLungeHit", 7, 4),
        ["Rally"] = new("Squire-SkRally", 7, "SkRallyCast", 7, "SkRallyHit", 8, 4),
        ["Holy Bolt"] = new("Priest-SkHolyBolt", 7, "SkHolyBoltCast", 7, "SkHolyBoltHit", 8, 4),
        ["Sanctity Aura"] = new("Priest-SkSanctity", 4, "SkSanctityCast", 8, "SkSanctityHit", 4, 2),
        ["Smite"] = new("Priest-SkSmite", 7, "SkSmiteCast", 8, "SkSmiteHit", 9, 5),
        ["Heal"] = new("Priest-SkHeal", 7, "SkHealCast", 8, "SkHealHit", 9, 5),
        ["Shield Bash"] = new("Knight-SkShieldBash", 7, "SkShieldBashCast", 6, "SkShieldBashHit", 7, 4),
        ["Taunt"] = new("Knight-SkTaunt", 7, "SkTauntCast", 7, "SkTauntHit", 7, 4),
        ["Cleave"] = new("Knight-SkCleave", 7, "SkCleaveCast", 7, "SkCleaveHit", 7, 4),
        ["Aegis Aura"] = new("Knight-SkAegis", 7, "SkAegisCast", 8, "SkAegisHit", 4, 2),
    }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// Keyed by status names taken from each battle target's Statuses.
    /// </summary>
    public static IReadOnlyDictionary<string, (string Stem, int Frames)> Overlays { get; } = new Dictionary<string, (string, int)>(StringComparer.Ordinal)
    {
        ["Stun"] = ("SkStun", 4),
        ["Interrupt"] = ("SkLungeInterrupt", 6),
        ["Bleed"] = ("SkCleaveBleed", 6),
    }.ToFrozenDictionary(StringComparer.Ordinal);
}

public sealed class SkillAnimationSystem
{
    /// <summary>Number of update ticks each animation frame stays visible.</summary>
    public const int FrameTicks = 9;

    private World _world;
    private readonly QueryDescription _bodies;
    private readonly QueryDescription _effects;
    private readonly QueryDescription _flights;
    private readonly QueryDescription _numbers;
    /// <summary>
    /// Shared buffer so entities are removed or destroyed only after each query finishes iterating.
    /// </summary>
    private readonly List<Entity> _finished;

    public SkillAnimationSystem(World world)
    {
        _world = world;
        _bodies = new QueryDescription().WithAll<SkillBodyAnimation>();
        _effects = new QueryDescription().WithAll<SkillEffect>();
        _flights = new QueryDescription().WithAll<Position, SkillEffect, SkillFlight>();
        _numbers = new QueryDescription().WithAll<Position, SkillNumber>();
        _finished = [];
    }

    /// <summary>
    /// Counts down once per Update; TryStart sets it to the end of the latest scheduled effect.
    /// </summary>
    public int RemainingTicks { get; private set; }
    public bool IsPlaying => RemainingTicks > 0;

    public bool TryStart(ResolvedBattleEvent resolved, IReadOnlyDictionary<int, Entity> units)
    {
        // Returns false, changing nothing, unless the operation is a catalogued Mgc skill and its
        // actor slot maps to an entity.
        if (resolved.Operation is not Mgc mgc ||
            !SkillAnimationCatalog.Skills.TryGetValue(mgc.Anim, out var skill) ||
            !units.TryGetValue(resolved.ActorSlot, out var caster)) return false;

        var facing = _world.Get<Facing>(caster).Dir;
        var combatant = _world.Get<BattleCombatant>(caster);
        // Mobs and bodiless skills get no body animation; for other casters a missing foot offset
        // is treated as a data error and throws.
        if (!combatant.IsMob && skill.BodyFrames > 0)
        {
            var assetKey = $"{combatant.Key}-F1-{facing}";
            if (!SkillAnimationCatalog.IdleFootOffsets.TryGetValue(assetKey, out var footOffset))
                throw new InvalidOperationException(
                    $"Missing idle foot offset for assetKey '{assetKey}'.");
            _world.Add(caster, new SkillBodyAnimation(
                $"{skill.Body}-{facing}",
                skill.BodyFrames,
                footOffset,
                0));
        }

        var entryCenter = _world.Get<Position>(caster);
        // This skill's cast effect is centred on the target cell rather than on the caster.
        if (mgc.Anim == "Illusion Explosion")
        {
            var (x, y) = BattleState.PixelOf(mgc.CellX, mgc.CellY);
            entryCenter = new Position(x, y);
        }
        if (skill.CastFrames > 0)
            _world.Create(entryCenter, new SkillEffect(skill.Cast, skill.CastFrames, 0));

        // Impacts wait for the longer of the body and cast animations, e.g. Bandage: max(7, 8) * 9
        // = 72 ticks; its impact then runs 8 * 9 = 72 ticks, so RemainingTicks becomes 144.
        var duration = Math.Max(skill.BodyFrames, skill.CastFrames) * FrameTicks;
        RemainingTicks = duration;
        Position? flightStart = null;
        foreach (var target in resolved.Targets)
        {
            // Slots without an entity are skipped and leave flightStart unchanged.
            if (!units.TryGetValue(target.Slot, out var entity)) continue;

            var entityCenter = _world.Get<Position>(entity);
            // The first target gets no flight; each later one gets a flight from the previous
            // target. For Thrown Dagger, the second target's flight starts at tick 63 and lasts 63
            // ticks, pushing its impact to 126.
            if (skill.RicochetFlight && flightStart is { } previous)
            {
                var flightTicks = skill.CastFrames * FrameTicks;
                _world.Create(
                    previous,
                    new SkillEffect(skill.Cast, skill.CastFrames, -duration),
                    new SkillFlight(previous, entityCenter, flightTicks));
                duration += flightTicks;
            }
            if (skill.ImpactFrames > 0)
                _world.Create(entityCenter, new SkillEffect(skill.Impact, skill.ImpactFrames, -duration));
            RemainingTicks = Math.Max(RemainingTicks, duration + skill.ImpactFrames * FrameTicks);
            // Bandage: 72 + (4 - 1) * 9 = 99, so its number and overlays start on tick 99.
            var impactDelay = duration + (skill.PeakFrame - 1) * FrameTicks;
            flightStart = entityCenter;
            if (target.HasNumber)
                _world.Create(entityCenter, new SkillNumber(target, impactDelay));
            foreach (var status in target.Statuses)
                if (SkillAnimationCatalog.Overlays.TryGetValue(status, out var overlay))
                {
                    _world.Create(entityCenter, new SkillEffect(
                        overlay.Stem,
                        overlay.Frames,
                        -impactDelay));
                    RemainingTicks = Math.Max(RemainingTicks, impactDelay + overlay.Frames * FrameTicks);
                }
        }
        return true;
    }

    /// <summary>
    /// Tick 0 to 8 maps to frame 1, 9 to 17 to frame 2, and so on; returns null once the animation
    /// has been removed.
    /// </summary>
    public string? BodyFrame(Entity caster)
        => _world.Has<SkillBodyAnimation>(caster)
            ? $"{_world.Get<SkillBodyAnimation>(caster).Prefix}-{_world.Get<SkillBodyAnimation>(caster).Tick / FrameTicks + 1}"
            : null;

    public void Update(Action<ResolvedBattleHit, Position> showNumber)
    {
        if (!IsPlaying) return;
        RemainingTicks--;

        _world.Query(in _bodies, (Entity entity, ref SkillBodyAnimation body) =>
        {
            if (++body.Tick >= body.Frames * FrameTicks) _finished.Add(entity);
        });
        // Only the component is removed; the caster entity itself remains.
        foreach (var entity in _finished) _world.Remove<SkillBodyAnimation>(entity);
        _finished.Clear();

        _world.Query(in _flights, (ref Position position, ref SkillEffect effect, ref SkillFlight flight) =>
        {
            // A delayed flight stays at its start; otherwise it moves linearly, e.g. Tick 31 of 63
            // gives progress 32/63, and the int casts truncate the coordinates.
            if (effect.Tick < 0) return;
            var progress = Math.Clamp((effect.Tick + 1) / (float)flight.Duration, 0, 1);
            position = new Position(
                (int)(flight.Start.X + (flight.End.X - flight.Start.X) * progress),
                (int)(flight.Start.Y + (flight.End.Y - flight.Start.Y) * progress));
        });
        _world.Query(in _effects, (Entity entity, ref SkillEffect effect) =>
        {
            // Effects whose last frame has elapsed are queued for destruction.
            if (++effect.Tick >= effect.Frames * FrameTicks) _finished.Add(entity);
        });
        _world.Query(in _numbers, (Entity entity, ref Position position, ref SkillNumber number) =>
        {
            // With Delay 99, the number fires on the 99th Update; a delay of 1 or less fires on
            // the first.
            if (--number.Delay > 0) return;
            showNumber(number.Impact, position);
            _finished.Add(entity);
        });
        // Finished effects and shown numbers are destroyed together after all queries.
        foreach (var entity in _finished) _world.Destroy(entity);
        _finished.Clear();
    }
}

/// <summary>One-shot body animation played on a skill's caster.</summary>
public record struct SkillBodyAnimation(string Prefix, int Frames, int FootOffset, int Tick);
