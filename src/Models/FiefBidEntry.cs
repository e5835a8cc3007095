/*
 * One bid in an auction's history: the bidding clan's id and the amount.
 */
namespace CalradiaRoundtable.Models
{
    public class FiefBidEntry
    {
        public string ClanId { get; set; }
        public int BidAmount { get; set; }
    }
}
