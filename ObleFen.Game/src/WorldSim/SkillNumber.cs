using ObleFen.Assets;
using ObleFen.Game.Ui;
using ObleFen.Net.Session;
using System.Linq;

namespace ObleFen.Game.WorldSim;

/// <summary>A HP-shift or miss number rising from a tile.</summary>
/// <param name="Impact">Server-resolved hit result.</param>
/// <param name="Delay">Start delay in world ticks.</param>
public record struct SkillNumber(ResolvedBattleHit Impact, int Delay);
