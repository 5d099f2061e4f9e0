using System.Collections.Generic;

namespace ObleFen.Net.Session;

/// <summary>The effect of a skill on one combat slot.</summary>
public sealed record SkillImpact(int Slot, string Amount, int Code, IReadOnlyList<string> Statuses, DamageType DamageType = DamageType.Physical);
