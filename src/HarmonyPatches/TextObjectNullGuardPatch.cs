/*
 * Prefix on TextObject.HasSameValue that answers false instead of running the method when either
 * text is null, and logs that case once per process. With both texts present it returns true, so
 * the method runs normally.
 */
using HarmonyLib;
using TaleWorlds.Localization;
using CalradiaRoundtable.Core;

namespace CalradiaRoundtable.HarmonyPatches
{
    /// <summary>
    /// TextObject.HasSameValue 的任一方为 null 时原版会空引用。
    /// 这里只退化为 false（视作「不同名」），不改任何数值、不干预取名流程。
    /// </summary>
    [HarmonyPatch(typeof(TextObject), nameof(TextObject.HasSameValue))]
    public static class TextObjectNullGuardPatch
    {
        /// <summary>
        /// Set after the first null case, so later null cases are answered without logging.
        /// </summary>
        private static bool _reported;

        private static bool Prefix(TextObject __instance, TextObject to, ref bool __result)
        {
            if (to == null || __instance == null)
            {
                __result = false;
                if (!_reported)
                {
                    _reported = true;
                    try
                    {
                        RoundtableDiagnostics.Log(
                            "[命名加固] 拦下一次 TextObject.HasSameValue 的空引用（原版此处必崩）：" +
                            "instance=" + (__instance == null ? "null" : "ok") +
                            "｜arg=" + (to == null ? "null" : "ok") +
                            "。多半是「刚挂进家族、尚未起名」的新英雄被当作了取名参照系。");
                    }
                    catch { }
                }
                // Returning false skips the method, so the preset false result is returned.
                return false;
            }
            return true;
        }
    }
}
