namespace ObleFen.Net.Session;

/// <summary>What a context menu was opened on.</summary>
public enum ContextTarget { Player, Npc }
