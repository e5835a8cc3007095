/*
 * Declares the UI calls the mod's core makes to show the kingdom council and to request or
 * announce fief grants, contests, backroom deals, auctions, clan meetings and defense requests.
 */
using CalradiaRoundtable.Models;
using TaleWorlds.CampaignSystem;

namespace CalradiaRoundtable.Core
{
    public interface IUiPort
    {
        void ShowCouncil(Kingdom kingdom, KingdomState state);
        void RequestPrivyAgenda(Kingdom kingdom);
        void RequestClanMeeting(Kingdom kingdom);
        /// <summary>
        /// The three fief requests and the auction notice take both the kingdom state and the
        /// auction state, so whatever implements this receives them from the caller.
        /// </summary>
        void RequestFiefGrant(Kingdom kingdom, KingdomState state, FiefAuctionState auction);
        void RequestFiefContest(Kingdom kingdom, KingdomState state, FiefAuctionState auction);
        void RequestFiefBackroom(Kingdom kingdom, KingdomState state, FiefAuctionState auction);
        void NotifyFiefAuction(Kingdom kingdom, KingdomState state, FiefAuctionState auction);
        void EnqueueDefenseRequest(Kingdom kingdom, KingdomState state, DefenseRequest req);
    }
}
