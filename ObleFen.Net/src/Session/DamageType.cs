namespace ObleFen.Net.Session;

/// <summary>The kind of damage a battle hit deals.</summary>
public enum DamageType { Physical, Magic, Pure }
