/*
 * Log file names and the mod's display name, which is looked up through Localizer on every read.
 */
namespace CalradiaRoundtable.Core
{
    public static class RoundtableConstants
    {
        public const string LogFileName = "council_debug.log";
        public const string ObserveLogFileName = "council_observe.log";   // 旁观日志专用
        public static string ModName => Localizer.Get("mod_name");
    }
}
