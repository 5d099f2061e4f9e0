namespace ObleFen.Net.Wire;

/// <summary>Everything the character-create flow's final call contributes to the boot packet.</summary>
public sealed record CharacterBoot(
    string Name,
    string Body,
    string Head,
    string MapId,
    int X,
    int Y,
    int Hp,
    int HpMax,
    int Sp,
    int SpMax,
    int Mana,
    int ManaMax);
