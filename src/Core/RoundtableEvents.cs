/*
 * Static events let other code subscribe to treason detections, national spirit changes, passed
 * resolutions and private clan actions. The internal Raise helpers fire each event through a
 * null-conditional invoke, so raising one with no subscribers does nothing.
 */
using System;
using CalradiaRoundtable.Models;
using TaleWorlds.CampaignSystem;

namespace CalradiaRoundtable.Core
{
    /// <summary>
    /// 圆桌会议模组的公共事件桥接。
    /// 只声明事件 + 纯引用的 Raise 辅助方法，不含任何 HarmonyPatch。
    /// </summary>
    public static class RoundtableEvents
    {
        public static event Action<Kingdom, Clan, float> OnTreasonDetected;
        public static event Action<Kingdom, float, float> OnNationalSpiritChanged;
        public static event Action<Kingdom, StrategicResolution> OnResolutionPassed;
        public static event Action<Clan, PrivateActionType, object> OnPrivateAction;

        /// <summary>
        /// Handlers run synchronously, in subscription order, on the caller's thread. An exception
        /// thrown by a handler propagates back to whoever called the Raise method.
        /// </summary>
        internal static void RaiseTreasonDetected(Kingdom k, Clan c, float score) =>
            OnTreasonDetected?.Invoke(k, c, score);
        internal static void RaiseNationalSpiritChanged(Kingdom k, float oldV, float newV) =>
            OnNationalSpiritChanged?.Invoke(k, oldV, newV);
        internal static void RaiseResolutionPassed(Kingdom k, StrategicResolution r) =>
            OnResolutionPassed?.Invoke(k, r);
        internal static void RaisePrivateAction(Clan c, PrivateActionType t, object target) =>
            OnPrivateAction?.Invoke(c, t, target);
    }
}
