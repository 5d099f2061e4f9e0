namespace ObleFen.Net.Session;

/// <summary>The buttons of the world command bar.</summary>
public enum CommandId { Inventory, Character, Skills, Craft, Quests, Map, Social, Guild, Settings }
