/*
 * Turns an item's stats, restore amounts, special modifiers and taught skill into label/value text
 * rows. Fields builds the full list and reuses ModifierFields, which also flags each modifier as
 * beneficial; numbers use the invariant culture.
 */
using System.Globalization;
using ObleFen.Net.Wire;

namespace ObleFen.Game.Ui;

public static class ItemEffects
{
    public static IReadOnlyList<(string Label, string Value)> Fields(ItemInfo? info)
    {
        var fields = new List<(string, string)>();
        // A null item yields an empty list rather than null.
        if (info is null) return fields;

        var stats = info.Stats;
        Add("Strength", stats.Strength);
        Add("Defense", stats.Defense);
        Add("M.Defense", stats.MagicDefense);
        Add("Intellect", stats.Intelligence);
        Add("Aim", stats.Aim);
        Add("Evasion", stats.Evasion);
        Add("HP", stats.Hp);

        if (info.Effect.IsCombinedRestore)
        {
            // The custom format signs every value, including zero: 25 gives "+25", -5 gives "-5",
            // 0 gives "+0".
            fields.Add(("HP restore", info.EffectHpAmount.ToString("+0;-0;+0", CultureInfo.InvariantCulture)));
            fields.Add(("SP restore", info.EffectSpAmount.ToString("+0;-0;+0", CultureInfo.InvariantCulture)));
        }

        foreach (var (label, value, _) in ModifierFields(info.SpecialModifiers))
            fields.Add((label, value));

        if (info.TargetSkill.Length > 0)
            fields.Add(("Teaches", info.TargetSkill));
        return fields;

        void Add(string label, int amount)
        {
            // Zero stats are left out; positive ones get a plus sign, so 3 shows as "+3" and -2 as
            // "-2".
            if (amount == 0) return;
            fields.Add((label, (amount > 0 ? "+" : "") + amount.ToString(CultureInfo.InvariantCulture)));
        }
    }

    public static IReadOnlyList<(string Effect, string Value, bool Beneficial)> ModifierFields(
        IReadOnlyList<SpecialModifier> modifiers)
    {
        var effects = new List<(string, string, bool)>();
        foreach (var modifier in modifiers)
        {
            // Zero-amount modifiers are skipped, except last_stand, where zero is shown as "1 HP".
            if (modifier.Amount == 0 && modifier.Kind != "last_stand") continue;
            var value = modifier.Amount.ToString(CultureInfo.InvariantCulture);
            var display = modifier.Kind switch
            {
                "last_stand" => ("Last Stand", modifier.Amount == 0 ? "1 HP" : $"{value}% HP"),
                "party_kill_xp_percent" => ("Party kill XP", $"{value}%"),
                "skill_cost" => ("Skill cost", OptionalPercent(-modifier.Amount)),
                "move_speed" => ("Movement", Signed(modifier, value)),
                "vampiric" => ("Lifesteal", $"{value}%"),
                "thorns" => ("Reflect", $"{value}%"),
                "opportunist" => ("Low-HP crit", OptionalPercent(modifier.Amount)),
                "attack_range" => ("Attack range", Signed(modifier, value)),
                _ => (ItemPresentation.Display(modifier.Kind, "—"), Signed(modifier, value))
            };
            // Beneficial is judged from the raw amount, not the displayed sign.
            effects.Add((display.Item1, display.Item2, modifier.Amount >= 0));
        }

        return effects;

        static string Signed(SpecialModifier modifier, string value)
        {
            return (modifier.Amount > 0 ? "+" : "") + value;
        }
    }

    internal static string OptionalPercent(int value)
    {
        // Zero gets no sign: 0 gives "0%", 5 gives "+5%".
        return value.ToString("+0;-0;0", CultureInfo.InvariantCulture) + "%";
    }
}
