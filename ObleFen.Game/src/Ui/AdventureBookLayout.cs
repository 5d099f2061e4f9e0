/*
 * Computes fixed screen rectangles for a window with two side-by-side lists and a detail card. The
 * window bounds are constant, and the title bar and close button derive from them. The party
 * column sits under the title, with the box column and the card following to its right. List trims
 * a column's header, Row stacks 54-pixel rows at a 60-pixel pitch, and the static Row helpers
 * split a row into portrait, name, class and health. Every property recomputes from these values
 * each time it is read.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;

namespace ObleFen.Game.Ui;

/// <summary>Deterministic adventure book geometry with dual party and box lists.</summary>
public sealed class AdventureBookLayout
{
	public const int RowHeight = 60;
	public const int VisibleRows = 8;
	public Rectangle Bounds { get; } = new(44, 74, 1000, 620);
	public Rectangle Title => WindowTitleBar.ForWindow(Bounds).Bounds;
	public WindowTitleBar Chrome => new(Title);
	public Rectangle Close => Chrome.CloseButton;
	public Rectangle Party => new(
		UiChrome.WindowContent(Bounds).X, Title.Bottom + 12, 300, 514);
	public Rectangle Box => new(Party.Right + 16, Party.Y, 300, Party.Height);
	public Rectangle Card => new(Box.Right + 24, Party.Y, 320, Party.Height);

	/// <summary>List area below the column's 28-pixel header.</summary>
	public Rectangle List(bool box)
	{
		Rectangle list = box ? Box : Party;
		return new(list.X, list.Y + 28, list.Width, list.Height - 28);
	}

	public Rectangle Row(bool box, int visibleIndex)
	{
		Rectangle list = List(box);
		// Example: Row(false, 2) starts 4 + 2 * 60 = 124 pixels below the top of the party list,
		// and row 7 ends at 478, inside the 486-pixel list.
		return new(list.X + 6, list.Y + 4 + visibleIndex * RowHeight, list.Width - 18, 54);
	}

	public static Rectangle RowPortrait(Rectangle row) => new(row.X + 4, row.Y + 5, 44, 44);
	public static Rectangle RowName(Rectangle row) =>
		new(row.X + 56, row.Y + 4, row.Width - 138, 22);
	public static Rectangle RowClass(Rectangle row) =>
		new(row.X + 56, row.Y + 28, row.Width - 142, 22);
	public static Rectangle RowHealth(Rectangle row) =>
		new(row.Right - 76, row.Y + 4, 72, 22);
	public Rectangle Portrait => new(Card.X + 8, Card.Y, 64, 64);
	public Rectangle Identity => new(Portrait.Right + 12, Card.Y,
		Card.Right - Portrait.Right - 20, 68);
	public Rectangle Health => new(Card.X + 8, Card.Y + 88, Card.Width - 16, 18);
	public Rectangle HealthBar => new(Health.X, Health.Bottom + 4, Health.Width, 12);
	public Rectangle StatTile(int index) => new(
		Card.X + 8 + index % 2 * 156, HealthBar.Bottom + 16 + index / 2 * RowHeight, 148, 54);
	public Rectangle Action => new(Card.X + 8, Card.Bottom - 44, Card.Width - 16, 40);
	public Rectangle Message => new(Card.X + 8, Action.Y - 90, Card.Width - 16, 80);
	public Rectangle Footer => new(Bounds.X + 16, Bounds.Bottom - 36, Bounds.Width - 32, 30);
}
