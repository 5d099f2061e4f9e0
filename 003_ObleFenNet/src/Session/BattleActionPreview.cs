namespace ObleFen.Net.Session;

/// <summary>A previewed combat action: the actor's start tile and the path it
/// walks before acting.</summary>
public sealed record BattleActionPreview((int, int) Start, IReadOnlyList<(int, int)> Path)
{
    /// <summary>The tile the action is taken from: the path's last tile, or the
    /// start when the path is empty.</summary>
    public (int, int) ActFrom => Path.Count != 0 ? Path[^1] : Start;
}
