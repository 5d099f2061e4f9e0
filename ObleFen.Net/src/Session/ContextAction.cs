namespace ObleFen.Net.Session;

/// <summary>The actions a right-click context menu offers.</summary>
public enum ContextAction { Whisper, Duel, Spectate, AddFriend, Block }
