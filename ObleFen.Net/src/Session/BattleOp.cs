/*
 * Turns one battle message of the form "op^data" into a typed record nested in BattleOp. Parse
 * splits at the first '^' and dispatches on the op name to a small parser. Each parser splits the
 * data on ':' or '|' and reads fields by position, so a missing or unreadable integer becomes 0
 * rather than an error. Effects and Trails payloads go to BattleEffects and BattleTrail, and the
 * listed parse exceptions become Invalid records that carry the message. An op name with no case
 * here yields Unknown with both parts kept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using ObleFen.Net.Wire;

namespace ObleFen.Net.Session;

public abstract record BattleOp
{
    /// <summary>
    /// Returns null only when the content has no '^' at all. Because only the first '^' splits,
    /// data may hold more '^' characters, which BattleStart relies on. For example, "Act^3" gives
    /// Act(3).
    /// </summary>
    public static BattleOp? Parse(string content)
    {
        var split = content.IndexOf('^');
        if (split < 0) return null;
        var op = content[..split];
        var data = content[(split + 1)..];

        // Pause is clamped to 0..10000, so "Pause^99999" gives 10000 and "Pause^x" gives 0.
        return op switch
        {
            "BattleLoad" => new Load(data),
            "Effects" => ParseEffects(data),
            "Trails" => ParseTrails(data),
            "BattleStart" => ParseStart(data),
            "Nxt" => ParseNxt(data),
            "Act" => new Act(Int(data)),
            "Dmg" => ParseDmg(data),
            "Upd" => ParseUpd(data),
            "Ded" => ParseDed(data),
            "BattleMove" => ParseMove(data),
            "Mgc" => ParseMgc(data),
            "Btc" => new Btc(data),
            "FloatNumber" => ParseFloat(data),
            "BattleAnimation" => BattleAnimationCue.Parse(data),
            "Pause" => new Pause(Math.Clamp(Int(data), 0, 10000)),
            "Txt" => new Txt(data),
            "PickupItem" => new Pickup(Int(data)),
            "Snd" => new Snd(data),
            _ => new Unknown(op, data),
        };
    }

    /// <summary>
    /// Only the exception types named in the filter become InvalidTrails, and any other exception
    /// propagates. Unlike ParseEffects, this filter also catches IndexOutOfRangeException.
    /// </summary>
    private static BattleOp ParseTrails(string data)
    {
        try { return new Trails(BattleTrail.Parse(data)); }
        catch (Exception e) when (e is JsonException or InvalidOperationException
            or KeyNotFoundException or FormatException or OverflowException or IndexOutOfRangeException)
        { return new InvalidTrails(e.Message); }
    }

    private static BattleOp ParseEffects(string data)
    {
        try { return new Effects(BattleEffects.Parse(data)); }
        catch (Exception e) when (e is JsonException or InvalidOperationException
            or KeyNotFoundException or FormatException or OverflowException)
        { return new InvalidEffects(e.Message); }
    }

    // BattleStart = revision followed by the opening Mgc cues ('/'-joined), each marked
    // as a passive opening.
    private static Start ParseStart(string data)
    {
        // With no second '^', the whole data is the revision and there are no auras. For example,
        // "r7^a|1|2/b|3|4" gives revision "r7" with two Mgc cues at (1,2) and (3,4). Empty entries
        // such as those from "//" are dropped.
        var split = data.IndexOf('^');
        if (split < 0) return new Start(data, Array.Empty<Mgc>());
        var auras = data[(split + 1)..]
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(cue => ParseMgc(cue) with { IsPassiveOpening = true })
            .ToArray();
        return new Start(data[..split], auras);
    }

    private static Nxt ParseNxt(string data)
    {
        // Fields are slot:moves:range[:revision]. The revision uses NumberStyles.None, so a sign,
        // whitespace or an absent field all give -1.
        var f = data.Split(':');
        return new Nxt(
            IntAt(f, 0), IntAt(f, 1), IntAt(f, 2),
            f.Length > 3 && long.TryParse(f[3], NumberStyles.None, CultureInfo.InvariantCulture, out var revision) ? revision : -1);
    }

    private static Dmg ParseDmg(string data)
    {
        var f = data.Split(':');
        // "Miss" in the second field forces Amount to 0, and a "DEAD" marker in the seventh field
        // is then ignored. For example, "2:Miss:0:0:1:1:DEAD" gives Dead false.
        var miss = f.Length > 1 && f[1].Equals("Miss", StringComparison.OrdinalIgnoreCase);
        var dead = !miss && f.Length > 6 && f[6].Equals("DEAD", StringComparison.OrdinalIgnoreCase);
        return new Dmg(
            IntAt(f, 0), miss ? 0 : IntAt(f, 1), IntAt(f, 2), IntAt(f, 3),
            IntAt(f, 4), IntAt(f, 5), dead, IntAt(f, 7), f.Length > 8 ? f[8] : "", ParseDamageType(f, 9)) { Miss = miss };
    }
    private static Upd ParseUpd(string data)
    {
        // The last '|' is used so the record text may itself contain '|'. For example, "a|b|4"
        // gives Upd("a|b", 4), and data with no '|' gets slot 0.
        var separator = data.LastIndexOf('|');
        return separator < 0 ? new Upd(data, 0) : new Upd(data[..separator], Int(data[(separator + 1)..]));
    }
    /// <summary>
    /// A trailing '$' marks a party wipe: "Bob$" gives Ded(0, "Bob", true). Otherwise the whole
    /// data is read as the slot.
    /// </summary>
    private static Ded ParseDed(string data) =>
        data.EndsWith('$') ? new Ded(0, data[..^1], true) : new Ded(Int(data), "", false);
    // The direction is the first character of the fourth field, 'S' when none is given.
    private static Move ParseMove(string data)
    {
        var f = data.Split(':');
        var dir = f.Length > 3 && f[3].Length > 0 ? f[3][0] : 'S';
        return new Move(IntAt(f, 0), IntAt(f, 1), IntAt(f, 2), dir);
    }
    // Trailing impact list is optional; without it Reached stays null.
    private static Mgc ParseMgc(string data)
    {
        // Fields are anim|x|y|caster|impacts. Each ';'-separated impact is
        // int:text:int:comma-list:damage-type, and missing parts default to 0, "" or empty. A
        // present but empty fifth field gives an empty array, not null.
        var f = data.Split('|');
        IReadOnlyList<SkillImpact>? reached = null;
        if (f.Length >= 5)
            reached = f[4].Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(entry =>
                {
                    var p = entry.Split(':');
                    return new SkillImpact(IntAt(p, 0), p.Length > 1 ? p[1] : "", IntAt(p, 2),
                        p.Length > 3 ? p[3].Split(',', StringSplitOptions.RemoveEmptyEntries) : Array.Empty<string>(),
                        ParseDamageType(p, 4));
                })
                .ToArray();
        return new Mgc(f.Length > 0 ? f[0] : "", IntAt(f, 1), IntAt(f, 2), IntAt(f, 3), reached);
    }
    private static FloatNumber ParseFloat(string data)
    {
        var f = data.Split('|');
        // The amount stays a raw string, and the code is the third field.
        return new FloatNumber(IntAt(f, 0), f.Length > 1 ? f[1] : "", IntAt(f, 2), ParseDamageType(f, 3));
    }
    /// <summary>
    /// Only the exact lowercase "pure" and "magic" match. Any other text, or a missing field, gives
    /// Physical.
    /// </summary>
    private static DamageType ParseDamageType(string[] fields, int index) =>
        index >= fields.Length ? DamageType.Physical : fields[index] switch
        {
            "pure" => DamageType.Pure,
            "magic" => DamageType.Magic,
            _ => DamageType.Physical,
        };

    /// <summary>
    /// Accepts only an optional leading sign in invariant culture. Whitespace, decimals, overflow
    /// or empty input give 0, and IntAt also gives 0 for an index past the end.
    /// </summary>
    private static int Int(string s) => int.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var v) ? v : 0;
    private static int IntAt(string[] f, int i) => i < f.Length ? Int(f[i]) : 0;

    public sealed record Load(string Stats) : BattleOp;
    public sealed record Roster(string Stats) : BattleOp;
    public sealed record Effects(BattleEffects Snapshot) : BattleOp;
    public sealed record Trails(IReadOnlyList<BattleTrail> Snapshot) : BattleOp;
    public sealed record InvalidTrails(string Reason) : BattleOp;
    public sealed record InvalidEffects(string Reason) : BattleOp;
    public sealed record Start(string Revision, IReadOnlyList<Mgc> Auras) : BattleOp;
    /// <summary>
    /// Revision is -1 when the message carried none or it was unreadable.
    /// </summary>
    public sealed record Nxt(int Slot, int Moves, int Range, long Revision = -1) : BattleOp;
    public sealed record ActionReply(BattleActionReply Reply) : BattleOp;
    public sealed record Superseded : BattleOp;
    public sealed record Act(int Slot) : BattleOp;
    /// <summary>
    /// Miss is an init-only property outside the positional parameters, so it is set only through
    /// an object initializer, as ParseDmg does.
    /// </summary>
    public sealed record Dmg(
        int Slot, int Amount, int FromX, int FromY, int ToX, int ToY,
        bool Dead, int TargetSlot, string Owner, DamageType DamageType = DamageType.Physical) : BattleOp
    { public bool Miss { get; init; } }
    public sealed record Upd(string Record, int Slot) : BattleOp;
    public sealed record Ded(int Slot, string Owner, bool PartyWipe) : BattleOp;
    // LocH/LocV = the entity's final position; Dir = 'S' when no direction was given.
    public sealed record Move(int Slot, int LocH, int LocV, char Dir) : BattleOp
    { public (int X, int Y)? AnimationOrigin { get; init; } }  // optional hint; outside the positional parameters so Deconstruct keeps its shape
    // Reached = the trailing ';'-separated impact list; null on lines without one.
    public sealed record Mgc(string Anim, int CellX, int CellY, int CasterSlot = 0, IReadOnlyList<SkillImpact>? Reached = null)
        : BattleOp
    { public bool IsPassiveOpening { get; init; } }  // set for the opening cues of BattleStart
    public sealed record Btc(string Aura) : BattleOp;
    public sealed record FloatNumber(int Slot, string Amount, int Code, DamageType DamageType = DamageType.Physical) : BattleOp;
    public sealed record Pause(int Milliseconds) : BattleOp;
    public sealed record Animation(BattleAnimationCue Cue) : BattleOp;
    public sealed record Txt(string Line) : BattleOp;
    public sealed record Pickup(int Slot) : BattleOp;
    public sealed record Snd(string Name) : BattleOp;
    public sealed record Unknown(string Op, string Data) : BattleOp;
}
