using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObleFen.Net.Wire;

/// <summary>
/// An attached item stack of a mail; <c>catalog</c> carries the catalog data
/// of the attachment's base item.
/// </summary>
public sealed record MailItem(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("count")] int Count)
{
    /// <summary>
    /// Catalog is an init property rather than a constructor parameter, so System.Text.Json sets it
    /// after construction, and only when the reply has a "catalog" key. If the key is missing, the
    /// initializer leaves ItemCatalogData.Empty in place. Two stacks that differ only in catalog
    /// data still compare unequal, because record equality includes this property.
    /// </summary>
    [JsonPropertyName("catalog")] public ItemCatalogData Catalog { get; init; } = ItemCatalogData.Empty;
}

/// <summary>
/// One mail as snapshotted by the server. <c>kind</c> tells a system mail
/// ("system") from others; <c>sender</c> is the display name.
/// </summary>
public sealed record MailMessage(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("sender")] string Sender,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("subject")] string Subject,
    [property: JsonPropertyName("body")] string Body,
    [property: JsonPropertyName("gold")] int Gold,
    [property: JsonPropertyName("cash")] int Cash,
    [property: JsonPropertyName("items")] IReadOnlyList<MailItem> Items,
    [property: JsonPropertyName("recipient")] string Recipient = "",
    [property: JsonPropertyName("sent_at")] string SentAt = "",
    [property: JsonPropertyName("delivered")] bool Delivered = true)
{
    /// <summary>
    /// True for a system mail.
    /// </summary>
    public bool IsSystem => string.Equals(Kind, "system", StringComparison.Ordinal);

    /// <summary>
    /// True when the mail carries anything to claim (gold, cash, or items).
    /// </summary>
    public bool HasAttachment => Gold > 0 || Cash > 0 || Items.Count > 0;
}

/// <summary>
/// A mailbox snapshot: the inbox and sent folders.
/// </summary>
public sealed record MailboxFolders(
    [property: JsonPropertyName("inbox")] IReadOnlyList<MailMessage> Inbox,
    [property: JsonPropertyName("sent")] IReadOnlyList<MailMessage> Sent);
