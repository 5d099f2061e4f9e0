/*
 * Maps a class name to its primary resource: only the exact name Knight gets stamina, and every
 * other name, unknown ones included, gets mana.
 */
namespace ObleFen.Net.Session;

/// <summary>The primary resource owned by a Hireling class.</summary>
public sealed record HirelingResourceInfo(string Key, string Label, string Name, string Role)
{
    public static HirelingResourceInfo Stamina { get; } = new(
        "stamina", "STA", "STAMINA", "skill stamina");

    public static HirelingResourceInfo Mana { get; } = new(
        "mp", "MP", "MANA", "spell points");

    public static HirelingResourceInfo ForClass(string className) =>
        className == "Knight" ? Stamina : Mana;
}
