/*
 * Harmony postfix on the default mobile-party AI's ShouldConsiderAttacking check that can only
 * turn the original answer to true, never to false. It acts when the deciding party's faction has
 * a resolution whose target kingdom has the same StringId as the target party's faction. A Harass
 * resolution forces the attack only between two kingdoms already at war; levels that
 * PatchHelpers.IsOffensive accepts force it outright. Any exception is swallowed, leaving the
 * answer as it stood.
 */
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Party;
using CalradiaRoundtable.Models;
using TaleWorlds.CampaignSystem.GameComponents;

namespace CalradiaRoundtable.HarmonyPatches
{
    [HarmonyPatch(typeof(DefaultMobilePartyAIModel), "ShouldConsiderAttacking")]
    public static class ShouldConsiderAttackingPatch
    {
        /// <summary>
        /// __0 is the deciding party and __1 the candidate target, bound by position to the patched
        /// method's arguments; __result carries the original answer.
        /// </summary>
        static void Postfix(MobileParty __0, MobileParty __1, ref bool __result)
        {
            try
            {
                if (__0 == null || __1 == null) return;
                // The player's own party keeps the unmodified decision.
                if (__0.IsMainParty) return;
                var res = PatchHelpers.GetResolution(__0.MapFaction);
                if (res?.TargetKingdom == null) return;
                if (res.TargetKingdom.StringId != __1.MapFaction?.StringId) return;
                if (res.Level == MobilizationLevel.Harass)
                {
                    if (__0.MapFaction is Kingdom attK && __1.MapFaction is Kingdom defK && attK.IsAtWarWith(defK))
                        __result = true;
                    return;
                }
                if (!PatchHelpers.IsOffensive(res.Level)) return;
                __result = true;
            }
            catch { }
        }
    }
}
