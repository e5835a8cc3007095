/*
 * Drives AI clans' bids in a fief auction in two modes. In open bidding, each eligible clan reacts
 * to the current top contributor clan according to relation, wealth and trait weights. In sealed
 * bidding, each clan offers a share of its gold. Both entry points walk kingdom.Clans in order,
 * skip leaderless and disloyal clans, and stop once the auction is finalized. Gold checks, loans
 * and bid placement all go through FiefAuctionEngine.
 */
using System;
using System.Linq;
using CalradiaRoundtable.Models;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Settlements;

namespace CalradiaRoundtable.Core
{
    /// <summary>
    /// AI 竞价。领主按性格与对当前头名的关系出价；头名家族持金不足时尝试贷金护盘。
    /// </summary>
    public static class AuctionAI
    {
        /// <summary>
        /// These are relation thresholds toward the top clan's leader: above 20 a clan stays out,
        /// and below -20 it bids 1.2× base. Values in between fall through to the trait rules.
        /// </summary>
        private const int FriendlyRelation = 20;
        private const int HostileRelation = -20;

        public static void RunBidding(Kingdom kingdom, KingdomState state, FiefAuctionState auction)
        {
            if (kingdom == null || state == null || auction == null || auction.Finalized) return;

            // The top clan is looked up once by StringId before the loop and is not looked up
            // again after any bid; it is null when no clan matches.
            var currentTop = Clan.All.FirstOrDefault(c => c.StringId == auction.TopContributorClanId);

            foreach (var clan in kingdom.Clans)
            {
                // A bid from an earlier clan may finalize the auction, so the loop checks again
                // before each clan.
                if (auction.Finalized) return;
                if (clan?.Leader == null) continue;
                if (StateManager.IsDisloyalToClaim(state, clan)) continue;

                // An exception from one clan is swallowed so that the remaining clans still get to
                // bid.
                try { ConsiderBid(state, auction, clan, currentTop); } catch { }
            }
        }

        private static void ConsiderBid(KingdomState state, FiefAuctionState auction, Clan clan, Clan topClan)
        {
            int basePrice = auction.BasePrice;
            int count = clan.Fiefs?.Count() ?? 0;
            int gold = clan.Gold;

            bool isTopClan = topClan != null && clan.StringId == topClan.StringId;
            if (count >= FiefAuctionEngine.MaxFiefsForBid) return;
            if (clan == Clan.PlayerClan) return; // 玩家家族不由 AI 代为出价

            if (!isTopClan && topClan?.Leader != null)
            {
                int relationWithTop = clan.Leader.GetRelation(topClan.Leader);
                if (relationWithTop > FriendlyRelation) return;
                if (relationWithTop < HostileRelation)
                {
                    Bid(auction, clan, (int)(basePrice * 1.2f));
                    return;
                }
            }

            if (isTopClan)
            {
                // Example for the top clan with base 1000: gold 2500 bids 1500; gold 600 borrows
                // 400 and bids 1000; gold 1500 bids 1100.
                if (gold > basePrice * 2)
                {
                    Bid(auction, clan, (int)(basePrice * 1.5f));
                    return;
                }
                if (gold < basePrice)
                {
                    int loan = basePrice - gold;
                    // Borrows only when a bid at base would still beat the current bid.
                    if (basePrice > auction.CurrentBid && FiefAuctionEngine.ApplyFiefLoan(state, clan, auction, loan))
                        Bid(auction, clan, basePrice);
                    return;
                }
                Bid(auction, clan, (int)(basePrice * 1.1f));
                return;
            }

            var w = RoundtableEngine.GetClanTraitWeights(clan);
            // A clan whose Ego weight is not below Super offers only 0.8× base, and Bid drops that
            // offer unless it still beats the current bid.
            if (w.Ego >= w.Super)
            {
                Bid(auction, clan, (int)(basePrice * 0.8f));
                return;
            }

            // Remaining clans join only after the top contributor has bid at least once, and only
            // if they hold fewer than 3 fiefs and have gold above half the base.
            bool topHasBid = auction.BidHistory != null &&
                                 auction.BidHistory.Any(b => b.ClanId == auction.TopContributorClanId);
            if (!topHasBid) return;

            if (count < 3 && gold > basePrice * 0.5f)
                Bid(auction, clan, (int)(basePrice * 1.1f));
        }

        private static void Bid(FiefAuctionState auction, Clan clan, int amount)
        {
            // Every AI bid must strictly exceed the current bid and be affordable; otherwise it is
            // dropped without notice.
            if (amount <= auction.CurrentBid) return;
            if (!FiefAuctionEngine.CanAfford(clan, amount)) return;
            FiefAuctionEngine.PlaceBid(auction, clan, amount);
        }

        /// <summary>
        /// 密封竞价：领主按财力密封递价；不足最低价者尝试贷金补齐。君主家族不参与。
        /// </summary>
        public static void RunSealedBidding(Kingdom kingdom, KingdomState state, FiefAuctionState auction)
        {
            if (kingdom == null || state == null || auction == null || auction.Finalized) return;

            foreach (var clan in kingdom.Clans)
            {
                if (auction.Finalized) return;
                if (clan?.Leader == null) continue;
                if (clan == kingdom.RulingClan) continue;
                if (StateManager.IsDisloyalToClaim(state, clan)) continue;
                try { ConsiderSealedBid(state, auction, clan); } catch { }
            }
        }

        private static void ConsiderSealedBid(KingdomState state, FiefAuctionState auction, Clan clan)
        {
            int count = clan.Fiefs?.Count() ?? 0;
            if (count >= FiefAuctionEngine.MaxFiefsForBid) return;
            if (clan == Clan.PlayerClan) return; // 玩家家族不由 AI 代为出价
            // Example: with gold 10000 and a ratio of 0.3 the sealed offer is 3000. If the minimum
            // is 5000, the clan borrows 2000 and offers exactly 5000 with the final argument set
            // to true.
            int w = (int)(clan.Gold * FiefAuctionEngine.BidWealthRatio);  // 财力长出报价：越富越舍得砸金
            int min = FiefAuctionEngine.BidMinGold;
            if (w >= min)
            {
                FiefAuctionEngine.PlaceSealedBid(auction, clan, w, false);
                return;
            }
            // 重荣誉者不借贷竞价：财力不足门槛即放弃
            if (FiefAuctionEngine.IsHonorable(clan)) return;
            int loanAmt = min - w;
            if (loanAmt <= 0) { FiefAuctionEngine.PlaceSealedBid(auction, clan, w, false); return; }
            if (FiefAuctionEngine.ApplyFiefLoan(state, clan, auction, loanAmt))
                FiefAuctionEngine.PlaceSealedBid(auction, clan, min, true);
        }
    }
}
