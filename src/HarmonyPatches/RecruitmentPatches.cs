/*
 * Harmony postfixes that speed up AI recruitment for kingdoms with a resolution, each scaled by
 * PatchHelpers.MobilizationIntensity. Troop recruitment cost rises, daily volunteer production
 * probability rises, and the highest volunteer index a non-player hero may recruit is raised. Each
 * patch leaves the value unchanged when the faction has no resolution or the intensity is 0.
 */
using System;
using HarmonyLib;
using CalradiaRoundtable.Models;
using CalradiaRoundtable.Core;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.GameComponents;

namespace CalradiaRoundtable.HarmonyPatches
{
    [HarmonyPatch(typeof(DefaultPartyWageModel), "GetTroopRecruitmentCost")]
    public static class RecruitmentCostPatch
    {
        private static void Postfix(CharacterObject __0, Hero __1, bool __2, ref ExplainedNumber __result)
        {
            try
            {
                // When the third argument is true, the cost is left unchanged.
                if (__2) return;
                var state = PatchHelpers.GetResolution(__1?.MapFaction);
                if (state == null) return;
                // Example: Raid intensity 0.45 turns a cost of 100 into 167.5.
                float k = PatchHelpers.MobilizationIntensity(state.Level);
                if (k <= 0f) return;
                float baseValue = __result.ResultNumber;
                if (baseValue <= 0f) return;
                // 总征兵成本上浮，下调造兵节奏（造兵走 AI 经济策略，而非免费刷兵）
                __result.Add(baseValue * (1.5f * k),
                    new TaleWorlds.Localization.TextObject(RoundtableConstants.ModName));
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(DefaultVolunteerModel), "GetDailyVolunteerProductionProbability")]
    public static class VolunteerRefreshPatch
    {
        private static void Postfix(Hero __0, int __1, Settlement __2, ref float __result)
        {
            try
            {
                var state = PatchHelpers.GetResolution(__2?.MapFaction);
                if (state == null) return;
                float k = PatchHelpers.MobilizationIntensity(state.Level);
                if (k <= 0f) return;
                // Example: Harass doubles the probability, turning 0.3 into 0.6. GreatExpedition
                // multiplies it by 6, so 0.3 becomes 1.8 and is capped at 1.
                __result = Math.Min(1f, __result * (1f + 5f * k));
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(DefaultVolunteerModel), "MaximumIndexHeroCanRecruitFromHero")]
    public static class VolunteerTierPatch
    {
        private static void Postfix(Hero __0, Hero __1, int __2, ref int __result)
        {
            try
            {
                if (__0 == Hero.MainHero) return;

                var state = PatchHelpers.GetResolution(__0?.MapFaction);
                if (state == null) return;
                float k = PatchHelpers.MobilizationIntensity(state.Level);
                if (k <= 0f) return;

                // Bonus by level: GreatExpedition 4, Expedition 3, Raid 2, Harass and Defend 1.
                // The result is capped at the second hero's last volunteer index and is never
                // lowered.
                int bonus = (int)Math.Round(4f * k);
                if (bonus <= 0) return;

                var tree = __1?.VolunteerTypes;
                if (tree == null || tree.Length == 0) return;
                int topIndex = tree.Length - 1;

                int boosted = __result + bonus;
                if (boosted > topIndex) boosted = topIndex;
                if (boosted > __result) __result = boosted;
            }
            catch { }
        }
    }
}
