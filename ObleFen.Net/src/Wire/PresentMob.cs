// Where one live monster sits in the latest `present` frame.

namespace ObleFen.Net.Wire;

/// <summary>
/// Size, Facing and NoDance default to 1, 'S' and false when not set.
/// </summary>
public sealed record PresentMob(
    string Name, int X, int Y, int Hp, int HpMax, int Slot, bool Recruitable, bool HasBattle)
{
    // body span edge + facing octant + sprite bob-skip flag
    public int Size { get; init; } = 1;
    public char Facing { get; init; } = 'S';
    public bool NoDance { get; init; }
}
