/*
 * Saved record of one clan founding. It links the new clan, its source clan, the leader hero,
 * migrated members, injected NPCs, the granted settlement and the motion id, plus the founding
 * day, tier and adult count. String ids default to empty and lists to new empty lists, so a
 * freshly built record has no null text or list fields.
 */
using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Localization;
using TaleWorlds.SaveSystem;

namespace CalradiaRoundtable.Models
{
    public class ClanFoundationRecord
    {
        [SaveableProperty(1)] public string NewClanId { get; set; } = "";
        [SaveableProperty(2)] public string SourceClanId { get; set; } = "";
        [SaveableProperty(3)] public string LeaderHeroId { get; set; } = "";
        [SaveableProperty(4)] public List<string> MigratedMemberIds { get; set; } = new List<string>();
        [SaveableProperty(5)] public List<string> InjectedNpcIds { get; set; } = new List<string>();
        [SaveableProperty(6)] public string GrantedSettlementId { get; set; } = "";
        [SaveableProperty(7)] public int FoundedDay { get; set; }
        [SaveableProperty(8)] public int Tier { get; set; }
        [SaveableProperty(9)] public string MotionId { get; set; } = "";
        [SaveableProperty(10)] public int AdultCountAtFounding { get; set; }
    }
}
