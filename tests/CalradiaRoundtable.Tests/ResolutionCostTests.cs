/*
 * Tests the influence price of strategic resolutions: tier costs, government, clan weight,
 * divergence, gold substitution, lobbying, affordability and how an AI ruler pays. Most tests use
 * Plain, which turns government, divergence and clan weight off and prices against a fresh,
 * unregistered KingdomState, so each rule is checked alone. Settings are changed freely, because
 * every Play restores the defaults. The first test instead plays the full proposal flow and checks
 * that what the keypad shows is what gets charged.
 */
using System.Text.RegularExpressions;
using CalradiaRoundtable.Core;
using CalradiaRoundtable.Models;
using Xunit;
using L = CalradiaRoundtable.Models.MobilizationLevel;

namespace CalradiaRoundtable.Tests
{
    public class ResolutionCostTests
    {
        /// <summary>
        /// Index order used by Costs and by the array assertions, from Build to GreatExpedition.
        /// </summary>
        private static readonly L[] Levels = { L.Build, L.Defend, L.Harass, L.Raid, L.Expedition, L.GreatExpedition };

        /// <summary>Cost rules alone: no government, no divergence, no clan weight.</summary>
        private static Play Plain(out KingdomState state)
        {
            var play = new Play("ruler.xml");
            Play.Settings.EnableGovernment = false;
            Play.Settings.DivergenceCostScale = 0;
            Play.Settings.ClanWeightCostScale = 0;
            // A new state for vlandia that is never handed to the engine; only its own fields feed
            // the cost rules.
            state = new KingdomState { KingdomId = "vlandia" };
            return play;
        }

        /// <summary>
        /// One base cost per level, in the order of Levels.
        /// </summary>
        private static int[] Costs(KingdomState state, TaleWorlds.CampaignSystem.Clan clan)
            => System.Array.ConvertAll(Levels, l => ResolutionCost.BaseInfluenceCost(state, clan, l));

        [Fact]
        public void ExpeditionWithGoldSubstitutionTakesTheShownCostAndAnAiRulerPaysOnANewWar()
        {
            using var play = new Play("ruler.xml");
            // After a day at war, the AI ruler of Northhold proposes and pays, which shows in the
            // log line and in its influence falling below 550.
            play.Run("set VerboseLogging true", "day", "esc", "ok", "war vlandia sturgia", "day", "ok");
            Assert.True(play.Clan("clan_nh_crown").Influence < 550);
            Assert.Contains("[提案代价] House Ragnar 支付", play.Log());

            var clan = play.Clan("clan_player");
            var state = RoundtableEngine.GetState(play.Kingdom("vlandia"));
            int baseCost = ResolutionCost.BaseInfluenceCost(state, clan, L.Expedition);
            // Selecting index 4, Expedition, displays the base cost with nothing substituted.
            Assert.Contains(ResolutionCost.DescribeCost(baseCost, 0), play.Run("click ExecuteSelect4"));
            Assert.Contains("已选 4 项", play.Run("click ExecutePrimary"));
            // Digits 1 then 0 enter 10 influence to substitute, and the keypad echoes the
            // resulting influence and gold.
            string keypad = play.Run("click ExecutePrimary", "click ExecuteChoice0", "click ExecutePrimary",
                "click ExecuteDigit1", "click ExecuteDigit0");
            var shown = Regex.Match(keypad, @"替代 10 点 ⇒ 影响力 (\d+) / 第纳尔 (\d+)");
            Assert.True(shown.Success, keypad);
            // Snapshot taken before confirming, so the differences below are exactly what the
            // proposal charged.
            float influence = clan.Influence;
            int gold = clan.Leader.Gold;
            Assert.Single(Regex.Matches(play.Run("click ExecutePrimary"), "✓"));
            play.Run("click ExecuteChoice1", "click ExecutePrimary");
            Assert.Equal(L.Expedition, state.CurrentResolution.Level);
            // The charged amounts must equal the ones the keypad displayed.
            Assert.Equal(int.Parse(shown.Groups[1].Value), influence - clan.Influence);
            Assert.Equal(int.Parse(shown.Groups[2].Value), gold - clan.Leader.Gold);
            Assert.Equal(90000, gold - clan.Leader.Gold);   // 4 votes × 20 × 1000 + 10 × 1000
        }

        [Fact]
        public void TierCostsFollowTheScaleAndTheGovernment()
        {
            using var play = Plain(out var state);
            var clan = play.Clan("clan_player");
            // At the default scale of 100 the tiers cost 0, 0, 30, 50, 80 and 150; the scale acts
            // as a percentage, doubling them at 200 and zeroing them at 0.
            Assert.Equal(new[] { 0, 0, 30, 50, 80, 150 }, Costs(state, clan));
            Play.Settings.InfluenceCostScale = 200;
            Assert.Equal(new[] { 0, 0, 60, 100, 160, 300 }, Costs(state, clan));
            Play.Settings.InfluenceCostScale = 0;
            Assert.Equal(new[] { 0, 0, 0, 0, 0, 0 }, Costs(state, clan));
            Play.Settings.InfluenceCostScale = 100;
            Play.Settings.EnableGovernment = true;   // vlandia is an autocracy: 0.85
            // Autocracy factor: 80 × 0.85 = 68.
            Assert.Equal(68, ResolutionCost.BaseInfluenceCost(state, clan, L.Expedition));
        }

        [Fact]
        public void ClanWeightAddsOneTimesPer400InfluenceCappedAtSixAndCanBeSwitchedOff()
        {
            using var play = Plain(out var state);
            var clan = play.Clan("clan_wm_sellsword");   // no fiefs
            Play.Settings.ClanWeightCostScale = 100;
            clan.Influence = 400;
            // One extra times per 400 influence: 30 × (1 + 400/400) = 60. At 100000 the multiplier
            // caps at 6, so 30 × 6 = 180.
            Assert.Equal(60, ResolutionCost.BaseInfluenceCost(state, clan, L.Harass));
            clan.Influence = 100000;
            Assert.Equal(180, ResolutionCost.BaseInfluenceCost(state, clan, L.Harass));
            var player = play.Clan("clan_player");   // two town fiefs count as 200 influence
            player.Influence = 0;
            // With no influence, the fiefs alone give 30 × (1 + 200/400) = 45.
            Assert.Equal(45, ResolutionCost.BaseInfluenceCost(state, player, L.Harass));
            Play.Settings.ClanWeightCostScale = 0;
            // Scale 0 removes the surcharge even though the clan still holds 100000 influence.
            Assert.Equal(30, ResolutionCost.BaseInfluenceCost(state, clan, L.Harass));
        }

        [Fact]
        public void DivergenceMakesFittingLevelsCheaperAndContraryOnesDearerTheMoreTheLowerTheSpirit()
        {
            using var play = Plain(out var state);
            var clan = play.Clan("clan_wm_sellsword");
            state.IdIndex = 80; state.EgoIndex = 20; state.SuperEgoIndex = 40; state.NationalSpirit = 100;
            // Picks the war levels with the highest and lowest national alignment for these
            // indices.
            L best = L.Harass, worst = L.Harass;
            foreach (var l in new[] { L.Harass, L.Raid, L.Expedition, L.GreatExpedition })
            {
                if (DraftGenerator.NationalAlignment(state, l) > DraftGenerator.NationalAlignment(state, best)) best = l;
                if (DraftGenerator.NationalAlignment(state, l) < DraftGenerator.NationalAlignment(state, worst)) worst = l;
            }
            // The pair straddles one third, so one level counts as fitting and the other as
            // contrary.
            Assert.True(DraftGenerator.NationalAlignment(state, best) > 1f / 3f && DraftGenerator.NationalAlignment(state, worst) < 1f / 3f);
            int bestPlain = ResolutionCost.BaseInfluenceCost(state, clan, best), worstPlain = ResolutionCost.BaseInfluenceCost(state, clan, worst);
            // The costs at scale 0 are the references. At 100 the fitting level gets cheaper and
            // the contrary one dearer, and spirit 0 makes it dearer still.
            Play.Settings.DivergenceCostScale = 100;
            int worstHighSpirit = ResolutionCost.BaseInfluenceCost(state, clan, worst);
            Assert.True(ResolutionCost.BaseInfluenceCost(state, clan, best) < bestPlain);
            Assert.True(worstHighSpirit > worstPlain);
            state.NationalSpirit = 0;
            Assert.True(ResolutionCost.BaseInfluenceCost(state, clan, worst) > worstHighSpirit);
        }

        [Fact]
        public void GoldSubstitutesHalfAnExpeditionAllOfAGreatOneNeverLowerLevelsAndNothingWhenOff()
        {
            using var play = Plain(out var state);
            var clan = play.Clan("clan_player");
            // Expedition allows half of its 80 (40), GreatExpedition all 150, and the lower levels
            // nothing.
            Assert.Equal(new[] { 0, 0, 0, 0, 40, 150 },
                System.Array.ConvertAll(Levels, l => ResolutionCost.MaxSubstituteInfluence(state, clan, l)));
            // A request of 1000 is clamped to 40: influence 80 − 40 = 40 and gold 5000 + 40 × 1000
            // = 45000.
            ResolutionCost.ApplySubstitute(state, clan, L.Expedition, 1000, 5000, out int inf, out int gold);
            Assert.Equal((40, 45000), (inf, gold));
            // A negative request counts as 0, leaving the full 80 influence and gold unchanged at
            // 5000.
            ResolutionCost.ApplySubstitute(state, clan, L.Expedition, -5, 5000, out inf, out gold);
            Assert.Equal((80, 5000), (inf, gold));
            // With substitution off, nothing can be substituted and a request of 150 is ignored.
            Play.Settings.GoldSubstituteEnabled = false;
            Assert.Equal(0, ResolutionCost.MaxSubstituteInfluence(state, clan, L.GreatExpedition));
            ResolutionCost.ApplySubstitute(state, clan, L.GreatExpedition, 150, 0, out inf, out gold);
            Assert.Equal((150, 0), (inf, gold));
        }

        [Fact]
        public void LobbyingIsPaidInGoldAndCanAffordChecksInfluenceAndTheLeadersGold()
        {
            using var play = Plain(out _);
            // 3 votes × 20 influence × 1000 gold = 60000; with 10 and 500 it becomes 3 × 10 × 500
            // = 15000.
            Assert.Equal(60000, ResolutionCost.LobbyGoldCost(3));
            Play.Settings.LobbyInfluencePerVote = 10;
            Play.Settings.GoldPerInfluence = 500;
            Assert.Equal(15000, ResolutionCost.LobbyGoldCost(3));

            var clan = play.Clan("clan_player");   // influence 400, leader's gold 150000
            // Exact amounts pass, and one over in either currency fails.
            Assert.True(ResolutionCost.CanAfford(clan, 400, 150000));
            Assert.False(ResolutionCost.CanAfford(clan, 401, 0));
            Assert.False(ResolutionCost.CanAfford(clan, 0, 150001));
            // Negative influence still covers a cost of 0 but not a cost of 1.
            clan.Influence = -5;
            Assert.True(ResolutionCost.CanAfford(clan, 0, 0));
            Assert.False(ResolutionCost.CanAfford(clan, 1, 0));
        }

        [Fact]
        public void AnAiRulerShortOfInfluencePaysWhatTheSubstituteRulesAllowInGold()
        {
            using var play = Plain(out var state);
            var clan = play.Clan("clan_wm_sellsword");
            (int, int) Ai(L level, float influence)
            {
                clan.Influence = influence;
                ResolutionCost.CalculateAICost(state, clan, level, out int inf, out int gold);
                return (inf, gold);
            }
            // Expedition costs 80. With 100 influence it is paid in influence alone. With 50, the
            // missing 30 goes to gold at 1000 each. With 0, the substitute cap of 40 leaves 40
            // influence owed and 40000 gold.
            Assert.Equal((80, 0), Ai(L.Expedition, 100));
            Assert.Equal((50, 30000), Ai(L.Expedition, 50));
            Assert.Equal((40, 40000), Ai(L.Expedition, 0));
            // Harass allows no substitute, so the full 30 is asked even from an empty purse, while
            // GreatExpedition is paid wholly in gold.
            Assert.Equal((30, 0), Ai(L.Harass, 0));
            Assert.Equal((0, 150000), Ai(L.GreatExpedition, 0));

            clan.Influence = 100;
            int leaderGold = clan.Leader.Gold;
            // Takes influence from the clan and gold from its leader.
            ResolutionCost.ApplyCost(clan, 30, 1000);
            Assert.Equal((70f, leaderGold - 1000), (clan.Influence, clan.Leader.Gold));
        }
    }
}
