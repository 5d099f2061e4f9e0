/*
 * Tests two layout helpers: ShelfPacker, which places sprites in rows on square pages, and
 * NineSlice, which cuts a source rectangle into patches whose corners keep their size while the
 * edges and middle stretch over a destination. Each test compares the whole returned sequence with
 * the expected one.
 */
using ObleFen.Assets.Pak;
using ObleFen.Assets.Ui;
using Xunit;

namespace ObleFen.Tests.Assets;

public sealed class LayoutTests
{
    [Fact]
    public void ShelfPackerFillsRowsWithGutterThenOpensANewPage()
    {
        // Traced with page 10 and gutter 1: a (6 wide) sits at x 0 and b at 6 + 1 = 7. The 4-high
        // row plus gutter puts the next row at y 5, where c fits at x 0 and d at 5 + 1 = 6. A
        // third row would start at 5 + 3 + 1 = 9, and e's height of 2 would pass 10, so e opens
        // page 1.
        SpriteToPack[] sprites = [new("e", 9, 2), new("d", 4, 3), new("c", 5, 3), new("b", 3, 4), new("a", 6, 4)];
        Assert.Equal(
            [new("a", 0, 0, 0, 6, 4), new("b", 0, 7, 0, 3, 4), new("c", 0, 0, 5, 5, 3), new("d", 0, 6, 5, 4, 3), new SpritePlacement("e", 1, 0, 0, 9, 2)],
            ShelfPacker.Pack(sprites, pageSize: 10, gutter: 1));
    }

    [Fact]
    public void NineSliceKeepsCornersAndStretchesTheMiddle()
    {
        var source = new UiRect(10, 20, 30, 40);
        // The arguments are left 4, right 6, top 5 and bottom 7. The source middle is 30 − 10 = 20
        // wide and 40 − 12 = 28 high, and the destination middle is 50 − 10 = 40 wide and 60 − 12
        // = 48 high. Corner patches keep the same size on both sides.
        Assert.Equal(
            [
                new(new(10, 20, 4, 5), new(100, 200, 4, 5)), new(new(14, 20, 20, 5), new(104, 200, 40, 5)), new(new(34, 20, 6, 5), new(144, 200, 6, 5)),
                new(new(10, 25, 4, 28), new(100, 205, 4, 48)), new(new(14, 25, 20, 28), new(104, 205, 40, 48)), new(new(34, 25, 6, 28), new(144, 205, 6, 48)),
                new(new(10, 53, 4, 7), new(100, 253, 4, 7)), new(new(14, 53, 20, 7), new(104, 253, 40, 7)), new NineSlice.Patch(new(34, 53, 6, 7), new(144, 253, 6, 7)),
            ],
            NineSlice.Slices(source, 4, 6, 5, 7, new UiRect(100, 200, 50, 60)));
        // Narrower than the two corners: the middle column is dropped.
        Assert.Equal(6, NineSlice.Slices(source, 4, 6, 5, 7, new UiRect(0, 0, 8, 60)).Count);
    }
}
