/*
 * A clan's proposal: the proposing clan id, a mobilization level and a target kingdom held as a
 * live object reference.
 */
namespace CalradiaRoundtable.Models
{
    public class RoundtableProposal
    {
        public string ClanId { get; set; }
        public MobilizationLevel Level { get; set; }
        public TaleWorlds.CampaignSystem.Kingdom TargetKingdom { get; set; }
    }
}
