/*
 * Tests when realm councils meet and which mobilization level they settle on. A Play world
 * advances by days and commands. RoundtableEngine.GetState gives each kingdom's KingdomState,
 * whose RoundtableReason, CouncilDay and CurrentResolution show why the last council met, when,
 * and what it chose. Councils meet on the first day after load, when a war opens, when a target is
 * lost, after a long peace and when a great expedition runs out. The player takes part through the
 * council screens, or through native inquiries when the M2 UI is off, while DraftGenerator's clan
 * proposals and national tendency are checked on their own.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using CalradiaRoundtable.Core;
using CalradiaRoundtable.Models;
using Xunit;

namespace CalradiaRoundtable.Tests
{
    public class CouncilTests
    {
        /// <summary>World edit: the player's clan leaves Westmarch, so every realm is the AI's and no council waits on the player.</summary>
        internal static void NoPlayerRealm(XElement w) =>
            w.Elements("Clan").First(c => (string)c.Attribute("id") == "clan_player").SetAttributeValue("kingdom", null);

        private static KingdomState State(Play play, string kingdom) => RoundtableEngine.GetState(play.Kingdom(kingdom));

        [Fact]
        public void ANewWarCouncilSettlesAnAiRealmAndShowsTheVassalItsOwn()
        {
            using var play = new Play();
            // esc first: the mod's screens are static, and an earlier Play may have left its council screen open.
            play.Run("esc", "day", "ok", "click ExecuteAbstain", "war vlandia sturgia");
            // The second day opens Sturgia's war council.
            string shown = play.Run("day");
            // The range check proves the scene is in the transcript and comes before the council
            // select screen.
            Assert.InRange(shown.IndexOf("== scene"), 0, shown.IndexOf("== screen M2CouncilSelect"));
            var north = State(play, "sturgia");
            Assert.Equal(RoundtableReason.WarOpened, north.RoundtableReason);
            // Sturgia, an AI realm, settles on a Harass against Vlandia, and its crown is left
            // with between 400 and 500 influence.
            Assert.Equal((MobilizationLevel.Harass, "vlandia"), (north.CurrentResolution.Level, north.CurrentResolution.TargetKingdom.StringId));
            Assert.InRange(play.Clan("clan_nh_crown").Influence, 400, 500);
            // Battania is not in the war, so it keeps the council it held on day 1.
            Assert.Equal(1, State(play, "battania").CouncilDay);

            // As a Vlandian vassal, the player goes through the vassal screens, which leaves the
            // clan between 300 and 390 influence.
            play.Run("ok", "click ExecuteSelect2", "click ExecutePrimary", "click ExecuteCancel", "click ExecuteChoice0", "click ExecutePrimary");
            Assert.InRange(play.Clan("clan_player").Influence, 300, 390);

            // Asking Aldric in the privy council calls a council by hand: the select screen
            // appears and Vlandia's reason becomes Manual.
            Assert.Contains("== screen M2CouncilSelect", play.Run("talk h_aldric", "say 1", "click ExecuteChoice0", "click ExecutePrimary"));
            Assert.Equal(RoundtableReason.Manual, State(play, "vlandia").RoundtableReason);
            // Abstaining closes the screen, which would otherwise stay open for the next Play.
            play.Run("click ExecuteAbstain");
        }

        [Fact]
        public void TheRulersWarCouncilRunsThroughNativeInquiriesToATarget()
        {
            using var play = new Play("ruler.xml");
            // With the M2 UI and cutscene off, the ruler's council runs as native inquiries and
            // shows no scene; the first day's "no" disposes of the reload council.
            play.Run("set M2UiEnabled false", "set CouncilCutsceneEnabled false", "day", "no", "war vlandia sturgia");
            string shown = play.Run("day");
            Assert.Contains("== " + Localizer.Get("council_title_ruler") + " ==", shown);
            Assert.DoesNotContain("== scene", shown);
            int gold = play.Hero("h_player").Gold;
            // pick, yes/no and text answer the inquiries in turn; this run settles an Expedition
            // against town_nh_port and takes exactly 10000 from the ruler.
            play.Run("pick 5", "no", "yes", "text 10", "pick 1");
            var res = State(play, "vlandia").CurrentResolution;
            Assert.Equal((MobilizationLevel.Expedition, "town_nh_port"), (res.Level, res.TargetSettlement.StringId));
            Assert.Equal(gold - 10000, play.Hero("h_player").Gold);

            // Peace made before the target is named: the target picked from every realm stands.
            using var peace = new Play("ruler.xml");
            peace.Run("set M2UiEnabled false", "set CouncilCutsceneEnabled false", "day", "no", "war vlandia sturgia", "day",
                "pick 4", "no", "peace vlandia sturgia", "yes", "pick 2");
            res = State(peace, "vlandia").CurrentResolution;
            Assert.Equal((MobilizationLevel.Raid, "castle_gw_dunn"), (res.Level, res.TargetSettlement.StringId));
        }

        [Fact]
        public void CouncilsMeetOnReloadNewWarLostTargetLongPeaceAndSpentExpedition()
        {
            using (var play = new Play("sample.xml", NoPlayerRealm))
            {
                // The war is declared before the first day, so each realm's first council still
                // counts as the reload one.
                play.Run("war vlandia sturgia", "day");
                Assert.All(new[] { "vlandia", "sturgia", "battania" }, k => Assert.Equal(RoundtableReason.Reload, State(play, k).RoundtableReason));
                Assert.Equal(MobilizationLevel.GreatExpedition, State(play, "vlandia").CurrentResolution.Level);
                Assert.InRange(play.Clan("clan_wm_crown").Influence, 590, 600);

                // A new war reopens the council only in the realm newly at war, so Sturgia's
                // reason stays Reload.
                play.Run("war vlandia battania", "day");
                Assert.Equal(RoundtableReason.WarOpened, State(play, "battania").RoundtableReason);
                Assert.Equal(RoundtableReason.Reload, State(play, "sturgia").RoundtableReason);
                // Two days after the peace, Battania's war council still stands. The day after, it
                // meets as TargetLost and settles on a level that is not offensive.
                play.Run("peace vlandia battania", "day 2");
                Assert.Equal(RoundtableReason.WarOpened, State(play, "battania").RoundtableReason);
                play.Run("day");
                Assert.Equal(RoundtableReason.TargetLost, State(play, "battania").RoundtableReason);
                Assert.False(DraftGenerator.IsOffensive(State(play, "battania").CurrentResolution.Level));
                // CouncilDay follows the days run: 1 + 1 + 2 + 1 + 80 = 85, the day Sturgia's
                // peacetime council met.
                play.Run("day 80");
                Assert.Equal((RoundtableReason.Peacetime, 85), (State(play, "sturgia").RoundtableReason, State(play, "sturgia").CouncilDay));
            }
            using (var play = new Play("sample.xml", NoPlayerRealm))
            {
                // A five-year peace interval keeps peacetime councils away, so the reload great
                // expedition still holds after 252 days and runs out on day 253.
                Play.Settings.PeaceCouncilIntervalYears = 5;
                play.Run("war vlandia sturgia", "day 252");
                Assert.Equal(RoundtableReason.Reload, State(play, "vlandia").RoundtableReason);
                play.Run("day");
                Assert.Equal(RoundtableReason.GreatExpeditionExpired, State(play, "vlandia").RoundtableReason);
            }
        }

        [Fact]
        public void LevelsFollowLeaderTraitsAndNationalIndices()
        {
            using var play = new Play();
            // Clan gives what a clan would propose for Vlandia; Nation builds a KingdomState that
            // names Vlandia and carries only the three indices.
            MobilizationLevel Clan(string id) => DraftGenerator.GetClanProposal(play.Kingdom("vlandia"), play.Clan(id));
            MobilizationLevel Nation(float id, float ego, float super) => DraftGenerator.GetNationalTendency(
                new KingdomState { KingdomId = "vlandia", IdIndex = id, EgoIndex = ego, SuperEgoIndex = super });

            // At peace the crown proposes Build and Harlow proposes Defend; after the war, each
            // leader's traits give a different offensive level.
            Assert.Equal((MobilizationLevel.Build, MobilizationLevel.Defend), (Clan("clan_wm_crown"), Clan("clan_wm_harlow")));
            Assert.Equal(MobilizationLevel.Defend, Nation(90, 10, 10));
            play.Run("war vlandia sturgia");
            Assert.Equal(MobilizationLevel.GreatExpedition, Clan("clan_wm_crown"));
            Assert.Equal(MobilizationLevel.Harass, Clan("clan_wm_harlow"));
            Assert.Equal(MobilizationLevel.Raid, Clan("clan_wm_vance"));
            // The same indices give Defend at peace and Harass at war, so the tendency depends on
            // Vlandia's live war state, not on the three numbers alone.
            Assert.Equal(MobilizationLevel.Harass, Nation(90, 10, 10));
            // A high second index gives Raid, and a high third gives GreatExpedition.
            Assert.Equal(MobilizationLevel.Raid, Nation(30, 90, 10));
            Assert.Equal(MobilizationLevel.GreatExpedition, Nation(10, 10, 90));
        }
    }
}
