namespace ObleFen.Net.Session;

/// <summary>What occupies a battle slot.</summary>
public enum BattleSlotKind { None, Mob, Party, Summon, Aura, FieldItem, OverflowLoot }
