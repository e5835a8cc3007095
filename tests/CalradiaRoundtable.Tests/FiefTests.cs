/*
 * Tests how a captured fief is given out. The crown holds it first and ranks clans by war merit.
 * It then grants the fief freely, sells it by auction or keeps it, deciding by the ruler's traits
 * or asking a ruling player. The Fief helper builds the usual capture of Ridgewatch and turns
 * screen input into command lists. FiefTests uses it to cover open and sealed auctions, loans
 * taken to bid, buyouts of rival bidders, a vassal's claim on a crown holding and an auction held
 * at the council. Auctions and loans are read from Vlandia's KingdomState, and owners from the
 * campaign's settlements.
 */
using System;
using System.Linq;
using CalradiaRoundtable.Core;
using CalradiaRoundtable.Models;
using TaleWorlds.CampaignSystem;
using Xunit;

namespace CalradiaRoundtable.Tests
{
    /// <summary>Shared steps of the fief jobs.</summary>
    internal static class Fief
    {
        /// <summary>
        /// Harlow's army (with Vance) beats Ulf at Ridgewatch, the first council is left to the realm,
        /// the given commands run, Harlow takes the castle and a day passes (the crown takes it, day 2).
        /// </summary>
        public static Play Captured(string world, params string[] then)
        {
            var play = new Play(world);
            // The battle gives Harlow and Vance war merit, and ok with abstain close the first
            // council.
            play.Run("set VerboseLogging true", "war vlandia sturgia", "army p_bertram p_cedric", "battle p_bertram p_ulf",
                "day 1", "ok", "click ExecuteAbstain");
            // The caller's commands run before the capture, so a new ruler, gold or relation is in
            // place when the crown decides.
            play.Run(then);
            // Harlow captures the castle, and the crown takes it on the day that follows.
            play.Run("capture castle_nh_ridge clan_wm_harlow", "day 1");
            return play;
        }

        /// <summary>
        /// The indexer throws KeyNotFoundException when Vlandia has no auction for the id.
        /// </summary>
        public static FiefAuctionState Auction(Play play, string id = "castle_nh_ridge")
            => RoundtableEngine.GetState(play.Kingdom("vlandia")).ActiveAuctions[id];

        /// <summary>
        /// Throws on an unknown id, and fails on a settlement with no owner clan.
        /// </summary>
        public static string Owner(string id = "castle_nh_ridge")
            => Campaign.Current.Settlements.First(s => s.StringId == id).OwnerClan.StringId;

        /// <summary>Clears the number on the screen to its least value, types digits after it and confirms.</summary>
        public static string[] Type(string digits)
            => new[] { "click ExecuteClear" }.Concat(digits.Select(d => "click ExecuteDigit" + d)).Append("click ExecutePrimary").ToArray();

        /// <summary>Opens the privy council with the hero and picks agenda rows, each confirmed.</summary>
        public static string[] Council(string hero, params int[] rows)
            => new[] { "talk " + hero, "say 1" }.Concat(rows.SelectMany(r => new[] { "click ExecuteChoice" + r, "click ExecutePrimary" })).ToArray();
    }

    public class FiefTests
    {
        [Fact]
        public void WarMeritRanksTheWinningArmyForTheCapturedFiefAndInfluenceWithoutABattle()
        {
            using (var play = Fief.Captured("sample.xml"))
            {
                // Harlow led the winning army and Vance joined it, so they rank first and second,
                // while the crown holds the fief meanwhile.
                Assert.Equal(new[] { "clan_wm_harlow", "clan_wm_vance" }, Fief.Auction(play).TopContributors);
                Assert.Equal("clan_wm_crown", Fief.Owner());
            }
            using (var play = new Play("sample.xml"))
            {
                // A capture without a battle is ranked by influence, which puts the crown first.
                play.Run("war vlandia sturgia", "day 1", "ok", "click ExecuteAbstain", "capture castle_nh_ridge clan_wm_harlow", "day 1");
                Assert.Equal("clan_wm_crown", Fief.Auction(play).TopContributors[0]);
            }
        }

        [Fact]
        public void AFiefTheEnemyRetakesStaysTheirsAndARecaptureIsDistributedAnew()
        {
            using var play = Fief.Captured("sample.xml");
            // The log length is noted first, so only lines written after the enemy's retake are
            // searched.
            int from = play.Log().Length;
            // Sturgia's retake is not pulled back to the crown.
            play.Run("capture castle_nh_ridge clan_nh_ulf", "day 2");
            Assert.DoesNotContain("已拉回王室（House Aldric）", play.Log().Substring(from));
            play.Run("capture castle_nh_ridge clan_wm_vance", "day 1");
            // Vance's recapture starts a fresh distribution: the crown holds the castle and
            // GrantMode is Undecided again.
            Assert.Equal(("clan_wm_crown", FiefGrantMode.Undecided), (Fief.Owner(), Fief.Auction(play).GrantMode));
            // Once granted, lost and taken again, it comes back to the crown for a new distribution.
            play.Run("day 3", "capture castle_nh_ridge clan_nh_ulf", "day 1", "capture castle_nh_ridge clan_wm_harlow", "day 1");
            Assert.Equal("clan_wm_crown", Fief.Owner());
        }

        [Fact]
        public void TheCrownDecidesTheGrantByTheRulersTraitsOrAsksTheRulingPlayer()
        {
            using (var play = Fief.Captured("sample.xml"))
            {
                // Three more days let the AI ruler decide, and Aldric's traits give the castle
                // freely to Harlow.
                play.Run("day 3");
                Assert.Equal("clan_wm_harlow", Fief.Owner());
            }
            // With Vance made ruler, the traits pick an auction, which Vance itself wins.
            using (var play = Fief.Captured("sample.xml", "ruler vlandia clan_wm_vance"))
            {
                play.Run("day 3");
                Assert.Equal(FiefGrantMode.Auction, Fief.Auction(play).GrantMode);
                Assert.Equal("clan_wm_vance", Fief.Owner());
            }
            using (var play = Fief.Captured("ruler.xml"))
            {
                // A ruling player is asked instead; the offer includes a free grant to House
                // Vance, taken by the fourth choice.
                Assert.Contains("免费分给 House Vance", play.Run("day 3"));
                play.Run("click ExecuteChoice3", "click ExecutePrimary");
                Assert.Equal("clan_wm_vance", Fief.Owner());
            }
        }

        [Fact]
        public void AnOpenAuctionTakesTheBidOfThePlayerWhoBorrowedAndTheLoanIsRepaidBySeason()
        {
            using (var top = new Play("ruler.xml"))
            {
                // The player's clan wins the battle and captures Ridgewatch itself, and after four
                // days the second option is picked.
                top.Run("war vlandia sturgia", "battle p_player p_ulf", "day 1", "ok", "click ExecuteAbstain",
                    "capture castle_nh_ridge clan_player", "day 4", "click ExecuteChoice1", "click ExecutePrimary");
                // The player's clan, House Rowan, is not shown leading the bidding.
                Assert.DoesNotContain("（House Rowan）", top.Run("day 1"));
                top.Run("click ExecuteCancel", "day 3");
                // Cancelling leaves the castle to another clan.
                Assert.NotEqual("clan_player", Fief.Owner());
            }
            // Harlow has only 1000 denars and is set against Aldric.
            using (var outbid = Fief.Captured("ruler.xml", "gold h_bertram 1000", "relation h_aldric h_bertram -50"))
            {
                // Harlow, short of the base price and already outbid, takes no loan it cannot bid with.
                outbid.Run("day 3", "click ExecuteChoice1", "click ExecutePrimary");
                // The crown's House Aldric leads at 2160, and Harlow has borrowed nothing, so
                // ActiveLoans is empty or was never created.
                Assert.Contains("当前最高 2160（House Aldric）", outbid.Run("day 1"));
                Assert.Empty(RoundtableEngine.GetState(outbid.Kingdom("vlandia")).ActiveLoans ?? new());
            }
            using var play = Fief.Captured("ruler.xml");
            play.Run("day 3", "click ExecuteChoice1", "click ExecutePrimary");
            // Harlow leads at 2700.
            Assert.Contains("当前最高 2700（House Harlow）", play.Run("day 1"));
            int gold = play.Clan("clan_player").Gold;
            // Clear sets the least bid, and with 00 typed after it the bid becomes 270100, the
            // figure the loan is measured against.
            play.Run(Fief.Type("00"));
            // Taking the loan covers what the purse lacks: the loan is 270100 minus the gold held.
            play.Run("click ExecuteChoice0", "click ExecutePrimary");
            var loan = RoundtableEngine.GetState(play.Kingdom("vlandia")).ActiveLoans.Single();
            Assert.Equal(270100 - gold, loan.LoanAmount);
            play.Run("day 3");
            // Three days later the player wins the castle with every denar spent.
            Assert.Equal("clan_player", Fief.Owner());
            Assert.Equal(0, play.Clan("clan_player").Gold);
            // With 100000 denars on hand, 21 more days of repayments add up to 16663.
            play.Run("gold h_player 100000", "day 21");
            Assert.Equal(16663, loan.RepaidAmount);
        }

        [Fact]
        public void TheSealedAuctionRunsItsDaysAndTheTopBidderLeftAfterTheBackroomWins()
        {
            // This is the sealed auction, with Vance ruling and Aldric's crown left with 1000
            // denars.
            using var play = Fief.Captured("sample.xml", "set FiefAuctionV2Enabled true", "ruler vlandia clan_wm_vance", "gold h_aldric 1000");
            // Bids may be typed from 1 to 99999999.
            Assert.Contains("可输入 1 ~ 99999999", play.Run("day 4"));
            // Clear sets 1, and typing 000 after it makes a bid of 1000.
            play.Run(Fief.Type("000"));
            // Two days later Harlow offers 1215 for the player to withdraw, and the log shows
            // Ridgewatch appraised at 1800.
            Assert.Contains("House Harlow 愿出 1215 第纳尔请你退出角逐", play.Run("day 2"));
            Assert.Contains("[分封·开价] 「Ridgewatch」评估价 1800｜House Harlow", play.Log());
            int purse = play.Clan("clan_wm_vance").Gold;
            // The choices keep the player in the bidding; daily is the ruler Vance's gold gained
            // over one day.
            play.Run("click ExecuteChoice0", "click ExecuteChoice1", "click ExecutePrimary", "day 1");
            int daily = play.Clan("clan_wm_vance").Gold - purse;
            Assert.Equal("clan_wm_vance", Fief.Owner());
            play.Run("day 1");
            // A day later the player, still top bidder after the backroom, gets the castle.
            Assert.Equal("clan_player", Fief.Owner());
            // Vance gains two days of income plus the 1000 paid for the castle.
            Assert.Equal(purse + 2 * daily + 1000, play.Clan("clan_wm_vance").Gold);
            Assert.Contains("「Ridgewatch」由 House Rowan 以 1000 第纳尔拍得", play.Log());
        }

        [Fact]
        public void ThePlayerBuysOutTheRivalsContestingAFiefTheRulerKept()
        {
            Play Kept(params string[] then)
            {
                var play = Fief.Captured("ruler.xml");
                // The ruling player keeps Ridgewatch for the crown, then hands the throne to the
                // crown clan so that the castle is contested; ten days later Harlow offers 1080.
                play.Run("day 3", "click ExecuteChoice0", "click ExecutePrimary", "ruler vlandia clan_wm_crown");
                play.Run(then);
                Assert.Contains("接受 House Harlow 的 1080 第纳尔并退出", play.Run("day 10"));
                return play;
            }
            using (var play = Kept())
            {
                // Buying out the rivals wins the castle for the player, and the log shows The Grey
                // Company bought out for 1080.
                play.Run("click ExecuteChoice0", "click ExecuteChoice1", "click ExecuteChoice2", "click ExecutePrimary");
                Assert.Equal("clan_player", Fief.Owner());
                Assert.Contains("你以 1080 第纳尔收买 The Grey Company", play.Log());
            }
            using (var play = Kept())
            {
                // Buying out the leader and taking its offer: the leader shown pays, not whoever leads after.
                play.Run("click ExecuteChoice0", "click ExecuteChoice3", "click ExecutePrimary");
                Assert.Contains("你接受了 House Harlow 的 1080 第纳尔", play.Log());
            }
            using (var play = Kept())
            {
                // The player left leading after one buyout pays for no other.
                int gold = play.Clan("clan_player").Gold;
                play.Run("click ExecuteChoice0", "click ExecutePrimary");
                // A single buyout costs the player exactly 1080.
                Assert.Equal(gold - 1080, play.Clan("clan_player").Gold);
            }
            // Aldric's favour is turned to the player and away from Bertram.
            using (var play = Kept("relation h_aldric h_player 100", "relation h_aldric h_bertram -100"))
            {
                // The ruler's favour ranks the player first, so Harlow buys no one out for a fief it can't win.
                int gold = play.Clan("clan_wm_harlow").Gold;
                play.Run("click ExecuteCancel");
                // The player gets the castle, and Harlow's gold is unchanged.
                Assert.Equal(("clan_player", gold), (Fief.Owner(), play.Clan("clan_wm_harlow").Gold));
            }
        }

        [Fact]
        public void AVassalClaimsACrownHoldingForInfluenceAndIsRefusedBelowTheThreshold()
        {
            using (var play = new Play("sample.xml"))
            {
                // ok and abstain clear the first council.
                play.Run("day 1", "ok", "click ExecuteAbstain");
                // This confirms rows 1, 1 and 0 in Aldric's privy council; the claim succeeds and
                // leaves the player with 200 influence.
                play.Run(Fief.Council("h_aldric", 1, 1, 0));
                Assert.Equal("clan_player", Fief.Owner("castle_wm_keep"));
                Assert.Equal(200, (int)play.Clan("clan_player").Influence);
            }
            using (var play = new Play("sample.xml"))
            {
                play.Run("ruler vlandia clan_wm_vance", "influence clan_player 250", "day 1", "ok", "click ExecuteAbstain");
                // Under Vance, the claim on Vance's town is refused, yet it still costs 200 of the
                // 250 influence and adds about 1 to the player's disloyalty.
                play.Run(Fief.Council("h_cedric", 1, 0, 0));
                Assert.Equal("clan_wm_vance", Fief.Owner("town_wm_vance"));
                Assert.Equal(50, (int)play.Clan("clan_player").Influence);
                Assert.Equal(1f, StateManager.GetDisloyalty(RoundtableEngine.GetState(play.Kingdom("vlandia")), play.Clan("clan_player")), 1);
            }
        }

        [Fact]
        public void TheRulingPlayerAuctionsAHoldingAtTheCouncilAndExpeditesTheHammer()
        {
            using var play = new Play("ruler.xml");
            play.Run("day 1", "ok", "click ExecuteAbstain");
            // Rows 1, 1, 1 in Bertram's council put a holding up for auction; a day later cancel
            // closes the screen, and rows 3, 0 expedite the hammer.
            play.Run(Fief.Council("h_bertram", 1, 1, 1));
            play.Run("day 1", "click ExecuteCancel");
            play.Run(Fief.Council("h_bertram", 3, 0));
            // The crown keeps town_wm_mill and pays 4500 out of 250000 denars.
            Assert.Equal("clan_wm_crown", Fief.Owner("town_wm_mill"));
            Assert.Equal(250000 - 4500, play.Clan("clan_wm_crown").Gold);
        }
    }
}
