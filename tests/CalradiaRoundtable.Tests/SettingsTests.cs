/*
 * Tests the mod's settings three ways. The first changes language and proposal influence cost
 * through host commands, checks the printed output, then starts a new campaign to see the values
 * read back. The second shows how the two settings files are merged on load. The third checks how
 * the language switch changes text lookups. Play.Settings is static and shared by all tests, and
 * the files are written to the real user Documents path.
 */
using System;
using System.IO;
using CalradiaRoundtable.Core;
using CalradiaRoundtable.Core.Settings;
using HostLauncher;
using TaleWorlds.Localization;
using Xunit;

namespace CalradiaRoundtable.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// DoNotVerify returns the path even if the folder does not exist yet, and the test below
        /// then creates it.
        /// </summary>
        private static readonly string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.DoNotVerify),
            "Mount and Blade II Bannerlord", "Configs", "ModSettings", "CalradiaRoundtable");

        [Fact]
        public void EnglishAndFreeProposalsAreShownAndComeBackOnARestart()
        {
            using var play = new Play("ruler.xml");
            // Before any switch the settings listing shows the Chinese label, so Chinese is the
            // starting language.
            Assert.Contains("[战略落实]", play.Run("settings"));
            // esc first: a card screen an earlier test left open still counts as open in the mod.
            var shown = play.Run("esc", "set ModLanguage English", "set InfluenceCostScale 0", "settings", "war vlandia sturgia", "day", "click ExecuteSelect4", "esc");
            Assert.Contains("InfluenceCostScale = 0 (0-200)   Proposal Influence Strength", shown);
            Assert.Contains("Cost: No cost", shown);

            // A new start reads back what the frames wrote.
            Play.Settings.ModLanguage.SelectedIndex = 0;
            Play.Settings.InfluenceCostScale = 100;
            play.Host.StartCampaign(WorldFile.Load(Path.Combine(Play.Repo, "stubs", "worlds", "ruler.xml")));
            Assert.Contains("Calradia Roundtable loaded", play.Out.ToString());
            Assert.Equal(0, Play.Settings.InfluenceCostScale);
        }

        [Fact]
        public void TheFileOverridesTheOldOneKeyByKeySkippingUnknownKeysAndBadValues()
        {
            using var play = new Play();
            Directory.CreateDirectory(Folder);
            // The old file supplies 500 and 3. The new file overrides ImpulseThreshold with 7,
            // while the unknown key, DisplayName, "many", "maybe" and the lowercase "english"
            // leave their settings unchanged: TreasonThreshold stays 5, ModEnabled stays true, and
            // the language stays Chinese.
            File.WriteAllLines(Path.Combine(Folder, "settings.txt"), new[] { "GoldPerInfluence=500", "ImpulseThreshold=3" });
            File.WriteAllLines(Path.Combine(Folder, "crt_settings.txt"), new[] {
                "NoSuchSetting=1", "DisplayName=x", "ImpulseThreshold=7", "TreasonThreshold=many", "ModEnabled=maybe", "ModLanguage=english" });
            SettingsPersistence.Load();
            var s = Play.Settings;
            Assert.Equal((500, 7, 5, true, "简体中文"),
                (s.GoldPerInfluence, s.ImpulseThreshold, s.TreasonThreshold, s.ModEnabled, s.ModLanguage.SelectedValue));
        }

        [Fact]
        public void TheLanguageSwitchFillsTheHostTextTableAndRestoresChinese()
        {
            using var play = new Play();
            // The text is looked up again each time ToString is called, so this one object shows
            // each language switch.
            var name = new TextObject("{=crt_set_influence_cost}-");
            Play.Settings.ModLanguage.SelectedValue = RoundtableSettings.LanguageEn;
            Assert.True(Localizer.IsEnglish);
            Assert.Equal("Proposal Influence Strength", name.ToString());
            Play.Settings.ModLanguage.SelectedValue = RoundtableSettings.LanguageZh;
            Assert.False(Localizer.IsEnglish);
            Assert.Equal("提案影响力强度", name.ToString());
        }
    }
}
