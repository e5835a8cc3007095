/*
 * Computes what proposing a resolution costs a clan, and charges it. BaseInfluenceCost multiplies
 * the tier price by the influence setting, the government's ProposalCostScale, DivergenceFactor
 * and ClanWeightFactor, then rounds. ApplySubstitute moves up to MaxSubstituteInfluence of that
 * influence into gold at GoldPerInfluence per point, with lobby gold added on top. Callers price
 * with CalculateFinalCost or CalculateAICost, check with CanAfford, show with DescribeCost and pay
 * with ApplyCost.
 */
using System;
using CalradiaRoundtable.Core.Settings;
using CalradiaRoundtable.Models;
using MCM.Abstractions.Base.Global;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;

namespace CalradiaRoundtable.Core
{
    /// <summary>
    /// 决议提案的代价：按档位固定的影响力，经设置缩放、政体、国情契合度与家族体量修正；
    /// 远征与大远征可部分或全部以第纳尔替代，游说每票全额以第纳尔支付。
    /// </summary>
    public static class ResolutionCost
    {
        private const float ClanWeightInfluenceStep = 400f;   // 约每 400 影响力 +1 倍
        private const float ClanWeightFiefStep = 4f;          // 每 4 块封地折合 400 影响力
        private const float ClanWeightCap = 6f;               // 家族体量放大封顶 6 倍
        /// <summary>
        /// The divergence factor is clamped to this range, so fit alone can shrink a price to a
        /// quarter or raise it fourfold.
        /// </summary>
        private const float DivergenceFloor = 0.25f;
        private const float DivergenceCeiling = 4f;

        private static RoundtableSettings Settings => GlobalSettings<RoundtableSettings>.Instance;

        /// <summary>档位固定价：骚扰 30 / 袭击 50 / 远征 80 / 大远征 150，建设与防御为 0。</summary>
        private static int TierCost(MobilizationLevel level)
        {
            switch (level)
            {
                case MobilizationLevel.Harass: return 30;
                case MobilizationLevel.Raid: return 50;
                case MobilizationLevel.Expedition: return 80;
                case MobilizationLevel.GreatExpedition: return 150;
                default: return 0;
            }
        }

        /// <summary>
        /// 顺国情（契合度高于中性 1/3）更便宜，逆国情更贵；国家精神越低价差越极端。
        /// For example, alignment 0 at spirit 50 and scale 100 gives 1 + 1 × 1.5 = 2.5.
        /// </summary>
        private static float DivergenceFactor(KingdomState state, MobilizationLevel level)
        {
            // A missing setting counts as 100. A scale of 0 or below makes the factor exactly 1.
            float scale = (Settings?.DivergenceCostScale ?? 100) / 100f;
            if (scale <= 0f) return 1f;
            // Fit is alignment divided by 1/3, so a neutral 1/3 gives fit 1 and factor 1.
            // Alignment 2/3 at spirit 100 and scale 1 gives 1 + 1 × (1 − 2) × 1 = 0, which is
            // clamped to 0.25. Spirit is clamped to 0..100, and a null state counts as 50.
            float fit = DraftGenerator.NationalAlignment(state, level) / (1f / 3f);
            float extremity = 1f + (100f - Math.Max(0f, Math.Min(100f, state?.NationalSpirit ?? 50f))) / 100f;
            float factor = 1f + scale * (1f - fit) * extremity;
            return Math.Max(DivergenceFloor, Math.Min(DivergenceCeiling, factor));
        }

        /// <summary>家族体量：影响力越高、封地越多越贵，封顶 6 倍。</summary>
        private static float ClanWeightFactor(Clan clan)
        {
            float scale = (Settings?.ClanWeightCostScale ?? 100) / 100f;
            if (scale <= 0f || clan == null) return 1f;
            // Negative influence counts as none. At scale 1, 800 influence and 4 fiefs give size 2
            // + 1 = 3 and factor 4; 2000 influence alone gives 6, the cap.
            float size = Math.Max(0f, clan.Influence) / ClanWeightInfluenceStep
                       + (clan.Fiefs?.Count ?? 0) / ClanWeightFiefStep;
            return Math.Min(ClanWeightCap, 1f + scale * size);
        }

        public static int BaseInfluenceCost(KingdomState state, Clan clan, MobilizationLevel level)
        {
            int tier = TierCost(level);
            // Build and defence tiers return 0 before any factor is applied.
            if (tier <= 0) return 0;
            float scale = (Settings?.InfluenceCostScale ?? 100) / 100f;
            float gov = RoundtableEngine.GetGovernment(DraftGenerator.FindKingdom(state?.KingdomId)).ProposalCostScale;
            // Raid 50 at scale 1, government 1, divergence 1.2 and clan weight 2 gives 120.
            // Math.Round rounds halves to even, so 62.5 becomes 62.
            return (int)Math.Round(tier * scale * gov * DivergenceFactor(state, level) * ClanWeightFactor(clan));
        }

        /// <summary>可改用第纳尔支付的影响力上限：远征 50%、大远征 100%，骚扰与袭击不可替代。</summary>
        public static int MaxSubstituteInfluence(KingdomState state, Clan clan, MobilizationLevel level)
        {
            if (!(Settings?.GoldSubstituteEnabled ?? true)) return 0;
            int baseInfluence = BaseInfluenceCost(state, clan, level);
            switch (level)
            {
                // Integer division: an Expedition base of 125 allows 62 points to be substituted.
                case MobilizationLevel.Expedition: return baseInfluence / 2;
                case MobilizationLevel.GreatExpedition: return baseInfluence;
                default: return 0;
            }
        }

        private static int GoldPerInfluence => Settings?.GoldPerInfluence ?? 1000;

        /// <summary>
        /// influenceToSubstitute is clamped to 0..MaxSubstituteInfluence; lobbyGold is the gold
        /// already owed and is added to the substitute's price.
        /// </summary>
        public static void ApplySubstitute(KingdomState state, Clan clan, MobilizationLevel level,
            int influenceToSubstitute, int lobbyGold, out int influence, out int gold)
        {
            // A negative request becomes 0 and a request above the cap is cut to it. Asking 100
            // with a cap of 62 at 1000 gold per point leaves influence at base − 62 and sets gold
            // to lobbyGold + 62000.
            int sub = Math.Max(0, Math.Min(influenceToSubstitute, MaxSubstituteInfluence(state, clan, level)));
            influence = BaseInfluenceCost(state, clan, level) - sub;
            gold = lobbyGold + sub * GoldPerInfluence;
        }

        /// <summary>玩家提案的基础代价：只收影响力，替代与游说在后续步骤加入。</summary>
        public static void CalculateFinalCost(KingdomState state, Clan clan, MobilizationLevel level,
            out int influence, out int gold)
        {
            influence = BaseInfluenceCost(state, clan, level);
            gold = 0;
        }

        /// <summary>AI 提案：影响力不足的部分在替代上限内改付第纳尔。</summary>
        public static void CalculateAICost(KingdomState state, Clan clan, MobilizationLevel level,
            out int influence, out int gold)
        {
            // The shortfall is base minus current influence, with negative influence treated as 0.
            // A surplus makes it negative, which ApplySubstitute clamps to 0. Harass and Raid have
            // a cap of 0, so an AI clan short on influence still owes the full influence for them.
            int shortfall = BaseInfluenceCost(state, clan, level) - (int)Math.Max(0f, clan?.Influence ?? 0f);
            ApplySubstitute(state, clan, level, shortfall, 0, out influence, out gold);
        }

        /// <summary>
        /// Each vote costs LobbyInfluencePerVote influence converted at GoldPerInfluence; 3 votes
        /// at 20 and 1000 cost 60000 gold.
        /// </summary>
        public static int LobbyGoldCost(int votes)
            => votes * (Settings?.LobbyInfluencePerVote ?? 20) * GoldPerInfluence;

        public static bool CanAfford(Clan clan, int influence, int gold)
        {
            // Gold is checked against the leader's purse, or the clan's Gold when there is no
            // leader; ApplyCost debits the leader's purse.
            if (clan == null) return false;
            // 零代价（建设、防御）不看余额：影响力为负的家族也提得起
            return (influence <= 0 || clan.Influence >= influence) && (clan.Leader?.Gold ?? clan.Gold) >= gold;
        }

        public static string DescribeCost(int influence, int gold)
        {
            if (influence > 0 && gold > 0) return Localizer.Get("cost_inf_gold", influence, gold);
            if (gold > 0) return Localizer.Get("cost_gold", gold);
            if (influence > 0) return Localizer.Get("cost_inf", influence);
            return Localizer.Get("cost_none");
        }

        public static void ApplyCost(Clan clan, int influence, int gold)
        {
            // Charges without checking the balance, and zero or negative amounts are skipped. Gold
            // is taken only from a leader, so a clan without one pays no gold.
            if (clan == null) return;
            if (influence > 0) ChangeClanInfluenceAction.Apply(clan, -influence);
            if (gold > 0) clan.Leader?.ChangeHeroGold(-gold);
            RoundtableDiagnostics.Log($"[提案代价] {clan.Name} 支付 {DescribeCost(influence, gold)}");
        }
    }
}
