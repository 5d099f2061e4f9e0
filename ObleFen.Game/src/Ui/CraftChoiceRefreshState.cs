namespace ObleFen.Game.Ui;

/// <summary>Freshness of the crafting choices shown to the player.</summary>
internal enum CraftChoiceRefreshState { None, Current, Stale, Awaiting, Retrying }
