/*
 * Plain record of one clan asking a provider clan to defend a settlement on a given day, with a
 * resolved flag.
 */
namespace CalradiaRoundtable.Models
{
    public class DefenseRequest
    {
        public string RequestingClanId { get; set; }
        public string ProviderClanId { get; set; }
        public string SettlementId { get; set; }
        public int Day { get; set; }
        public bool Resolved { get; set; }
    }
}
