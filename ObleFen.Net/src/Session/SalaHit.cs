using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

// One interactable under the cursor.
public readonly record struct SalaHit(PersonalEntity Blocker, BattleTarget? BattleTarget, int MobSize)
{
    public MapNpc? Npc { get; init; }
    public RecruitCandidate? Recruit { get; init; }
    public Bench? Bench { get; init; }
    public MapItem? MapObject { get; init; }

    // The client sees only the server name on a ground object, so routing
    // stays here rather than in interaction policy.
    public SalaObjectKind ObjectKind => MapObject is { } item
        ? SalaInteraction.ClassifyObject(item.Name)
        : SalaObjectKind.None;

    /// <summary>
    /// Only a MobSize of 3 can be clicked; otherwise this is null even when BattleTarget is set.
    /// </summary>
    public BattleTarget? ClickBattleTarget => MobSize == MobFootprint.LargeSize ? BattleTarget : null;
}
