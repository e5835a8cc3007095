/*
 * Saved clan motion: its id, source clan, proposer hero, member ids, proposal and decision days,
 * an integer status, the offered and granted settlement ids, and whether the cost was paid in
 * gold.
 */
using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using TaleWorlds.SaveSystem;

namespace CalradiaRoundtable.Models
{
    public class ClanMotionRecord
    {
        [SaveableProperty(1)] public string Id { get; set; } = "";
        [SaveableProperty(2)] public string SourceClanId { get; set; } = "";
        [SaveableProperty(3)] public string ProposerHeroId { get; set; } = "";
        [SaveableProperty(4)] public List<string> MemberIds { get; set; } = new List<string>();
        [SaveableProperty(5)] public int ProposedDay { get; set; }
        /// <summary>
        /// Stored as a plain int and compared against ClanMotionStatus constants, as IsPending
        /// does.
        /// </summary>
        [SaveableProperty(6)] public int Status { get; set; }
        [SaveableProperty(7)] public int DecidedDay { get; set; }
        [SaveableProperty(8)] public string GrantedSettlementId { get; set; } = "";
        [SaveableProperty(9)] public string OfferedSettlementId { get; set; } = "";
        [SaveableProperty(10)] public bool CostPaidInGold { get; set; }

        public bool IsPending => Status == ClanMotionStatus.Pending;
        /// <summary>
        /// True only when SourceClanId is non-empty and equals the player clan's StringId; with no
        /// player clan the null-conditional yields null and the result is false.
        /// </summary>
        public bool IsFromPlayerClan => !string.IsNullOrEmpty(SourceClanId)
            && SourceClanId == Clan.PlayerClan?.StringId;
    }
}
