using System.Text.Json;

namespace ObleFen.Net.Wire;

/// <summary>
/// The structured food/drink effect — <c>kind</c> / <c>amount</c> / <c>hpAmount</c> / <c>spAmount</c> from
/// an <c>18-r OK NNNN {json}</c> reply. Mirrors the client's <c>ConsumableEffectData</c>; the <c>kind</c> decides how
/// each shape shows.
/// </summary>
public sealed record ConsumableEffect(string Kind = "", int Amount = 0, int HpAmount = 0, int SpAmount = 0)
{
    /// <summary>
    /// True only for the exact kind "hp_sp_restore"; the comparison is ordinal and case-sensitive,
    /// so other spellings read false.
    /// </summary>
    public bool IsCombinedRestore => Kind == "hp_sp_restore";
}
