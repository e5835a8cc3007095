/*
 * Plays one day and reads the observer log, deleted first so only that day's lines count. A world
 * with a dead clan leader must report it, and the sample world must not.
 */
using System.IO;
using Xunit;

namespace CalradiaRoundtable.Tests
{
    public class NullLeaderProbeTests
    {
        private static string ObserveDay(string world)
        {
            File.Delete(Path.Combine(System.AppContext.BaseDirectory, "council_observe.log"));
            using var play = new Play(world);
            play.Run("day 1");
            return play.Log("council_observe.log");
        }

        [Fact]
        public void ReportsADeadClanLeaderAndNothingWhereAllLeadersLive()
        {
            Assert.Contains("[无首领] 家族 House Vance（clan_wm_vance）首领 Cedric 已亡", ObserveDay("deadleader.xml"));
            Assert.DoesNotContain("[探针·无首领]", ObserveDay("sample.xml"));
        }
    }
}
