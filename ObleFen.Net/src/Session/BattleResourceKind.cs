namespace ObleFen.Net.Session;

/// <summary>The resource a battle number changes.</summary>
public enum BattleResourceKind { Damage, Health, ClassResource }
