using Microsoft.Xna.Framework;

namespace ObleFen.Game.Ui;

/// <summary>
/// Common lifecycle for a client window — a window (modal, named exactly as the client names it)
/// and a panel (a fixed panel that is always present). Disjoint regions: a window never draws into another's.
/// </summary>
public interface IWindow : IKeyboardTarget
{
    /// <summary>Client-native window name — the registry key and the id sent to the server.</summary>
    string Key { get; }
    /// <summary>
    /// Whether the window is currently shown.
    /// </summary>
    bool Open { get; }
    /// <summary>Top-left corner in virtual (pixel) space, for windows that can be dragged.</summary>
    Point Position { get; set; }
    /// <summary>
    /// Extent in the same virtual pixel space as Position.
    /// </summary>
    Point Size { get; }
    /// <summary>
    /// Rectangle in virtual pixel space; TitleBar is the drag region within it.
    /// </summary>
    Rectangle Bounds { get; }
    /// <summary>The drag grab region — reference Windows and Dialogs window.mc: the strip topY..top+HEADER_H
    /// plus the per-type side strips leftX,leftW,rW (10px framed, 4px frameless); never body or chrome below.</summary>
    Rectangle TitleBar { get; }
    /// <summary>Drop roll-over / flyout hint state for controls that open another surface on rollover
    /// (MovieClip.rollOut contract): the hint must not keep blocking the bag while the pointer has actually left.</summary>
    void ClearHover();
    /// <summary>
    /// Hides the window; it is meant to be callable from within its own input handling.
    /// </summary>
    void Close();
}
