using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObleFen.Net.Session;

/// <summary>
/// Wire shape of the battle-animation cue JSON. Decoupled from OpenFENVOFEN's
/// BattleAnimation model on purpose — the wire-shape rename is a separate task
/// PR; this client only needs its own (snake_case here) to drive battles.html's
/// mid-battle animation overlay.
/// </summary>
public sealed record BattleAnimationCue(
    string Sprite,
    int StartX,
    int StartY,
    int EndX,
    int EndY,
    string Path = BattleAnimationCue.StraightPath,
    int Duration = 600,
    int ArcHeight = 64,
    string Impact = "",
    int ImpactDuration = 300)
{
    /// <summary>Path moves the projectile in a straight line, vertical arc overlay lifts it.</summary>
    public const string StraightPath = "straight";

    /// <summary>Path lifts the projectile with a parabolic vertical arc peaking at ArcHeight.</summary>
    public const string ArcPath = "arc";

    /// <summary>Rejects absurd time values so a malformed/hostile payload can never stall a battle client for hours.</summary>
    private const int MaxDurationMilliseconds = 10000;

    // The Reborn OpenFENVOFEN arena is 1088x768 in pixels (FSO's logical battlefield is
    // 272x192 at a fixed 4x scale). The projectile keeps travelling off its endpoint
    // until duration completes, so absurd pixel coordinates (each ±2147483647) would
    // stream a multi-billion-pixel overlay and hang the page for days.
    private const int MaxArenaX = 1088;
    private const int MaxArenaY = 768;

    /// <summary>
    /// The wire keys are snake_case, so StartX is read from "start_x" and ImpactDuration from
    /// "impact_duration".
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    /// <summary>
    /// Parses a BattleAnimation cue JSON object. Returns the structured Animation
    /// when the payload looks like a cue; otherwise falls back to Unknown so
    /// future/unsupported cue types stay visible in pages instead of silently
    /// dropping (mirrors BattleOp.Parse).
    /// </summary>
    public static BattleOp Parse(string data)
    {
        // Malformed JSON, a wrong value type, or a number outside int range throws JsonException,
        // which falls through to Unknown.
        try
        {
            // A JSON null literal deserializes to null and fails the pattern. Absent keys take the
            // constructor defaults, so a missing sprite is null and rejected, while a missing
            // impact stays "". Path matching is case-sensitive.
            if (JsonSerializer.Deserialize<BattleAnimationCue>(data, Options) is { } cue
                && !string.IsNullOrEmpty(cue.Sprite)
                && cue.Impact is not null
                && cue.Path is StraightPath or ArcPath
                // Bound the overlay's lifetime: battles.html's JS derives its reveal
                // window from Duration, so an attacker-claimed enormous number would
                // stall the transcript reveal for that long.
                && cue.Duration is >= 1 and <= MaxDurationMilliseconds
                && cue.ImpactDuration is >= 1 and <= MaxDurationMilliseconds
                // Bound the numeric geometry: explicit JSON overflow to int.Min/Max is
                // still JsonSerializer-valid but would stream a multi-billion-pixel
                // overlay (the projectile travels off its endpoint for the whole
                // duration) and hang the page until the transcript reveal completes.
                && cue.ArcHeight is >= 0 and <= MaxArenaY
                && cue.StartX is >= 0 and <= MaxArenaX
                && cue.EndX is >= 0 and <= MaxArenaX
                && cue.StartY is >= 0 and <= MaxArenaY
                && cue.EndY is >= 0 and <= MaxArenaY)
            {
                return new BattleOp.Animation(cue);
            }
        }
        catch (JsonException)
        {
        }

        // Every rejection keeps the raw payload, so a cue with Duration 0 or 10001, or StartX
        // 1089, still surfaces as Unknown.
        return new BattleOp.Unknown("BattleAnimation", data);
    }
}
