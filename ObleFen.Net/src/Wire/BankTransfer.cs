/*
 * Turns a JSON bank reply into a BankTransferResult, or null when the reply is empty, malformed,
 * incomplete, has a negative gold count or names an action that does not fit its container.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObleFen.Net.Wire;

/// <summary>
/// Result from a successful/rejected container balance request. Gold is never included in an
/// unrelated state snapshot, so clients update wallet state only from this explicit response.
/// </summary>
public sealed record BankTransferResult(string Action, string Container, bool Ok, string Message,
                                        int BankedGold, int CarriedGold, string? Guild);

public static class BankTransferPayload
{
    /// <summary>
    /// Every property is nullable, so a field absent from the JSON stays null and Parse can reject
    /// it instead of silently taking false or 0.
    /// </summary>
    private sealed record ResultDto
    {
        [JsonPropertyName("action")] public string? Action { get; init; }
        [JsonPropertyName("container")] public string? Container { get; init; }
        [JsonPropertyName("ok")] public bool? Ok { get; init; }
        [JsonPropertyName("message")] public string? Message { get; init; }
        [JsonPropertyName("banked_gold")] public int? BankedGold { get; init; }
        [JsonPropertyName("carried_gold")] public int? CarriedGold { get; init; }
        [JsonPropertyName("guild")] public string? Guild { get; init; }
    }

    public static BankTransferResult? Parse(string? json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        ResultDto? dto;
        // Only JsonException is caught, so a wrongly typed value, such as a string in "ok", also
        // yields null.
        try { dto = JsonSerializer.Deserialize<ResultDto>(json); } catch (JsonException) { return null; }
        // The pattern "is not >= 0" rejects both a missing and a negative gold count. An Ok of
        // false still passes, so a rejected transfer is returned rather than dropped.
        if (dto is null || dto.Action is null || dto.Container is null || dto.Ok is null ||
            dto.Message is null || dto.BankedGold is not >= 0 || dto.CarriedGold is not >= 0) return null;
        // The or pattern applies to Action alone. Guild is not checked for the personal vault and
        // passes through as sent.
        bool personal = dto.Container == "vault" &&
                        dto.Action is "bank/deposit" or "bank/withdraw";
        // A guild result must name its guild, so container "guild_vault" with a null guild is
        // discarded.
        bool guild = dto.Container == "guild_vault" && dto.Guild is not null &&
                     dto.Action is "bank/guildDeposit" or "bank/guildWithdraw";
        if (!personal && !guild) return null;
        return new BankTransferResult(dto.Action, dto.Container, dto.Ok.Value, dto.Message,
            dto.BankedGold.Value, dto.CarriedGold.Value, dto.Guild);
    }
}
