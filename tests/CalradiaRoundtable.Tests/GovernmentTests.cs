/*
 * Drives the government reform dialog with typed commands on the ruler world. It checks the
 * resulting form, its price in gold and influence, the disloyalty each clan then has, and that the
 * council dialog reports the new form. The second test checks the refusals: the current form and
 * an unaffordable one are disabled, and applying a reform the purse cannot cover leaves state,
 * gold and influence untouched.
 */
using CalradiaRoundtable.Core;
using CalradiaRoundtable.Models;
using CalradiaRoundtable.UI;
using Xunit;

namespace CalradiaRoundtable.Tests
{
    public class GovernmentTests
    {
        /// <summary>
        /// Shared opening script, from switching the feature on to reaching the reform screen; both
        /// tests continue from where it stops.
        /// </summary>
        private static readonly string[] OpenReform = { "set EnableGovernment true", "talk h_bertram", "say 1", "click ExecuteChoice4", "click ExecutePrimary" };

        [Fact]
        public void RulerReformsTheGovernmentForItsCostAndTheCouncilUsesTheNewForm()
        {
            using var play = new Play("ruler.xml");
            var vlandia = play.Kingdom("vlandia");
            play.Run(OpenReform);
            play.Run("click ExecuteChoice2", "click ExecutePrimary", "click ExecuteChoice0", "click ExecutePrimary");
            var state = RoundtableEngine.GetState(vlandia);
            Assert.Equal(GovernmentType.Senate, state.Government);
            Assert.Equal(100000, play.Clan("clan_player").Gold);
            Assert.Equal(200f, play.Clan("clan_player").Influence);
            Assert.Equal(1.5f, StateManager.GetDisloyalty(state, play.Clan("clan_wm_vance")));   // relation with the ruler below 0
            Assert.Equal(0.5f, StateManager.GetDisloyalty(state, play.Clan("clan_wm_harlow")));
            Assert.Contains("政体：议院（通过门槛 20）", play.Run("talk h_bertram", "say 1", "click ExecuteChoice0", "click ExecutePrimary", "ok"));
        }

        [Fact]
        public void CurrentOrUnaffordableFormIsDisabledAndAShortPurseChangesNothing()
        {
            using var play = new Play("ruler.xml");
            var vlandia = play.Kingdom("vlandia");
            // 150 is below the 200 influence named in the later refusal message.
            play.Run("influence clan_player 150");
            play.Run(OpenReform);
            Assert.Contains("无需改革", play.Run("click ExecuteChoice0"));
            play.Run("click ExecuteChoice3", "click ExecutePrimary");
            Assert.Contains("付不起：需 200 影响力与 50000 第纳尔", play.Run("click ExecuteChoice0"));
            play.Run("click ExecuteCancel", "influence clan_player 400", "gold h_player 49999");
            // Calls the apply step directly, bypassing the disabled button; gold is one short of
            // 50000, so it must return without touching anything.
            GovernmentUI.Apply(vlandia, GovernmentType.Federation);
            // The null-conditional also lets this pass when no state was ever created for the
            // kingdom.
            Assert.Null(RoundtableEngine.GetState(vlandia)?.Government);
            Assert.Equal(49999, play.Clan("clan_player").Gold);
            Assert.Equal(400f, play.Clan("clan_player").Influence);
        }
    }
}
