/*
 * Binds a skill's targeting JSON by explicit property names. When whole_arena or range_shape is
 * absent, the parameter defaults of false and chebyshev apply.
 */
using System.Text.Json.Serialization;

namespace ObleFen.Net.Wire
{
    /// <summary>What a skill may be aimed at.</summary>
    public sealed record SkillTargeting(
        [property: JsonPropertyName("scope")] string Scope,
        [property: JsonPropertyName("range")] int Range,
        [property: JsonPropertyName("allegiance")] string Allegiance,
        [property: JsonPropertyName("requires_target")] bool RequiresTarget,
        [property: JsonPropertyName("radius")] int Radius,
        [property: JsonPropertyName("whole_arena")] bool WholeArena = false,
        [property: JsonPropertyName("range_shape")] string RangeShape = "chebyshev")
    {
        /// <summary>
        /// The two range_shape values given names here. The RangeShape default matches
        /// ChebyshevShape.
        /// </summary>
        public const string OrthogonalShape = "orthogonal";
        public const string ChebyshevShape = "chebyshev";

        /// <summary>
        /// The match is exact and case-sensitive, so "Ally" or "neutral" map to Unknown. JsonIgnore
        /// keeps this derived value out of the JSON.
        /// </summary>
        [JsonIgnore] public SkillAllegiance TargetAllegiance => Allegiance switch
        {
            "ally" => SkillAllegiance.Ally,
            "foe" => SkillAllegiance.Foe,
            _ => SkillAllegiance.Unknown,
        };
    }
}
