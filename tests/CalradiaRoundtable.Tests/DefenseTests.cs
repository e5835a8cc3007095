/*
 * Tests requests for militia inside a realm. When an enemy army comes within 35 units of a
 * vassal's settlement, the vassal asks a militia-holding clan for help and pays for what is sent.
 * AskPlayer builds the threat so that the player is the one asked, and the player answers through
 * choice screens. An AI provider instead decides by its relation with the requester. Each militia
 * costs 10 denars from the requester's gold, or 1 influence once the gold runs out, and the number
 * sent is capped at what the requester can pay. A ruling player can also dispatch militia straight
 * from the privy council.
 */
using System.IO;
using System.Linq;
using CalradiaRoundtable.Core;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Settlements;
using Xunit;

namespace CalradiaRoundtable.Tests
{
    public class DefenseTests
    {
        /// <summary>
        /// First throws on an unknown id.
        /// </summary>
        private static Settlement Place(string id) => Campaign.Current.Settlements.First(s => s.StringId == id);
        /// <summary>
        /// Sums militia over every settlement the player's clan owns; Militia is a float, so the
        /// sum is cut to int.
        /// </summary>
        private static int PlayerMilitia() => (int)Campaign.Current.Settlements.Where(s => s.OwnerClan == Clan.PlayerClan).Sum(s => s.Militia);

        /// <summary>Northhold's army 35 units east of Vancebridge; with Aldric's Keep the player holds the most militia and is asked.</summary>
        private static Play AskPlayer(out string shown)
        {
            // The log is deleted so that lines from an earlier Play do not remain in it.
            File.Delete(Path.Combine(System.AppContext.BaseDirectory, "council_debug.log"));
            var play = new Play("sample.xml");
            play.Run("set VerboseLogging true");
            // Capturing Aldric's Keep gives the player the most militia, p_ulf joins p_ragnar's
            // army, and the day tick files the request.
            shown = play.Run("war vlandia sturgia", "capture castle_wm_keep clan_player", "army p_ragnar p_ulf", "move p_ragnar 185 120", "day");
            return play;
        }

        [Fact]
        public void PlayerApprovesARequestAndTheRequesterPaysForTheMilitiaSent()
        {
            using var play = AskPlayer(out string shown);
            Assert.Contains("请求你协防「Vancebridge」", shown);
            // The first choice shows the payment rule before anything is confirmed.
            Assert.Contains("先用其第纳尔，不足部分折算其影响力", play.Run("click ExecuteChoice0"));
            var vance = play.Clan("clan_wm_vance");
            int vanceGold = vance.Gold, playerGold = play.Clan("clan_player").Gold;
            float vanceInfluence = vance.Influence;
            play.Run("click ExecutePrimary", "click ExecuteChoice0", "click ExecuteChoice1", "click ExecuteChoice2", "click ExecutePrimary");
            // All 300 militia arrive: Vance's town goes from 110 to 410, and the player's militia
            // go from 400 to 100.
            Assert.Equal(410, Place("town_wm_vance").Militia);
            Assert.Equal(100, PlayerMilitia());
            // 300 militia at 10 denars is 3000, paid wholly in gold, so Vance's influence is
            // untouched and the player's clan receives the 3000.
            Assert.Equal(vanceGold - 3000, vance.Gold);
            Assert.Equal(vanceInfluence, vance.Influence);
            Assert.Equal(playerGold + 3000, play.Clan("clan_player").Gold);
        }

        [Fact]
        public void ShortPurseCapsAndSplitsThePaymentAndCannotPayOrRefusalSendsNone()
        {
            using (var play = AskPlayer(out _))
            {
                int playerGold = play.Clan("clan_player").Gold;
                // 100 militia from 1,000 denars, 40 from influence: 140 sent of 300.
                play.Run("gold h_cedric 1000", "influence clan_wm_vance 40", "click ExecuteChoice0", "click ExecutePrimary",
                    "click ExecuteChoice0", "click ExecuteChoice1", "click ExecuteChoice2", "click ExecutePrimary");
                // Vance's town has 110 + 140 = 250 and the player keeps 400 − 140 = 260. Vance's
                // gold and influence both fall to zero, and only the 1000 denars reach the player.
                Assert.Equal(250, Place("town_wm_vance").Militia);
                Assert.Equal(260, PlayerMilitia());
                Assert.Equal(0, play.Clan("clan_wm_vance").Gold);
                Assert.Equal(0f, play.Clan("clan_wm_vance").Influence);
                Assert.Equal(playerGold + 1000, play.Clan("clan_player").Gold);
            }
            using (var play = AskPlayer(out _))
            {
                // With neither gold nor influence, nothing is sent even through the approval
                // steps, and the log records that the requester could not pay.
                play.Run("gold h_cedric 0", "influence clan_wm_vance 0", "click ExecuteChoice0", "click ExecutePrimary",
                    "click ExecuteChoice0", "click ExecutePrimary");
                Assert.Equal(110, Place("town_wm_vance").Militia);
                Assert.Equal(400, PlayerMilitia());
                Assert.Contains("请求方付出 无（请求方付不起）", play.Log());
            }
            using (var play = AskPlayer(out _))
            {
                var state = RoundtableEngine.GetState(play.Kingdom("vlandia"));
                // Disloyalty is read before the refusal so that its change can be measured.
                float disloyal = StateManager.GetDisloyalty(state, play.Clan("clan_wm_vance"));
                // Refusing drops the player's relation with Cedric to -20 and adds 0.5 to Vance's
                // disloyalty, which is compared to 3 decimal places.
                play.Run("click ExecuteChoice1", "click ExecutePrimary");
                Assert.Equal(110, Place("town_wm_vance").Militia);
                Assert.Equal(-20, play.Hero("h_player").GetRelation(play.Hero("h_cedric")));
                Assert.Equal(disloyal + 0.5f, StateManager.GetDisloyalty(state, play.Clan("clan_wm_vance")), 3);
            }
        }

        [Fact]
        public void AnAiProviderApprovesOnRelationAndARequesterWhoCannotPayDoesNotAsk()
        {
            // This is AskPlayer's threat without the Keep capture, so the Keep still belongs to
            // the crown and an AI clan is asked.
            string[] threat = { "war vlandia sturgia", "army p_ragnar p_ulf", "move p_ragnar 185 120", "day" };
            using (var play = new Play("sample.xml"))
            {
                play.Run(threat);
                // Aldric's Keep sends 300 to Vancebridge and keeps 20.
                Assert.Equal(410, Place("town_wm_vance").Militia);
                Assert.Equal(20, Place("castle_wm_keep").Militia);
            }
            // Aldric's relation with Cedric starts at -21 in the world XML, which makes Aldric
            // refuse.
            using (var play = new Play("sample.xml", w => w.Elements("Relation")
                       .First(r => (string)r.Attribute("b") == "h_cedric" && (string)r.Attribute("a") == "h_aldric").SetAttributeValue("value", -21)))
            {
                play.Run(threat);
                Assert.Equal(110, Place("town_wm_vance").Militia);
                // The refusal lowers the relation by 10, from -21 to -31.
                Assert.Equal(-31, play.Hero("h_aldric").GetRelation(play.Hero("h_cedric")));
            }
            using (var play = new Play("sample.xml"))
            {
                // A requester with no gold and no influence files no request at all.
                play.Run(new[] { "gold h_cedric 0", "influence clan_wm_vance 0" }.Concat(threat).ToArray());
                Assert.Empty(RoundtableEngine.GetState(play.Kingdom("vlandia")).DefenseRequests);
            }
        }

        [Fact]
        public void ThreatIsAnEnemyArmyWithin35Units()
        {
            using var play = new Play("sample.xml");
            var vance = Place("town_wm_vance");
            var vlandia = play.Kingdom("vlandia");
            // The army stands exactly 35 units east of Vancebridge.
            play.Run("move p_ragnar 185 120", "army p_ragnar p_ulf");
            Assert.False(DefenseRequestEngine.IsSettlementThreatened(vance, vlandia));   // at peace
            play.Run("war vlandia sturgia");
            // At war, a distance of exactly 35 units still counts as a threat.
            Assert.True(DefenseRequestEngine.IsSettlementThreatened(vance, vlandia));
            // Half a unit further out is beyond range.
            play.Run("move p_ragnar 185.5 120");
            Assert.False(DefenseRequestEngine.IsSettlementThreatened(vance, vlandia));
            play.Run("move p_sigrid 150 125");                                            // a lone party, not an army
            Assert.False(DefenseRequestEngine.IsSettlementThreatened(vance, vlandia));
        }

        [Fact]
        public void PrivyCouncilDispatchesMilitiaToAVassalTownForItsDenarsThenInfluence()
        {
            using var play = new Play("ruler.xml");
            int playerGold = play.Clan("clan_player").Gold;
            // Cedric's clan is given 1000 denars to pay with, and the dispatch is picked from
            // Bertram's privy council agenda.
            play.Run("gold h_cedric 1000", "talk h_bertram", "say 1", "click ExecuteChoice2", "click ExecutePrimary");
            var shown = play.Run("click ExecuteChoice3");
            // The offer states the rate of 10 denars or 1 influence per militia, charged to House
            // Vance.
            Assert.Contains("由 House Vance 以 1 民兵 = 10 第纳尔 / 1 影响力付给你", shown);
            play.Run("click ExecutePrimary");
            // Vance's gold and influence are both spent and the player sends every militia; only
            // the 1000 denars reach the player's purse.
            Assert.Equal(390, Place("town_wm_vance").Militia);
            Assert.Equal(0, PlayerMilitia());
            Assert.Equal(0, play.Clan("clan_wm_vance").Gold);
            Assert.Equal(0f, play.Clan("clan_wm_vance").Influence);
            Assert.Equal(playerGold + 1000, play.Clan("clan_player").Gold);
        }
    }
}
