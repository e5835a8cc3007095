/*
 * Plain in-memory state for fief auctions, carrying no SaveableProperty attributes. FiefContestant
 * holds one clan's weight, its withdrawal and reason, and its buyout price, bid, loan flag and
 * yield offer. FiefAuctionState holds the whole auction: base price, bid history, contributors,
 * contestants, the current leading bid, a start and end day, the grant mode and a run of stage
 * flags.
 */
namespace CalradiaRoundtable.Models
{
    public class FiefContestant
    {
        public string ClanId { get; set; }
        public float Weight { get; set; }
        public bool Withdrawn { get; set; }
        public string WithdrawReason { get; set; }
        public int BuyoutPrice { get; set; }
        public int BidAmount { get; set; }
        public bool BidFromLoan { get; set; }
        public int YieldOffer { get; set; }
    }

    public class FiefAuctionState
    {
        public string SettlementId { get; set; }
        public string SettlementName { get; set; }
        public int BasePrice { get; set; }
        public System.Collections.Generic.List<FiefBidEntry> BidHistory { get; set; } = new System.Collections.Generic.List<FiefBidEntry>();
        public System.Collections.Generic.List<string> TopContributors { get; set; } = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<FiefContestant> Contestants { get; set; } = new System.Collections.Generic.List<FiefContestant>();
        /// <summary>
        /// The leading bid and its bidder are kept apart from BidHistory, so reading the current
        /// leader does not scan the history.
        /// </summary>
        public int CurrentBid { get; set; }
        public string CurrentBidderClanId { get; set; }
        public int AuctionStartDay { get; set; }
        public int AuctionEndDay { get; set; }
        public string TopContributorClanId { get; set; }
        public FiefGrantMode GrantMode { get; set; }
        /// <summary>
        /// The stage flags are independent booleans that default to false; nothing in this class
        /// links them or enforces an order among them.
        /// </summary>
        public bool GrantDecided { get; set; }
        public bool RequestHandled { get; set; }
        public int GrantDecidedDay { get; set; }
        public bool PlayerRequestAsked { get; set; }
        public bool ContestStarted { get; set; }
        public bool Finalized { get; set; }
        public bool PlayerNotified { get; set; }
        public bool BiddingDone { get; set; }
        public bool RevealLogged { get; set; }
        public bool ProposalBuilt { get; set; }
        public bool BackroomDone { get; set; }
    }
}
