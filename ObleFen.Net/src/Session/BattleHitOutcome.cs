namespace ObleFen.Net.Session;

/// <summary>What a battle number reports: nothing, a hit, or a miss.</summary>
public enum BattleHitOutcome { None, Hit, Miss }
