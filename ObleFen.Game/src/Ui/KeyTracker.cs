using Microsoft.Xna.Framework.Input;

namespace ObleFen.Game.Ui;

/// <summary>Press detection over successive keyboard snapshots.</summary>
public readonly struct KeyTracker
{
    /// <summary>
    /// A press is judged from two snapshots: the previous frame and the current one.
    /// </summary>
    private readonly KeyboardState _previous, _current;
    private readonly IReadOnlySet<Keys>? _excluded, _alsoExcluded;

    private KeyTracker(KeyboardState previous, KeyboardState current,
        IReadOnlySet<Keys>? excluded = null, IReadOnlySet<Keys>? alsoExcluded = null)
    {
        _previous = previous; _current = current; _excluded = excluded; _alsoExcluded = alsoExcluded;
    }

    /// <summary>
    /// The current state becomes previous, and exclusions are dropped, so an exclusion lasts one
    /// tracker only. A key already held when tracking starts from default reads as pressed.
    /// </summary>
    public KeyTracker Next(KeyboardState state) => new(_current, state);

    /// <summary>A copy that treats some keys as not pressed or held.</summary>
    internal KeyTracker Except(IReadOnlySet<Keys> excluded,
        IReadOnlySet<Keys>? alsoExcluded = null)
        => new(_previous, _current, excluded, alsoExcluded);

    /// <summary>
    /// A key in either set reads as up for both Pressed and Down. This also hides it from the
    /// modifier checks in KeyBinding.
    /// </summary>
    private bool Available(Keys key)
        => _excluded?.Contains(key) != true && _alsoExcluded?.Contains(key) != true;

    /// <summary>Down this frame, up in the last one.</summary>
    public bool Pressed(Keys key) => Available(key) && _current.IsKeyDown(key) && _previous.IsKeyUp(key);

    /// <summary>Held down right now.</summary>
    public bool Down(Keys key) => Available(key) && _current.IsKeyDown(key);
}
