/*
 * Checks the fief auction rules in FiefAuctionEngine: which open and sealed bids are accepted, how
 * the sealed phases follow the days since the grant was decided, how loans are repaid each season,
 * and who receives a fief when an auction is finalized. Play and Fief run a scripted sample
 * campaign through console commands. Most tests first set gold, rulers and settings, then read
 * clans, owners and kingdom state back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalradiaRoundtable.Core;
using CalradiaRoundtable.Models;
using Xunit;
using static CalradiaRoundtable.Core.FiefAuctionEngine;

namespace CalradiaRoundtable.Tests
{
    public class AuctionRulesTests
    {
        [Fact]
        public void BidsMustBeatTheTopAndBeAffordableAndSealedBidsFollowTheWealthShareAndTheFloor()
        {
            // The settings make a sealed bid worth 5% of a clan's wealth, with a floor of 6000
            // gold. The gold commands give one hero 10000 and another 200000.
            using var play = Fief.Captured("sample.xml", "set FiefAuctionV2Enabled true", "set FiefBidWealthPercent 5", "set FiefBidMinGold 6000",
                "ruler vlandia clan_wm_vance", "gold h_aldric 10000", "gold h_bertram 200000");
            // Against a top bid of 2700, an equal bid fails and a bid beyond what the clan can pay
            // fails. A bid of 2701, one gold above the top, succeeds.
            var open = new FiefAuctionState { CurrentBid = 2700 };
            Assert.False(PlaceBid(open, play.Clan("clan_wm_harlow"), 2700));
            Assert.False(PlaceBid(open, play.Clan("clan_wm_sellsword"), 1000000));
            Assert.True(PlaceBid(open, play.Clan("clan_wm_sellsword"), 2701));

            // Runs four days, then closes the open screen with esc before the sealed bids are
            // read.
            play.Run("day 4", "esc");
            var bids = Fief.Auction(play).Contestants.ToDictionary(c => c.ClanId);
            Assert.False(bids.ContainsKey("clan_wm_crown"));          // honourable, below the floor: no debt
            Assert.True(bids["clan_wm_harlow"].BidAmount > 6000 && !bids["clan_wm_harlow"].BidFromLoan);
            // A clan whose share falls below the floor bids exactly the floor on a loan, and that
            // loan is the kingdom's only active one.
            Assert.True(bids["clan_wm_sellsword"].BidAmount == 6000 && bids["clan_wm_sellsword"].BidFromLoan);
            Assert.Equal("clan_wm_sellsword", RoundtableEngine.GetState(play.Kingdom("vlandia")).ActiveLoans.Single().ClanId);
        }

        [Fact]
        public void TheSealedAuctionPhaseFollowsTheDaysSinceTheGrantWasDecided()
        {
            var a = new FiefAuctionState { AuctionStartDay = 10, GrantDecidedDay = 12, GrantDecided = true, GrantMode = FiefGrantMode.Auction };
            // With the decision on day 12: day 9 is before the start, days 12 and 13 are bidding,
            // 14 is the reveal, 15 the backroom, 16 the presentation, and day 17 or any later day
            // is the decision.
            Assert.Equal(
                new[] { FiefAuctionPhase.Scheduled, FiefAuctionPhase.Bidding, FiefAuctionPhase.Bidding, FiefAuctionPhase.Reveal,
                        FiefAuctionPhase.Backroom, FiefAuctionPhase.Present, FiefAuctionPhase.Decide, FiefAuctionPhase.Decide },
                new[] { 9, 12, 13, 14, 15, 16, 17, 30 }.Select(d => PhaseOf(a, d)));
            // Keeping the fief by the ruler replaces the reveal on day 14 with a proposal.
            a.GrantMode = FiefGrantMode.KeepByRuler;
            Assert.Equal(FiefAuctionPhase.Propose, PhaseOf(a, 14));
        }

        [Fact]
        public void LoansArePaidOnceASeasonInEqualPartsAndAMissedPaymentCostsLoyalty()
        {
            using var play = new Play("sample.xml");
            play.Run("gold h_bertram 10000", "gold h_grey 0");
            // Each test loan is 1000 gold over the engine's term and interest rate. A loan that
            // started 21 days ago is due now, but one that started 20 days ago is not yet.
            FiefLoanRecord Loan(string clan, int startDay, int repaid = 0) => new FiefLoanRecord
                { ClanId = clan, LoanAmount = 1000, RepaidAmount = repaid, StartDay = startDay, TermDays = LoanTermDays, InterestRate = LoanInterestRate };
            var due = Loan("clan_wm_harlow", -21);
            var last = Loan("clan_wm_harlow", -21, 966);
            var early = Loan("clan_wm_harlow", -20);
            var unpaid = Loan("clan_wm_sellsword", -21);
            var state = new KingdomState { ActiveLoans = new List<FiefLoanRecord> { due, last, early, unpaid } };

            // Runs one pass of repayments over the kingdom state. A paid instalment moves the
            // loan's StartDay to 0, and an unpaid one adds disloyalty to its clan.
            TickLoanRepayments(null, state);
            Assert.Equal(138, due.RepaidAmount);                        // (1000 + 100 interest) / 8 + 1
            Assert.Equal(0, due.StartDay);
            Assert.DoesNotContain(last, state.ActiveLoans);             // the last 134 settles it
            Assert.Equal(0, early.RepaidAmount);
            Assert.Equal(0, unpaid.RepaidAmount);
            Assert.Equal(1f, StateManager.GetDisloyalty(state, play.Clan("clan_wm_sellsword")));
            Assert.Equal(10000 - 138 - 134, play.Clan("clan_wm_harlow").Gold);
        }

        [Fact]
        public void TheHammerGoesToTheTopBidderStillInTheRunningElseFreeToTheTopContributor()
        {
            using var play = new Play("sample.xml");
            var k = play.Kingdom("vlandia");
            var state = RoundtableEngine.GetOrCreateState(k);
            FiefAuctionState For(string settlement) => new FiefAuctionState { SettlementId = settlement, TopContributorClanId = "clan_wm_vance" };

            var sealedBids = For("castle_nh_ridge");
            PlaceSealedBid(sealedBids, play.Clan("clan_wm_harlow"), 9000, false);
            PlaceSealedBid(sealedBids, play.Clan("clan_player"), 1000, false);
            // Withdrawing the top bid leaves the player's 1000 as the highest bid still in the
            // running.
            sealedBids.Contestants[0].Withdrawn = true;                 // Harlow was bought out
            FinalizeAuction(k, state, sealedBids);
            Assert.Equal("clan_player", Fief.Owner("castle_nh_ridge"));
            Assert.Equal(149000, play.Clan("clan_player").Gold);

            var openBids = For("castle_nh_pine");
            // An open bid also wins the fief, and its amount is charged to the bidder.
            PlaceBid(openBids, play.Clan("clan_wm_harlow"), 2000);
            FinalizeAuction(k, state, openBids);
            Assert.Equal("clan_wm_harlow", Fief.Owner("castle_nh_pine"));
            Assert.Equal(88000, play.Clan("clan_wm_harlow").Gold);

            // With no bids at all, the fief goes free to the top contributor.
            FinalizeAuction(k, state, For("castle_wm_keep"));
            Assert.Equal("clan_wm_vance", Fief.Owner("castle_wm_keep"));
            Assert.Equal(60000, play.Clan("clan_wm_vance").Gold);
        }
    }
}
