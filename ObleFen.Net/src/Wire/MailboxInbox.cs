using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObleFen.Net.Wire;

/// <summary>
/// Parses the mailbox page's <c>INBOX:</c> JSON payload — the mail the
/// character has received, decoded into <see cref="MailMessage"/> rows.
/// </summary>
public static class MailboxInbox
{
    /// <summary>
    /// Case-insensitive matching also applies to the JsonPropertyName names, so "Mail" or "SENT"
    /// still bind.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Parses the JSON body from <c>INBOX:</c>. Empty / unreadable input yields an empty list.</summary>
    public static IReadOnlyList<MailMessage> Parse(string json) => ParseFolders(json).Inbox;

    /// <summary>Parses the inbox and outbox folders from an <c>INBOX:</c> body.</summary>
    public static MailboxFolders ParseFolders(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new MailboxFolders([], []);

        try
        {
            var dto = JsonSerializer.Deserialize<InboxDto>(json, Options);
            // A missing or null folder leaves a default JsonElement, whose Undefined kind makes
            // ReadFolder return an empty list.
            return new MailboxFolders(ReadFolder(dto?.Mail ?? default), ReadFolder(dto?.Sent ?? default));
        }
        catch (JsonException)
        {
            // Malformed JSON drops both folders, not just the bad one.
            return new MailboxFolders([], []);
        }
    }

    /// <summary>Reads one folder's message list out of its raw JSON array.</summary>
    private static List<MailMessage> ReadFolder(JsonElement folder)
    {
        // The mail / sent fields are the raw JSON arrays of message objects; deserialize them
        // element by element so one odd row cannot discard the whole folder.
        var messages = new List<MailMessage>();
        if (folder.ValueKind != JsonValueKind.Array) return messages;

        foreach (var element in folder.EnumerateArray())
        {
            MailDto? dto;
            try
            {
                // A type mismatch inside one row, such as a string id or a null gold, throws here
                // and skips only that row.
                dto = JsonSerializer.Deserialize<MailDto>(element, Options);
            }
            catch (JsonException)
            {
                continue;
            }

            // A literal null array entry deserializes to null rather than throwing.
            if (dto is null) continue;

            var items = new List<MailItem>();
            if (dto.Items.ValueKind == JsonValueKind.Array)
            {
                foreach (var itemElement in dto.Items.EnumerateArray())
                {
                    try
                    {
                        var itemDto = JsonSerializer.Deserialize<ItemDto>(itemElement, Options);
                        // Catalog data is read from the raw element, so fields outside ItemDto
                        // still reach it. A missing name becomes "" and a missing count becomes 0.
                        if (itemDto is not null) items.Add(new MailItem(itemDto.Name ?? "", itemDto.Count)
                        {
                            Catalog = ItemCatalogData.Read(itemElement),
                        });
                    }
                    catch (JsonException)
                    {
                        // Skip a malformed attached-item entry.
                    }
                }
            }

            // An absent kind is treated as "player". Absent numbers stay 0.
            messages.Add(new MailMessage(
                dto.Id,
                dto.Sender ?? "",
                dto.Kind ?? "player",
                dto.Subject ?? "",
                dto.Body ?? "",
                dto.Gold,
                dto.Cash,
                items,
                dto.Recipient ?? "",
                dto.SentAt ?? "",
                dto.Delivered));
        }

        return messages;
    }

    private sealed record InboxDto
    {
        [JsonPropertyName("mail")] public JsonElement Mail { get; init; }
        [JsonPropertyName("sent")] public JsonElement Sent { get; init; }
    }

    private sealed record MailDto
    {
        [JsonPropertyName("id")] public int Id { get; init; }
        [JsonPropertyName("sender")] public string? Sender { get; init; }
        [JsonPropertyName("kind")] public string? Kind { get; init; }
        [JsonPropertyName("subject")] public string? Subject { get; init; }
        [JsonPropertyName("body")] public string? Body { get; init; }
        [JsonPropertyName("gold")] public int Gold { get; init; }
        [JsonPropertyName("cash")] public int Cash { get; init; }
        [JsonPropertyName("items")] public JsonElement Items { get; init; }
        [JsonPropertyName("recipient")] public string? Recipient { get; init; }
        [JsonPropertyName("sent_at")] public string? SentAt { get; init; }
        /// <summary>
        /// An absent delivered flag counts as delivered. An explicit null throws, so that row is
        /// dropped.
        /// </summary>
        [JsonPropertyName("delivered")] public bool Delivered { get; init; } = true;
    }

    private sealed record ItemDto
    {
        [JsonPropertyName("name")] public string? Name { get; init; }
        [JsonPropertyName("count")] public int Count { get; init; }
    }
}
