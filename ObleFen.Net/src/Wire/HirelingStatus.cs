using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ObleFen.Net.Wire
{
    /// <summary>
    /// A hireling stat block — HP pool and the five base stats, plus Evasion. Shared by
    /// <see cref="Hireling"/> and <see cref="HirelingTraining"/>
    /// (SOE Opcode 112 / <c>CharTrainingData</c>): the two encode the same <c>hEvt</c> shape —
    /// <c>uMaxHP/STR/INT/DEX/DEF/MDEF/EVAS</c> — in a different order, and the names below fix
    /// the convention rather than trusting each record's positional reads.
    /// </summary>
    public sealed record HirelingStats(int Hp, int Strength, int Intelligence, int Aim, int Defense, int MagicDefense, int Evasion = 0);

    /// <summary>
    /// Training state — <c>SysCharTrainingData</c>, SOE Opcode 112. <see cref="Value"/> is the
    /// stats earned so far, <see cref="StatCap"/> the ceiling each stat may climb to,
    /// <see cref="TotalCap"/> the ceiling the stats may climb to together.
    /// </summary>
    public sealed record HirelingTraining(HirelingStats Value, int StatCap, int TotalCap);

    /// <summary>One hireling skill slot, as the LM_HIRELING_DIALOG skills view carries it.</summary>
    public sealed record HirelingSkillState(
        int Slot,
        string Name,
        string Activation,
        int UnlockLevel,
        bool Unlocked,
        int Level,
        int Tier,
        /// <summary>
        /// The skill's current level cap before grade promotion — 20 (D) / 40 (C) / 60 (B) / 80 (A).
        /// The client drives the grade UX off this: the meter denominator, the Limit Breaker
        /// compare, and whether a Promotion Scroll may be shown selected.
        /// </summary>
        int LevelCap = 0,
        /// <summary>This level's <see cref="HirelingSkillBand"/> achievements.
        /// <see langword="null"/> from a row carrying no bands.</summary>
        IReadOnlyList<HirelingSkillBand> Bands = null,
        SkillTargeting Targeting = null,
        /// <summary>Active (<c>eSkill_BattleOnly</c>) — usable only in battle.</summary>
        bool ActiveUse = false,
        /// <summary>The client-side skill description;
        /// <see langword="null"/> for a hireling skill the client doesn't name.</summary>
        string Description = null,
        /// <summary>Scroll cost — price data behind the client's scroll dialogs.</summary>
        int BookCost = 0,
        /// <summary>The skill book's rarity letter (C/B/A/S), the item the level-up is bought with.</summary>
        string BookRarity = null,
        /// <summary>The character/family level this skill needs to level next; 0 when maxed.</summary>
        int NextLevelRequirement = 0,
        /// <summary>Server verdict: the active hireling can level this skill's next level now (books in
        /// hand, requirement met). What gates the level button in the Skill Gems tab.</summary>
        bool CanTrain = false,
        /// <summary>SP paid to level this skill; <see langword="null"/> once maxed (or where the skill can't be trained).</summary>
        int? SpCost = null,
        /// <summary>The pool the level-up is paid from — "SP".</summary>
        string ResourceKind = null,
        /// <summary>SP the <i>next</i> level-up would cost (null when maxed), like
        /// <see cref="NextLevelRequirement"/>.</summary>
        int? NextSpCost = null,
        /// <summary>Server-computed cost to buy the skill's <i>current</i> level, after discounts;
        /// null where the skill can't be trained. <see cref="ResourceCost"/> prefers this value
        /// over <see cref="SpCost"/>.</summary>
        int? EffectiveSpCost = null,
        /// <summary>Like <see cref="EffectiveSpCost"/>, for buying the <i>next</i> level.</summary>
        int? NextEffectiveSpCost = null)
    {
        /// <summary>This level's achievement record (<see cref="Bands"/>), or <see langword="null"/> when the level is unknown or carries no band.</summary>
        public HirelingSkillBand? BandAt(int level)
        {
            // The band lookup is kept in BandIndexAt, so the index and the record always agree on
            // which band covers a level.
            int i = BandIndexAt(level);
            // A non-negative index only comes back when Bands was non-null, so the null-forgiving
            // read cannot reach a null list.
            return i >= 0 ? Bands![i] : null;
        }

        /// <summary>
        /// Returns the index of the first band whose MinLevel..MaxLevel range holds the level, with
        /// both ends inclusive. If bands overlap, the earlier one in the list wins. For example,
        /// with bands 1–10 and 11–20, level 10 gives 0, level 11 gives 1, and level 21 gives -1.
        /// </summary>
        public int BandIndexAt(int level)
        {
            // The pattern reads Bands once into a local and skips the scan entirely when no bands
            // were sent.
            if (Bands is { } bands)
                for (int i = 0; i < bands.Count; i++)
                    if (level >= bands[i].MinLevel && level <= bands[i].MaxLevel)
                        return i;
            // -1 means the level falls outside every band, or Bands is empty or null. Callers must
            // test for it before indexing.
            return -1;
        }

        /// <summary>The level-up cost to display: <see cref="EffectiveSpCost"/> when the server
        /// sent it, else <see cref="SpCost"/>. Null where the skill has no cost at all.</summary>
        public int? ResourceCost => EffectiveSpCost ?? SpCost;

        /// <summary>Like <see cref="ResourceCost"/>, for buying the <i>next</i> level.</summary>
        public int? NextResourceCost => NextEffectiveSpCost ?? NextSpCost;
    }
}
