using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

/// <summary>Raw prompt-time battle intent; BattleFlow validates it at execution time.</summary>
internal sealed record BattlePendingAction(int Col, int Row, int ActorSlot, Combatant? Target, string Skill,
    SkillTargeting Targeting);
