/*
 * Holds Harmony postfixes that let a kingdom's current strategic resolution, found through
 * PatchHelpers.GetResolution, reshape AI behaviour. Party avoidance, target scores, war and peace
 * scores, decision thresholds and party size limits all scale with the resolution's mobilization
 * level through the tables in PatchHelpers. Each patch returns early when the faction is not a
 * kingdom or has no resolution, and swallows exceptions so the game's computed value stands. A
 * separate prefix guards the encyclopedia's last-seen text: it substitutes a built text when a
 * leader is missing in the hero's party or army chain, and logs each hero and gap once.
 */
using HarmonyLib;
using CalradiaRoundtable.Models;
using CalradiaRoundtable.Core;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.ObjectSystem;
using TaleWorlds.CampaignSystem.GameComponents;

namespace CalradiaRoundtable.HarmonyPatches
{
    [HarmonyPatch(typeof(DefaultMobilePartyAIModel), "ShouldConsiderAvoiding")]
    public static class ShouldConsiderAvoidingPatch
    {
        /// <summary>
        /// Harmony binds __0 and __1 to the method's first two arguments by position. For a
        /// non-main party whose kingdom has a target, parties of that target kingdom are not
        /// avoided at offensive levels other than Harass; Harass keeps the game's decision.
        /// </summary>
        private static void Postfix(MobileParty __0, MobileParty __1, ref bool __result)
        {
            try
            {
                if (__0 == null || __1 == null) return;
                if (__0.IsMainParty) return;
                var state = PatchHelpers.GetResolution(__0.MapFaction as Kingdom);
                if (state?.TargetKingdom == null) return;
                string targetKingdomId = state.TargetKingdom.StringId;
                string victimMapFaction = __1.MapFaction?.StringId;
                if (targetKingdomId != victimMapFaction) return;
                if (state.Level != MobilizationLevel.Harass)
                {
                    if (PatchHelpers.IsOffensive(state.Level))
                        __result = false;
                }
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(DefaultTargetScoreCalculatingModel), "GetTargetScoreForFaction")]
    public static class TargetScorePatch
    {
        [HarmonyPostfix]
        public static void Postfix(Settlement targetSettlement, Army.ArmyTypes missionType, MobileParty mobileParty, float ourStrength, ref float __result)
        {
            try
            {
                // Non-positive scores are left as they are, so the boost only scales targets the
                // game already scores above zero.
                if (targetSettlement == null || mobileParty == null || __result <= 0f) return;
                float boost = RoundtableEngine.GetResolutionTargetBoost(
                    mobileParty.MapFaction, targetSettlement, missionType);
                if (boost != 1f)
                    __result *= boost;
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(DefaultDiplomacyModel), "GetScoreOfDeclaringWar")]
    public static class DeclareWarScorePatch
    {
        private static void Postfix(IFaction __0, IFaction __1, Clan __2, ref float __result)
        {
            try
            {
                var state = PatchHelpers.GetResolution(__0);
                if (state == null) return;

                // Build and Defend lower the war score by a flat 500 and return before any bonus.
                if (PatchHelpers.IsRestrained(state.Level))
                {
                    __result -= 500f;
                    return;
                }

                // Against the resolution's own target kingdom the score is left unchanged; only
                // other factions receive the appetite bonus.
                if (state.TargetKingdom != null && state.TargetKingdom.StringId == __1?.StringId) return;

                var kingdom = __0 as Kingdom;
                // Example: Expedition appetite 0.8 with a culture weight of 1.0 adds 800. Any
                // level with appetite 0 adds nothing.
                __result += 1000f * PatchHelpers.WarAppetite(state.Level)
                                  * StrategicCultureFactory.WarAppetiteWeight(kingdom);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(DefaultDiplomacyModel), "GetScoreOfDeclaringPeace")]
    public static class DeclarePeaceScorePatch
    {
        private static void Postfix(IFaction __0, IFaction __1, ref float __result)
        {
            try
            {
                var state = PatchHelpers.GetResolution(__0);
                if (state == null) return;

                var self = __0 as Kingdom;
                var enemy = __1 as Kingdom;

                // A blocked peace overrides everything else with -100000 and logs the refusal with
                // both kingdom names and the level's name.
                if (RoundtableEngine.IsPeaceBlocked(self, __1))
                {
                    RoundtableDiagnostics.Log($"[议和否决] {self?.Name} 处于「{DraftGenerator.NameOf(state.Level)}」，拒绝对 {__1?.Name} 议和（死战档，决议变更或战争结束后即解除）。");
                    __result = -100000f;
                    return;
                }

                // Days since the resolution began feed the culture's peace weight; a StartDay of 0
                // or less counts as 0 days.
                int days = state.StartDay > 0 ? (RoundtableEngine.CurrentDay - state.StartDay) : 0;
                __result += StrategicCultureFactory.PeaceWeight(self, days);
                __result += StrategicCultureFactory.MinFiefsPeacePenalty(self, enemy);

                float bias = DraftGenerator.PeaceBias(state.Level);
                if (bias == 0f) return;
                // The level's peace bias applies toward every enemy at Build or Defend, but at
                // other levels only toward the resolution's target kingdom.
                if (PatchHelpers.IsRestrained(state.Level))
                    __result += bias;
                else if (state.TargetKingdom != null && state.TargetKingdom.StringId == __1?.StringId)
                    __result += bias;
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(DefaultDiplomacyModel), "GetDecisionMakingThreshold")]
    public static class DecisionThresholdPatch
    {
        private static void Postfix(IFaction __0, ref float __result)
        {
            try
            {
                var state = PatchHelpers.GetResolution(__0);
                if (state == null) return;
                // Offensive levels shrink the decision threshold by up to 30%: GreatExpedition
                // multiplies it by 0.7 and Harass by 0.94.
                if (PatchHelpers.IsOffensive(state.Level))
                    __result *= (1f - 0.3f * PatchHelpers.MobilizationIntensity(state.Level));
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Helpers.HeroHelper), "GetLastSeenText")]
    public static class EncyclopediaLastSeenNullGuardPatch
    {
        private static readonly System.Collections.Generic.HashSet<string> _reported = new System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// Returning true lets HeroHelper.GetLastSeenText run as usual; returning false skips it
        /// and hands back __result. The replacement is used only for a known, living, non-fugitive
        /// hero that has a closest settlement and a party, when a leader gap is found and a
        /// fallback text can be built. Any exception also hands control back to the game method.
        /// </summary>
        private static bool Prefix(Hero hero, ref TaleWorlds.Localization.TextObject __result)
        {
            try
            {
                if (hero == null)
                    return true;
                if (hero.IsDead || hero.IsFugitive)
                    return true;
                if (!hero.IsKnownToPlayer)
                    return true;

                Settlement lastClosest = hero.LastKnownClosestSettlement;
                // Active and captive heroes use their current closest settlement instead of the
                // last known one.
                if (hero.IsActive || hero.IsPrisoner)
                    lastClosest = Helpers.HeroHelper.GetClosestSettlement(hero);
                if (lastClosest == null)
                    return true;

                // A free hero's own party is used first; otherwise the party holding the hero
                // prisoner is used.
                PartyBase partyBase = hero.PartyBelongedTo?.Party ?? hero.PartyBelongedToAsPrisoner;
                if (partyBase == null)
                    return true;

                string hole = FindNullLeaderHole(hero, partyBase);
                if (hole == null)
                    return true;

                TaleWorlds.Localization.TextObject fallback = BuildFallback(hero, lastClosest);
                if (fallback == null)
                    return true;

                ReportOnce(hero, partyBase, hole);
                __result = fallback;
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Returns a label naming where the leader chain breaks, or null when the chain is
        /// complete. At sea, the army leader is checked when the party is in an army, and a
        /// prisoner's party leader is checked otherwise. On land, only prisoners held by mobile
        /// parties and free heroes in armies are checked, and a free hero whose PartyBase has no
        /// MobileParty is labelled a gap outright.
        /// </summary>
        private static string FindNullLeaderHole(Hero hero, PartyBase partyBase)
        {
            if (partyBase.IsMobile && partyBase.MobileParty.IsCurrentlyAtSea)
            {
                Army army = partyBase.MobileParty.Army;
                if (hero.IsPrisoner)
                {
                    if (army != null)
                        return IsArmyLeaderNull(army) ? "at_sea_in_army_as_prisoner｜ARMY_LEADER" : null;
                    return partyBase.LeaderHero != null ? null : "at_sea_as_prisoner｜PARTY_LEADER";
                }
                if (army != null)
                    return IsArmyLeaderNull(army) ? "at_sea_in_army｜ARMY_LEADER" : null;
                return null;
            }

            if (hero.IsPrisoner)
            {
                if (partyBase.IsMobile)
                {
                    Army army = partyBase.MobileParty.Army;
                    if (army != null)
                        return IsArmyLeaderNull(army) ? "in_army_as_prisoner｜ARMY_LEADER" : null;
                    return partyBase.LeaderHero != null ? null : "as_prisoner｜PARTY_LEADER";
                }
                return null;
            }

            if (partyBase.MobileParty == null)
                return "in_army｜partyBase.MobileParty（非移动 PartyBase 却落进军团分支：状态错位）";

            {
                Army army = partyBase.MobileParty.Army;
                if (army != null)
                    return IsArmyLeaderNull(army) ? "in_army｜ARMY_LEADER" : null;
            }
            return null;
        }

        /// <summary>
        /// True when the army, its leader party or that party's leader hero is missing.
        /// </summary>
        private static bool IsArmyLeaderNull(Army army)
            => army == null || army.LeaderParty == null || army.LeaderParty.LeaderHero == null;

        /// <summary>
        /// Fills the last-seen entry with whether the hero is inside the settlement and the
        /// settlement's encyclopedia link, or its plain name when the link is missing or empty. If
        /// that fails it tries the never-seen entry. It returns null only when both lookups fail,
        /// which makes the prefix hand control back to the game method.
        /// </summary>
        private static TaleWorlds.Localization.TextObject BuildFallback(Hero hero, Settlement settlement)
        {
            try
            {
                TaleWorlds.Localization.TextObject entry
                    = TaleWorlds.Core.GameTexts.FindText("str_last_seen_encyclopedia_entry");
                if (entry != null)
                {
                    TaleWorlds.Localization.TextObject link = null;
                    try { link = settlement.EncyclopediaLinkWithName; } catch { }
                    entry.SetTextVariable("IS_IN_SETTLEMENT", settlement == hero.CurrentSettlement ? 1 : 0);
                    if (link != null && !string.IsNullOrEmpty(link.ToString()))
                        entry.SetTextVariable("SETTLEMENT", link);
                    else
                        entry.SetTextVariable("SETTLEMENT", (settlement.Name)?.ToString() ?? "");
                    return entry;
                }
            }
            catch { }
            try { return TaleWorlds.Core.GameTexts.FindText("str_never_seen_encyclopedia_entry"); }
            catch { }
            return null;
        }

        /// <summary>
        /// Logs at most once per hero StringId and gap label. The check and insert happen under the
        /// lock, so two calls cannot both log the same key.
        /// </summary>
        private static void ReportOnce(Hero hero, PartyBase partyBase, string hole)
        {
            string key = (hero.StringId ?? "?") + "|" + hole;
            lock (_reported)
            {
                if (_reported.Contains(key))
                    return;
                _reported.Add(key);
            }
            try
            {
                MobileParty mp = partyBase.MobileParty;
                Army army = mp?.Army;
                RoundtableDiagnostics.LogError(
                    "[百科加固] 拦下一次 HeroHelper.GetLastSeenText 的空引用（原版此处必崩）｜缺口 " + hole +
                    $"｜英雄 {hero.Name}（id={hero.StringId}，模板={(hero.Template?.StringId ?? "null")}"
                    + "，家族=" + (hero.Clan?.StringId ?? "null") + "）"
                    + $"｜已知悉 {hero.IsKnownToPlayer}｜被俘 {hero.IsPrisoner}｜活跃 {hero.IsActive}"
                    + "｜驻地 " + (hero.StayingInSettlement?.StringId ?? "无")
                    + "｜所在队伍 " + DescribeParty(mp)
                    + "｜军团长部队 " + DescribeParty(army?.LeaderParty)
                    + "｜最近聚落 " + (hero.LastKnownClosestSettlement?.StringId ?? "null"));
            }
            catch { }
        }

        /// <summary>
        /// If reading any party detail throws, only the id is returned.
        /// </summary>
        private static string DescribeParty(MobileParty party)
        {
            if (party == null) return "null";
            try
            {
                return $"「{party.Name}」(id={party.StringId}"
                    + "，队长=" + (party.LeaderHero?.Name?.ToString() ?? "null")
                    + $"，领主={party.IsLordParty}/商队={party.IsCaravan}/匪徒={party.IsBandit}"
                    + $"/驻军={party.IsGarrison}/村民={party.IsVillager}"
                    + $"，人数={party.MemberRoster?.TotalManCount ?? 0}"
                    + $"，海上={party.IsCurrentlyAtSea})";
            }
            catch
            {
                return "id=" + party.StringId;
            }
        }
    }

    [HarmonyPatch(typeof(DefaultPartySizeLimitModel), "CalculateMobilePartyMemberSizeLimit")]
    public static class PartySizeLimitPatch
    {
        private static void Postfix(MobileParty __0, bool __1, ref ExplainedNumber __result)
        {
            try
            {
                if (__0 == null) return;
                if (__0.IsMainParty) return;
                var state = PatchHelpers.GetResolution(__0.MapFaction as Kingdom);
                if (state == null) return;

                // The level factor is multiplied by the kingdom's culture size multiplier.
                // Example: Raid 1.3 with a multiplier of 1.0 on a limit of 100 adds 30, while
                // Build 0.8 subtracts 20.
                float factor = MobilizationFactor(state.Level)
                             * StrategicCultureFactory.Get(__0.MapFaction as Kingdom).ArmySizeMultiplier;
                if (factor == 1f) return;
                float baseValue = __result.ResultNumber;
                __result.Add(baseValue * (factor - 1f), new TaleWorlds.Localization.TextObject(RoundtableConstants.ModName), null);
            }
            catch { }
        }

        private static float MobilizationFactor(MobilizationLevel level)
        {
            switch (level)
            {
                case MobilizationLevel.Build: return 0.8f;
                case MobilizationLevel.Defend: return 0.9f;
                case MobilizationLevel.Harass: return 1.0f;
                case MobilizationLevel.Raid: return 1.3f;
                case MobilizationLevel.Expedition: return 1.6f;
                case MobilizationLevel.GreatExpedition: return 2.0f;
                default: return 1f;
            }
        }
    }

    internal static class PatchHelpers
    {
        internal static StrategicResolution GetResolution(IFaction faction)
        {
            // Only kingdoms carry a resolution; other factions and kingdoms without state yield
            // null, which every caller treats as no change.
            if (!(faction is Kingdom k)) return null;
            return RoundtableEngine.GetState(k)?.CurrentResolution;
        }

        internal static bool IsOffensive(MobilizationLevel level)
        {
            // Depends on the enum's declared order: Harass and every value after it count as
            // offensive.
            return level >= MobilizationLevel.Harass;
        }

        /// <summary>
        /// Shared scale for healing, recruitment cost, volunteer rate and tier, and the decision
        /// threshold. Build and any unlisted level give 0, which those patches treat as no change.
        /// </summary>
        internal static float MobilizationIntensity(MobilizationLevel level)
        {
            switch (level)
            {
                case MobilizationLevel.GreatExpedition: return 1.00f;
                case MobilizationLevel.Expedition: return 0.70f;
                case MobilizationLevel.Raid: return 0.45f;
                case MobilizationLevel.Harass: return 0.20f;
                case MobilizationLevel.Defend: return 0.15f;
                default: return 0f;
            }
        }

        /// <summary>
        /// Weight for the war declaration bonus; Build, Defend and unlisted levels give 0.
        /// </summary>
        internal static float WarAppetite(MobilizationLevel level)
        {
            switch (level)
            {
                case MobilizationLevel.GreatExpedition: return 1.0f;
                case MobilizationLevel.Expedition: return 0.8f;
                case MobilizationLevel.Raid: return 0.6f;
                case MobilizationLevel.Harass: return 0.35f;
                default: return 0f;
            }
        }

        /// <summary>
        /// These two levels take the flat war penalty and apply the peace bias toward any enemy.
        /// </summary>
        internal static bool IsRestrained(MobilizationLevel level)
        {
            return level == MobilizationLevel.Build || level == MobilizationLevel.Defend;
        }
    }
}
