/*
 * Record of a loan a clan took for a settlement, with its term and interest rate.
 */
namespace CalradiaRoundtable.Models
{
    public class FiefLoanRecord
    {
        public string ClanId { get; set; }
        public string SettlementId { get; set; }
        public int LoanAmount { get; set; }
        public int RepaidAmount { get; set; }
        public int StartDay { get; set; }
        public int TermDays { get; set; }
        public float InterestRate { get; set; }
        /// <summary>
        /// Computed on each read and never stored: 1000 lent with 300 repaid gives 700.
        /// </summary>
        public int Remaining => LoanAmount - RepaidAmount;
    }
}
