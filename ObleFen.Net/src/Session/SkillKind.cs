namespace ObleFen.Net.Session;

/// <summary>How a skill is activated.</summary>
public enum SkillKind { Active, Passive, Aura }
