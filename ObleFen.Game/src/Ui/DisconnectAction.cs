namespace ObleFen.Game.Ui;

/// <summary>What the player chose after the connection was lost.</summary>
public enum DisconnectAction { None, Reconnect, Quit }
