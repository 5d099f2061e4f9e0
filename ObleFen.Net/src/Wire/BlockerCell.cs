namespace ObleFen.Net.Wire;

/// <summary>
///     A blocking grid cell.
/// </summary>
public sealed record BlockerCell(int Col, int Row);
