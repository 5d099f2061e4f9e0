/*
 * Turns one colon-separated combatant record into an immutable Combatant by reading each field
 * from a fixed token position. Missing tokens read as empty text and missing or non-numeric tokens
 * read as zero. Values derived from the record, such as clamped HP, Dead, Size and IllusionSlot,
 * are computed once at parse time. Parse is ParseClassified without the flag that reports whether
 * the facing token was readable.
 */
using System.Collections.Generic;
using System.Globalization;

using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

public sealed record Combatant(
    int Slot,
    string Class,
    string Name,
    int Level,
    int CurHp,
    int MaxHp,
    int CurSp,
    int MaxSp,
    int Exp,
    int ExpNeeded,
    int Strength,
    int Aim,
    int Intelligence,
    int Defense,
    int MagicDefense,
    string Weapon,
    IReadOnlyList<string> Equip,
    string Status,
    string Owner,
    int X,
    int Y,
    string Marker,
    char Dir,
    bool Dead)
{
    /// <summary>
    /// Token position of the facing letter, which ParseClassified reports through hasFacing.
    /// </summary>
    const int FacingIndex = 26;

    public string LevelLabel => Level > 0 ? $"Lv {Level}" : "";

    public int Evasion { get; init; }

    /// Defaults to the regular-size body.
    public int Size { get; init; } = 1;

    /// 0 when not this owner's illusion; a Summon-range slot otherwise.
    public int IllusionSlot { get; init; }
    public int IllusionCooldown { get; init; }
    public bool IsGameControlledAlly { get; init; }
    /// Party-member slots (summons are owner-owned allies, not members).
    public bool IsPartyMember => BattleSlots.IsPartySlot(Slot);
    public int ReflectCooldown { get; init; }
    public bool IsMob => BattleSlots.IsMob(this);

    /// Only a computer owner presents the sized body variant from token 27.
    public static Combatant? Parse(int slot, string record) => ParseClassified(slot, record, out _);

    internal static Combatant? ParseClassified(int slot, string record, out bool hasFacing)
    {
        hasFacing = false;
        var f = record.Split(':');
        // Fewer than two tokens, or empty class and name together, mean no combatant; for example
        // ":" splits into two empty tokens and gives null.
        if (f.Length < 2 || (At(f, 0).Length == 0 && At(f, 1).Length == 0))
        {
            return null;
        }

        // MaxHp is floored at zero and CurHp is clamped into 0..MaxHp, so "5:-3" for HP 5 and max
        // -3 gives max 0, current 0 and Dead true.
        int maxHp = System.Math.Max(0, Int(f, 4));
        int curHp = System.Math.Clamp(Int(f, 3), 0, maxHp);
        // Dir takes whatever TryFacing writes, also when it returns false.
        hasFacing = SpritePresentation.TryFacing(At(f, FacingIndex), out var dir);
        // Token order is not field order: Defense is token 20, MagicDefense token 25, and Equip is
        // the five tokens 13 to 17.
        return new Combatant(
            Slot: slot,
            Class: At(f, 0),
            Name: At(f, 1),
            Level: Int(f, 2),
            CurHp: curHp,
            MaxHp: maxHp,
            CurSp: Int(f, 5),
            MaxSp: Int(f, 6),
            Exp: Int(f, 7),
            ExpNeeded: Int(f, 8),
            Strength: Int(f, 9),
            Aim: Int(f, 10),
            Intelligence: Int(f, 11),
            Defense: Int(f, 20),
            MagicDefense: Int(f, 25),
            Weapon: At(f, 12),
            Equip: [At(f, 13), At(f, 14), At(f, 15), At(f, 16), At(f, 17)],
            Status: At(f, 18),
            Owner: At(f, 19),
            X: Int(f, 21),
            Y: Int(f, 22),
            Marker: At(f, 23),
            Dir: dir,
            Dead: curHp <= 0)
        {
            Size = BattleSlots.IsComputerOwner(At(f, 19)) ? SpritePresentation.Size(At(f, 27)) : 1,
            IllusionSlot = BattleSlots.IsSummonSlot(Int(f, 28)) ? Int(f, 28) : 0,
            IllusionCooldown = System.Math.Max(0, Int(f, 29)),
            IsGameControlledAlly = BattleSlots.IsSummonSlot(slot) && At(f, 31) == "ally",
            ReflectCooldown = System.Math.Max(0, Int(f, 30)),
            Evasion = Int(f, 32),
        };
    }

    static string At(string[] f, int i) => i < f.Length ? f[i] : "";
    /// <summary>
    /// Accepts only an optional sign and digits in the invariant culture, so "+7" gives 7 while
    /// "7.0" or "" gives 0.
    /// </summary>
    static int Int(string[] f, int i) =>
        i < f.Length && int.TryParse(f[i], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var v) ? v : 0;

}
