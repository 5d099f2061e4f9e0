namespace ObleFen.Net.Session;

/// One clickable row in the game world's right-click context menu.
public sealed record ContextMenuEntry(ContextAction Action, string Label, bool Enabled, string? Tooltip = null);
