/*
 * A kingdom's current resolution: mobilization level, per-clan support keyed by string, target
 * kingdom and settlement as live game objects, start day and passed score; RoundtableSaveState
 * keeps these fields as ids and primitives.
 */
using System.Collections.Generic;
using TaleWorlds.CampaignSystem.Settlements;

namespace CalradiaRoundtable.Models
{
    public class StrategicResolution
    {
        public MobilizationLevel Level { get; set; }
        public Dictionary<string, float> ClanSupport { get; set; } = new Dictionary<string, float>();
        public TaleWorlds.CampaignSystem.Kingdom TargetKingdom { get; set; }
        public int StartDay { get; set; }
        public float PassedScore { get; set; }
        public Settlement TargetSettlement { get; set; }
        public bool TargetWasEnemy { get; set; }
    }
}
