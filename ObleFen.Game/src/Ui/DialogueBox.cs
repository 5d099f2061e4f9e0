using ObleFen.Net.Session;
using ObleFen.Game.Assets;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace ObleFen.Game.Ui;

/// <summary>Paged speech presentation over the authoritative line.</summary>
public sealed class DialogueBox
{
    // The box is deliberately centred horizontally: with no portrait the text
    // needs the free space on BOTH sides, not a wide box pressed to one edge.
    public static Rectangle Bounds => new(ScreenSideInset, FenvofenGame.LogicalHeight - ScreenBottomInset - BoxHeight,
                                          FenvofenGame.LogicalWidth - 2 * ScreenSideInset, BoxHeight);
    // Classic ServerMessage over a readable talking panel. The atlas owns both the
    // nine-slice panel and this textured name plate, so no procedural chrome remains.
    private const int ScreenSideInset = 64, ScreenBottomInset = 50, BoxHeight = 232;
    private const int ContentInset = 24, PortraitSize = 176, PortraitTopInset = 16, TextPortraitGap = 24;
    private const int FrameRim = 6, NamePlateHeight = 26, TextScale = 2;
    private const int NamePlateGap = 2;
    private const int NamePlateTextTopInset = 5;
    private const int MinimumPortraitScale = 2;
    private const double PortraitHeightFraction = 0.55;
    private const int SignInset = 16;
    private const int SignPageRows = 4;
    private const int SignHeaderGap = 4;
    private const int SignNextMarkerBottomInset = 14;
    private readonly PakAtlas? _atlas;
    private readonly Func<string, int> measure;
    private readonly Func<string, Rectangle?> spriteBounds;
    private readonly Func<string, Rectangle?>? contentBounds;

    private SpeechLine? _seen, _line;                 // identity: refresh on line change
    private IReadOnlyList<WrappedTextRow> _rows = [];
    private readonly List<(string Key, Rectangle Bounds)> _portrait = [];
    private Rectangle _textBounds, _portraitBounds = Rectangle.Empty, _panelBounds;
    private int _page;

    private const int RowHeight = 32,
    PageRows = 5, NextMarkerHeight = 5, NextMarkerWidth = 9;

    private const int NextMarkerRightInset = 12, NextMarkerBottomInset = 22;

    private int RowsPerPage => _line is { IsSign: true } ? SignPageRows : PageRows;

    /// <summary>Immediate measurement for headless contracts: no atlas, no typewriter.</summary>
    public DialogueBox(Func<string, int> measure, Func<string, Rectangle?> spriteBounds, Func<string, Rectangle?>? contentBounds = null)
    { this.measure = measure; this.spriteBounds = spriteBounds; this.contentBounds = contentBounds; _rows = []; _portrait = []; _panelBounds = Bounds; }

    public DialogueBox(UiContext ui) : this(text => ui.Font.Measure(text),
                                            key => ui.Atlas is { } atlas && atlas.TryGetSpriteBounds(key, out var bounds)
                                                ? bounds : null,
                                            key => ui.Atlas is { } atlas && atlas.TryGetSpriteContentBounds(key, out var bounds)
                                                ? bounds : null)
        => _atlas = ui.Atlas;

    /// <summary>Recompute layout when the server's line does.</summary>
    public void Refresh(SpeechLine? line)
    {
        // Keyed on reference identity because Update calls this every frame. The same instance
        // keeps the current page, while a new instance with equal text starts again at page 0.
        if (ReferenceEquals(_seen, line)) return;
        // _seen outlives _line. After a dismissal clears _line, the same instance coming back from
        // the flow hits the identity check and does not reopen the box.
        _seen = _line = line;
        // The page and portrait layers are reset before the null check, so a closed box never
        // keeps an earlier speaker's layers.
        _page = 0; _portrait.Clear();
        if (line is null) return;
        _panelBounds = Bounds;   // reset per refresh: a normal line must not
                                 // keep a prior sign's panel shape

        if (line.IsSign)
        {
            // The wrap width is 652 - 32 = 620. That leaves 16px on each side, matching SignInset.
            const int signWidth = 652;
            int textWidth = signWidth - RowHeight;
            // Widths are measured at TextScale because rows are drawn at scale 2.
            _rows = TextWrap.SourceRows(line.Text, text => measure(text) * TextScale, textWidth);
            PrepareSignPage();
            return;
        }

        if (line.SpriteKey is { } body && _atlas is { } warmAtlas)
            warmAtlas.Warm(line.HeadKey is { } head ? new[] { body, head } : new[] { body }, Array.Empty<string>());

        // The speaker's own lines put the portrait on the left; everyone else's go on the right.
        _portraitBounds = new(line.IsSelf ? Bounds.Left + ContentInset : Bounds.Right - ContentInset - PortraitSize,
                              Bounds.Top + PortraitTopInset, PortraitSize, PortraitSize);
        int textLeft = line.IsSelf ? Bounds.Left + ContentInset + PortraitSize + TextPortraitGap
                                   : Bounds.Left + ContentInset;
        // The box is 1088 - 2*64 = 960 wide, so text gets 960 - 48 - 176 - 24 = 712px. The 160px
        // height holds PageRows (5) rows of 32.
        _textBounds = new(textLeft, Bounds.Top + ContentInset,
                          Bounds.Width - 2 * ContentInset - PortraitSize - TextPortraitGap, 160);
        // Without a portrait, text spans 960 - 48 = 912px and starts below the name plate: top +
        // 16 + 26 + 2 = 44.
        if (line.SpriteKey is null) _textBounds = new(Bounds.Left + ContentInset,
            Bounds.Top + PortraitTopInset + NamePlateHeight + NamePlateGap, Bounds.Width - 2 * ContentInset, 160);
        _rows = TextWrap.SourceRows(line.Text, text => measure(text) * TextScale, _textBounds.Width);
        PreparePortrait(line);
    }

    /// <summary>Size the sign panel to the widest row of the current page, centred
    /// above the bottom inset, with the title band at the top.</summary>
    private void PrepareSignPage()
    {
        var rows = _rows.Skip(_page * SignPageRows).Take(SignPageRows).ToArray();
        // The panel is the widest row plus 32px padding. A widest row of 300 gives 332.
        int signWidth = Math.Max(measure("Sign"), rows.Max(row => measure(row.Text) * TextScale)) + RowHeight;
        // With 4 rows the height is 62 + 4*32 = 190.
        int signHeight = 62 + rows.Length * RowHeight;
        // Centred horizontally: (1088 - 332) / 2 = 378.
        _panelBounds = new((FenvofenGame.LogicalWidth - signWidth) / 2,
                           FenvofenGame.LogicalHeight - ScreenBottomInset - signHeight,
                           signWidth, signHeight);
        _textBounds = new(_panelBounds.Left + SignInset,
                          _panelBounds.Top + PortraitTopInset + NamePlateHeight + SignHeaderGap,
                          signWidth - RowHeight, rows.Length * RowHeight);
    }

    /// <summary>Scale the body and optional head layers into the portrait slot as one
    /// figure, anchored at the slot's top and centred on the head when present.</summary>
    private void PreparePortrait(SpeechLine line)
    {
        if (line.SpriteKey is null || spriteBounds(line.SpriteKey) is not { } body) return;
        // Without a content-bounds source, the full sprite frame is used. Zero-sized content stops
        // here, which keeps shownHeight from being zero.
        if ((contentBounds is null ? body : contentBounds(line.SpriteKey)) is not { Width: > 0, Height: > 0 } bodyContent) return;

        Rectangle? head = line.HeadKey is { } headKey ? spriteBounds(headKey) : null;
        Rectangle? headContent = head is null ? null : contentBounds is null ? head : contentBounds(line.HeadKey!);

        // Waving avatars can have a wider mouth/hand swing than the idle head. Use
        // the whole visible layer for nearest-neighbour scale to keep every frame in
        // the same slot; independent per-frame scaling makes the talk cycle flicker.
        var visible = headContent is { } headVisible ? Rectangle.Union(bodyContent, headVisible) : bodyContent;
        // With a head, the visible part runs from the union's top down to the head's bottom or the
        // body's midpoint, whichever is lower. Without a head it is 55% of the height, so 40
        // becomes 22. Either result is at least 1.
        int shownHeight = headContent is { } headShown
            ? Math.Max(headShown.Bottom, bodyContent.Top + (bodyContent.Height + 1) / 2) - visible.Top
            : (int)Math.Ceiling(visible.Height * PortraitHeightFraction);
        // Rounding up makes the shown part fill the slot, and DrawIcon clips the overflow. A
        // shownHeight of 30 gives ceil(176/30) = 6.
        int scale = Math.Max(MinimumPortraitScale, (int)Math.Ceiling((double)_portraitBounds.Height / shownHeight));
        int centerX = headContent?.Center.X ?? visible.Center.X;

        // Layers use their full sprite frame, offset from the shared centre and top. Body and head
        // then line up at one scale.
        void AddLayer(string key, Rectangle layer)
            => _portrait.Add((key, new(_portraitBounds.Center.X + (layer.X - centerX) * scale,
                                       _portraitBounds.Top + (layer.Y - visible.Y) * scale,
                                       layer.Width * scale, layer.Height * scale)));

        AddLayer(line.SpriteKey, body);
        // The head is added after the body so it draws on top. It needs both its frame and its
        // content bounds.
        if (head is { } headLayer && headContent is not null) AddLayer(line.HeadKey!, headLayer);
    }

    public bool Open => _line is not null;
    /// <summary>
    /// RowsPerPage is 4 for signs and 5 otherwise, so paging follows the current line's kind.
    /// </summary>
    public bool HasNext => (_page + 1) * RowsPerPage < _rows.Count;

    /// <summary>Click inside the panel to flip or close; click outside or Escape
    /// dismisses. A dismissal is reported back to the flow.</summary>
    public bool Update(WorldFlow flow, KeyTracker keys, PointerTracker pointer)
    {
        Refresh(flow?.Speech);
        bool handled = Update(keys, pointer);
        // A dismissal is reported only when this update closed the box.
        if (handled && !Open) flow?.DismissSpeech();
        return handled;
    }

    public bool Update(KeyTracker keys, PointerTracker pointer)
    {
        if (!Open) return false;
        // This is checked before paging, so Escape or a click outside closes the box even with
        // pages left, and an outside click never flips a page.
        if (keys.Pressed(Keys.Escape) || pointer.Clicked && !_panelBounds.Contains(pointer.X, pointer.Y)) { _line = null; return true; }

        if (keys.Pressed(Keys.Enter) || keys.Pressed(Keys.Space) || pointer.Clicked) // NEXT
        {
            // A sign panel is resized on every page because its width follows that page's widest
            // row.
            if (HasNext) { _page++; if (_line is { IsSign: true }) PrepareSignPage(); }
            else _line = null;
        }
        // While open, the box consumes input every frame, even when no key was pressed.
        return true;
    }

    public void Draw(IUiCanvas canvas)
    {
        if (_line is not { } line) return;
        canvas.DrawNineSlice("ui.panel", _panelBounds);

        var socket = _portraitBounds;
        // The filled socket is the portrait slot plus a 6px rim, 188x188.
        socket.Inflate(FrameRim, FrameRim);
        if (line.SpriteKey is not null)
            canvas.DrawNineSlice("ui.slot.filled", socket);
        foreach (var portrait in _portrait)
            canvas.DrawIcon(portrait.Key, portrait.Bounds, Color.White, _portraitBounds);

        int plateWidth = line.IsSign ? measure("Sign") + RowHeight : 0;
        // Sign plates are centred at the panel top. Without a portrait, the plate sits at the top
        // left. Otherwise it goes under the socket.
        var plate = line.IsSign ? new Rectangle(_panelBounds.Center.X - plateWidth / 2, _panelBounds.Top + PortraitTopInset, plateWidth, NamePlateHeight)
            : line.SpriteKey is null ? new(Bounds.Left + ContentInset, Bounds.Top + PortraitTopInset, PortraitSize, NamePlateHeight)
            : new(socket.X, socket.Bottom + NamePlateGap, socket.Width, NamePlateHeight);
        canvas.DrawNineSlice("ui.button.normal", plate);
        canvas.TextClipped(line.Name, plate.Center.X - measure(line.Name) / 2, plate.Y + NamePlateTextTopInset, UiTheme.GoldTint, plate);

        if (HasNext)
        {
            int markerBottom = line.IsSign ? SignNextMarkerBottomInset : NextMarkerBottomInset;
            // Five 1px rows, each shifted right by one and 2px narrower (9, 7, 5, 3, 1), draw a
            // downward arrow.
            for (int row = 0; row < NextMarkerHeight; row++)
                canvas.Border(new(_textBounds.Right - NextMarkerRightInset + row,
                                  _panelBounds.Bottom - markerBottom + row,
                                  NextMarkerWidth - row * 2, 1), UiTheme.GoldTint);
        }

        int end = Math.Min(_rows.Count, (_page + 1) * RowsPerPage);
        // Rows are placed by i modulo the page size, so each page starts at the top of the text
        // area.
        for (int i = _page * RowsPerPage; i < end; i++)
            canvas.TextClipped(_rows[i].Text, _textBounds.X, _textBounds.Y + (i % RowsPerPage) * RowHeight,
                Color.White, _textBounds, TextScale);
    }
}
