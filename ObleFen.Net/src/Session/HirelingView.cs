/*
 * Wraps one Hireling snapshot for display. It formats health, mana and experience text on demand,
 * and builds equipment names, skill cards and stat lines once at construction. Instances are
 * created only through From, and the built lists never change afterward, so a new snapshot needs a
 * new view.
 */
using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

/// <summary>
/// Presentation adapter for one hireling combat-sheet snapshot. Every number
/// and role label is copied from <see cref="Hireling"/>; this type merely lays
/// out the result and never reconstructs game logic.
/// </summary>
public sealed class HirelingView
{
    /// <summary>
    /// Hireling is assigned first because BuildStats and Vary read it through the property.
    /// </summary>
    private HirelingView(Hireling hireling)
    {
        Hireling = hireling;

        // Always six equipment entries (indices 0 to 5), with an empty string where equipment data
        // or an item is missing.
        Equipment = Enumerable.Range(0, 6)
            .Select(i => hireling.Equip?.At(i) ?? "")
            .ToArray();

        // Each card carries the levels left until unlock, clamped at zero: a skill unlocking at 10
        // gives 3 at level 7 and 0 at level 12. A null skill list yields no cards and zero
        // unlocked.
        Skills = (hireling.Skills ?? Array.Empty<HirelingSkillState>())
            .Select(s => new HirelingSkillCard(s, Math.Max(0, s.UnlockLevel - hireling.Level)))
            .ToArray();
        Stats = BuildStats();
        UnlockedSkills = Skills.Count(s => s.State.Unlocked);
    }

    public Hireling Hireling { get; }

    public string Health => $"{Hireling.CurHp} / {Hireling.MaxHp}";
    /// <summary>
    /// A zero maximum means the class has no mana, so text is shown instead of "0 / 0".
    /// </summary>
    public string Mana => Hireling.MaxSp == 0 ? "none for class" : $"{Hireling.CurSp} / {Hireling.MaxSp}";
    /// <summary>
    /// Shows the remaining XP only when both the remaining amount and the next level are known;
    /// otherwise a dash.
    /// </summary>
    public string Experience => Hireling.MaxLevel
        ? "max level"
        : Hireling.XpRemaining is int remaining && Hireling.NextLevel is int next
            ? $"{remaining} to LV {next}"
            : "-";

    /// <summary>Species' total EV pool for level-ups, or null before training data arrives.</summary>
    public int? EvTotal => Hireling.Training?.TotalCap;

    /// <summary>Allocated premium-EV steps, or null before training data arrives.</summary>
    public int? EvUsed => Hireling.Training is { Value: var v }
        ? v.Hp + v.Strength + v.Intelligence + v.Aim + v.Defense + v.MagicDefense + v.Evasion
        : null;
    /// <summary>
    /// At max level this returns a fixed 1/1 pair, so a progress ratio reads as full.
    /// </summary>
    public (int Current, int Needed) ExperienceProgress =>
        Hireling.MaxLevel ? (1, 1) : (Hireling.Exp, Hireling.ExpNeeded);
    public IReadOnlyList<string> Equipment { get; }
    public IReadOnlyList<HirelingSkillCard> Skills { get; }
    public int UnlockedSkills { get; }
    public IReadOnlyList<StatLine> Stats { get; }

    private IReadOnlyList<StatLine> BuildStats()
    {
        // Equipped stats take priority over effective ones. When both are null, strength,
        // intelligence, aim and HP fall back to the hireling's own fields, while defense, magic
        // defense and evasion stay null. Speed gets no IV, EV, role or cap.
        var s = Hireling.EquippedStats ?? Hireling.Effective;
        var v = Hireling.Genetics;
        var t = Hireling.Training?.Value;
        return
        [
            Vary("str", "Strength", "strength", s?.Strength ?? Hireling.Strength, v?.Strength, t?.Strength),
            Vary("def", "Defense", "defense", s?.Defense, v?.Defense, t?.Defense),
            Vary("int", "Intelligence", "intelligence", s?.Intelligence ?? Hireling.Intelligence, v?.Intelligence, t?.Intelligence),
            Vary("mdef", "Magic Def.", "magic_defense", s?.MagicDefense, v?.MagicDefense, t?.MagicDefense),
            Vary("aim", "Crit", "aim", s?.Aim ?? Hireling.Aim, v?.Aim, t?.Aim),
            Vary("eva", "Evasion", "evasion", s?.Evasion, v?.Evasion, t?.Evasion),
            Vary("hp", "Health", "hp", s?.Hp ?? Hireling.MaxHp, v?.Hp, t?.Hp),
            new StatLine("speed", "Speed", "", Hireling.Speed, null, null, null, IsFixed: true),
        ];
    }

    /// <summary>
    /// The role label is looked up by the wire key and is empty when absent; the cap is the
    /// training stat cap, or null before training data arrives.
    /// </summary>
    private StatLine Vary(string key, string label, string wireKey, int? effective, int? iv, int? ev) =>
        new(key, label, Hireling.StatRoles?.GetValueOrDefault(wireKey) ?? "", effective, iv, ev, Hireling.Training?.StatCap);

    public static HirelingView From(Hireling hireling) => new(hireling);
}
