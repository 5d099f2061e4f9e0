using Microsoft.Xna.Framework;
using ObleFen.Net.Session;

namespace ObleFen.Game.Ui;

/// <summary>Window front-to-back: clicks raise; drag the title of the window you grabbed. Programmatic moves don't raise.</summary>
public sealed class WindowManager
{
    private readonly IReadOnlyList<IWindow> _windows;
    /// <summary>Back-to-front (last = front).</summary>
    private readonly List<IWindow> _z;
    private IWindow? _dragging;
    private Point _grab;
    private readonly HashSet<IWindow> _lastOpen = [];
    private readonly Dictionary<IWindow, Point> _savedPositions = [];

    /// <summary>
    /// The z-order starts in constructor order, so the last window passed begins at the front.
    /// </summary>
    public WindowManager(params IWindow[] windows) { _windows = windows; _z = [.. windows]; }

    public IWindow? Focused { get { for (int i = _z.Count - 1; i >= 0; i--) if (_z[i].Open) return _z[i]; return null; } }
    /// <summary>True when the windows own the last pointer sample.</summary>
    public bool PointerOwned { get; private set; }
    public IReadOnlyList<IWindow> ZOrder => _z;

    /// <summary>True when an open window's bounds hold the canvas point.</summary>
    public bool IsOver(int x, int y) => TopAt(x, y) != null;

    /// <summary>The pointer for a window, or an empty one when another window owns it.</summary>
    public PointerTracker PointerFor(IWindow window, PointerTracker pointer)
    {
        // A drag or a held press keeps the pointer with its window even outside that window's
        // bounds. With no owner, every window gets the pointer.
        IWindow? owner = _pointerOwner ?? TopAt(pointer.X, pointer.Y);
        return owner is null || ReferenceEquals(owner, window) ? pointer : default;
    }

    public void PlaceTemporarily(IWindow window, Point position)
    {
        // TryAdd keeps the first saved position, so repeated temporary placements still restore
        // the original one.
        _savedPositions.TryAdd(window, window.Position);
        window.Position = Clamp(window, position);
    }

    public void RestorePosition(IWindow window)
    {
        if (!_savedPositions.Remove(window, out Point position)) return;
        window.Position = Clamp(window, position);
    }

    public void ClearHover() { foreach (IWindow w in _windows) w.ClearHover(); }

    private IWindow? _pressedOwner;

    /// <summary>Hover reset, raise on open, pointer ownership, click raise and title drag. True on the pass a drag ends. `overlay` lets a window outside the
    /// manager (e.g. the summon panel) take part in click arbitration without the manager drawing it.</summary>
    public bool Update(PointerTracker pointer, Rectangle? overlay = null)
    {
        // Newly opened windows are raised before hit testing. A click on the pass they open finds
        // them in front.
        ClearHover();
        RaiseNewlyOpened();
        ReclampAll();
        // The press owner survives the release pass, so the window that took the press also gets
        // the release.
        if (!pointer.Down && !pointer.Released) _pressedOwner = null;
        if (pointer.Clicked || pointer.RightClicked) _pressedOwner = TopAt(pointer.X, pointer.Y);
        // A drag beats a press, and a press beats hover. Hover needs the pointer inside the
        // canvas.
        _pointerOwner = _dragging ?? _pressedOwner ?? (pointer.Inside ? TopAt(pointer.X, pointer.Y) : null);
        if (!pointer.Down) _pressedOwner = null;
        // The overlay counts as owning the pointer even though it is not in the z-order.
        PointerOwned = _pointerOwner != null || (overlay?.Contains(pointer.X, pointer.Y) ?? false);
        if (_dragging != null)
        {
            // Returning here skips click raising for the whole drag. Releasing the button or
            // closing the window ends the drag.
            if (pointer.Down && _dragging.Open) { _dragging.Position = Clamp(_dragging, new Point(pointer.X - _grab.X, pointer.Y - _grab.Y)); return false; }
            _dragging = null;
            return true;
        }
        if (pointer.Clicked && overlay?.Contains(pointer.X, pointer.Y) != true && TopAt(pointer.X, pointer.Y) is { } hit)
        {
            Raise(hit);
            // Only the title bar starts a drag. A window at (100,50) clicked at (130,60) gives
            // grab (30,10); the pointer at (200,90) then puts the window at (170,80).
            if (hit.TitleBar.Contains(pointer.X, pointer.Y)) { _dragging = hit; _grab = new Point(pointer.X - hit.Position.X, pointer.Y - hit.Position.Y); }
        }
        return false;
    }

    public IReadOnlyDictionary<string, (int Width, int Height)> Sizes()
    {
        Dictionary<string, (int, int)> sizes = [];
        foreach (IWindow w in _windows) sizes[w.Key] = (w.Size.X, w.Size.Y);
        return sizes;
    }

    /// <summary>Window positions by key; a temporarily placed window reports its saved position.</summary>
    public IReadOnlyDictionary<string, WindowPos> Layout()
    {
        Dictionary<string, WindowPos> layout = [];
        // Saved positions are reported, so a temporary placement is never persisted.
        foreach (IWindow w in _windows) layout[w.Key] = _savedPositions.TryGetValue(w, out Point position) ? new WindowPos(position.X, position.Y) : new WindowPos(w.Position.X, w.Position.Y);
        return layout;
    }

    public void Apply(IReadOnlyDictionary<string, WindowPos> layout)
    {
        // Windows missing from the layout keep their current position.
        foreach (IWindow w in _windows)
            if (layout.TryGetValue(w.Key, out WindowPos pos)) w.Position = Clamp(w, new Point(pos.X, pos.Y));
    }

    /// <summary>A window opening raises to top (false->true only, never on close).</summary>
    private void RaiseNewlyOpened()
    {
        foreach (IWindow w in _windows)
            if (w.Open && !_lastOpen.Contains(w)) Raise(w);
        _lastOpen.Clear();
        foreach (IWindow w in _windows)
            if (w.Open) _lastOpen.Add(w);
    }

    /// <summary>Snaps every window not being dragged back on screen on every pass.</summary>
    private void ReclampAll()
    {
        // The dragged window is clamped by the drag itself.
        foreach (IWindow w in _windows)
            if (!ReferenceEquals(w, _dragging)) w.Position = Clamp(w, w.Position);
    }

    /// <summary>Front open window whose bounds hold the point.</summary>
    public IWindow? FrontAt(int x, int y) => TopAt(x, y);

    private IWindow? _pointerOwner;

    private IWindow? TopAt(int x, int y)
    {
        for (int i = _z.Count - 1; i >= 0; i--)
            if (_z[i].Open && _z[i].Bounds.Contains(x, y)) return _z[i];
        return null;
    }

    private void Raise(IWindow w) { _z.Remove(w); _z.Add(w); }

    /// <summary>Dragging can never lose a window off screen.</summary>
    private static Point Clamp(IWindow w, Point pos) => new(Math.Clamp(pos.X, 0, Math.Max(0, FenvofenGame.LogicalWidth - w.Size.X)), Math.Clamp(pos.Y, 0, Math.Max(0, FenvofenGame.LogicalHeight - w.Size.Y)));
}

/// <summary>One-shot refresh latch: a request is taken once, and only while the window is open.</summary>
public sealed class WindowRefreshRequest
{
    private bool _requested;

    public void Request() => _requested = true;

    public bool Take(bool open)
    {
        // A request made while the window is closed stays pending until a pass with it open.
        if (!open || !_requested) return false;
        _requested = false;
        return true;
    }
}
