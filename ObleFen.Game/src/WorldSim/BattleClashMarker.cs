/*
 * Holds a clash marker's sprite, size, facing and Dances flag, each defaulted.
 */
namespace ObleFen.Game.WorldSim;

public record struct BattleClashMarker(string Sprite = "", int Size = 1, char Facing = 'S', bool Dances = false);
