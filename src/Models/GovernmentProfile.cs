/*
 * Government tuning profiles: four fixed profiles and a Neutral fallback, each bundling support,
 * influence, bonus, threshold, cost, disloyalty, treason, army and war or peace modifiers. Lookups
 * map a kingdom's StringId or a GovernmentType to a profile. An empty or unlisted id, a null
 * kingdom and an unmatched type all return Neutral, so no lookup here returns null.
 */
using System.Collections.Generic;
using TaleWorlds.CampaignSystem;

namespace CalradiaRoundtable.Models
{
    /// <summary>
    /// Unset properties keep these initializers, which is where Neutral gets all of its modifier
    /// values.
    /// </summary>
    public class GovernmentProfile
    {
        public GovernmentType Type { get; set; }
        public string Name { get; set; } = "";
        public string NameEn { get; set; } = "";
        public string Summary { get; set; } = "";
        public string SummaryEn { get; set; } = "";
        public float ProposerSupport { get; set; } = 100f;
        public float InfluencePower { get; set; } = 1f;
        public float PactBonus { get; set; } = 1.25f;
        public float FactionBonus { get; set; } = 1.30f;
        /// <summary>
        /// Set only in the Federation profile.
        /// </summary>
        public bool UnalignedHalved { get; set; }
        public float PassThreshold { get; set; } = 12f;
        public float ProposalCostScale { get; set; } = 1f;
        public float DisloyaltyScale { get; set; } = 1f;
        /// <summary>
        /// Integer offset; across the four profiles it runs from -1 (Autocracy) to 3 (Federation),
        /// and Neutral has 0.
        /// </summary>
        public int TreasonThresholdDelta { get; set; }
        public float ArmyBoostScale { get; set; } = 1f;
        public float WarAppetiteDelta { get; set; }
        public float PeaceScoreDelta { get; set; }
        public float IdBonus { get; set; }
        public float EgoBonus { get; set; }
        public float SuperBonus { get; set; }
    }

    public static class GovernmentTypes
    {
        /// <summary>
        /// Has the lowest PassThreshold (8) and ProposalCostScale (0.85) of the four, but the
        /// highest DisloyaltyScale and ArmyBoostScale (both 1.15) and a negative
        /// TreasonThresholdDelta.
        /// </summary>
        public static readonly GovernmentProfile Autocracy = new GovernmentProfile
        {
            Type = GovernmentType.Autocracy,
            Name = "专制", NameEn = "Autocracy",
            Summary = "君主一言九鼎：提案者自持更高、门槛最低、代价最便宜；但封臣不满累积更快，叛国也更严酷。",
            SummaryEn = "The ruler's word is law: the proposer's own backing is higher, the bar is lowest and the cost cheapest; but vassal resentment builds faster and treason is punished harder.",
            ProposerSupport = 130f,
            InfluencePower = 0.80f,
            PactBonus = 1.10f,
            FactionBonus = 1.15f,
            PassThreshold = 8f,
            ProposalCostScale = 0.85f,
            DisloyaltyScale = 1.15f,
            TreasonThresholdDelta = -1,
            ArmyBoostScale = 1.15f,
            WarAppetiteDelta = 0.15f,
            PeaceScoreDelta = 0f,
            EgoBonus = 0.05f,
        };
        /// <summary>
        /// Has the highest InfluencePower (1.40) and ProposalCostScale (1.15), and the largest
        /// PeaceScoreDelta (150) alongside a negative WarAppetiteDelta.
        /// </summary>
        public static readonly GovernmentProfile Oligarchy = new GovernmentProfile
        {
            Type = GovernmentType.Oligarchy,
            Name = "寡头", NameEn = "Oligarchy",
            Summary = "军头与富商共治：大族影响力被放大、门槛偏高、提案更贵；惜战，愿意谈判。",
            SummaryEn = "Warlords and rich merchants share power: the influence of great clans is magnified, the bar is higher and proposals cost more; it is reluctant to fight and willing to negotiate.",
            ProposerSupport = 120f,
            InfluencePower = 1.40f,
            PactBonus = 1.25f,
            FactionBonus = 1.30f,
            PassThreshold = 16f,
            ProposalCostScale = 1.15f,
            DisloyaltyScale = 0.90f,
            TreasonThresholdDelta = 1,
            ArmyBoostScale = 1.05f,
            WarAppetiteDelta = -0.15f,
            PeaceScoreDelta = 150f,
            EgoBonus = 0.10f,
        };
        /// <summary>
        /// Has the highest PassThreshold (20), the lowest InfluencePower (0.30) and the most
        /// negative WarAppetiteDelta (-0.25); SuperBonus is its only index bonus.
        /// </summary>
        public static readonly GovernmentProfile Senate = new GovernmentProfile
        {
            Type = GovernmentType.Senate,
            Name = "议院", NameEn = "Senate",
            Summary = "元老院议事：近乎一人一票，任何家族都能提案；门槛最高、最保守，执行也最拖沓。",
            SummaryEn = "A senate deliberates: nearly one clan, one vote, and any clan may propose; the bar is highest, it is the most conservative, and it executes most sluggishly.",
            ProposerSupport = 100f,
            InfluencePower = 0.30f,
            PactBonus = 1.15f,
            FactionBonus = 1.20f,
            PassThreshold = 20f,
            ProposalCostScale = 1.00f,
            DisloyaltyScale = 0.80f,
            TreasonThresholdDelta = 2,
            ArmyBoostScale = 0.95f,
            WarAppetiteDelta = -0.25f,
            PeaceScoreDelta = 100f,
            SuperBonus = 0.08f,
        };
        /// <summary>
        /// Has the largest PactBonus (1.40) and FactionBonus (1.50) and the lowest DisloyaltyScale
        /// and ArmyBoostScale; IdBonus is its only index bonus.
        /// </summary>
        public static readonly GovernmentProfile Federation = new GovernmentProfile
        {
            Type = GovernmentType.Federation,
            Name = "联邦", NameEn = "Federation",
            Summary = "城邦联邦：私盟与派系决定票数，未结盟者几乎说不上话；成员高度自治，中央号令最弱。",
            SummaryEn = "A federation of city-states: private pacts and factions decide the votes, and the unaligned have almost no say; members are largely self-governing and the center's writ is weakest.",
            ProposerSupport = 110f,
            InfluencePower = 1.00f,
            PactBonus = 1.40f,
            FactionBonus = 1.50f,
            UnalignedHalved = true,
            PassThreshold = 14f,
            ProposalCostScale = 0.90f,
            DisloyaltyScale = 0.70f,
            TreasonThresholdDelta = 3,
            ArmyBoostScale = 0.85f,
            WarAppetiteDelta = 0f,
            PeaceScoreDelta = 0f,
            IdBonus = 0.10f,
        };
        /// <summary>
        /// Its Type is Autocracy, yet it is not in All, so ByType(Autocracy) returns the Autocracy
        /// profile and never this one.
        /// </summary>
        public static readonly GovernmentProfile Neutral = new GovernmentProfile
        {
            Type = GovernmentType.Autocracy,
            Name = "无（未启用）", NameEn = "None",
            Summary = "未启用政体系统：一切修正取中立值。",
            SummaryEn = "The government system is disabled: all modifiers stay neutral.",
        };
        /// <summary>
        /// ByType scans this list in order, and Neutral is absent from it.
        /// </summary>
        public static readonly List<GovernmentProfile> All = new List<GovernmentProfile>
        {
            Autocracy, Oligarchy, Senate, Federation
        };
        /// <summary>
        /// Exact, case-sensitive mapping from kingdom StringId to profile; several kingdoms share
        /// one profile instance, so those instances must not be mutated per kingdom.
        /// </summary>
        private static readonly Dictionary<string, GovernmentProfile> FixedTable = new Dictionary<string, GovernmentProfile>
        {
            { "western_empire", Autocracy },
            { "northern_empire", Senate },
            { "southern_empire", Oligarchy },
            { "vlandia", Autocracy },
            { "sturgia", Autocracy },
            { "aserai", Oligarchy },
            { "khuzait", Federation },
            { "battania", Federation },
            { "nord", Federation },
        };
        public static GovernmentProfile Of(string kingdomId)
        {
            // The empty check comes first because Dictionary.TryGetValue throws on a null key.
            return !string.IsNullOrEmpty(kingdomId) && FixedTable.TryGetValue(kingdomId, out var p) ? p : Neutral;
        }
        public static GovernmentProfile Of(Kingdom kingdom)
        {
            return kingdom != null ? Of(kingdom.StringId) : Neutral;
        }
        /// <summary>
        /// Linear search over the four entries in All; a type matching none of them returns
        /// Neutral.
        /// </summary>
        public static GovernmentProfile ByType(GovernmentType type)
        {
            foreach (var p in All)
                if (p.Type == type) return p;
            return Neutral;
        }
    }
}
