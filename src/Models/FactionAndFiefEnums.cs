/*
 * Enums for a faction's stance, how a fief is handed out, and the stages of a fief auction, with
 * explicit numeric values.
 */
using TaleWorlds.CampaignSystem;

namespace CalradiaRoundtable.Models
{
    public enum FactionDirective
    {
        None = 0,
        Aggressive = 1,
        Defensive = 2
    }

    public enum FiefGrantMode
    {
        Undecided = 0,
        FreeGrant = 1,
        Auction = 2,
        KeepByRuler = 3
    }

    /// <summary>拍卖七态状态机。</summary>
    public enum FiefAuctionPhase
    {
        /// <summary>
        /// Each enum's zero member (None, Undecided, Scheduled) is what an unset field of that type
        /// reads as.
        /// </summary>
        Scheduled = 0,
        Propose = 1,
        /// <summary>各家各写各的密封报价，互不覆盖。</summary>
        Bidding = 2,
        /// <summary>密封报价摆上台面。</summary>
        Reveal = 3,
        /// <summary>桌下定价。</summary>
        Backroom = 4,
        Present = 5,
        Decide = 6
    }
}
