/*
 * Checks that a kingdom's current resolution, a forged pact and a pending clan motion made in one
 * Play session are saved to a temporary file and come back when a fresh Play loads that file. The
 * first session is disposed before the second starts, so everything the assertions read after the
 * load has to come from the file. A final day after the load checks that the restored resolution
 * is kept rather than rebuilt.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CalradiaRoundtable.Core;
using TaleWorlds.CampaignSystem;
using Xunit;

namespace CalradiaRoundtable.Tests
{
    public class SaveLoadTests
    {
        [Fact]
        public void ResolutionPactAndMotionSurviveASaveLoadedByANewStart()
        {
            string file = Path.GetTempFileName();
            // Captured inside the first session so the level can still be compared after that
            // session is disposed.
            int level;
            using (var play = new Play("ruler.xml"))
            {
                // The assertion after the load expects clan_player as clan A with 90 days, so this
                // one call records the pact from the player clan's side.
                Assert.True(RoundtableEngine.PlayerForgePact(play.Kingdom("vlandia"), play.Clan("clan_wm_harlow")));
                Assert.NotNull(ClanMotionRegistry.Create(play.Clan("clan_player"), play.Hero("h_player"), new List<Hero> { play.Hero("h_mira") }, 0));
                // The war gives sturgia a resolution aimed at vlandia, the day lets it form, and
                // only then is the state saved.
                play.Run("war vlandia sturgia", "day", "save " + file);
                level = (int)RoundtableEngine.GetState(play.Kingdom("sturgia")).CurrentResolution.Level;
            }

            using var loaded = new Play("ruler.xml");
            Assert.Contains("loaded", loaded.Run("load " + file));
            // The file is removed right after the load, so nothing later can read it again.
            File.Delete(file);
            var sturgia = RoundtableEngine.GetState(loaded.Kingdom("sturgia"));
            Assert.Equal(level, (int)sturgia.CurrentResolution.Level);
            // Assert.Same requires the target to point at the loaded session's kingdom object, not
            // one from the disposed session.
            Assert.Same(loaded.Kingdom("vlandia"), sturgia.CurrentResolution.TargetKingdom);
            Assert.True(sturgia.ResolutionRestored);
            var pact = Assert.Single(RoundtableEngine.GetState(loaded.Kingdom("vlandia")).Pacts);
            Assert.Equal(("clan_player", "clan_wm_harlow", 90), (pact.ClanAId, pact.ClanBId, pact.DurationDays));
            // ClanMotionRegistry.All must hold exactly one motion after the load, so the first
            // session's motion may not stay beside the loaded one.
            var motion = Assert.Single(ClanMotionRegistry.All);
            Assert.True(motion.IsPending);
            Assert.Equal(new[] { "h_mira" }, motion.MemberIds);

            // The first day after the load: a kingdom whose resolution was restored holds no Reload council.
            loaded.Run("day");
            Assert.Equal(1, sturgia.CouncilDay);
            Assert.Equal(level, (int)sturgia.CurrentResolution.Level);
        }
    }
}
