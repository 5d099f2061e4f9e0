namespace ObleFen.Assets.Ui;

/// <summary>
/// Three-band decomposition of an interior chunk. The source is an atlas region, the destination the
/// rectangle to fill; the slice border widths are passed in by the caller.
/// </summary>
public static class NineSlice
{
  public readonly record struct Patch(UiRect Src, UiRect Dst);

  /// <returns>Up to 9 patches covering <paramref name="dest"/>. Left/right/top/bottom are the slice
  /// border widths. A destination narrower than the two corners collapses to the corners (the middle span
  /// is negative and dropped).</returns>
  public static IReadOnlyList<Patch> Slices(
    UiRect source, int left, int right, int top, int bottom, UiRect dest)
  {
    var xs = Spans(source.X, source.W, left, right, dest.X, dest.W);
    var ys = Spans(source.Y, source.H, top, bottom, dest.Y, dest.H);
    var patches = new List<Patch>(9);
    // Rows outer and columns inner, so patches come out top row first, each row left to right.
    foreach (var y in ys)
      foreach (var x in xs)
      {
        // Zero-width borders and a destination too small for the middle give empty or negative
        // spans; any such patch is dropped.
        if (x.SrcLen <= 0 || x.DstLen <= 0 || y.SrcLen <= 0 || y.DstLen <= 0) continue;
        patches.Add(new Patch(
          new UiRect(x.SrcStart, y.SrcStart, x.SrcLen, y.SrcLen),
          new UiRect(x.DstStart, y.DstStart, x.DstLen, y.DstLen)));
      }
    return patches;
  }

  private readonly record struct Span(int SrcStart, int SrcLen, int DstStart, int DstLen);

  /// <summary>
  /// Corners keep their source size and only the middle stretches. Example: srcLen 30, lead 8,
  /// trail 8, dstLen 100 gives a 14 px middle drawn 84 px wide.
  /// </summary>
  private static Span[] Spans(
    int srcStart, int srcLen, int lead, int trail, int dstStart, int dstLen) =>
  [
    new Span(srcStart, lead, dstStart, lead),
    new Span(srcStart + lead, srcLen - lead - trail, dstStart + lead, dstLen - lead - trail),
    new Span(srcStart + srcLen - trail, trail, dstStart + dstLen - trail, trail),
  ];
}
