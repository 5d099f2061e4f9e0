using System.Buffers.Binary;
using ObleFen.Net.Crypto;
using ObleFen.Net.Lingo;

namespace ObleFen.Net.Protocol;

/// <summary>MUS frame: 0x72 0x00, int32 size of the rest, int32 error code, int32 time stamp, subject,
/// sender, int32 recipient count + recipients, one Lingo value; big-endian. Only the content bytes of a
/// "Logon" are encrypted, with a fresh keystream.</summary>
public static class MusFrame
{
    public const string LogonSubject = "Logon";

    public static byte[] Encode(MusMessage message, Blowfish? logonCipher = null)
    {
        var content = LingoCodec.Encode(message.Content ?? LVoid.Instance);
        if (logonCipher != null && message.Subject == LogonSubject) content = logonCipher.Encrypt(content);
        var frame = new MemoryStream();
        frame.Write([0x72, 0x00, 0, 0, 0, 0]);
        LingoCodec.WriteInt32(frame, message.ErrorCode);
        LingoCodec.WriteInt32(frame, message.TimeStamp);
        LingoCodec.WriteString(frame, message.Subject);
        LingoCodec.WriteString(frame, message.SenderId);
        LingoCodec.WriteInt32(frame, message.Recipients.Length);
        foreach (var recipient in message.Recipients) LingoCodec.WriteString(frame, recipient);
        frame.Write(content);
        var bytes = frame.ToArray();
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(2), bytes.Length - 6);
        return bytes;
    }

    /// <summary>Blocks for one whole frame. Null on a clean end of stream between frames; a frame cut
    /// off or malformed throws (EndOfStreamException, InvalidDataException).</summary>
    public static MusMessage? Read(Stream stream, Blowfish? logonCipher = null)
    {
        var header = new byte[6];
        for (var read = 0; read < header.Length;)
        {
            var count = stream.Read(header.AsSpan(read));
            if (count == 0) return read == 0 ? null : throw new EndOfStreamException("MUS frame cut off");
            read += count;
        }
        var size = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(2));
        if (header[0] != 0x72 || header[1] != 0 || size < 0) throw new InvalidDataException("not a MUS frame");
        var body = new byte[size];
        stream.ReadExactly(body);

        var reader = new LingoReader(body);
        var message = new MusMessage
        {
            ErrorCode = reader.ReadInt32(),
            TimeStamp = reader.ReadInt32(),
            Subject = reader.ReadString(),
            SenderId = reader.ReadString(),
        };
        var recipients = new List<string>();
        for (var i = reader.ReadInt32(); i > 0; i--) recipients.Add(reader.ReadString());
        message.Recipients = [.. recipients];
        message.Content = logonCipher != null && message.Subject == LogonSubject
            ? LingoCodec.Decode(logonCipher.Decrypt(reader.Rest.ToArray()))
            : LingoCodec.Decode(reader.Rest);
        return message;
    }
}
