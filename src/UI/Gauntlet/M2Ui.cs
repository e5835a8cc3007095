/*
 * Reads the M2UiEnabled setting from the global settings instance, and counts a missing instance
 * as enabled.
 */
using CalradiaRoundtable.Core.Settings;
using MCM.Abstractions.Base.Global;

namespace CalradiaRoundtable.UI.Gauntlet
{
    public static class M2Ui
    {
        public static bool Enabled => GlobalSettings<RoundtableSettings>.Instance?.M2UiEnabled ?? true;
    }
}
