/*
 * Tests the founding of a new clan, in which a companion is split off a source clan into a realm
 * by a motion. Each test builds a Play world from an XML file with founding switched on. It then
 * drives the world by console-style commands, or calls ClanMotionRegistry and ClanFoundationEngine
 * directly, and reads the resulting clans, fiefs, gold and foundation records. A motion is created
 * first. Found then either pays by the gold track or hands over the motion's fief, and a false
 * result must leave clans, purses, owners and the registry untouched. AI-filed motions are checked
 * against the daily council cycle.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CalradiaRoundtable.Core;
using CalradiaRoundtable.Models;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Settlements;
using Xunit;

namespace CalradiaRoundtable.Tests
{
    public class ClanFoundationTests
    {
        /// <summary>A world with clan founding on.</summary>
        private static Play Start(string world, System.Action<XElement> edit = null)
        {
            var play = new Play(world, edit);
            // Settings is reached through the static Play.Settings, so the switch is set on it
            // after the Play is built; every test that needs founding comes through here.
            Play.Settings.ClanFoundationEnabled = true;
            return play;
        }

        /// <summary>
        /// First throws when no settlement has the id, so a mistyped id fails the test at once.
        /// </summary>
        private static Settlement Fief(string id) => Settlement.All.First(s => s.StringId == id);

        [Fact]
        public void ClanMeetingMotionApprovedInPrivyCouncilFoundsTheClan()
        {
            using var play = Start("ruler.xml");
            // As ruler, the player files the motion in Mira's privy council, then approves the one
            // pending motion in Bertram's.
            string said = play.Run("talk h_mira", "say 1", "click ExecuteChoice1", "click ExecutePrimary",
                "click ExecuteChoice0", "click ExecutePrimary",
                "talk h_bertram", "say 1", "click ExecuteChoice5", "click ExecutePrimary",
                "click ExecuteChoice0", "click ExecutePrimary", "click ExecuteChoice0", "click ExecutePrimary",
                "click ExecuteChoice0", "click ExecutePrimary");

            // The transcript must show the pending-motion line with a count of one.
            Assert.Contains("待批动议（1）", said);
            Clan founded = play.Hero("h_mira").Clan;
            Assert.NotEqual(play.Clan("clan_player"), founded);
            Assert.Equal(play.Hero("h_mira"), founded.Leader);
            Assert.Equal(play.Kingdom("vlandia"), founded.Kingdom);
            Assert.Equal(founded, Fief("town_wm_harbor").OwnerClan);
            // On this path the player's purse is not touched by the founding.
            Assert.Equal(100000, play.Hero("h_player").Gold);
        }

        [Fact]
        public void GoldTrackChargesTheLeaderAndFiefTrackTakesTheSourcesFief()
        {
            using var play = Start("sample.xml");
            var vlandia = play.Kingdom("vlandia");
            // The gold motion names no settlement of its own, while the fief motion names Harlow's
            // own castle as the fief to hand over.
            var gold = ClanMotionRegistry.Create(play.Clan("clan_player"), play.Hero("h_player"), new List<Hero> { play.Hero("h_mira") }, 0);
            var fief = ClanMotionRegistry.Create(play.Clan("clan_wm_harlow"), play.Hero("h_bertram"), new List<Hero> { play.Hero("h_ned") }, 0, "castle_wm_harlow");

            // The bool picks the track: true pays in gold for the crown's Keep, false (below)
            // hands over the motion's named fief.
            Assert.True(ClanFoundationEngine.Found(vlandia, gold, Fief("castle_wm_keep"), true));
            // The gold track charges the new clan's leader, so Mira ends with 50500 while the
            // player's purse stays at 100000.
            Assert.Equal(100000, play.Hero("h_player").Gold);
            Assert.Equal(50500, play.Hero("h_mira").Gold);
            Assert.Equal(play.Hero("h_mira").Clan, Fief("castle_wm_keep").OwnerClan);
            // The player's clan still holds both its own fiefs, since the granted Keep came from
            // the crown.
            Assert.Equal(2, ClanFoundationEngine.SourceOwnFiefs(play.Clan("clan_player")).Count);
            // The new clan's name follows the language in force, which the set command below
            // switches to English.
            Assert.Equal("Mira家族", play.Hero("h_mira").Clan.Name.ToString());

            play.Run("set ModLanguage English");
            Assert.True(ClanFoundationEngine.Found(vlandia, fief, Fief("castle_wm_harlow"), false));
            Assert.Equal("House Ned", play.Hero("h_ned").Clan.Name.ToString());
            // Even on the fief track money moves: Bertram ends with 90000 and Ned with 400.
            Assert.Equal(90000, play.Hero("h_bertram").Gold);
            Assert.Equal(400, play.Hero("h_ned").Gold);
            Assert.Equal(play.Hero("h_ned").Clan, Fief("castle_wm_harlow").OwnerClan);
            Assert.Equal(vlandia, play.Hero("h_ned").Clan.Kingdom);

            // FindByClan looks the record up by the new clan's id; the record points back to the
            // source clan, the leader, the granted fief and the motion.
            var rec = ClanFoundationRegistry.FindByClan(play.Hero("h_ned").Clan.StringId);
            Assert.Equal(("clan_wm_harlow", "h_ned", "castle_wm_harlow", fief.Id), (rec.SourceClanId, rec.LeaderHeroId, rec.GrantedSettlementId, rec.MotionId));
            Assert.Equal(new[] { "h_ned" }, rec.InjectedNpcIds);
        }

        [Fact]
        public void FoundThatCannotBePaidReturnsFalseAndLeavesTheWorldAsItWas()
        {
            using var play = Start("sample.xml");
            var vlandia = play.Kingdom("vlandia");
            var motion = ClanMotionRegistry.Create(play.Clan("clan_player"), play.Hero("h_player"), new List<Hero> { play.Hero("h_mira") }, 0, "town_wm_harbor");
            // The clan count is taken before both failed attempts, to prove neither adds a clan.
            int clans = Clan.All.Count;

            // Once Vance holds the harbor, the source clan no longer owns the motion's fief, so
            // the fief track fails.
            play.Run("capture town_wm_harbor clan_wm_vance");
            Assert.False(ClanFoundationEngine.Found(vlandia, motion, Fief("town_wm_harbor"), false));
            // With 49999 denars the player cannot cover the gold track either.
            play.Run("gold h_player 49999");
            Assert.False(ClanFoundationEngine.Found(vlandia, motion, Fief("castle_wm_keep"), true));

            // Nothing from either failure survives: no extra clan, Mira still a wanderer in the
            // player's clan, the purse and the Keep's owner unchanged, and no record.
            Assert.Equal(clans, Clan.All.Count);
            Assert.Equal(play.Clan("clan_player"), play.Hero("h_mira").Clan);
            Assert.True(play.Hero("h_mira").IsWanderer);
            Assert.Equal(49999, play.Hero("h_player").Gold);
            Assert.Equal(play.Clan("clan_wm_crown"), Fief("castle_wm_keep").OwnerClan);
            Assert.Empty(ClanFoundationRegistry.All);
        }

        [Fact]
        public void AiClansFileMotionsOnCouncilsButNotOnTheReloadPass()
        {
            // Bertram of House Harlow (companion Ned) favours founding clans.
            void Eager(XElement w)
            {
                // Trait attributes are set in the world XML before it loads, so Harlow's leader
                // enters the campaign already minded to file.
                var bertram = w.Elements("Hero").First(h => (string)h.Attribute("id") == "h_bertram");
                foreach (var (trait, level) in new[] { ("valor", "0"), ("honor", "2"), ("mercy", "1"), ("generosity", "1") })
                    bertram.SetAttributeValue(trait, level);
            }

            using (var play = Start("sample.xml", Eager))
            {
                play.Run("day 1"); // the first daily tick holds the reload councils
                // The reload councils file no motion.
                Assert.Empty(ClanMotionRegistry.All);
                // ok and abstain close the council screen shown to the player; the war then calls
                // a new council on the next day, where Harlow files.
                play.Run("ok", "click ExecuteAbstain", "war vlandia sturgia", "day 1");
                // The AI ruler approves at once: Harlow has one fief, so it pays in gold for the ruler's cheapest fief.
                var motion = ClanMotionRegistry.All.Single();
                Assert.Equal((ClanMotionStatus.Approved, true), (motion.Status, motion.CostPaidInGold));
                Assert.Equal(play.Hero("h_ned").Clan, Fief("castle_wm_keep").OwnerClan);
            }
            using (var play = Start("ruler.xml", Eager))
            {
                // A ruling player decides in the privy council: the motion waits.
                ClanFoundationEngine.ProduceAiMotions(play.Kingdom("vlandia"), false);
                Assert.Single(ClanMotionRegistry.PendingFor(play.Kingdom("vlandia")));
                Assert.Equal(play.Clan("clan_wm_harlow"), play.Hero("h_ned").Clan);
            }
        }
    }
}
