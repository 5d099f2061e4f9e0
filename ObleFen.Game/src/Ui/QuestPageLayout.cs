/*
 * Lays out a quest page window: footer buttons, a document area, an optional quest list column on
 * the left, and a scrollable text body with placed entries. Build first computes the frame from
 * bounds, quest count and list scroll, then has QuestPageContent lay out the page at the body's
 * width, clamps the body scroll, and moves each entry to screen coordinates. Document, Portrait
 * and the other derived rectangles are recomputed on each access from the stored Bounds, Body and
 * Primary.
 */
using ObleFen.Net.Wire;
using Microsoft.Xna.Framework;

namespace ObleFen.Game.Ui;

public sealed record QuestPageLayout(
    Rectangle Bounds,
    Rectangle Header,
    Rectangle Body,
    Rectangle List,
    Rectangle Primary,
    Rectangle Close,
    IReadOnlyList<QuestPageEntry> Entries,
    int ContentHeight,
    int Scroll,
    int ListScroll)
{
    public const int ObjectiveProgressGutter = 176;
    public const int ListRowHeight = 32;
    public const int TextLineHeight = 16;
    public const int RewardTextPadding = 16;
    public const int BodyScrollStep = 32;
    public const int PageScrollOverlap = 32;
    private const int FooterInset = 14;
    private const int ButtonWidth = 128;
    private const int ButtonHeight = 30;
    private const int DocumentTopOffset = 42;
    private const int DocumentFooterGap = 14;
    private const int BodyInsetLeft = 14;
    private const int BodyInsetRight = 26;
    private const int BodyHeaderHeight = 84;
    private const int BodyBottomInset = 6;
    private const int DocumentInnerInset = 12;
    private const int ListWidth = 164;
    private const int ListGap = 12;
    /// <summary>
    /// When the list is shown, the body moves right and narrows by this amount, 164 + 12 = 176.
    /// </summary>
    private const int ListColumnWidth = ListWidth + ListGap;
    private const int RewardTextLeft = 56;
    private const int RewardTextRight = 8;
    private const int RewardTextTop = 8;
    private const int PortraitSize = 64;
    private const int PortraitInset = 4;
    private const int PortraitFallbackSize = 32;
    private const int ListRowGap = 4;

    public static Point WindowSize => new(720, 624);

    /// <summary>
    /// Centres the 720x624 window in the logical screen, using integer halving of the leftover
    /// space.
    /// </summary>
    public static Point DefaultPosition => new(
        (FenvofenGame.LogicalWidth - WindowSize.X) / 2,
        (FenvofenGame.LogicalHeight - WindowSize.Y) / 2);

    public static Rectangle HeaderBounds(Rectangle bounds)
        => WindowTitleBar.ForWindow(bounds).Bounds;

    public static Rectangle TitleBarBounds(Rectangle bounds)
        => HeaderBounds(bounds);

    public Rectangle TitleBar => TitleBarBounds(Bounds);
    public WindowTitleBar Chrome => new(TitleBar);
    public Rectangle CloseMark => Chrome.CloseButton;

    /// <summary>
    /// Undoes the body insets, so it matches the docY and docHeight used in BuildFrame; with the
    /// list shown it starts 12 px right of the list column.
    /// </summary>
    public Rectangle Document => new(
        Body.X - BodyInsetLeft,
        Bounds.Y + DocumentTopOffset,
        Body.Width + BodyInsetLeft + BodyInsetRight,
        Primary.Y - Bounds.Y - DocumentTopOffset - DocumentFooterGap);

    /// <summary>
    /// A 64 px square placed 12 px in from the document's top-left corner.
    /// </summary>
    public Rectangle Portrait => new(
        Document.X + PortraitInset * 3,
        Document.Y + PortraitInset * 3,
        PortraitSize,
        PortraitSize);

    /// <summary>
    /// Shrinks the portrait by 4 px on each side, giving 56x56.
    /// </summary>
    public Rectangle PortraitFrame => new(
        Portrait.X + PortraitInset,
        Portrait.Y + PortraitInset,
        Portrait.Width - PortraitInset * 2,
        Portrait.Height - PortraitInset * 2);

    /// <summary>
    /// A 32 px square centred in the frame.
    /// </summary>
    public Rectangle PortraitFallback => new(
        PortraitFrame.Center.X - PortraitFallbackSize / 2,
        PortraitFrame.Center.Y - PortraitFallbackSize / 2,
        PortraitFallbackSize,
        PortraitFallbackSize);

    /// <summary>
    /// Starts 12 px right of the portrait and ends 14 px short of the document's right edge; it is
    /// two text lines (32 px) tall.
    /// </summary>
    public Rectangle NpcNameBounds => new(
        Portrait.Right + PortraitInset * 3,
        Portrait.Y + PortraitInset * 3,
        Document.Right - Portrait.Right - PortraitInset * 3 - BodyInsetLeft,
        TextLineHeight * 2);
    /// <summary>
    /// For a 200x48 tile this gives a 136x32 rect at tile offset (56, 8).
    /// </summary>
    public static Rectangle RewardTextBounds(Rectangle tile) => new(
        tile.X + RewardTextLeft,
        tile.Y + RewardTextTop,
        tile.Width - RewardTextLeft - RewardTextRight,
        tile.Height - RewardTextPadding);

    /// <summary>
    /// Requires full containment, so an entry that is partly scrolled out counts as not visible.
    /// </summary>
    public bool IsVisible(Rectangle rect) => Body.Contains(rect);

    /// <summary>
    /// Rows are spaced 32 px apart and drawn 28 px tall, shifted up by ListScroll; e.g. index 3
    /// with ListScroll 40 sits at List.Y + 56.
    /// </summary>
    public Rectangle? ListRow(int index)
    {
        // The list is empty when there is at most one quest and alwaysShowList is false.
        if (List.IsEmpty) return null;
        var rect = new Rectangle(
            List.X,
            List.Y + index * ListRowHeight - ListScroll,
            List.Width,
            ListRowHeight - ListRowGap);
        // A row that is even partly clipped by the list returns null.
        return List.Contains(rect) ? rect : null;
    }

    public static QuestPageLayout Build(
        Rectangle bounds, QuestPageModel page, int questCount, BitmapFont font, int scroll = 0,
        int listScroll = 0, string refusal = "", bool alwaysShowList = false)
    {
        // The frame must come first, because the body width the content wraps to depends on
        // whether the list column took 176 px.
        var frame = BuildFrame(bounds, questCount, listScroll, alwaysShowList);
        var content = QuestPageContent.Build(page, frame.Body.Width, font, refusal);
        // E.g. content 900 tall in a 400 tall body allows at most 500, so a scroll of 650 becomes
        // 500; content shorter than the body forces 0.
        var offset = Math.Clamp(scroll, 0, Math.Max(0, content.Height - frame.Body.Height));
        return frame with
        {
            Entries = PositionEntries(content.Entries, frame.Body, offset),
            ContentHeight = content.Height,
            Scroll = offset,
        };
    }

    /// <summary>
    /// Every rect that depends only on the window bounds, item count and list
    /// offset; the rich-text body is laid out separately in
    /// <see cref="QuestPageContent"/>.
    /// </summary>
    private static QuestPageLayout BuildFrame(
        Rectangle bounds, int questCount, int listScroll, bool alwaysShowList)
    {
        // The primary button sits bottom-left and the close button bottom-right, on the same row.
        var header = HeaderBounds(bounds);
        var primary = new Rectangle(
            bounds.X + FooterInset,
            bounds.Bottom - FooterInset - ButtonHeight,
            ButtonWidth,
            ButtonHeight);
        var close = new Rectangle(
            bounds.Right - FooterInset - ButtonWidth,
            primary.Y,
            ButtonWidth,
            ButtonHeight);

        var docY = bounds.Y + DocumentTopOffset;
        var docHeight = primary.Y - docY - DocumentFooterGap;
        var bodyX = bounds.X + FooterInset + BodyInsetLeft;
        var bodyWidth = bounds.Width - FooterInset * 2 - BodyInsetLeft - BodyInsetRight;
        // The body starts 84 px below the document top, leaving a header band for the portrait and
        // NPC name.
        var body = new Rectangle(
            bodyX, docY + BodyHeaderHeight, bodyWidth,
            docHeight - BodyHeaderHeight - BodyBottomInset);

        var list = Rectangle.Empty;
        // The list column is added only for more than one quest, or when forced.
        if (alwaysShowList || questCount > 1)
        {
            list = new Rectangle(
                bounds.X + FooterInset, docY,
                ListWidth, docHeight);
            body.X += ListColumnWidth;
            body.Width -= ListColumnWidth;
        }
        // List scroll is limited to how far the rows overflow the list, e.g. 20 quests give 640
        // minus the list height.
        var max = Math.Max(0, questCount * ListRowHeight - list.Height);
        return new QuestPageLayout(
            bounds, header, body, list, primary, close,
            [], 0, 0, Math.Clamp(listScroll, 0, max));
    }

    /// <summary>
    /// Entry rects arrive relative to the body; they are moved by the body origin and raised by the
    /// clamped scroll.
    /// </summary>
    private static QuestPageEntry[] PositionEntries(
        IReadOnlyList<QuestPageEntry> entries, Rectangle body, int offset)
        => entries.Select(entry => entry with
        {
            Rect = new(body.X + entry.Rect.X, body.Y + entry.Rect.Y - offset,
                entry.Rect.Width, entry.Rect.Height),
        }).ToArray();
}
