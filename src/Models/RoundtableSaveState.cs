/*
 * Saved form of a kingdom's roundtable state, flattened to primitives and ids. The resolution
 * becomes a presence flag, an integer level, target kingdom and settlement ids, a start day and a
 * passed score. Loans become RoundtableLoanSnapshot copies, which have every field of
 * FiefLoanRecord except the computed Remaining.
 */
using System.Collections.Generic;
using TaleWorlds.SaveSystem;

namespace CalradiaRoundtable.Models
{
    public class RoundtableSaveState
    {
        [SaveableProperty(1)] public string KingdomId { get; set; } = null;
        [SaveableProperty(2)] public float WarFatigue { get; set; } = 0f;
        [SaveableProperty(3)] public float DiplomaticEnmity { get; set; } = 0f;
        [SaveableProperty(4)] public float FiscalOverdraft { get; set; } = 0f;
        [SaveableProperty(5)] public float PublicWeariness { get; set; } = 0f;
        /// <summary>
        /// Tells "no resolution" apart from a resolution whose level is stored as 0.
        /// </summary>
        [SaveableProperty(6)] public bool HasResolution { get; set; } = false;
        [SaveableProperty(7)] public int ResolutionLevel { get; set; } = 0;
        [SaveableProperty(8)] public string TargetKingdomId { get; set; } = null;
        [SaveableProperty(9)] public string TargetSettlementId { get; set; } = null;
        [SaveableProperty(10)] public int ResolutionStartDay { get; set; } = 0;
        [SaveableProperty(11)] public float ResolutionPassedScore { get; set; } = 0f;
        [SaveableProperty(12)] public int CouncilDay { get; set; } = 0;
        [SaveableProperty(13)] public List<RoundtableLoanSnapshot> Loans { get; set; } = new List<RoundtableLoanSnapshot>();
        /// <summary>
        /// Saved as the same ClanObedienceRecord type that KingdomState uses at runtime.
        /// </summary>
        [SaveableProperty(14)] public List<ClanObedienceRecord> ObedienceRecords { get; set; } = new List<ClanObedienceRecord>();
    }

    public class RoundtableLoanSnapshot
    {
        [SaveableProperty(1)] public string ClanId { get; set; }
        [SaveableProperty(2)] public string SettlementId { get; set; }
        [SaveableProperty(3)] public int LoanAmount { get; set; }
        [SaveableProperty(4)] public int RepaidAmount { get; set; }
        [SaveableProperty(5)] public int StartDay { get; set; }
        [SaveableProperty(6)] public int TermDays { get; set; }
        [SaveableProperty(7)] public float InterestRate { get; set; }
    }
}
