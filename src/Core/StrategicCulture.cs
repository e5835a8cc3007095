/*
 * Holds one kingdom's strategic tuning. The defaults are neutral values: multipliers of 1.0, war
 * and raids allowed. StateManager reads DisloyaltyAccumulationRate as a factor in each vassal's
 * daily mobilization disloyalty.
 */
using System.Linq;
using TaleWorlds.CampaignSystem;

namespace CalradiaRoundtable.Core
{
    public class StrategicCulture
    {
        public string KingdomId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public bool CanDeclareWar { get; set; } = true;
        public bool CanRaidVillages { get; set; } = true;
        /// <summary>战争欲望倍率（1.0=基准；>1.0=好战，<1.0=厌战）。</summary>
        public float WarAppetiteMultiplier { get; set; } = 1.0f;
        /// <summary>参战军团规模倍率（1.0=原版，<1.0=小军团，>1.0=大军团）。</summary>
        public float ArmySizeMultiplier { get; set; } = 1.0f;
        /// <summary>附庸不忠累积速率（1.0=正常，<1.0=不易叛，>1.0=易叛）。</summary>
        public float DisloyaltyAccumulationRate { get; set; } = 1.0f;
        /// <summary>偏好目标类型名（默认 "All"）。</summary>
        public string PreferredTargetType { get; set; } = "All";
        public bool MustTargetAdjacent { get; set; }
        public int PeaceScoreModifier { get; set; } = 0;
        public int MinFiefsToPeace { get; set; }
        public int MaxWarDurationDays { get; set; }
        public int PeakFightingDays { get; set; }

        public bool IsFirstStrike { get; set; } = false;

        /// <summary>该王国是否与任一其他王国处于交战状态。</summary>
        public static bool IsKingdomAtWar(Kingdom kingdom)
        {
            // A null kingdom returns false. The kingdom itself is excluded before the war check.
            return kingdom != null && Kingdom.All.Any(k => k != kingdom && kingdom.IsAtWarWith(k));
        }
    }
}
