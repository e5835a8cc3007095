/*
 * In-memory state for one kingdom, with no save attributes. It holds the three psyche indices and
 * national spirit, obedience records, the current resolution, active fief auctions, council
 * bookkeeping, four pressure values, factions, defense requests and cooldowns, pacts, loans and an
 * optional government. RoundtableSaveState and KingdomSocialSnapshot carry saved forms of several
 * of these fields.
 */
using System.Collections.Generic;

namespace CalradiaRoundtable.Models
{
    public class KingdomState
    {
        public string KingdomId { get; set; }
        public float IdIndex { get; set; }
        public float EgoIndex { get; set; }
        public float SuperEgoIndex { get; set; }
        public float NationalSpirit { get; set; }
        public List<ClanObedienceRecord> ObedienceRecords { get; set; } = new List<ClanObedienceRecord>();
        public List<string> PreferredTargetIds { get; set; } = new List<string>();
        public StrategicResolution CurrentResolution { get; set; }
        /// <summary>
        /// Keyed by a string, while each FiefAuctionState also carries its own SettlementId.
        /// </summary>
        public Dictionary<string, FiefAuctionState> ActiveAuctions { get; set; } = new Dictionary<string, FiefAuctionState>();
        public int CouncilDay { get; set; }
        public bool PlayerCouncilPending { get; set; }
        public bool ResolutionRestored { get; set; }
        public int CouncilYear { get; set; }
        public int CouncilTerm { get; set; }
        public RoundtableReason RoundtableReason { get; set; }
        public string CouncilTermLabel { get; set; }
        public bool NationalSpiritInitialized { get; set; }
        public float WarFatigue { get; set; }
        public float DiplomaticEnmity { get; set; }
        public float FiscalOverdraft { get; set; }
        public float PublicWeariness { get; set; }
        public List<ClanFaction> Factions { get; set; } = new List<ClanFaction>();
        public List<DefenseRequest> DefenseRequests { get; set; } = new List<DefenseRequest>();
        public Dictionary<string, int> DefenseCooldowns { get; set; } = new Dictionary<string, int>();
        public List<ClanPactRecord> Pacts { get; set; } = new List<ClanPactRecord>();
        public List<FiefLoanRecord> ActiveLoans { get; set; } = new List<FiefLoanRecord>();
        /// <summary>
        /// Nullable, so having no government is kept apart from every enum value;
        /// KingdomSocialSnapshot stores government as an int defaulting to -1 instead.
        /// </summary>
        public GovernmentType? Government { get; set; }
    }
}
