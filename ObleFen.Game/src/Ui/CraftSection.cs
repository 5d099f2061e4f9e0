using System.Collections.Generic;

namespace ObleFen.Game.Ui;

/// <summary>One craft category section: its unlocked/total counts and per-item rows.</summary>
public sealed record CraftSection(string Category, int Unlocked, int Total, IReadOnlyList<CraftRow> Rows);
