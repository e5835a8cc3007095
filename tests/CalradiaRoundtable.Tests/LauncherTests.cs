/*
 * Starts the default world as the console host does. It checks the load banner, the council dialog
 * line, and the clan dialog line once ClanFoundationEnabled is set. It also checks that a verbose
 * day writes council lines to a debug log deleted beforehand.
 */
using System.IO;
using Xunit;

namespace CalradiaRoundtable.Tests
{
    public class LauncherTests
    {
        [Fact]
        public void StartsTheModWithItsDialogLinesAndRunsTheDailyCouncil()
        {
            File.Delete(Path.Combine(System.AppContext.BaseDirectory, "council_debug.log"));
            using var play = new Play();
            Assert.Contains("卡拉迪亚圆桌会议：已加载", play.Out.ToString());
            Assert.Contains("召开御前会议", play.Run("talk h_aldric"));
            Assert.Contains("我想召族中议事", play.Run("set ClanFoundationEnabled true", "talk h_mira"));
            play.Run("set VerboseLogging true", "day 1");
            Assert.Contains("[圆桌会议]", play.Log());
        }
    }
}
