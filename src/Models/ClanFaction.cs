/*
 * Saved clan faction: a leader clan id, member clan ids, a start day and an integer directive with
 * its day. Each SaveableProperty number identifies its field in save data.
 */
using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using TaleWorlds.SaveSystem;

namespace CalradiaRoundtable.Models
{
    public class ClanFaction
    {
        [SaveableProperty(1)] public string LeaderClanId { get; set; }
        [SaveableProperty(2)] public List<string> MemberClanIds { get; set; } = new List<string>();
        [SaveableProperty(3)] public int StartDay { get; set; }
        [SaveableProperty(4)] public int Directive { get; set; }
        [SaveableProperty(5)] public int DirectiveDay { get; set; }
    }
}
