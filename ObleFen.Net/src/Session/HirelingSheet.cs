using System.Collections.Generic;
using System.Linq;
using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

/// <summary>
/// One row of the hireling stat block: its value plus the genetics × training
/// breakdown that produced it.
/// </summary>
public sealed record StatLine(
    string Key,
    string Label,
    string Role,
    int? Effective,
    int? Iv,
    int? Ev,
    int? EvCap,
    bool IsFixed = false);

/// <summary>
/// Builds the stat block from a tracked hireling. The wire genetics/training are
/// taken as they are, so nothing is recomputed here.
/// </summary>
public static class HirelingSheet
{
    public static IReadOnlyList<StatLine> Stats(Hireling h)
    {
        var eff = h.Effective;
        var gen = h.Genetics;
        var trn = h.Training;

        // The resource row takes its key, label and role from the class, but its value is always
        // MaxSp.
        var resourceInfo = HirelingResourceInfo.ForClass(h.Class);
        // One cap is shared by every trained stat. It is null when no training data arrived, which
        // leaves every row's EvCap null.
        var cap = trn?.StatCap;

        // Rows keep a fixed order: seven trainable stats, then the class resource, then speed. HP,
        // Strength, Intelligence and Crit fall back to the hireling's base fields when no
        // effective block arrived. Defense, Magic Defense and Evasion have no fallback and stay
        // null.
        return
        [
            Vary("hp", "HP", "health pool", eff?.Hp ?? h.MaxHp, gen?.Hp, trn?.Value.Hp, cap),
            Vary("str", "Strength", "physical damage", eff?.Strength ?? h.Strength, gen?.Strength, trn?.Value.Strength, cap),
            Vary("int", "Intelligence", "magic / holy damage", eff?.Intelligence ?? h.Intelligence, gen?.Intelligence, trn?.Value.Intelligence, cap),
            Vary("aim", "Crit", "crit chance and accuracy", eff?.Aim ?? h.Aim, gen?.Aim, trn?.Value.Aim, cap),
            Vary("def", "Defense", "physical mitigation", eff?.Defense, gen?.Defense, trn?.Value.Defense, cap),
            Vary("mdef", "Magic Defense", "magic mitigation", eff?.MagicDefense, gen?.MagicDefense, trn?.Value.MagicDefense, cap),
            Vary("eva", "Evasion", "dodge basic attacks", eff?.Evasion, gen?.Evasion, trn?.Value.Evasion, cap),

            Fixed(resourceInfo.Key, resourceInfo.Label, resourceInfo.Role, h.MaxSp),

            Fixed("speed", "Speed", "turn speed", null),
        ];
    }

    private static StatLine Vary(string key, string label, string role, int? effective,
                                 int? iv = null, int? ev = null, int? evCap = null)
        => new(key, label, role, effective, iv, ev, evCap, IsFixed: false);

    private static StatLine Fixed(string key, string label, string role, int? effective)
        => new(key, label, role, effective, null, null, null, IsFixed: true);
}
