/*
 * Turns the JSON text of a combat action reply into a record and checks it, returning either a
 * success or a protocol error instead of throwing. Missing required properties and malformed JSON
 * both raise JsonException, which Parse catches. ToPrompt rebuilds an actor prompt from the
 * reply's slot, moves and range, with revision -1.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObleFen.Net.Session;

/// <summary>Exact reply to a combat action request.</summary>
public sealed record BattleActionReply(
    [property: JsonPropertyName("id"), JsonRequired] string Id,
    [property: JsonPropertyName("status"), JsonRequired] string Status,
    [property: JsonPropertyName("revision"), JsonRequired] long Revision,
    [property: JsonPropertyName("slot"), JsonRequired] int Slot,
    [property: JsonPropertyName("moves"), JsonRequired] int Moves,
    [property: JsonPropertyName("range"), JsonRequired] int Range,
    [property: JsonPropertyName("stats"), JsonRequired] string Stats,
    [property: JsonPropertyName("flee"), JsonRequired] bool Flee,
    [property: JsonPropertyName("ended")] bool Ended = false)
{
    /// <summary>
    /// Parse rejects any status other than these three values.
    /// </summary>
    public const string AcceptedStatus = "accepted";
    public const string RejectedStatus = "rejected";
    public const string RecoveryStatus = "state";

    /// <summary>The reply's actor prompt, with a synthetic sequence.</summary>
    public BattleOp.Nxt ToPrompt() => new BattleOp.Nxt(Slot, Moves, Range, Revision: -1);

    public static BattleActionReplyParseResult Parse(string content)
    {
        try
        {
            // A literal "null" payload deserializes to null, which the reply?. check below turns
            // into a protocol error.
            var reply = JsonSerializer.Deserialize<BattleActionReply>(content);
            // Stats may be empty only when the battle ended: {"stats":"","ended":true} passes,
            // while the same reply with ended false fails.
            if (reply?.Id is not { Length: > 0 } || reply.Stats is null ||
                reply.Status is not (AcceptedStatus or RejectedStatus or RecoveryStatus) ||
                (!reply.Ended && reply.Stats.Length == 0))
            {
                return new BattleActionReplyParseResult.ProtocolError(
                    "Missing or invalid action identifier, status or battle snapshot.");
            }

            return new BattleActionReplyParseResult.Success(reply);
        }
        catch (JsonException exception)
        {
            // Covers malformed JSON and any absent property marked JsonRequired.
            return new BattleActionReplyParseResult.ProtocolError(exception.Message);
        }
    }
}

/// <summary>Outcome of parsing combat action reply.</summary>
public abstract record BattleActionReplyParseResult
{
    /// <summary>A valid action reply.</summary>
    public sealed record Success(BattleActionReply Reply) : BattleActionReplyParseResult;

    /// <summary>A reply that could not be parsed or carried an invalid payload.</summary>
    public sealed record ProtocolError(string Message) : BattleActionReplyParseResult;
}
