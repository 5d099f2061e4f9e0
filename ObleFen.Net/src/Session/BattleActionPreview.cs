namespace ObleFen.Net.Session;

/// <summary>A previewed combat action: the actor's start tile and the path it
/// walks before acting.</summary>
public sealed record BattleActionPreview((int Col, int Row) Start, IReadOnlyList<(int Col, int Row)> Path)
{
    /// <summary>The tile the action is taken from: the path's last tile, or the
    /// start when the path is empty.</summary>
    public (int Col, int Row) ActFrom => Path.Count != 0 ? Path[^1] : Start;
}
