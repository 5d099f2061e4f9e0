/*
 * Shows each hireling's skills as collapsible sections in a scrollable panel, with tooltips on
 * hover and Apply buttons for held books. Refresh copies the party and book lists and marks the
 * view and layout dirty when their contents change. RebuildIfDirty rebuilds the view only while
 * the window is open, and rebuilds the layout when it is dirty or the shared expansion's Version
 * has moved. Update handles hover, wheel and page scrolling, then clicks, and returns an (invSlot,
 * hirelingSlot) pair when an Apply button is hit. Draw only reads the cached layout and view.
 */
namespace ObleFen.Game.Ui;

using ObleFen.Net.Session;
using ObleFen.Net.Wire;
using Keys = Microsoft.Xna.Framework.Input.Keys;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Frozen;

/// <summary>The skill book: one expandable section per hireling with its skills, scrolling body,
/// hover tooltips and apply buttons for held books. Expansion lives with the window. The Layout
/// property exposes exact geometry.</summary>
public sealed class SkillsWindow : IWindow, IKeyboardTarget
{
	private readonly UiContext _ui;
	private readonly SkillBookExpansion _expansion;
	/// <summary>
	/// The shift keys are claimed because Update reads them and passes the result to the hover
	/// logic along with the wheel.
	/// </summary>
	public IReadOnlySet<Keys> BoundKeys { get; } = new[] { Keys.Escape, Keys.PageDown, Keys.PageUp, Keys.LeftShift, Keys.RightShift }.ToFrozenSet();
	private SkillBookView _view = new([], []);
	private Hireling[] _party = [];
	private HeldBook[] _books = [];
	private bool _viewDirty;
	private SkillBookLayout _layout;
	/// <summary>
	/// Holds the expansion Version the current layout was built against; a mismatch makes
	/// RebuildIfDirty rebuild even when _layoutDirty is false, so section toggles made through the
	/// expansion object show up.
	/// </summary>
	private int _layoutExpansionVersion = -1;
	private bool _layoutDirty;
	private int _scroll;
	private readonly SkillBookHover _hover;
	/// <summary>
	/// (-1, -1) stands for "pointer not over the window", so hit tests against the layout miss.
	/// </summary>
	private Point _mouse = new(-1, -1);

	public SkillsWindow(UiContext ui, SkillBookExpansion? expansion = null)
	{
		_ui = ui;
		_hover = new SkillBookHover(ui.Font);
		// With no expansion passed in, the window creates its own.
		_expansion = expansion ?? new SkillBookExpansion();
		// Built from the empty view with scroll 0, so Layout and TitleBar are usable before the
		// first Refresh.
		_layout = new SkillBookLayout(Bounds, _view, IsExpanded, 0);
		_layoutExpansionVersion = _expansion.Version;
	}

	public bool Open { get; private set; }
	public string Key => "skills";
	public Point Size => new(SkillBookLayout.Width, SkillBookLayout.Height);

	private Point _position = new(264, 64);
	public Point Position
	{
		get => _position;
		// Every rectangle in the layout depends on Bounds, so a move rebuilds at once.
		set { if (_position == value) return; _position = value; _layoutDirty = true; RebuildIfDirty(); }
	}

	public Rectangle Bounds => new(Position, Size);
	public SkillBookLayout Layout => _layout;
	public WindowTitleBar TitleChrome => Layout.Chrome;
	public Rectangle TitleBar => Layout.TitleDrag;
	public bool IsExpanded(Hireling h) => _expansion.IsExpanded(h);
	public SkillBookSkill? HoveredSkill => _hover.Skill;
	public SkillBookTooltipLayout? Tooltip => _hover.Tooltip;

	/// <summary>
	/// The view is rebuilt only while Open, so data refreshed while closed is picked up here on
	/// opening.
	/// </summary>
	public void Toggle() { Open = !Open; ClearHover(); RebuildIfDirty(); }
	public void Close() { Open = false; ClearHover(); }
	public void ClearHover() { _mouse = new(-1, -1); _hover.Clear(); }

	/// <summary>Refreshes the snapshot and updates as one call.</summary>
	public (int, int)? Update(PointerTracker pointer, IReadOnlyList<Hireling> party, IReadOnlyList<HeldBook> books, KeyTracker keys = default, bool focused = true)
	{
		Refresh(party, books);
		return Update(pointer, keys, focused);
	}

	public (int, int)? Update(PointerTracker pointer, KeyTracker keys = default, bool focused = true)
	{
		// While closed or unfocused, nothing scrolls or clicks, and the hover is cleared.
		if (!Open || !focused) { ClearHover(); return null; }
		RebuildIfDirty();
		// In the shift below, || binds tighter than ?:, so the wheel adds nothing when
		// _hover.Update returns true or the mouse is outside the body; otherwise each notch moves
		// 44 pixels, and a delta of +1 gives -44 (toward the top).
		_mouse = pointer.Inside && Bounds.Contains(pointer.X, pointer.Y)
			? new Point(pointer.X, pointer.Y) : new Point(-1, -1);
		// The body scrolls its own overflow only.
		var shift = _hover.Update(Layout, _mouse, pointer.ScrollDelta, keys.Down(Keys.LeftShift) || keys.Down(Keys.RightShift))
			|| !Layout.Body.Contains(_mouse) ? 0 : -pointer.ScrollDelta * 44;
		// Paging moves by the body height minus 88; a 400-pixel body pages by 312.
		if (keys.Pressed(Keys.PageDown)) shift += Layout.Body.Height - 88;
		if (keys.Pressed(Keys.PageUp)) shift -= Layout.Body.Height - 88;
		// The result is kept between the top (0) and the layout's MaxScroll.
		var next = Math.Clamp(_scroll + shift, 0, Layout.MaxScroll);
		// Rebuilding before the click check means hit tests use the element positions at the new
		// scroll.
		if (_scroll != next) { _scroll = next; _layoutDirty = true; RebuildIfDirty(); }
		if (!pointer.Clicked) return null;
		var hit = HandleClick();
		// Header and expand-all clicks change the expansion Version, so this rebuilds the layout
		// in the same frame.
		RebuildIfDirty();
		return hit;
	}

	/// <summary>Returns an (invSlot, hirelingSlot) pair when the apply button of a book row was
	/// clicked; headers toggle their section and the title close button closes the window.</summary>
	private (int, int)? HandleClick()
	{
		// Close is tested first, so it wins over anything beneath it.
		if (TitleChrome.HitClose(_mouse)) { Close(); return null; }
		if (Layout.ExpandAll.Contains(_mouse) || Layout.CollapseAll.Contains(_mouse))
		{
			// Both buttons share this loop; each hireling in the snapshot is set expanded when the
			// mouse is on ExpandAll and collapsed otherwise.
			foreach (var hireling in _party) _expansion.Set(hireling, Layout.ExpandAll.Contains(_mouse));
			return null;
		}
		// The first element under the mouse decides the result; skill rows carry no book and
		// return null.
		foreach (var element in Layout.Elements)
		{
			if (!element.Bounds.Contains(_mouse)) continue;
			if (element.Kind == SkillBookElementKind.Header)
			{
				_expansion.Set(element.Section.Hireling, !IsExpanded(element.Section.Hireling));
				return null;
			}
			var book = element.Book;
			if (book is null) return null;
			var button = SkillBookLayout.Apply(element.Bounds);
			// A click on a book row outside its Apply rectangle returns null.
			return button.Contains(_mouse) ? (book.InvSlot, element.Section.Hireling.Slot) : null;
		}
		return null;
	}

	public void Refresh(IReadOnlyList<Hireling> party, IReadOnlyList<HeldBook> books)
	{
		// Identical contents keep the cached view and layout untouched.
		if (!SameContents(party, _party) || !SameContents(books, _books))
		{
			// The lists are copied so that later comparisons run against a fixed snapshot rather
			// than the caller's lists.
			_party = party.ToArray();
			_books = books.ToArray();
			_viewDirty = true;
			_layoutDirty = true;
		}
		// While closed, the rebuild waits for Toggle or Update.
		if (Open) RebuildIfDirty();
	}

	/// <summary>
	/// The comparison is order-sensitive and uses the default equality of T, element by element.
	/// </summary>
	private static bool SameContents<T>(IReadOnlyList<T> incoming, T[] snapshot)
	{
		if (incoming.Count != snapshot.Length) return false;
		for (var i = 0; i < snapshot.Length; i++)
			if (!EqualityComparer<T>.Default.Equals(incoming[i], snapshot[i])) return false;
		return true;
	}

	private void RebuildIfDirty()
	{
		if (Open)
		{
			// A new view always forces a new layout.
			if (_viewDirty) { _view = new SkillBookView(_party, _books); _viewDirty = false; _layoutDirty = true; }
			_expansion.Initialize(_view.Sections);
		}
		if (!_layoutDirty && _layoutExpansionVersion == _expansion.Version) return;
		_layout = new SkillBookLayout(Bounds, _view, IsExpanded, _scroll);
		_layoutExpansionVersion = _expansion.Version;
		_layoutDirty = false;
		// The scroll is read back from the layout, so any adjustment the layout makes becomes the
		// stored offset.
		_scroll = _layout.Scroll;
		// The hover is recomputed with no wheel input, so the tooltip follows the rebuilt
		// geometry.
		if (Open) _hover.Update(Layout, _mouse, 0, false);
		else _hover.Clear();
	}

	public void Draw(SpriteBatch batch) => Draw(new SpriteBatchUiCanvas(_ui, batch));

	public void Draw(IUiCanvas canvas)
	{
		if (!Open) return;
		var l = Layout;
		Chrome(canvas, "ui.panel", Bounds);
		TitleChrome.Draw(canvas, _ui.Font, "SKILL BOOK", _mouse);
		Text(canvas, _view.Summary, l.SummaryText, UiTheme.GoldTint);
		UiChrome.Button(canvas, _ui.Font, l.ExpandAll, "Expand all", _mouse);
		UiChrome.Button(canvas, _ui.Font, l.CollapseAll, "Collapse all", _mouse);
		if (_view.Sections.Count == 0)
			Text(canvas, "No hirelings in the party.", new Rectangle(l.Body.X, l.Body.Y, l.Body.Width, 24), UiChrome.Muted);
		foreach (var element in l.Elements)
		{
			var r = element.Bounds;
			if (element.Kind == SkillBookElementKind.Header)
			{
				DrawHeader(canvas, element);
				continue;
			}
			if (element.Book is { } book)
			{
				Text(canvas, $"{book.Name}  x{book.Count}", SkillBookLayout.BookName(r), UiChrome.Muted);
				UiChrome.Button(canvas, _ui.Font, SkillBookLayout.Apply(r), "Apply", _mouse, true, UiTheme.GoldTint);
				continue;
			}
			// An element that is not a header and has neither a book nor a skill draws nothing.
			if (element.Skill is { } skill) DrawSkill(canvas, skill, r);
		}
		// The track and thumb appear only when the content overflows the body.
		if (l.MaxScroll > 0)
		{
			Chrome(canvas, "ui.scrollbar.track", l.ScrollTrack);
			Chrome(canvas, "ui.scrollbar.thumb", l.ScrollThumb);
		}
		if (Tooltip is { } tooltip) DrawTooltip(canvas, tooltip);
	}

	private void DrawHeader(IUiCanvas canvas, SkillBookElement element)
	{
		var hireling = element.Section.Hireling;
		var r = element.Bounds;
		Chrome(canvas, IsExpanded(hireling) ? "ui.button.pressed" : "ui.button.normal", r);
		if (IsExpanded(hireling)) Chrome(canvas, "ui.slot.highlight", r);
		Text(canvas, IsExpanded(hireling) ? "v" : ">", SkillBookLayout.Chevron(r), UiChrome.Muted);
		Text(canvas, hireling.Name, SkillBookLayout.HirelingName(r), Color.White);
		Text(canvas, hireling.Class, SkillBookLayout.Class(r), UiTheme.GoldTint);
		var badge = SkillBookLayout.LevelBadge(r);
		Chrome(canvas, "ui.tab.active", badge, UiTheme.GoldTint);
		Text(canvas, $"LV {hireling.Level}", new Rectangle(badge.X + 5, badge.Y, badge.Width - 10, badge.Height), Color.White);
		var skills = element.Section.Skills;
		// One pip per skill, filled gold when that skill is unlocked.
		for (var i = 0; i < skills.Count; i++)
		{
			var pip = SkillBookLayout.Pip(r, i, skills.Count);
			Chrome(canvas, "ui.bar.pip.frame", pip);
			if (skills[i].State.Unlocked) Chrome(canvas, "ui.bar.pip.fill", pip, UiTheme.GoldTint);
		}
		Text(canvas, $"{element.Section.UnlockedCount}/{skills.Count}", SkillBookLayout.Count(r), UiChrome.Muted);
	}

	private void DrawSkill(IUiCanvas canvas, SkillBookSkill skill, Rectangle r)
	{
		var state = skill.State;
		Chrome(canvas, state.Unlocked ? "ui.inset" : "ui.card.locked", r);
		var icon = SkillBookLayout.Icon(r);
		Chrome(canvas, state.Unlocked ? "ui.slot.filled" : "ui.card.locked", icon);
		canvas.DrawIcon(state.Unlocked ? HirelingSkills.EmblemFor(state.Name) : "ui.icon.lock",
			new Rectangle(icon.X + 5, icon.Y + 5, icon.Width - 10, icon.Height - 10),
			state.Unlocked ? Color.White : UiChrome.Muted);
		Text(canvas, state.Name, SkillBookLayout.Name(r, state.Unlocked), state.Unlocked ? Color.White : UiChrome.Muted);
		Text(canvas, skill.LevelLabel, SkillBookLayout.Level(r, state.Unlocked), UiTheme.GoldTint);
		Text(canvas, skill.Description, SkillBookLayout.Description(r, state.Unlocked), state.Unlocked ? Color.White : UiChrome.Muted);
		// Locked skills stop here, with no tier, progress bar or next line.
		if (!state.Unlocked) return;
		Text(canvas, skill.TierLabel, SkillBookLayout.Tier(r), UiTheme.GoldTint);
		var progress = SkillBookLayout.Progress(r);
		Chrome(canvas, "ui.bar.frame", progress);
		var fill = HirelingWindowLayout.ProgressFill(progress, skill.Progress);
		if (fill.Width > 0) Chrome(canvas, "ui.bar.fill", fill, UiTheme.GoldTint);
		Text(canvas, skill.NextLine, SkillBookLayout.Next(r), UiChrome.Muted);
	}

	private void DrawTooltip(IUiCanvas canvas, SkillBookTooltipLayout tooltip)
	{
		Chrome(canvas, "ui.tooltip", tooltip.Bounds);
		for (var i = 0; i < tooltip.VisibleLines.Count; i++)
		{
			var r = new Rectangle(tooltip.Bounds.X + 10, tooltip.Bounds.Y + 8 + i * _ui.Font.LineHeight, tooltip.Bounds.Width - 20, _ui.Font.LineHeight);
			var row = tooltip.VisibleRows[i];
			var x = r.X;
			// The gold prefix row.Range is drawn first; the remaining characters of row.Text, past
			// Range.Length, continue in white from its measured width.
			if (row.Range.Length > 0) { canvas.TextClipped(row.Range, x, r.Y, UiTheme.GoldTint, r); x += _ui.Font.Measure(row.Range); }
			canvas.TextClipped(row.Text[row.Range.Length..], x, r.Y, Color.White, r);
		}
	}

	private void Chrome(IUiCanvas canvas, string key, Rectangle box, Color? tint = null)
		=> canvas.DrawNineSlice(key, box, tint ?? Color.White);

	/// <summary>
	/// The text is fitted to the box width and centred vertically; with a 24-pixel box and a
	/// 12-pixel line it starts 6 pixels down, and a box shorter than a line gets no offset.
	/// </summary>
	private void Text(IUiCanvas canvas, string text, Rectangle box, Color color) =>
		canvas.TextClipped(UiTextLayout.Fit(text, box.Width, _ui.Font.Measure), box.X, box.Y + Math.Max(0, (box.Height - _ui.Font.LineHeight) / 2), color, box);
}
