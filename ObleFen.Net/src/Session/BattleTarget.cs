/*
 * A battle target that is either a shared mob slot, built by Shared, or a personal entity, built
 * by Personal.
 */
namespace ObleFen.Net.Session;

/// <summary>Targetable roster slot discriminated by shared versus Personal ownership.</summary>
public readonly record struct BattleTarget
{
    private BattleTarget(int mobSprite, string personalId)
    {
        MobSprite = mobSprite;
        PersonalId = personalId;
    }

    public static BattleTarget Shared(int mobSprite) => new(mobSprite, "");
    public static BattleTarget Personal(string entityId) => new(0, entityId);

    public int MobSprite { get; }

    public string PersonalId { get; }

    /// <summary>
    /// Personal with an empty id reads as not personal, because only a non-empty PersonalId counts.
    /// </summary>
    public bool IsPersonal => PersonalId is { Length: > 0 };
}
