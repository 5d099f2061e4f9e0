namespace ObleFen.Game.Ui;

/// <summary>What acting on a <see cref="SystemMenuPanel"/> entry means — the Onion's
/// HomePageMainView.menu_1_function / menu_2_function.</summary>
public enum SystemMenuAction { Settings, Logout }
