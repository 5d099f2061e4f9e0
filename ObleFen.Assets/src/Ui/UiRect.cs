namespace ObleFen.Assets.Ui;

/// <summary>
/// A pixel rectangle: origin top-left, +X right, +Y down. Width may be negative; consumers clamp as
/// they see fit.
/// </summary>
public readonly record struct UiRect(int X, int Y, int W, int H)
{
  /// <summary>
  /// When W is negative, Right lies left of X.
  /// </summary>
  public int Right => X + W;
  public int Bottom => Y + H;
}
