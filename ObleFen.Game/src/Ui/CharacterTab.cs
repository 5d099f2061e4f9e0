namespace ObleFen.Game.Ui;

/// <summary>Which page the character window shows.</summary>
public enum CharacterTab { Profile, Kills }
