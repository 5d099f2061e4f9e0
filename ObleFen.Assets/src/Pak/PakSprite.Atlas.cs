using System.Text.Json.Serialization;

namespace ObleFen.Assets.Pak;

/// <summary>One packed sprite: atlas page, position/size, original-content offset, optional nine-slice insets, and the tight cel-alpha bounds.</summary>
public sealed record PakSprite(
    int Atlas, int X, int Y, int W, int H, int RegX, int RegY,
    int? Left = null, int? Right = null, int? Top = null, int? Bottom = null)
{
    /// <summary>
    /// This is set by an initializer rather than the constructor, but it still counts in record
    /// equality.
    /// </summary>
    public SpriteContentBounds? ContentBounds { get; init; }

    /// <summary>All four nine-slice insets are set; derived, so the manifest does not carry it.</summary>
    [JsonIgnore]
    public bool HasInsets => Left is not null && Right is not null && Top is not null && Bottom is not null;
}
