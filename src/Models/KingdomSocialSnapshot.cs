/*
 * Saved per-kingdom social data: the government as an int defaulting to -1, plus the kingdom's
 * pacts and factions as saved records.
 */
using System.Collections.Generic;
using TaleWorlds.SaveSystem;

namespace CalradiaRoundtable.Models
{
    public class KingdomSocialSnapshot
    {
        [SaveableProperty(1)] public string KingdomId { get; set; }
        [SaveableProperty(2)] public int Government { get; set; } = -1;
        [SaveableProperty(3)] public List<ClanPactRecord> Pacts { get; set; } = new List<ClanPactRecord>();
        [SaveableProperty(4)] public List<ClanFaction> Factions { get; set; } = new List<ClanFaction>();
    }
}
