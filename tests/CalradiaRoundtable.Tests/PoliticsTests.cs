/*
 * Plays the player's political actions through a vassal's privy dialog and checks their effect on
 * kingdom state. The player makes a pact with a clan, forms a faction with it, then breaks the
 * pact, and the test checks the influence, gold and relation each step leaves. Other tests let AI
 * clans form a faction that the ruler then directs. They also walk the block reasons the engine
 * gives for pacts and factions, comparing them with Localizer text built from the same arguments.
 */
using System.Collections.Generic;
using System.Linq;
using CalradiaRoundtable.Core;
using CalradiaRoundtable.Models;
using TaleWorlds.CampaignSystem;
using Xunit;

namespace CalradiaRoundtable.Tests
{
    public class PoliticsTests
    {
        /// <summary>A vassal's privy agenda lists politics third; then an action and its target.</summary>
        private static void Act(Play play, int action, int target) => play.Run("talk h_aldric", "say 1",
            "click ExecuteChoice2", "click ExecutePrimary", $"click ExecuteChoice{action}", "click ExecutePrimary",
            $"click ExecuteChoice{target}", "click ExecutePrimary");

        [Fact]
        public void PactFactionAndBreakInARowEachOpenAndComplete()
        {
            using var play = new Play();
            // 45 clears the 40 that the faction relation check asks for with harlow, so the second
            // action is not blocked.
            play.Run("relation h_player h_bertram 45");
            var state = RoundtableEngine.GetOrCreateState(play.Kingdom("vlandia"));
            Clan me = play.Clan("clan_player"), harlow = play.Clan("clan_wm_harlow");

            // Target index 1 is harlow in this dialog.
            Act(play, 0, 1);
            Assert.True(RoundtableEngine.HasPact(state, me, harlow));
            Assert.Equal(300, me.Influence);
            Assert.Equal(130000, play.Hero("h_player").Gold);

            Act(play, 1, 1);
            // The faction holds exactly the two clans, with the player's clan first.
            Assert.Equal(new[] { "clan_player", "clan_wm_harlow" }, state.Factions.Single().MemberClanIds);

            Act(play, 2, 0);
            Assert.False(RoundtableEngine.HasPact(state, me, harlow));
            // Breaking the pact takes ten relation, from 45 to 35.
            Assert.Equal(35, me.GetRelationWithClan(harlow));
        }

        [Fact]
        public void AnAiFactionFormsAndTheRulerDirectsIt()
        {
            using var play = new Play("ruler.xml");
            // Each day is followed by ok and an abstention to clear what it opens. The second day,
            // at war with sturgia, leaves harlow and vance in one faction bound by a pact.
            play.Run("relation h_bertram h_cedric 45", "day", "ok", "click ExecuteAbstain",
                "war vlandia sturgia", "day", "ok", "click ExecuteAbstain");
            var state = RoundtableEngine.GetState(play.Kingdom("vlandia"));
            var faction = state.Factions.Single();
            Assert.Equal(new[] { "clan_wm_harlow", "clan_wm_vance" }, faction.MemberClanIds);
            Assert.True(RoundtableEngine.HasPact(state, play.Clan("clan_wm_harlow"), play.Clan("clan_wm_vance")));

            // The ruler walks h_bertram's dialog to the faction directive and picks the first
            // option, which the next assert shows is Aggressive.
            play.Run("talk h_bertram", "say 1", "click ExecuteChoice5", "click ExecutePrimary", "click ExecuteChoice3",
                "click ExecutePrimary", "click ExecuteChoice0", "click ExecutePrimary", "click ExecuteChoice0", "click ExecutePrimary");
            Assert.Equal(FactionDirective.Aggressive, RoundtableEngine.ActiveDirective(faction));
            var party = Campaign.Current.Parties.First(p => p.StringId == "p_bertram");
            // The directive reaches p_bertram's AI: attack initiative 2 and a target settlement
            // held by a sturgian clan.
            Assert.Equal(2f, party.Ai.AttackInitiative);
            Assert.Equal("sturgia", party.TargetSettlement.OwnerClan.Kingdom.StringId);
        }

        [Fact]
        public void PactAndFactionBlockReasons()
        {
            using var play = new Play();
            var k = play.Kingdom("vlandia");
            var st = RoundtableEngine.GetOrCreateState(k);
            Clan me = play.Clan("clan_player"), crown = play.Clan("clan_wm_crown"), harlow = play.Clan("clan_wm_harlow"),
                vance = play.Clan("clan_wm_vance"), grey = play.Clan("clan_wm_sellsword"), ulf = play.Clan("clan_nh_ulf");
            // Both helpers return null when the action is allowed, otherwise the localized reason.
            string Pact(Clan c) => RoundtableEngine.PlayerPactBlockReason(k, st, c);
            string Faction(Clan c) => RoundtableEngine.PlayerFactionBlockReason(k, st, c);

            Assert.Null(Pact(grey));
            // vance fails on relation, −10 against a needed 0, and ulf fails for not being in the
            // realm.
            Assert.Equal(Localizer.Get("politics_block_pact_relation", vance.Name, -10, 0), Pact(vance));
            Assert.Equal(Localizer.Get("politics_block_not_in_realm", ulf.Name), Pact(ulf));
            me.Influence = 99;
            // One influence short of 100, then one gold short of 20000; each reason carries the
            // amount needed and the amount held.
            Assert.Equal(Localizer.Get("politics_block_pact_influence", 100, 99), Pact(grey));
            me.Influence = 100;
            play.Hero("h_player").Gold = 19999;
            Assert.Equal(Localizer.Get("politics_block_pact_gold", 20000, 19999), Pact(grey));
            play.Run("war vlandia sturgia");
            // Gold is still 19999, yet war is the reason given, so the war check comes before the
            // gold check.
            Assert.Equal(Localizer.Get("politics_block_at_war"), Pact(grey));

            // harlow is at relation 35 of the 40 needed, and the crown clan is refused as the
            // ruling clan.
            Assert.Equal(Localizer.Get("politics_block_faction_relation", harlow.Name, 35, 40), Faction(harlow));
            Assert.Equal(Localizer.Get("politics_block_faction_ruling", crown.Name), Faction(crown));
            play.Run("relation h_player h_bertram 40");
            Assert.Null(Faction(harlow));
            // A rival faction led by vance that already holds harlow now blocks it.
            st.Factions.Add(new ClanFaction { LeaderClanId = "clan_wm_vance", MemberClanIds = new List<string> { "clan_wm_vance", "clan_wm_harlow" } });
            Assert.Equal(Localizer.Get("politics_block_faction_rival", vance.Name, 15), Faction(harlow));
            // With four members, the full reason is given instead of the rival one, so size is
            // checked first.
            st.Factions[0].MemberClanIds.AddRange(new[] { "clan_wm_sellsword", "clan_nh_ulf" });
            Assert.Equal(Localizer.Get("politics_block_faction_full", vance.Name, 4), Faction(harlow));
            // Once the player rules, a faction is refused outright.
            play.Run("ruler vlandia clan_player");
            Assert.Equal(Localizer.Get("politics_block_ruler_no_faction"), Faction(harlow));
        }
    }
}
