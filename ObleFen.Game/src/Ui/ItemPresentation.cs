/*
 * Small text and color helpers for item display.
 */
using ObleFen.Net.Wire;
using Microsoft.Xna.Framework;

namespace ObleFen.Game.Ui;

public static class ItemPresentation
{
    /// <summary>
    /// Only the first character is uppercased and underscores become spaces: "move_speed" gives
    /// "Move speed".
    /// </summary>
    public static string Display(string value, string empty = "—")
    {
        if (value.Length == 0) return empty;
        var first = char.ToUpperInvariant(value[0]);
        return $"{first}{value[1..].Replace('_', ' ')}";
    }

    public static string CombinedRestoration(ConsumableEffect effect)
    {
        return FormattableString.Invariant($"HP +{effect.HpAmount} / SP +{effect.SpAmount}");
    }

    public static Color TierColor(string tier)
    {
        // Tiers other than rare, epic and legendary fall back to green.
        return tier switch
        {
            "rare" => new Color(100, 175, 230),
            "epic" => new Color(210, 100, 130),
            "legendary" => UiTheme.GoldTint,
            _ => new Color(120, 190, 130)
        };
    }
}
