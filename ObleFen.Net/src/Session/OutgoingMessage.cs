using ObleFen.Net.Protocol;
using ObleFen.Net.Lingo;

namespace ObleFen.Net.Session;

/// <summary>An outbound director message. <see cref="ActionId"/> carries a round's nonce
/// (<c>^&lt;id&gt;</c>) for a bank round the server echoes back.</summary>
public sealed record OutgoingMessage(string Subject, string Recipient, string Content)
{
    /// <summary>
    /// Null means no suffix. Content "deposit 50" with ActionId "7" goes out as "deposit 50^7".
    /// </summary>
    public string? ActionId { get; init; }

    /// <summary>The content as it goes on the wire, nonce suffix included.</summary>
    public string WireContent => ActionId is null ? Content : $"{Content}^{ActionId}";
}

/// <summary>The wire form of an outgoing message, shared by every transport so the
/// in-memory and TCP paths cannot drift apart.</summary>
public static class OutgoingMessageExtensions
{
    /// <summary>
    /// WireContent is sent rather than Content, so the nonce survives on every transport. The
    /// sender id is supplied per call.
    /// </summary>
    public static MusMessage ToMusMessage(this OutgoingMessage message, string senderId) => new()
    {
        Subject = message.Subject,
        SenderId = senderId,
        Recipients = [message.Recipient],
        Content = new LString(message.WireContent),
    };
}
