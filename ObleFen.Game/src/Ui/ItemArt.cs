namespace ObleFen.Game.Ui;

/// <summary>UI icons drawn for items outside the catalog's own sprites.</summary>
public static class ItemArt
{
    /// <summary>The icon's sprite key, or null when the item has none.</summary>
    public static string? UiIcon(string item) => item switch
    {
        CurrencyItems.GoldCoin => "ui.icon.currency.gold",
        _ => null,
    };
}
