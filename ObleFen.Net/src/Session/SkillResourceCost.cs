namespace ObleFen.Net.Session;

/// <summary>Display cost for the resource each skill spends.</summary>
public static class SkillResourceCost
{
    /// <summary>
    /// A null cost or any other kind, including different casing, yields an empty label.
    /// </summary>
    public static string Label(int? cost, string kind) => (cost, kind) switch
    {
        (int amount, "mana") => $"{amount} MP",
        (int amount, "stamina") => $"{amount} STA",
        _ => ""
    };
}
