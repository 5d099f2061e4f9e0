/*
 * Converts Lingo values to and from MUS wire bytes. Encode and the recursive Write emit each
 * value's int16 type code, then its data, descending into lists, points, rects and prop lists.
 * Decode hands the span to LingoReader, whose ReadValue mirrors that layout while a single cursor
 * moves forward through Take. WriteInt32 and WriteString also write frame header fields, and the
 * reader's ReadInt32, ReadString and Rest let a frame parser read a header before decoding the
 * content that follows.
 */
using System.Buffers.Binary;
using System.Text;

namespace ObleFen.Net.Lingo;

/// <summary>Lingo values in MUS wire form: int16 type code, then the data; big-endian; strings and
/// symbols UTF-8 with an int32 length, padded to even length.</summary>
public static class LingoCodec
{
    public static byte[] Encode(LValue value)
    {
        var output = new MemoryStream();
        Write(output, value);
        return output.ToArray();
    }

    public static LValue Decode(ReadOnlySpan<byte> data) => new LingoReader(data).ReadValue();

    internal static void Write(Stream output, LValue value)
    {
        // One scratch buffer serves every fixed-size write: its first 2 bytes hold the type code,
        // 4 bytes a single float, and all 8 bytes a double.
        Span<byte> buffer = stackalloc byte[8];
        BinaryPrimitives.WriteInt16BigEndian(buffer, (short)value.Type);
        output.Write(buffer[..2]);
        // A value with no case below, such as LVoid, is written as its type code alone; ReadValue
        // likewise reads nothing more for Void.
        switch (value)
        {
            case LInteger integer:
                WriteInt32(output, integer.Value);
                break;
            case LSymbol symbol:
                WriteString(output, symbol.Name);
                break;
            case LString text:
                WriteString(output, text.Value);
                break;
            case LFloat number:
                BinaryPrimitives.WriteDoubleBigEndian(buffer, number.Value);
                output.Write(buffer);
                break;
            case LList list:
                WriteInt32(output, list.Items.Count);
                foreach (var item in list.Items) Write(output, item);
                break;
            case LPoint point:
                Write(output, point.LocH);
                Write(output, point.LocV);
                break;
            case LRect rect:
                foreach (var side in new[] { rect.Left, rect.Top, rect.Right, rect.Bottom }) Write(output, side);
                break;
            case LPropList props:
                WriteInt32(output, props.Pairs.Count);
                foreach (var pair in props.Pairs)
                {
                    Write(output, pair.Key);
                    Write(output, pair.Value);
                }
                break;
            // Picture and media carry their own length, so they get the prefix and padding. Colour
            // and date are written raw, so their Data must be exactly 4 or 8 bytes, the counts the
            // reader takes, or every later value is misread.
            case LBytes bytes when bytes.Type is LType.Picture or LType.Media:
                WriteBytes(output, bytes.Data);
                break;
            case LBytes bytes:
                output.Write(bytes.Data);
                break;
            case LFloats floats:
                foreach (var component in floats.Values)
                {
                    BinaryPrimitives.WriteSingleBigEndian(buffer, component);
                    output.Write(buffer[..4]);
                }
                break;
        }
    }

    internal static void WriteInt32(Stream output, int value)
    {
        Span<byte> buffer = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(buffer, value);
        output.Write(buffer);
    }

    internal static void WriteString(Stream output, string value) => WriteBytes(output, Encoding.UTF8.GetBytes(value));

    private static void WriteBytes(Stream output, byte[] bytes)
    {
        WriteInt32(output, bytes.Length);
        output.Write(bytes);
        // Pads odd lengths to an even size: a 5-byte string becomes the int32 5, the 5 bytes and
        // one zero byte, 10 bytes in all.
        if ((bytes.Length & 1) != 0) output.WriteByte(0);
    }
}

/// <summary>Reads MUS header fields and Lingo values from a buffer; throws InvalidDataException when the
/// data runs out or holds an unknown type.</summary>
internal ref struct LingoReader
{
    private readonly ReadOnlySpan<byte> _data;
    private int _position;

    public LingoReader(ReadOnlySpan<byte> data) => _data = data;

    /// <summary>
    /// Whatever the cursor has not consumed yet, such as a frame's content after its header fields.
    /// </summary>
    public readonly ReadOnlySpan<byte> Rest => _data[_position..];

    public int ReadInt32() => BinaryPrimitives.ReadInt32BigEndian(Take(4));

    public string ReadString() => Encoding.UTF8.GetString(ReadBytes());

    public LValue ReadValue()
    {
        // A code outside the enum still casts, reaches the default arm and throws.
        var type = (LType)BinaryPrimitives.ReadInt16BigEndian(Take(2));
        return type switch
        {
            LType.Void => LVoid.Instance,
            LType.Integer => new LInteger(ReadInt32()),
            LType.Symbol => new LSymbol(ReadString()),
            LType.String => new LString(ReadString()),
            LType.Float => new LFloat(BinaryPrimitives.ReadDoubleBigEndian(Take(8))),
            LType.List => new LList(ReadValues(ReadInt32())),
            LType.Point => new LPoint(ReadValue(), ReadValue()),
            LType.Rect => new LRect(ReadValue(), ReadValue(), ReadValue(), ReadValue()),
            LType.PropList => new LPropList(ReadPairs(ReadInt32())),
            LType.Picture or LType.Media => new LBytes(type, ReadBytes().ToArray()),
            LType.Color or LType.Date => new LBytes(type, Take(type == LType.Color ? 4 : 8).ToArray()),
            LType.Vector or LType.Transform => new LFloats(type, ReadFloats(type == LType.Vector ? 3 : 16)),
            _ => throw new InvalidDataException($"unknown Lingo type {(short)type}"),
        };
    }

    private ReadOnlySpan<byte> Take(int count)
    {
        // A negative length read off the wire is rejected here. Comparing against the remaining
        // length rather than computing _position + count avoids int overflow on huge lengths.
        if (count < 0 || count > _data.Length - _position) throw new InvalidDataException("Lingo data cut off");
        var bytes = _data.Slice(_position, count);
        _position += count;
        return bytes;
    }

    private ReadOnlySpan<byte> ReadBytes()
    {
        var length = ReadInt32();
        var bytes = Take(length);
        // Skips the pad byte after odd data: a length of 5 consumes 4 + 5 + 1 bytes.
        Take(length & 1);
        return bytes;
    }

    private List<LValue> ReadValues(int count)
    {
        var items = new List<LValue>();
        // A negative count from the wire runs no iterations and yields an empty list.
        for (var i = 0; i < count; i++) items.Add(ReadValue());
        return items;
    }

    private List<KeyValuePair<LValue, LValue>> ReadPairs(int count)
    {
        var pairs = new List<KeyValuePair<LValue, LValue>>();
        for (var i = 0; i < count; i++) pairs.Add(new(ReadValue(), ReadValue()));
        return pairs;
    }

    private float[] ReadFloats(int count)
    {
        var values = new float[count];
        for (var i = 0; i < count; i++) values[i] = BinaryPrimitives.ReadSingleBigEndian(Take(4));
        return values;
    }
}
