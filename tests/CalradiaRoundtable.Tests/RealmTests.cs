/*
 * Plays long stretches of days on the sample world, edited by CouncilTests.NoPlayerRealm, and
 * checks what war does to the realm. It looks at town stats, clan purses, confiscation of a
 * disloyal clan's fief, the strain counters, and private sieges and their targets. It also pins
 * the treason warning threshold, confiscation at a score of eight, and the observer log's
 * per-realm lines. Logs are deleted or offset, so each assertion reads only this run's lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CalradiaRoundtable.Core;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Settlements;
using Xunit;

namespace CalradiaRoundtable.Tests
{
    public class RealmTests
    {
        private static Settlement Place(string id) => Campaign.Current.Settlements.First(s => s.StringId == id);

        [Fact]
        public void DaysAtWarDrainTheRealmBreedDisloyaltyAndStripATraitor()
        {
            File.Delete(Path.Combine(AppContext.BaseDirectory, "council_debug.log"));
            using var play = new Play("sample.xml", CouncilTests.NoPlayerRealm);
            Play.Settings.VerboseLogging = true;
            play.Run("war vlandia sturgia", "day 100");
            var st = RoundtableEngine.GetState(play.Kingdom("vlandia"));
            var capital = Place("town_wm_capital").Town;
            // After 100 days of war the capital stands at prosperity 500, with loyalty and
            // security at 15 each.
            Assert.Equal((500f, 15f, 15f), (capital.Prosperity, capital.Loyalty, capital.Security));
            Assert.True(play.Hero("h_bertram").Gold < 90000 && play.Clan("clan_wm_harlow").Influence < 240);
            // The Vance town now belongs to the crown, and the Vance record lists a confiscation
            // violation.
            Assert.Equal("clan_wm_crown", Place("town_wm_vance").OwnerClan.StringId);
            Assert.Contains(st.ObedienceRecords.Single(r => r.ClanId == "clan_wm_vance").Violations, v => v.ReasonKey == "violation_confiscate");
            Assert.True(st.WarFatigue > 0 && st.FiscalOverdraft > 0 && st.PublicWeariness > 0);
            Assert.Contains("[私人行为] Westmarch 的 House Vance → Siege（目标 Frosthall）", play.Log());
        }

        [Fact]
        public void PrivateSiegesTargetWhatTheEnemyStillHolds()
        {
            using var play = new Play("sample.xml", CouncilTests.NoPlayerRealm);
            Play.Settings.VerboseLogging = true;
            play.Run("war vlandia sturgia", "day 1", "capture town_nh_capital clan_wm_crown");
            // The log length after the capture marks where later lines start, so only sieges
            // chosen after the capture are read.
            int from = play.Log().Length;
            play.Run("day 30");
            // With the enemy capital taken, the House Vance siege picks Icemouth instead.
            Assert.Contains("[私人行为] Westmarch 的 House Vance → Siege（目标 Icemouth）", play.Log().Substring(from));
        }

        [Fact]
        public void TreasonWarnsAtTheThresholdScaledBySpiritAndConfiscatesAtEight()
        {
            using var play = new Play("sample.xml", CouncilTests.NoPlayerRealm);
            play.Run("day");
            var st = RoundtableEngine.GetState(play.Kingdom("vlandia"));
            // The Grey Company, minor and of tier 2, grows 0.008 more disloyal a day at peace (0.012 at spirit 25).
            var grey = st.ObedienceRecords.Single(r => r.ClanId == "clan_wm_sellsword");
            // Collects the clans that OnTreasonDetected names; Warns clears it before each day.
            var warned = new List<string>();
            Action<Kingdom, Clan, float> onTreason = (k, c, s) => warned.Add(c.StringId);
            bool Warns(float spirit, float score)
            {
                st.NationalSpirit = spirit;
                grey.DisloyaltyScore = score;
                warned.Clear();
                play.Run("day");
                return warned.Contains("clan_wm_sellsword");
            }
            // Subscribed only for this block and removed in finally, because the event is static
            // and would outlive the session.
            RoundtableEvents.OnTreasonDetected += onTreason;
            // Traced with the daily growth above: 3.995 + 0.008 = 4.003 reaches 4 and warns, while
            // 3.95 + 0.008 = 3.958 does not. At spirit 25, 3.195 + 0.012 = 3.207 reaches 3.2. With
            // the setting at 0 the floor of 1 applies, and 0.995 + 0.008 = 1.003.
            try
            {
                // Autocracy lowers the setting's 5 to 4; below 50 spirit it shrinks, at 25 to 3.2; it never falls below 1.
                Assert.True(Warns(60, 3.995f));
                Assert.False(Warns(60, 3.95f));
                Assert.True(Warns(25, 3.195f));
                Play.Settings.TreasonThreshold = 0;
                Assert.True(Warns(60, 0.995f));
            }
            finally { RoundtableEvents.OnTreasonDetected -= onTreason; }

            var vance = st.ObedienceRecords.Single(r => r.ClanId == "clan_wm_vance");
            // 7.99 plus one day leaves the town with Vance; 8.5 moves it to the crown and cuts the
            // score by about three, into 5.5 to 5.51.
            vance.DisloyaltyScore = 7.99f;
            play.Run("day");
            Assert.Equal("clan_wm_vance", Place("town_wm_vance").OwnerClan.StringId);
            vance.DisloyaltyScore = 8.5f;
            play.Run("day");
            Assert.Equal("clan_wm_crown", Place("town_wm_vance").OwnerClan.StringId);
            Assert.InRange(vance.DisloyaltyScore, 5.5f, 5.51f);
        }

        [Fact]
        public void TheObserverLogsEachRealmsResolutionWarsAndArmies()
        {
            File.Delete(Path.Combine(AppContext.BaseDirectory, "council_observe.log"));
            using var play = new Play("sample.xml", CouncilTests.NoPlayerRealm);
            // Each day writes one status line per realm, and the war and peace commands add their
            // own lines.
            play.Run("day", "war vlandia sturgia", "army p_aldric p_bertram", "day", "peace vlandia sturgia", "day");
            string log = play.Log("council_observe.log");
            Assert.Contains("[宣战] Westmarch → Northhold", log);
            // Vlandia's line shows its resolution and target, one war, and one army of 2 parties
            // and 260 troops.
            Assert.Contains("Westmarch | 决议 大远征→Northhold | 交战 1[Northhold] | 军团 1支/队 2/兵 260", log);
            Assert.Contains("[议和] Northhold ↔ Westmarch", log);
            // A realm with a Build resolution and no target prints empty brackets and no armies.
            Assert.Contains("Glenwood | 决议 建设→ | 交战 0[] | 军团 0支/队 0/兵 0", log);
        }
    }
}
