using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace ObleFen.Game.Ui;

/// <summary>
/// Edge-detected mouse state in the display scene's space. A click is the
/// press edge inside the scene; holding and releasing the button carry drags.
/// </summary>
public readonly struct PointerTracker
{
    /// <summary>
    /// Each Next call shifts current into previous. The default value has every button Released, so
    /// it carries no edges.
    /// </summary>
    private readonly ButtonState _previousLeft;
    private readonly ButtonState _currentLeft;
    private readonly ButtonState _previousRight;
    private readonly ButtonState _currentRight;
    /// <summary>
    /// The cumulative wheel value up to the last whole notch counted, kept so the next frame can take a difference.
    /// </summary>
    private readonly int _scrollValue;

    private PointerTracker(
        ButtonState previousLeft,
        ButtonState currentLeft,
        ButtonState previousRight,
        ButtonState currentRight,
        int x,
        int y,
        bool inside,
        int scrollValue,
        int scrollDelta)
    {
        _previousLeft = previousLeft;
        _currentLeft = currentLeft;
        _previousRight = previousRight;
        _currentRight = currentRight;
        X = x;
        Y = y;
        Inside = inside;
        _scrollValue = scrollValue;
        ScrollDelta = scrollDelta;
    }

    public int X { get; }

    public int Y { get; }

    public bool Inside { get; }

    public int ScrollDelta { get; }

    /// <summary>Left button press edge inside the scene: a click.</summary>
    public bool Clicked => Inside
        && _currentLeft == ButtonState.Pressed
        && _previousLeft == ButtonState.Released;

    /// <summary>Left button held, inside or out: the drag grab.</summary>
    public bool Down => _currentLeft == ButtonState.Pressed;

    /// <summary>Left button released, inside or out: ends a grab or a drag.</summary>
    public bool Released => _currentLeft == ButtonState.Released
        && _previousLeft == ButtonState.Pressed;

    /// <summary>Right button press edge inside the scene.</summary>
    public bool RightClicked => Inside
        && _currentRight == ButtonState.Pressed
        && _previousRight == ButtonState.Released;

    /// <summary>
    /// Position without the edge, for a surface that takes input through
    /// keys this frame: hover offers nothing a key can answer.
    /// </summary>
    public PointerTracker WithoutActions() => new(
        ButtonState.Released,
        ButtonState.Released,
        ButtonState.Released,
        ButtonState.Released,
        X,
        Y,
        Inside,
        _scrollValue,
        0);

    /// <summary>
    /// Maps the raw mouse state into scene space through the scene's destination
    /// rectangle and its uniform integer scale. Inside tells whether the pointer
    /// lies within that rectangle; the wheel counts in notches of 120.
    /// </summary>
    public PointerTracker Next(MouseState state, Rectangle dest, int scale)
    {
        // Scale is at least 1 here. Division truncates toward zero, so a point just left of or
        // above dest still maps to 0. That is why Inside is worked out separately from the raw
        // coordinates.
        int sceneX = (state.X - dest.X) / Math.Max(1, scale);
        int sceneY = (state.Y - dest.Y) / Math.Max(1, scale);
        bool inside = state.X >= dest.Left && state.X < dest.Right
            && state.Y >= dest.Top && state.Y < dest.Bottom;
        // A raw change of 240 gives 2. A change under 120 in either direction gives 0.
        int scroll = (state.ScrollWheelValue - _scrollValue) / 120;
        return new PointerTracker(
            _currentLeft,
            state.LeftButton,
            _currentRight,
            state.RightButton,
            sceneX,
            sceneY,
            inside,
            _scrollValue + scroll * 120,
            scroll);
    }
}
