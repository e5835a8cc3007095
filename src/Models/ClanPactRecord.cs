/*
 * Saved pact between two clans, starting on StartDay and lasting DurationDays, which is 60 unless
 * set.
 */
using TaleWorlds.CampaignSystem;
using TaleWorlds.SaveSystem;

namespace CalradiaRoundtable.Models
{
    public class ClanPactRecord
    {
        [SaveableProperty(1)] public string ClanAId { get; set; }
        [SaveableProperty(2)] public string ClanBId { get; set; }
        [SaveableProperty(3)] public int StartDay { get; set; }
        [SaveableProperty(4)] public int DurationDays { get; set; } = 60;
    }
}
