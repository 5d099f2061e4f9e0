using ObleFen.Net.Lingo;

namespace ObleFen.Net.Protocol;

/// <summary>One MUS message: the header fields of a frame and its single Lingo value.</summary>
public sealed class MusMessage
{
    /// <summary>0 = no error; MUS error codes are negative (0x800414A4 = invalid password).</summary>
    public int ErrorCode { get; set; }
    /// <summary>Set by the server; a client sends 0.</summary>
    public int TimeStamp { get; set; }
    public string Subject { get; set; } = "";
    public string SenderId { get; set; } = "";
    public string[] Recipients { get; set; } = [];
    /// <summary>Null goes on the wire as void.</summary>
    public LValue? Content { get; set; }
}
