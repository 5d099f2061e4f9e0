namespace ObleFen.Game.Ui;

/// <summary>Item names that stand for a currency.</summary>
public static class CurrencyItems
{
    public const string GoldCoin = "Gold Coin";
}
