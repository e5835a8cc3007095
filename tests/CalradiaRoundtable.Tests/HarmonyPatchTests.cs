/*
 * Exercises each Harmony patch by calling the host model method it patches, first with no
 * strategic resolution in force and then with one. Resolutions are planted straight into the
 * kingdom state through Resolve, so no council vote is needed. Each test builds a fresh
 * ruler-world Play, so resolutions and settings do not carry across tests. The expected values are
 * the figures the patches give on this world, so a changed multiplier shows up as a changed number
 * here.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using CalradiaRoundtable.Core;
using CalradiaRoundtable.Models;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.GameComponents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.Localization;
using Xunit;

namespace CalradiaRoundtable.Tests
{
    /// <summary>Each patch class through the host method it patches, with its condition off and on.</summary>
    public class HarmonyPatchTests
    {
        /// <summary>
        /// Finds a party by string id in the running campaign; First throws if the world has no
        /// such party.
        /// </summary>
        private static MobileParty P(string id) => Campaign.Current.Parties.First(p => p.StringId == id);

        /// <summary>Puts vlandia (or another kingdom) under a resolution against sturgia.</summary>
        private static void Resolve(Play play, MobilizationLevel level, string kingdom = "vlandia")
            => RoundtableEngine.GetOrCreateState(play.Kingdom(kingdom)).CurrentResolution
                = new StrategicResolution { Level = level, TargetKingdom = play.Kingdom("sturgia") };

        [Fact]
        public void HealingRatePatch()
        {
            using var play = new Play("ruler.xml");
            // ResultNumber is the total after all modifiers, including the patched one.
            float Heal(string p) => new DefaultPartyHealingModel().GetDailyHealingForRegulars(P(p).Party, false, true).ResultNumber;
            Assert.Equal(12.5f, Heal("p_aldric"));
            Resolve(play, MobilizationLevel.Raid);
            // Under Raid the base 12.5 is multiplied by 1.675, about 20.94, compared to three
            // decimals.
            Assert.Equal(12.5f * 1.675f, Heal("p_aldric"), 3);
            // p_player keeps the unmodified 9 while the same resolution is in force.
            Assert.Equal(9f, Heal("p_player"));
        }

        [Fact]
        public void RecruitmentCostPatch()
        {
            using var play = new Play("ruler.xml");
            // Recruitment cost of a tier 3 troop bought by h_aldric; withoutItems picks between
            // the two host branches.
            float Cost(bool withoutItems) => new DefaultPartyWageModel()
                .GetTroopRecruitmentCost(new CharacterObject { Tier = 3 }, play.Hero("h_aldric"), withoutItems).ResultNumber;
            Assert.Equal(95f, Cost(false));
            Resolve(play, MobilizationLevel.Raid);
            // Raid applies the same 1.675 factor as healing, taking 95 to about 159.1.
            Assert.Equal(95f * 1.675f, Cost(false), 3);
            // With withoutItems true the cost stays at 70 even under Raid.
            Assert.Equal(70f, Cost(true));
        }

        [Fact]
        public void VolunteerRefreshPatch()
        {
            using var play = new Play("ruler.xml");
            float Chance() => new DefaultVolunteerModel().GetDailyVolunteerProductionProbability(
                play.Hero("h_aldric"), 0, Campaign.Current.Settlements.First(s => s.StringId == "town_wm_capital"));
            Assert.Equal(0.2f, Chance());
            Resolve(play, MobilizationLevel.Raid);
            // Raid lifts the daily chance from 0.2 to 0.65; GreatExpedition takes it to 1, the
            // highest a probability can be.
            Assert.Equal(0.65f, Chance(), 4);
            Resolve(play, MobilizationLevel.GreatExpedition);
            Assert.Equal(1f, Chance());
        }

        [Fact]
        public void VolunteerTierPatch()
        {
            using var play = new Play("ruler.xml");
            int Tier(string buyer) => new DefaultVolunteerModel().MaximumIndexHeroCanRecruitFromHero(play.Hero(buyer), play.Hero("h_bertram"));
            // Index h_aldric may recruit from h_bertram: 1 with no resolution, 3 under Raid
            // (h_player gets 3 as well), and 5 for h_cedric under GreatExpedition.
            Assert.Equal(1, Tier("h_aldric"));
            Resolve(play, MobilizationLevel.Raid);
            Assert.Equal(3, Tier("h_aldric"));
            Assert.Equal(3, Tier("h_player"));
            Resolve(play, MobilizationLevel.GreatExpedition);
            Assert.Equal(5, Tier("h_cedric"));
        }

        [Fact]
        public void ShouldConsiderAttackingPatch()
        {
            using var play = new Play("ruler.xml");
            bool Attack() => new DefaultMobilePartyAIModel().ShouldConsiderAttacking(P("p_aldric"), P("p_ragnar"));
            Resolve(play, MobilizationLevel.Harass);
            // Harass while the realms are not at war: no attack.
            Assert.False(Attack());
            play.Run("war vlandia sturgia");
            // Once war is declared, the same Harass resolution allows it.
            Assert.True(Attack());
            RoundtableEngine.GetState(play.Kingdom("vlandia")).CurrentResolution = null;
            // At war but with no resolution the result is false, so the true above came from the
            // patch.
            Assert.False(Attack());
            Resolve(play, MobilizationLevel.Raid);
            // Raid allows attacking as well.
            Assert.True(Attack());
        }

        [Fact]
        public void ShouldConsiderAvoidingPatch()
        {
            using var play = new Play("ruler.xml");
            bool Avoid() => new DefaultMobilePartyAIModel().ShouldConsiderAvoiding(P("p_aldric"), P("p_ragnar"));
            play.Run("war vlandia sturgia");
            // At war with no resolution, p_aldric avoids p_ragnar; Harass keeps that, and Raid
            // turns avoidance off.
            Assert.True(Avoid());
            Resolve(play, MobilizationLevel.Harass);
            Assert.True(Avoid());
            Resolve(play, MobilizationLevel.Raid);
            Assert.False(Avoid());
        }

        [Fact]
        public void TargetScorePatch()
        {
            using var play = new Play("ruler.xml");
            float Score(string s) => new DefaultTargetScoreCalculatingModel().GetTargetScoreForFaction(
                Campaign.Current.Settlements.First(x => x.StringId == s), Army.ArmyTypes.Besieger, P("p_aldric"), 150f);
            play.Run("war vlandia sturgia");
            // Scores taken at war with no resolution serve as the baselines.
            float castle = Score("castle_nh_pine"), town = Score("town_nh_capital");
            Resolve(play, MobilizationLevel.Raid);
            // Raid multiplies the castle's score by more than five and leaves the town's score
            // unchanged.
            Assert.True(Score("castle_nh_pine") > 5 * castle);
            Assert.Equal(town, Score("town_nh_capital"));
            // With AI targeting switched off, the castle score falls back to its baseline even
            // though Raid is still in force; the next Play restores the setting.
            Play.Settings.AiTargetingEnabled = false;
            Assert.Equal(castle, Score("castle_nh_pine"));
        }

        [Fact]
        public void DeclareWarScorePatch()
        {
            using var play = new Play("ruler.xml");
            float War(string on) => new DefaultDiplomacyModel().GetScoreOfDeclaringWar(play.Kingdom("vlandia"), play.Kingdom(on), play.Clan("clan_player"));
            // Vlandia declaring war on battania scores 160 with no resolution.
            Assert.Equal(160f, War("battania"));
            Resolve(play, MobilizationLevel.Raid);
            // Raid, aimed at sturgia, raises war on battania by 690 to 850; war on sturgia itself
            // reads 140.
            Assert.Equal(850f, War("battania"), 2);
            Assert.Equal(140f, War("sturgia"));
            Resolve(play, MobilizationLevel.Build);
            // Build lowers war on battania to −340, which is 500 below the baseline.
            Assert.Equal(-340f, War("battania"));
        }

        [Fact]
        public void DeclarePeaceScorePatch()
        {
            using var play = new Play("ruler.xml");
            float Peace(string with) => new DefaultDiplomacyModel().GetScoreOfDeclaringPeace(play.Kingdom("vlandia"), play.Kingdom(with));
            Assert.Equal(-140f, Peace("sturgia"));
            Resolve(play, MobilizationLevel.Expedition);
            // Expedition against sturgia lowers peace with it by 150 to −290; peace with battania
            // reads −210.
            Assert.Equal(-290f, Peace("sturgia"));
            Assert.Equal(-210f, Peace("battania"));
            Resolve(play, MobilizationLevel.GreatExpedition);
            // GreatExpedition sets peace with the target realm to −100000.
            Assert.Equal(-100000f, Peace("sturgia"));
        }

        [Fact]
        public void DecisionThresholdPatch()
        {
            using var play = new Play("ruler.xml");
            float Threshold() => new DefaultDiplomacyModel().GetDecisionMakingThreshold(play.Kingdom("vlandia"));
            Assert.Equal(150f, Threshold());
            Resolve(play, MobilizationLevel.Raid);
            // Raid scales the threshold of 150 by 0.865 to 129.75; Defend leaves it at 150.
            Assert.Equal(129.75f, Threshold(), 3);
            Resolve(play, MobilizationLevel.Defend);
            Assert.Equal(150f, Threshold());
        }

        [Fact]
        public void PartySizeLimitPatch()
        {
            using var play = new Play("ruler.xml");
            float Size(string p) => new DefaultPartySizeLimitModel().GetPartyMemberSizeLimit(P(p)).ResultNumber;
            Assert.Equal(150f, Size("p_aldric"));
            Resolve(play, MobilizationLevel.Raid);
            // Raid gives 150 × 1.3 = 195 for p_aldric, while p_player reads 130; Build gives 150 ×
            // 0.8 = 120.
            Assert.Equal(195f, Size("p_aldric"), 3);
            Assert.Equal(130f, Size("p_player"));
            Resolve(play, MobilizationLevel.Build);
            Assert.Equal(120f, Size("p_aldric"), 3);
        }

        [Fact]
        public void TextObjectNullGuardPatch()
        {
            using var play = new Play("ruler.xml");
            var x = new TextObject("x");
            Assert.True(x.HasSameValue(new TextObject("x")));
            Assert.False(x.HasSameValue(new TextObject("y")));
            // Comparing with null gives false instead of throwing.
            Assert.False(x.HasSameValue(null));
        }

        [Fact]
        public void EncyclopediaLastSeenNullGuardPatch()
        {
            // p_band is declared with clan, position and troops but no hero attribute.
            using var play = new Play("ruler.xml", w => w.Add(new XElement("Party", new XAttribute("id", "p_band"),
                new XAttribute("clan", "clan_wm_crown"), new XAttribute("x", 100), new XAttribute("y", 100), new XAttribute("troops", 40))));
            string Seen(string h) => Helpers.HeroHelper.GetLastSeenText(play.Hero(h)).ToString();
            play.Run("army p_aldric p_bertram", "army p_band p_cedric");
            // h_bertram, in the army formed with p_aldric, is seen near Aldric and a place;
            // h_cedric, in the army formed with p_band, is seen near a place only.
            Assert.Equal("Last seen near Aldric, Harlow Tower", Seen("h_bertram"));
            Assert.Equal("Last seen near Vancebridge", Seen("h_cedric"));
        }
    }
}
