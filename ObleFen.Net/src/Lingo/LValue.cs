using System.Globalization;

namespace ObleFen.Net.Lingo;

/// <summary>Lingo value type codes as they stand on the MUS wire (int16).</summary>
public enum LType : short
{
    Void = 0, Integer = 1, Symbol = 2, String = 3, Picture = 5, Float = 6, List = 7, Point = 8, Rect = 9,
    PropList = 10, Color = 18, Date = 19, Media = 20, Vector = 22, Transform = 23,
}

/// <summary>One Lingo value, the content of a MUS message.</summary>
public abstract class LValue
{
    public abstract LType Type { get; }
}

public sealed class LVoid : LValue
{
    public static readonly LVoid Instance = new();
    private LVoid() { }
    public override LType Type => LType.Void;
    public override string ToString() => "<Void>";
}
public sealed class LInteger(int value) : LValue
{
    public int Value { get; } = value;
    public override LType Type => LType.Integer;
    public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
}
public sealed class LString(string value) : LValue
{
    public string Value { get; } = value;
    public override LType Type => LType.String;
    public override string ToString() => "\"" + Value + "\"";
}
public sealed class LRect(LValue left, LValue top, LValue right, LValue bottom) : LValue
{
    public LValue Left { get; } = left;
    public LValue Top { get; } = top;
    public LValue Right { get; } = right;
    public LValue Bottom { get; } = bottom;
    public override LType Type => LType.Rect;
    public override string ToString() => $"rect({Left}, {Top}, {Right}, {Bottom})";
}
/// <summary>A value kept as its bytes: picture and media (length-prefixed on the wire), colour (4 bytes)
/// and date (8 bytes, opaque).</summary>
public sealed class LBytes(LType type, byte[] data) : LValue
{
    public byte[] Data { get; } = data;
    public override LType Type { get; } = type;
    public override string ToString() => $"<{Type} {Convert.ToHexString(Data)}>";
}
/// <summary>A 3-D vector (3 floats) or transform (16 floats).</summary>
public sealed class LFloats(LType type, float[] values) : LValue
{
    public float[] Values { get; } = values;
    public override LType Type { get; } = type;
    public override string ToString() =>
        $"{(Type == LType.Vector ? "vector" : "transform")}({string.Join(", ", Values.Select(v => v.ToString(CultureInfo.InvariantCulture)))})";
}
