/*
 * Immutable Lingo value wrappers for symbols, floats, points, lists and property lists, each
 * reporting its LType and some rendering a script-style text form.
 */
namespace ObleFen.Net.Lingo;

public sealed class LSymbol(string name) : LValue
{
    public string Name { get; } = name;
    public override LType Type => LType.Symbol;
    /// <summary>
    /// A symbol named foo prints as "#foo".
    /// </summary>
    public override string ToString() => "#" + Name;
}
public sealed class LFloat(double value) : LValue
{
    public double Value { get; } = value;
    public override LType Type => LType.Float;
    /// <summary>
    /// The invariant culture keeps 1.5 as "1.5" under locales that use a decimal comma.
    /// </summary>
    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
public sealed class LPoint(LValue locH, LValue locV) : LValue
{
    public LValue LocH { get; } = locH;
    public LValue LocV { get; } = locV;
    public override LType Type => LType.Point;
    /// <summary>
    /// Each coordinate renders through its own ToString, for example "point(10, 20)".
    /// </summary>
    public override string ToString() => $"point({LocH}, {LocV})";
}
public sealed class LList(System.Collections.Generic.IReadOnlyList<LValue> items) : LValue
{
    public System.Collections.Generic.IReadOnlyList<LValue> Items { get; } = items;
    public override LType Type => LType.List;
}
public sealed class LPropList(System.Collections.Generic.IReadOnlyList<System.Collections.Generic.KeyValuePair<LValue, LValue>> pairs) : LValue
{
    public System.Collections.Generic.IReadOnlyList<System.Collections.Generic.KeyValuePair<LValue, LValue>> Pairs { get; } = pairs;
    public override LType Type => LType.PropList;
    /// <summary>
    /// Linear scan returning the first pair whose key is a symbol with exactly this case-sensitive
    /// name. Non-symbol keys are skipped, a duplicate name yields the earliest value, and a missing
    /// name gives null.
    /// </summary>
    public LValue? Get(string symbolName)
    {
        foreach (var pair in Pairs) if (pair.Key is LSymbol s && s.Name == symbolName) return pair.Value;
        return null;
    }
}
