/*
 * Lays out the crafting window in pixel rectangles. The title bar, status strip, controls row and
 * footer all come from the panel, and the scrolling body fills the space between the controls row
 * and the footer. The constructor stacks section headers and recipe rows at offsets measured from
 * the top of the body, clamps the scroll against the total content height, shifts everything up by
 * the scroll, and keeps only the elements that touch the body. The static helpers place widgets
 * inside the bounds of a single row.
 */
using ObleFen.Net.Wire;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObleFen.Game.Ui;

public sealed record CraftElement(Rectangle Bounds, CraftSection Section, CraftRow? Row = null);

public sealed class CraftLayout
{
    public const int Width = 720, Height = 640, ScrollStep = 28;
    private const int HeaderHeight = 32, LockedRowHeight = 58, SectionSpacing = 8;
    private const int RowPadding = 8, ChipTop = 56, ChipPitch = 28, ChipHeight = 24, ChipColumns = 2;

    public CraftLayout(Rectangle panel, CraftModel model, int scroll)
    {
        Panel = panel;
        var elements = new List<CraftElement>();
        int y = 0;
        void Add(int height, CraftSection section, CraftRow? row = null)
        {
            // Width is cut by 12 so rows stay clear of the 8-pixel scroll track at the body's
            // right edge. The y value here does not yet include scroll.
            elements.Add(new CraftElement(new(Body.X, Body.Y + y, Body.Width - 12, height), section, row));
            y += height;
        }

        foreach (var section in model.Sections)
        {
            Add(HeaderHeight, section);
            if (model.IsExpanded(section.Category))
                foreach (var row in section.Rows)
                    Add(row.Recipe.Learned
                        ? ChipTop + RowPadding + ((row.Inputs.Count + 2) / ChipColumns) * ChipPitch
                        : LockedRowHeight, section, row);
            // The gap is added after every section, collapsed or not, and after the last one too,
            // so ContentHeight includes a trailing gap.
            y += SectionSpacing;
        }

        ContentHeight = y;
        // The clamp must follow the ContentHeight assignment, because MaxScroll depends on it.
        // MaxScroll is never negative, so the clamp range is always valid.
        Scroll = Math.Clamp(scroll, 0, MaxScroll);
        // Partly visible elements are kept, so drawing code still has to clip to Body.
        Elements = elements
            .Select(element => element with { Bounds = new(element.Bounds.X, element.Bounds.Y - Scroll,
                element.Bounds.Width, element.Bounds.Height) })
            .Where(element => Body.Intersects(element.Bounds)).ToArray();
    }

    public Rectangle Panel { get; }
    public Rectangle Title => WindowTitleBar.ForWindow(Panel).Bounds;
    public WindowTitleBar Chrome => new(Title);
    public Rectangle Close => Chrome.CloseButton;
    public Rectangle TitleDrag => Chrome.TitleBounds;
    public Rectangle Status => new(UiChrome.WindowContent(Panel).X, Title.Bottom + 8,
        UiChrome.WindowContent(Panel).Width, 42);
    public Rectangle Profession => new(Status.X, Status.Y, 150, Status.Height);
    public Rectangle Level => new(Profession.Right + 8, Status.Y, 88, Status.Height);
    public Rectangle Gold => new(Level.Right + 8, Status.Y, 120, Status.Height);
    public Rectangle ViewNotice => new(Status.Right - 272, Status.Y + 8, 272, 26);
    public Rectangle Controls => new(Status.X, Status.Bottom + 8, Status.Width, 30);
    public Rectangle Filter => new(Controls.X, Controls.Y, 240, 30);
    public Rectangle Expand => new(Controls.Right - 228, Controls.Y, 108, 30);
    public Rectangle Collapse => new(Controls.Right - 116, Controls.Y, 116, 30);
    public Rectangle Footer => new(UiChrome.WindowContent(Panel).X, Panel.Bottom - 40,
        UiChrome.WindowContent(Panel).Width, ChipHeight);
    /// <summary>
    /// The body runs from 10 pixels below the controls row to 8 pixels above the footer.
    /// </summary>
    public Rectangle Body => new(Controls.X, Controls.Bottom + 10, Controls.Width, Footer.Y - Controls.Bottom - 18);
    public int ContentHeight { get; }
    public int Scroll { get; }
    /// <summary>
    /// This is zero when the content fits, which pins Scroll to 0.
    /// </summary>
    public int MaxScroll => Math.Max(0, ContentHeight - Body.Height);
    public IReadOnlyList<CraftElement> Elements { get; }
    public Rectangle ScrollTrack => new(Body.Right - 8, Body.Y, 8, Body.Height);
    public Rectangle ScrollThumb
    {
        get
        {
            // Thumb height is the visible fraction of the track, with a minimum of 16. For
            // example, a body of 400 and content of 800 give a thumb of 200. With MaxScroll 400
            // and Scroll 200, the thumb sits at 200*200/400 = 100 pixels down.
            int h = Math.Max(16, Body.Height * Body.Height / Math.Max(Body.Height, ContentHeight));
            return new(ScrollTrack.X, Body.Y + (MaxScroll > 0 ? (Body.Height - h) * Scroll / MaxScroll : 0),
                8, h);
        }
    }
    public static Rectangle Icon(Rectangle row) => new(row.X + RowPadding, row.Y + RowPadding, 40, 40);
    public static Rectangle Name(Rectangle row) => new(row.X + 60, row.Y + RowPadding, row.Width - 156, 20);
    public static Rectangle Requirements(Rectangle row) => new(row.X + 60, row.Y + 30, row.Width - 68, 20);
    public static Rectangle Craft(Rectangle row) => new(row.Right - 84, row.Y + 8, 76, 26);
    public static Rectangle Chip(Rectangle row, int index)
    {
        const int inset = RowPadding * 2;
        int columnWidth = (row.Width - inset - 8) / ChipColumns;
        return new(row.X + RowPadding + (index % ChipColumns) * (columnWidth + 8),
            row.Y + ChipTop + (index / ChipColumns) * ChipPitch, columnWidth, ChipHeight);
    }
}
