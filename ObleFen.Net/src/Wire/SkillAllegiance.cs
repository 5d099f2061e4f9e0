namespace ObleFen.Net.Wire;

/// <summary>Whose side a skill targets.</summary>
public enum SkillAllegiance { Unknown, Ally, Foe }
