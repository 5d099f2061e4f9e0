namespace ObleFen.Assets.Pak;

/// <summary>
/// One registry frame: its atlas page and pixel rect, plus its placement and collision values.
/// </summary>
public sealed record PakSprite(
  int P, int X, int Y, int W, int H,
  float OffX, float OffY, float Scale, float Rot, float AlmostZ, float XtraCollideH)
{
  /// <summary>
  /// Init-only and outside the positional parameters; false unless set.
  /// </summary>
  public bool Centered { get; init; }
}
