/*
 * Raises the daily healing of regular troops for AI mobile parties whose kingdom has a strategic
 * resolution. A Harmony postfix adds 1.5 × mobilization intensity × the computed value as a named
 * bonus. The player's party, non-positive base values and zero-intensity levels are left
 * unchanged.
 */
using HarmonyLib;
using CalradiaRoundtable.Models;
using CalradiaRoundtable.Core;
using TaleWorlds.Core;

namespace CalradiaRoundtable.HarmonyPatches
{
    [HarmonyPatch(typeof(TaleWorlds.CampaignSystem.GameComponents.DefaultPartyHealingModel), "GetDailyHealingForRegulars")]
    public static class HealingRatePatch
    {
        private static void Postfix(TaleWorlds.CampaignSystem.Party.PartyBase __0, bool __1, bool __2,
                                    ref TaleWorlds.CampaignSystem.ExplainedNumber __result)
        {
            try
            {
                var mp = __0?.MobileParty;
                if (mp == null || mp.IsMainParty) return;
                var state = PatchHelpers.GetResolution(mp.MapFaction);
                if (state == null) return;
                float k = PatchHelpers.MobilizationIntensity(state.Level);
                if (k <= 0f) return;
                float baseValue = __result.ResultNumber;
                if (baseValue <= 0f) return;
                // Example: Expedition intensity 0.7 on a base of 10 adds 10.5, giving 20.5.
                __result.Add(baseValue * (1.5f * k),
                    new TaleWorlds.Localization.TextObject(RoundtableConstants.ModName));
            }
            catch { }
        }
    }
}
