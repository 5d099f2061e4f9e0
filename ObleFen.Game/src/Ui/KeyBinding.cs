/*
 * A key plus Ctrl, Shift and Alt flags, with matching against keyboard state, capture from the
 * current modifiers and a display string. A Shift key as the main key is treated as either Shift
 * key and never sets the Shift flag.
 */
using Microsoft.Xna.Framework.Input;

namespace ObleFen.Game.Ui;

public readonly record struct KeyBinding(Keys Key, bool Ctrl = false, bool Shift = false, bool Alt = false)
{
    public bool Matches(KeyTracker keys, bool held)
    {
        var pressed = IsShift(Key)
            ? held
                ? keys.Down(Keys.LeftShift) || keys.Down(Keys.RightShift)
                : keys.Pressed(Keys.LeftShift) || keys.Pressed(Keys.RightShift)
            : held ? keys.Down(Key) : keys.Pressed(Key);
        // Ctrl and Alt must match exactly, so Ctrl+S does not fire on Ctrl+Alt+S; Shift is ignored
        // when the key itself is Shift.
        return pressed &&
               Ctrl == (keys.Down(Keys.LeftControl) || keys.Down(Keys.RightControl)) &&
               (IsShift(Key) || Shift == (keys.Down(Keys.LeftShift) || keys.Down(Keys.RightShift))) &&
               Alt == (keys.Down(Keys.LeftAlt) || keys.Down(Keys.RightAlt));
    }

    internal static bool IsShift(Keys key)
    {
        return key is Keys.LeftShift or Keys.RightShift;
    }

    public static bool IsBindable(Keys key)
    {
        // Modifier keys alone and values outside the enum cannot be bound.
        return Enum.IsDefined(key) && key != Keys.None && !IsShift(key) &&
               key is not (Keys.LeftControl or Keys.RightControl or Keys.LeftAlt or Keys.RightAlt);
    }

    public static KeyBinding Capture(Keys key, KeyTracker keys)
    {
        return new KeyBinding(
            key,
            keys.Down(Keys.LeftControl) || keys.Down(Keys.RightControl),
            !IsShift(key) && (keys.Down(Keys.LeftShift) || keys.Down(Keys.RightShift)),
            keys.Down(Keys.LeftAlt) || keys.Down(Keys.RightAlt));
    }

    public override string ToString()
    {
        var ctrl = Ctrl ? "CTRL+" : "";
        var shift = Shift ? "SHIFT+" : "";
        var alt = Alt ? "ALT+" : "";
        var key = Key switch
        {
            Keys.Escape => "ESC",
            _ when IsShift(Key) => "SHIFT",
            >= Keys.D0 and <= Keys.D9 => ((int)Key - (int)Keys.D0).ToString(System.Globalization.CultureInfo.InvariantCulture),
            _ => Key.ToString().ToUpperInvariant(),
        };
        return ctrl + shift + alt + key;
    }
}
