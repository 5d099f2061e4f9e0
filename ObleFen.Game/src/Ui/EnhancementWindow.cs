/*
 * Shows the server's enhancement quotes one at a time and sends a request for the selected quote
 * when Enhance is clicked at the anvil. The quotes, pending state, result notice and open state
 * all live in the shared EnhancementFeature; the window keeps only the page index, a snapshot
 * reference and the hover point. Synchronize and Update re-read the feature through Refresh, which
 * clamps the index so that a shrinking quote list pulls it back into range.
 */
using ObleFen.Net.Wire;
using ObleFen.Net.Session;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MgColor = Microsoft.Xna.Framework.Color;

namespace ObleFen.Game.Ui;

/// <summary>Server-gated enhancement anvil: paged authoritative quotes, and a client
/// request only for a selected quote while standing at the anvil.</summary>
public sealed class EnhancementWindow(UiContext ui, WorldFlow flow) : IServerWindow
{
    private readonly EnhancementFeature _feature = flow.WindowFeatures.Get<EnhancementFeature>();
    private Point _mouse = new(-1, -1);
    private int _index;
    private EnhancementSnapshot? _snapshot;
    public bool Open => _feature.Open;
    public string Key => "enhancement";
    public Point Size => new(EnhancementLayout.Width, EnhancementLayout.Height);
    public Point Position { get; set; }
    public Rectangle Bounds => new(Position, Size);
    public EnhancementLayout Layout => new(Bounds);
    public WindowTitleBar TitleChrome => Layout.Chrome;
    public Rectangle TitleBar => TitleChrome.TitleBounds;
    public Rectangle Previous => Layout.Previous;
    public Rectangle Next => Layout.Next;
    public Rectangle Enhance => Layout.Enhance;
    public void Show() => _feature.RequestOpen();
    public bool TakeRefreshRequest() => _feature.TakeRefreshRequest();
    public void Close() => _feature.Close();
    public void ClearHover() => _mouse = new Point(-1, -1);
    public void DrawTitleBar(IUiCanvas canvas)
    {
        if (!Open) return;
        TitleChrome.Draw(canvas, ui.Font, "ENHANCEMENT ANVIL", _mouse);
    }
    public void Refresh(WorldFlow flow)
    {
        _snapshot = _feature.Snapshot;
        // Clamp to the last quote, or to 0 when there are none: with 3 quotes, an index of 5
        // becomes 2.
        _index = Math.Clamp(_index, 0, Math.Max(0, (_feature.Snapshot?.Items.Count ?? 0) - 1));
    }
    private EnhancementQuote? Selected()
    {
        var items = _feature.Snapshot?.Items;
        return items is { Count: > 0 } ? items[Math.Clamp(_index, 0, items.Count - 1)] : null;
    }
    public OutgoingMessage? Update(PointerTracker pointer, WorldFlow flow)
    {
        // Hover is reset on every call, so it stays cleared whenever the pointer is outside the
        // open window.
        ClearHover();
        if (!Open || !pointer.Inside || !Bounds.Contains(pointer.X, pointer.Y)) return null;
        _mouse = new Point(pointer.X, pointer.Y);
        Refresh(flow);
        // The quote is read before the click changes the index, so a request uses the page that
        // was on screen.
        var quote = Selected();
        if (!pointer.Clicked) return null;
        if (TitleChrome.HitClose(_mouse)) { Close(); return null; }
        // While a request is pending, the close button still works but paging and Enhance are
        // ignored.
        if (_feature.Pending) return null;
        if (Previous.Contains(_mouse)) _index = Math.Max(0, _index - 1);
        if (Next.Contains(_mouse)) _index = Math.Min(Math.Max(0, (_snapshot?.Items.Count ?? 0) - 1), _index + 1);
        // A request is built only when there is a quote, the click lands on Enhance and the player
        // is standing at the anvil; otherwise nothing is sent.
        return quote is not null && Enhance.Contains(_mouse) && flow.Interactions.AtAnvil ? _feature.Submit(quote) : null;
    }
    public void Draw(SpriteBatch batch, WorldFlow flow)
        => Draw(new SpriteBatchUiCanvas(ui, batch), flow);
    /// <summary>Draw the selected quote, success chance, material and gold costs,
    /// failure terms and the last server notice, wrapped into the notice area.</summary>
    public void Draw(IUiCanvas canvas, WorldFlow flow)
    {
        if (!Open) return;
        var quote = Selected();
        canvas.DrawNineSlice("ui.panel", Bounds);
        DrawTitleBar(canvas);
        var layout = Layout;
        UiChrome.Button(canvas, ui.Font, layout.Previous, "Previous", _mouse, !_feature.Pending && _index > 0,
            accent: UiTheme.GoldTint);
        UiChrome.Button(canvas, ui.Font, layout.Next, "Next", _mouse, !_feature.Pending && _index + 1 < (_feature.Snapshot?.Items.Count ?? 0),
            accent: UiTheme.GoldTint);
        if (quote is not null)
        {
            Line(canvas, $"{_index + 1}/{_feature.Snapshot!.Items.Count}  {quote.Item} -> {quote.Target}", layout.Item);
            Line(canvas, $"Success chance: {quote.Chance}%", layout.Chance);
            Line(canvas, $"{quote.MaterialCount} {quote.Ore}", layout.Ore);
            Line(canvas, $"{quote.MaterialCount} {quote.Verdant}", layout.Verdant);
            Line(canvas, $"{quote.Gold} gold", layout.Gold);
            Line(canvas, "Failure: " + quote.Failure + "; costs spent. Item survives.", layout.Failure);
        }
        else Line(canvas, "No eligible carried gear. Approach the anvil to refresh.", layout.Item);
        // The notice is light gray with no result, orange for a rejected request, light green for
        // an accepted success, and light gray for anything else.
        var color = _feature.Result switch
        {
            null => MgColor.LightGray,
            { Accepted: false } => MgColor.Orange,
            { Success: true } => MgColor.LightGreen,
            _ => MgColor.LightGray,
        };
        int y = layout.Notice.Y;
        foreach (var line in ui.Font.Wrap(_feature.Result?.Message ?? "", layout.Notice.Width))
        {
            // Stop before a wrapped line would pass the notice bottom, so a long message is cut
            // off rather than drawn over the Enhance button.
            if (y + ui.Font.LineHeight > layout.Notice.Bottom) break;
            canvas.TextClipped(line, layout.Notice.X, y, color, layout.Notice);
            y += ui.Font.LineHeight;
        }
        UiChrome.Button(canvas, ui.Font, layout.Enhance, _feature.Pending ? "Waiting..." : "Enhance", _mouse,
            quote is not null && !_feature.Pending && flow.Interactions.AtAnvil, accent: UiTheme.GoldTint);
    }
    /// <summary>
    /// Re-reads the feature, then returns a refresh message only when the feature holds a pending
    /// refresh request, clearing the old notice first; otherwise it returns default.
    /// </summary>
    public ServerWindowUpdate Synchronize()
    {
        Refresh(flow);
        if (!TakeRefreshRequest()) return default;
        _feature.ClearNotice();
        return new(EnhancementRequests.Refresh());
    }
    /// <summary>
    /// Input reaches the window only while it has focus.
    /// </summary>
    OutgoingMessage? IServerWindow.Update(PointerTracker pointer, KeyTracker keys, bool focused)
        => focused ? Update(pointer, flow) : null;
    void IServerWindow.Draw(SpriteBatch batch, bool focused) => Draw(batch, flow);
    /// <summary>
    /// Fits the text to the row width with UiTextLayout.Fit, then draws it clipped to the row.
    /// </summary>
    private void Line(IUiCanvas canvas, string text, Rectangle bounds)
        => canvas.TextClipped(UiTextLayout.Fit(text, bounds.Width, ui.Font.Measure), bounds.X, bounds.Y, MgColor.White, bounds);
}
