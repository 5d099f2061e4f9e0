/*
 * Converts raw sprite fields into display values, falling back to size 1, facing 'S' and dancing
 * whenever the input is not one of the accepted forms.
 */
using System.Text.Json;

namespace ObleFen.Net.Wire
{
    /// <summary>Interpreters of sprite size, facing and no_dance values.</summary>
    internal static class SpritePresentation
    {
        public static int Size(int? value) => value == MobFootprint.LargeSize ? MobFootprint.LargeSize : 1;
        /// <summary>
        /// Only the string "3" is passed on. Size(int?) accepts it only if it equals
        /// MobFootprint.LargeSize, otherwise the result is 1.
        /// </summary>
        public static int Size(string? value) => Size(value == "3" ? 3 : null);
        public static char Facing(string? value) => TryFacing(value, out var direction) ? direction : 'S';
        public static bool TryFacing(string? value, out char direction)
        {
            var valid = value is "N" or "S" or "E" or "W";
            // The null-forgiving operator holds because valid implies value is a one-letter
            // string.
            direction = valid ? value![0] : 'S';
            return valid;
        }
        public static bool NoDance(string? value) => value == "1";
        /// <summary>
        /// Accepts JSON true or the integer 1. Both "1" as a string and 1.5 count as false.
        /// </summary>
        public static bool NoDance(JsonElement value) =>
            value.ValueKind == JsonValueKind.True || (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var id) && id == 1);
    }
}
