using System;
using Microsoft.Xna.Framework;

namespace ObleFen.Game.Ui;

/// <summary>Director palette indices mapped to display colours.</summary>
public static class DirectorColors
{
    /// <summary>Convert a palette index; unknown indices draw white.</summary>
    public static Color ToColor(int index) => index switch
    {
        255 => Color.White,
        1 => Color.LightGray,
        133 => Color.Violet,
        211 => Color.Yellow,
        _ => Color.White,
    };
}
