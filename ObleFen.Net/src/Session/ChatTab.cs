namespace ObleFen.Net.Session;

/// <summary>The chat channels, in the order the chat panel shows their tabs.</summary>
public enum ChatTab { System, Local, Global, Guild, Battle }
