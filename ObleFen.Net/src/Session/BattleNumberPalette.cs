namespace ObleFen.Net.Session;

/// <summary>Which resource a battle number stands for, and the colour it is drawn in.</summary>
public static class BattleNumberPalette
{
    /// <summary>
    /// The code of a healing number, the character 'S'.
    /// </summary>
    const int HealCode = (int)'S';

    /// <summary>
    /// Restoration numbers use 'K'. Rgb gives them the sky blue, and damageType is ignored for
    /// them.
    /// </summary>
    const int SpRestoreCode = (int)'K';

    /// <summary>
    /// Any other code, including an unknown one, counts as damage.
    /// </summary>
    public static BattleResourceKind Resource(int code) => code switch
    {
        SpRestoreCode => BattleResourceKind.ClassResource,
        HealCode => BattleResourceKind.Health,
        _ => BattleResourceKind.Damage
    };

    /// <summary>Whether <paramref name="code"/> is damage, that is neither a healing nor a restoration.</summary>
    public static bool IsDamage(int code) => Resource(code) == BattleResourceKind.Damage;

    /// <summary>
    /// Pure damage is purple (`0x9370DB`), other damage orange-red (`0xFF4500`), healing green (`0x32CD32`) and everything else sky blue (`0x87CEEB`).
    /// </summary>
    public static int Rgb(int code, DamageType damageType = DamageType.Physical) =>
        IsDamage(code) ? (damageType == DamageType.Pure ? 0x9370DB : 0xFF4500) : code == HealCode ? 0x32CD32 : 0x87CEEB;
}
