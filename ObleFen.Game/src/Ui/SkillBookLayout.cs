/*
 * Computes every rectangle of the skill book window from a panel and the session view. The
 * constructor stacks rows in content order: a header for each section, then, if that hireling is
 * expanded, a row for each skill followed by its book rows. It then clamps the scroll, shifts the
 * rows up by it, and keeps only rows that lie wholly inside the body. Chrome, summary, body and
 * scroll bar rectangles are recomputed from Panel on every read, and the static helpers place
 * parts inside a given row.
 */
using ObleFen.Net.Session;
using ObleFen.Net.Wire;
using Microsoft.Xna.Framework;

namespace ObleFen.Game.Ui;

/// <summary>Layout of the skill book window: per-hireling sections with expandable skill and book rows,
/// scrolled within the body.</summary>
public sealed class SkillBookLayout
{
    public const int Width = 760, Height = 640, HeaderHeight = 44, SkillHeight = 88, LockedHeight = 56, BookHeight = 28;
    private const int SkillTextInset = 60, TextLineHeight = 20, LockedTextY = 18, LockedNameWidth = 170, LockedPreviewInset = 240;

    public SkillBookLayout(Rectangle panel, SkillBookView view, Func<Hireling, bool> expanded, int scroll)
    {
        Panel = panel;
        var items = new List<SkillBookElement>();
        // y is the running content offset, and Add places each row at Body.Y + y and then advances
        // y, so rows sit end to end with no gaps.
        var y = 0;
        foreach (var section in view.Sections)
        {
            Add(SkillBookElementKind.Header, HeaderHeight, section);
            if (expanded(section.Hireling))
                foreach (var skill in section.Skills)
                {
                    Add(SkillBookElementKind.Skill, skill.State.Unlocked ? SkillHeight : LockedHeight, section, skill);
                    foreach (var book in skill.Books) Add(SkillBookElementKind.Book, BookHeight, section, skill, book);
                }
            // An 8-pixel gap follows every section, collapsed or not, and it counts toward
            // ContentHeight.
            y += 8;
        }
        ContentHeight = y;
        // Clamping keeps an old scroll valid after sections collapse; for example, content 900 and
        // body 500 give MaxScroll 400, so a requested 650 becomes 400.
        Scroll = Math.Clamp(scroll, 0, MaxScroll);
        // Rows only partly inside the body are dropped rather than clipped, so a row crossing the
        // top or bottom edge disappears entirely.
        Elements = (from e in items select e with { Bounds = new(e.Bounds.X, e.Bounds.Y - Scroll, e.Bounds.Width, e.Bounds.Height) })
            .Where(e => Body.Contains(e.Bounds))
            .ToArray();
        void Add(SkillBookElementKind kind, int height, SkillBookSection section, SkillBookSkill? skill = null, ApplicableBook? book = null)
        {
            // The width leaves 12 pixels on the right, which keeps rows clear of the 8-pixel
            // scroll track.
            items.Add(new(kind, new(Body.X, Body.Y + y, Body.Width - 12, height), section, skill, book));
            y += height;
        }
    }

    public Rectangle Panel { get; }
    public Rectangle Title => WindowTitleBar.ForWindow(Panel).Bounds;
    public WindowTitleBar Chrome => new(Title);
    public Rectangle Close => Chrome.CloseButton;
    public Rectangle TitleDrag => Chrome.TitleBounds;
    public Rectangle Summary => new(UiChrome.WindowContent(Panel).X, Title.Bottom + 8, UiChrome.WindowContent(Panel).Width, 34);
    public Rectangle SummaryText => new(Summary.X, Summary.Y, Summary.Width - LockedPreviewInset, Summary.Height);
    public Rectangle ExpandAll => new(Summary.Right - 232, Summary.Y + 2, 110, 30);
    public Rectangle CollapseAll => new(Summary.Right - 116, Summary.Y + 2, 116, 30);
    public Rectangle Body => new(UiChrome.WindowContent(Panel).X, Summary.Bottom + 10, UiChrome.WindowContent(Panel).Width,
        Panel.Bottom - 14 - (Summary.Bottom + 10));
    public int ContentHeight { get; }
    public int MaxScroll => Math.Max(0, ContentHeight - Body.Height);
    public int Scroll { get; }
    public IReadOnlyList<SkillBookElement> Elements { get; }
    public Rectangle ScrollTrack => new(Body.Right - 8, Body.Y, 8, Body.Height);
    /// <summary>
    /// The thumb height is Body.Height squared divided by the larger of the body and content
    /// heights, with a minimum of 16, and its top travels the rest of the track in proportion to
    /// Scroll/MaxScroll; for example, body 400 and content 800 give a thumb of 200, and scroll 200
    /// of 400 puts it at Body.Y + 100.
    /// </summary>
    public Rectangle ScrollThumb => new(ScrollTrack.X, Body.Y + (MaxScroll > 0 ? (Body.Height - Math.Max(16, Body.Height * Body.Height / Math.Max(Body.Height, ContentHeight))) * Scroll / MaxScroll : 0),
        8, Math.Max(16, Body.Height * Body.Height / Math.Max(Body.Height, ContentHeight)));

    public static Rectangle Chevron(Rectangle r) => new(r.X + 8, r.Y + 8, TextLineHeight, BookHeight);
    public static Rectangle HirelingName(Rectangle r) => new(r.X + 32, r.Y + 8, 220, BookHeight);
    public static Rectangle Class(Rectangle r) => new(r.X + 260, r.Y + 8, 150, BookHeight);
    public static Rectangle LevelBadge(Rectangle r) => new(r.X + 418, r.Y + 9, 70, 26);
    public static Rectangle Count(Rectangle r) => new(r.Right - 50, r.Y + 8, HeaderHeight, BookHeight);
    public static Rectangle Pip(Rectangle r, int index, int count)
    {
        // Pips are at most 10 pixels apart and shrink so that all of them fit in 120 pixels,
        // ending 58 pixels from the right edge; for example, 20 pips give a pitch of 6 and a width
        // of 4.
        int pitch = Math.Min(10, 120 / Math.Max(1, count));
        return new(r.Right - 58 - count * pitch + index * pitch, r.Y + 17, Math.Max(1, pitch - 2), 10);
    }
    public static Rectangle Icon(Rectangle r) => new(r.X + 12, r.Y + 10, 36, 36);
    /// <summary>
    /// Unlocked rows put the name on the first text line, while locked rows center a fixed-width
    /// name vertically in the 56-pixel row, with the preview to its right.
    /// </summary>
    public static Rectangle Name(Rectangle r, bool unlocked) => unlocked
        ? new(r.X + SkillTextInset, r.Y + 5, r.Width - 246, TextLineHeight)
        : new(r.X + SkillTextInset, r.Y + LockedTextY, LockedNameWidth, TextLineHeight);
    public static Rectangle Tier(Rectangle r) => new(r.Right - 178, r.Y + 5, 76, TextLineHeight);
    public static Rectangle Level(Rectangle r, bool unlocked) => new(r.Right - 96, r.Y + (unlocked ? 5 : LockedTextY), SkillHeight, TextLineHeight);
    public static Rectangle Progress(Rectangle r) => new(r.X + SkillTextInset, r.Y + BookHeight, r.Width - 72, 5);
    public static Rectangle Description(Rectangle r, bool unlocked) => unlocked
        ? new(r.X + SkillTextInset, r.Y + 37, r.Width - 72, TextLineHeight)
        : new(r.X + LockedPreviewInset, r.Y + LockedTextY, r.Width - 342, TextLineHeight);
    public static Rectangle Next(Rectangle r) => new(r.X + SkillTextInset, r.Y + 61, r.Width - 72, TextLineHeight);
    public static Rectangle BookName(Rectangle r) => new(r.X + SkillTextInset, r.Y + 2, r.Width - 148, 24);
    public static Rectangle Apply(Rectangle r) => new(r.Right - 80, r.Y + 2, 72, 24);
}
