namespace ObleFen.Net.Wire;

/// <summary>
/// What the game says each skill level means.
/// </summary>
public sealed record HirelingSkillBand(int MinLevel, int MaxLevel, string Description);

/// <summary>
/// The equipped gear in each of the six slots.
/// </summary>
public sealed record HirelingEquip(string Weapon, string Shield, string Helm, string Armor, string Boots, string Misc)
{
    /// <summary>
    /// The item in a column (0 weapon, 1 shield, 2 helm, 3 armor, 4 boots, 5 misc), or an empty string.
    /// </summary>
    public string At(int col) => ColumnAt(col).name;

    // The item in a column and the name of the field that holds it.
    internal (string name, string field) ColumnAt(int col) => col switch
    {
        0 => (Weapon, "weapon"),
        1 => (Shield, "shield"),
        2 => (Helm, "helm"),
        3 => (Armor, "armor"),
        4 => (Boots, "boots"),
        5 => (Misc, "misc"),
        _ => ("", ""),
    };
}

/// <summary>
/// A hireling owned by the character.
/// </summary>
public sealed record Hireling(
    int Slot,
    string Class,
    string Name,
    int Level,
    int CurHp,
    int MaxHp,
    int CurSp,
    int MaxSp,
    int Exp,
    int ExpNeeded,
    int Strength,
    int Intelligence,
    int Aim,
    /// <summary>Gear and all included, what the hireling actually fights as. Null when the game did not report it.</summary>
    HirelingStats? Effective = null,
    /// <summary>Base stats. Null when not reported.</summary>
    HirelingStats? Genetics = null,
    /// <summary>Training progress. Null when not reported.</summary>
    HirelingTraining? Training = null,
    /// <summary>The hireling's skills.</summary>
    IReadOnlyList<HirelingSkillState>? Skills = null,
    /// <summary>The equipped gear in each of the six slots.</summary>
    HirelingEquip? Equip = null,
    int? Speed = null,
    int? XpRemaining = null,
    /// <summary>The level the hireling reaches when it next levels up.</summary>
    int? NextLevel = null,
    bool MaxLevel = false,
    /// <summary>The stats a class runs on and what each one is called for it.</summary>
    IReadOnlyDictionary<string, string>? StatRoles = null,
    /// <summary>The stats as the equipped gear changes them.</summary>
    HirelingStats? EquippedStats = null)
{
    /// <summary>
    /// The quest this hireling is bound to. Empty for normal hirelings.
    /// </summary>
    public string QuestKey { get; init; } = "";

    /// <summary>True when this hireling is bound to a quest.</summary>
    public bool IsQuestBound => !string.IsNullOrEmpty(QuestKey);

    /// <summary>
    /// Equipment detail keyed by the field name of the slot that holds the item.
    /// Empty until it is installed.
    /// </summary>
    public IReadOnlyDictionary<string, ItemInfo> EquipInfo { get; init; } =
        new Dictionary<string, ItemInfo>();

    /// <summary>The detail for the item in a column, or null when there is none.</summary>
    public ItemInfo? EquipmentInfoAt(int col) =>
        Equip is { } equip ? EquipInfo.GetValueOrDefault(equip.ColumnAt(col).field) : null;

    /// <summary>True when the hireling cannot level up any further.</summary>
    public bool IsMaxLevel => MaxLevel;
}
