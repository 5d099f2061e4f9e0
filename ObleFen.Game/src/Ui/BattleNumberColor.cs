using ObleFen.Net.Session;
using Microsoft.Xna.Framework;

namespace ObleFen.Game.Ui;

/// <summary>
/// Renderer helpers for floating battle numbers, over the render-agnostic
/// palette decision in <see cref="BattleNumberPalette"/>.
/// </summary>
public static class BattleNumberColor
{
    public static Color For(BattleOp.FloatNumber number)
        => For(number.Code, number.DamageType);

    public static Color For(int code, DamageType damageType = DamageType.Physical)
    {
        int rgb = BattleNumberPalette.Rgb(code, damageType);
        // The packed 0xRRGGBB value is unpacked; 0x3366FF gives (0x33, 0x66, 0xFF) with full
        // alpha.
        return new Color((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
    }
}
