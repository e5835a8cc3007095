/*
 * Runs the daily simulation for one kingdom. DailyUpdate reads the current resolution once and
 * turns it into an intensity and two war flags. It then updates each vassal clan's disloyalty and
 * impulse, charges mobilization costs, advances fatigue and spirit, and hands off to faction,
 * directive, pact and defense-request updates. Disloyalty and impulse are kept in
 * ClanObedienceRecord entries inside KingdomState, created lazily. Two static caches hold enemy
 * settlement lists and the previous day's war count for each kingdom. Because spirit is recomputed
 * after the clan updates, clan disloyalty is always scaled by the previous day's spirit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CalradiaRoundtable.HarmonyPatches;
using CalradiaRoundtable.Core.Settings;
using CalradiaRoundtable.Models;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Settlements;
using Global = MCM.Abstractions.Base.Global;

namespace CalradiaRoundtable.Core
{
    /// <summary>
    /// Daily engine. Accumulates/decays per-vassal disloyalty, applies the costs of the
    /// active mobilization level, accrues national fatigue and spirit, and tracks each
    /// vassal's personal initiative.
    /// </summary>
    public static class StateManager
    {
        /// <summary>
        /// The cache is static and shared by all kingdoms. It is keyed by the enemy's StringId and
        /// rebuilt on demand by GetEnemySettlement, so stale lists are detected rather than
        /// cleared.
        /// </summary>
        private static readonly Dictionary<string, List<Settlement>> EnemySettlementCache = new Dictionary<string, List<Settlement>>(); // 敌国 stringId → 聚落列表
        /// <summary>
        /// Holds yesterday's count of kingdoms at war with this kingdom, so that
        /// UpdateNationalFatigue can tell when new wars have started. ResetFatigueCache clears it.
        /// </summary>
        private static readonly Dictionary<string, int> WarCountCache = new Dictionary<string, int>(); // 国家 stringId → 上日交战国数

        /// <summary>国家精神≥此值参照标准阈；低于此值阈值线性收紧（最多 -40%）</summary>
        const float LowSpiritThreshold = 50f;

        /// <summary>
        /// This constant has two uses: the cooldown in days between private actions, and the
        /// relation baseline in UpdateClanImpulse, where a relation below 20 adds impulse.
        /// </summary>
        private const int PrivateActionIntervalDays = 20;
        private const float LoyaltyDrainPerDay = 0.6f;
        private const float SecurityDrainPerDay = 0.7f;
        private const float ProsperityDrainPerDay = 60f;
        private const float GoldCostPerDayBase = 60f;
        private const float GoldCostPerTier = 40f;
        private const float MobilizationDisloyaltyPerDay = 0.05f;
        /// <summary>
        /// These floors stop the daily mobilization drain from pushing a town's loyalty, security
        /// or prosperity below these values. They do not raise a town that is already below them.
        /// </summary>
        private const float LoyaltyFloor = 15f;
        private const float SecurityFloor = 15f;
        private const float ProsperityFloor = 500f;
        private const float InfluenceDrainPerDayBase = 0.6f;
        /// <summary>
        /// This amount is subtracted from the disloyalty score after a fief is confiscated. An 8.2
        /// score drops to 5.2, which allows later warnings and confiscations once the score climbs
        /// back.
        /// </summary>
        private const float ConfiscateRelief = 3f;
        private const float SpiritSpreadFactor = 2f;

        /// <summary>叛国阈值按「国家精神」缩放：精神越低阈值越小。精神充足时与标准阈值一致。</summary>
        private static float TreasonThreshold(KingdomState state)
        {
            var cfg = Global.GlobalSettings<RoundtableSettings>.Instance;
            float baseTh = cfg?.TreasonThreshold ?? 5f;
            // The government delta can lower the base. The floor of 1 is applied before spirit
            // scaling, so a starved kingdom can still end up with a threshold as low as 0.6.
            baseTh += RoundtableEngine.GetGovernment(DraftGenerator.FindKingdom(state?.KingdomId)).TreasonThresholdDelta;
            if (baseTh < 1f) baseTh = 1f;
            float spirit = state?.NationalSpirit ?? LowSpiritThreshold;
            if (spirit >= LowSpiritThreshold) return baseTh;       // 精神充足：与标准阈值一致
            // Example: base 5 with spirit 25 gives 5 × (0.6 + 0.4 × 0.5) = 4. Spirit 0 gives 3.
            return baseTh * (0.6f + 0.4f * (spirit / LowSpiritThreshold));   // 精神匮乏：阈值线性缩小（最多 -40%）
        }

        /// <summary>不满增速因子：国家精神匮乏时其臣诸侯的不满积累按此倍率加速。</summary>
        private static float SpiritDisloyaltyFactor(KingdomState state)
        {
            float spirit = state?.NationalSpirit ?? LowSpiritThreshold;
            if (spirit >= LowSpiritThreshold) return 1f;              // 精神旺盛：正常积累
            // Example: spirit 25 gives 1 + 25/50 = 1.5. Spirit 0 gives 2.
            return 1f + (LowSpiritThreshold - spirit) / LowSpiritThreshold;   // 最多 2 倍（精神 0）
        }

        // 私人冲动触发私自行动的阈值（设置面板可调）
        static float ImpulseThreshold => Global.GlobalSettings<RoundtableSettings>.Instance?.ImpulseThreshold ?? 5f;

        /// <summary>动员成本倍率（设置百分比 / 100）。</summary>
        static float CostScale => (Global.GlobalSettings<RoundtableSettings>.Instance?.MobilizationCostScale ?? 100) / 100f;

        /// <summary>动员时每日影响力消耗倍率（设置百分比 / 100）。0 = 完全关闭扣费。</summary>
        static float InfluenceScale => (Global.GlobalSettings<RoundtableSettings>.Instance?.InfluenceDrainScale ?? 100) / 100f;

        /// <summary>Called once per day during an established (non-Draft) tenure.</summary>
        public static void DailyUpdate(Kingdom kingdom)
        {
            if (kingdom == null) return;
            if (Global.GlobalSettings<RoundtableSettings>.Instance?.ModEnabled == false) return;   // 总开关关闭：跳过每日推演

            try
            {
                KingdomState state = RoundtableEngine.GetOrCreateState(kingdom);
                var resolution = state.CurrentResolution;
                // With no resolution, the Build level is used for intensity. Only offensive levels
                // name an enemy, so atWarWithEnemy requires both an offensive plan and an actual
                // war with its target.
                float intensity = PatchHelpers.MobilizationIntensity(resolution?.Level ?? MobilizationLevel.Build);
                Kingdom warEnemy = resolution != null && PatchHelpers.IsOffensive(resolution.Level)
                    ? resolution.TargetKingdom : null;
                bool atWarWithEnemy = warEnemy != null && warEnemy != kingdom && kingdom.IsAtWarWith(warEnemy);
                // atAnyWar checks for war with any kingdom, not just the planned target. It is the
                // condition for charging mobilization costs.
                bool atAnyWar = Kingdom.All.Any(k => k != kingdom && kingdom.IsAtWarWith(k));

                foreach (Clan clan in kingdom.Clans)
                {
                    // The ruling clan never accrues disloyalty or impulse, and leaderless clans
                    // are skipped.
                    if (clan == kingdom.RulingClan || clan.Leader == null) continue;
                    // The loyalty and impulse updates are wrapped separately, so that an exception
                    // in one does not stop the other or the remaining clans.
                    try { UpdateClanLoyalty(kingdom, clan, state, intensity, atWarWithEnemy); }
                    catch { }
                    try { UpdateClanImpulse(kingdom, clan, state, intensity, atWarWithEnemy, warEnemy); }
                    catch { }
                }
                // The cost step runs after the per-clan updates. The later steps read the fatigue,
                // spirit and records that were written before them, so this order should be kept.
                ApplyMobilizationCost(kingdom, state, intensity, atAnyWar);

                UpdateNationalFatigue(kingdom, state);
                UpdateNationalSpirit(kingdom, state);

                RoundtableEngine.UpdateFactions(kingdom, state);
                RoundtableEngine.UpdateDirectives(kingdom, state);

                RoundtableEngine.TryFormPacts(kingdom, state);

                DefenseRequestEngine.UpdateDefenseRequests(kingdom, state);
            }
            catch (Exception ex)
            {
                // Any failure outside the per-clan blocks aborts the remaining steps for this day,
                // and only the message is logged.
                RoundtableDiagnostics.Log("[状态管理] DailyUpdate 异常：" + ex.Message);
            }
        }

        private static ClanObedienceRecord GetOrCreateRecord(KingdomState state, Clan clan)
        {
            // Records are found by a linear search on ClanId. Any caller of this method, including
            // early-exit paths, leaves a zero record behind for a clan that had none.
            var rec = state.ObedienceRecords.FirstOrDefault(r => r.ClanId == clan.StringId);
            if (rec == null)
            {
                rec = new ClanObedienceRecord { ClanId = clan.StringId };
                state.ObedienceRecords.Add(rec);
            }
            return rec;
        }

        /// <summary>查某家族当前「不忠」（0-10）。无记录返 0。</summary>
        public static float GetDisloyalty(KingdomState state, Clan clan)
        {
            if (state?.ObedienceRecords == null || clan == null) return 0f;
            var rec = state.ObedienceRecords.FirstOrDefault(r => r.ClanId == clan.StringId);
            // A null state, a null record list or a null clan returns 0, so those clans count as
            // fully loyal.
            return rec?.DisloyaltyScore ?? 0f;
        }

        /// <summary>不忠值达此值即视为叛国：触发封地剥夺，并在名册中筛除。</summary>
        public const float DisloyaltyFiefThreshold = 8f;
        /// <summary>
        /// This compares against the fixed confiscation threshold of 8, not the spirit-scaled
        /// warning threshold from TreasonThreshold.
        /// </summary>
        public static bool IsDisloyalToClaim(KingdomState state, Clan clan) =>
            GetDisloyalty(state, clan) >= DisloyaltyFiefThreshold;

        /// <summary>战功抵罪：直接减其不忠值并记一条违规记录。state 或 clan 为 null、amount 非正或本就忠诚时静默退出。</summary>
        public static void ReduceDisloyalty(KingdomState state, Clan clan, float amount, string reasonKey, string settlementName)
        {
            if (state == null || clan == null || amount <= 0) return;
            var rec = GetOrCreateRecord(state, clan);
            float old = rec.DisloyaltyScore;
            if (old <= 0f) return;    // 本就忠诚者不记变化
            // The score is clamped at 0, but the violation entry logs the full requested amount,
            // even when less was actually removed.
            float now = Clamp(old - amount, 0f, 10f);
            rec.DisloyaltyScore = now;
            rec.Violations.Add(ViolationEntry.Create(reasonKey,amount, new[] { ViolationEntry.Text(settlementName ?? "") }));
            RoundtableDiagnostics.Log($"[战功] {clan.Kingdom?.Name} 的 {clan.Name} 于「{settlementName}」立功，" +
                                $"不忠 {old:F1} → {now:F1}");
        }

        private static void UpdateClanLoyalty(Kingdom kingdom, Clan clan, KingdomState state, float intensity, bool atWar)
        {
            Clan ruler = kingdom.RulingClan;
            if (ruler == null) return;
            ClanObedienceRecord rec = GetOrCreateRecord(state, clan);

            int rel = clan.GetRelationWithClan(ruler);
            // 与君主关系：友好 → 不忠衰减；敌对 → 累积
            float rate = -rel * 0.0006f;
            // 小家族易积怨
            if (clan.IsMinorFaction) rate += 0.010f;
            // Only tiers below 4 add to the rate: tier 2 adds 0.008 and tier 0 adds 0.016.
            rate += Math.Max(0, 4 - clan.Tier) * 0.004f;
            // 动员压力 = 基线 × 动员强度 × 成本倍率 × 文化不忠倍率 × 政体倍率
            float mobAccum = MobilizationDisloyaltyPerDay * intensity * CostScale
                * StrategicCultureFactory.Get(kingdom).DisloyaltyAccumulationRate
                * RoundtableEngine.GetGovernment(kingdom).DisloyaltyScale;
            // The war bonus ignores CostScale, culture and government. Mobilization pressure
            // therefore still applies at war when CostScale is 0, as long as intensity is
            // positive.
            if (atWar) mobAccum += 0.030f * intensity;
            // 戴罪立功：有忠诚信用者免动员压力
            if (WarMeritTracker.HasActiveLoyaltyCredit(clan)) mobAccum = 0f;
            rate += mobAccum;
            rate -= 0.010f; // 基线衰减
            // 国家精神匮乏时累积加速；消退不变
            if (rate > 0f) rate *= SpiritDisloyaltyFactor(state);

            float oldVal = rec.DisloyaltyScore;
            float newVal = Clamp(oldVal + rate, 0f, 10f);
            rec.DisloyaltyScore = newVal;

            float threshold = TreasonThreshold(state);
            // The warning fires only on the day the score crosses the threshold upward, not on
            // every day it stays above it.
            if (oldVal < threshold && newVal >= threshold)
            {
                rec.Violations.Add(ViolationEntry.Create("violation_disloyalty",newVal, new[] { ViolationEntry.Text(newVal.ToString("F1", CultureInfo.InvariantCulture)), ViolationEntry.Text(rel.ToString(CultureInfo.InvariantCulture)), ViolationEntry.Key(atWar ? "violation_at_war" : "violation_at_peace") }));
                RoundtableDiagnostics.Log($"[不忠] {kingdom.Name} 的 {clan.Name} 不忠值 {oldVal:F1} → 叛国预警");
                RoundtableEvents.RaiseTreasonDetected(kingdom, clan, newVal);
            }

            // 叛国：剥夺名下封地
            if (newVal >= DisloyaltyFiefThreshold)
            {
                ApplyTreasonConsequence(kingdom, state, clan, rec);
            }
        }

        /// <summary>叛国后果：名下首个封地归君主，随后不忠值回落并记一条违规记录。</summary>
        private static void ApplyTreasonConsequence(Kingdom kingdom, KingdomState state, Clan clan, ClanObedienceRecord rec)
        {
            if (state == null || clan == null || rec == null) return;
            // The record is checked again because callers may reach this method after the score
            // has changed.
            if (rec.DisloyaltyScore < DisloyaltyFiefThreshold) return;    // 双保险：已触阈值才收

            Clan ruler = kingdom?.RulingClan;
            if (ruler?.Leader == null || clan == ruler) return;   // 君主家族不处置

            // 取名下首个封地
            Town firstFief = clan.Fiefs != null && clan.Fiefs.Count > 0 ? clan.Fiefs[0] : null;
            Settlement targetSettlement = firstFief?.Settlement;
            if (targetSettlement == null) return;

            // 剥夺：封地转归君主
            try
            {
                ChangeOwnerOfSettlementAction.ApplyByDefault(ruler.Leader, targetSettlement);
            }
            catch (Exception ex)
            {
                RoundtableDiagnostics.Log($"[叛国] 剥夺封地失败（{targetSettlement.Name}）：{ex.Message}");
                // Because of this early return, a failed transfer leaves the score and the
                // violation list untouched.
                return;    // 转移失败：不扣减、不通告
            }

            // 处置后不忠值回落
            rec.DisloyaltyScore = Math.Max(0f, rec.DisloyaltyScore - ConfiscateRelief);
            rec.Violations.Add(ViolationEntry.Create("violation_confiscate",ConfiscateRelief, new[] { ViolationEntry.Text(targetSettlement.Name?.ToString()) }));

            RoundtableDiagnostics.Log($"[叛国] {kingdom.Name} 的 {clan.Name} 不忠过甚，" +
                                $"{ruler.Name} 剥夺其「{targetSettlement.Name}」收归王室");
            // 玩家家族 → 提示；AI 家族 → 只留日志
            if (clan == Clan.PlayerClan)
                RoundtableDiagnostics.Notify(Localizer.Get("notify_treason_confiscated",
                    targetSettlement.Name, kingdom.RulingClan.Name));
        }

        private static void UpdateClanImpulse(Kingdom kingdom, Clan clan, KingdomState state,
            float intensity, bool atWar, Kingdom enemy)
        {
            Clan ruler = kingdom.RulingClan;
            if (ruler == null) return;
            var rec = GetOrCreateRecord(state, clan);

            int rel = clan.GetRelationWithClan(ruler);
            int atWarCount = clan.FactionsAtWarWith?.Count ?? 0;   // 交战方数量
            // Example: intensity 1, relation 10 and two warring factions give 3 + 0.8 + 0.8 = 4.6.
            // A minor faction adds 0.8, for 5.4, which reaches the default threshold of 5.
            float impulse = intensity * 3.0f
                          + Math.Max(0, PrivateActionIntervalDays - rel) * 0.08f     // 关系差距促成冲动
                          + Math.Min(3, atWarCount) * 0.4f;                          // 交战方越多越紧张
            if (clan.IsMinorFaction) impulse += 0.8f;   // 小家族冲动更高
            // The impulse is recomputed from scratch each day and stored only for display or other
            // readers. It does not accumulate.
            rec.PersonalImpulseValue = impulse;

            // The cooldown is decremented before the check. After a trigger sets it to 20, it
            // reaches 0 on the 20th following day, so triggers are at least 20 days apart.
            if (rec.PrivateActionCooldown > 0) rec.PrivateActionCooldown--;

            if (impulse >= ImpulseThreshold && rec.PrivateActionCooldown <= 0)
            {
                TriggerPrivateAction(kingdom, clan, atWar, enemy);
                rec.PrivateActionCooldown = PrivateActionIntervalDays;
            }
        }

        // ---- 私自行动 ----

        /// <summary>冲动达阈值后，按局势生成「私自行动」并记账。
        /// 与目标敌国交战中：攻村 = 劫掠（外交敌意 +2）/ 攻城 = 围城；否则与本国另一家族结私盟并记入私盟记录。</summary>
        private static void TriggerPrivateAction(Kingdom kingdom, Clan clan, bool atWar, Kingdom enemy)
        {
            PrivateActionType type;
            object target;
            if (atWar && enemy != null)
            {
                // The target can be null when the enemy owns no settlements. In that case the type
                // falls to Siege, because null is not a Village.
                Settlement tgt = GetEnemySettlement(enemy, clan);   // 偏向宿敌的聚落
                target = tgt;
                type = tgt?.SettlementComponent is Village
                    ? PrivateActionType.Plunder : PrivateActionType.Siege;
            }
            else
            {
                // The partner is always the first non-ruling clan other than the actor in
                // kingdom.Clans. A new pact record is appended on every trigger, even for a pair
                // that already has one.
                Clan other = kingdom.Clans.FirstOrDefault(c => c != clan && c != kingdom.RulingClan);
                target = other;
                type = PrivateActionType.PrivatePact;
                // 记入私盟记录
                if (other != null)
                {
                    var kstate = RoundtableEngine.GetOrCreateState(kingdom);
                    (kstate.Pacts ??= new List<ClanPactRecord>()).Add(new ClanPactRecord
                    {
                        ClanAId = clan.StringId,
                        ClanBId = other.StringId,
                        StartDay = RoundtableEngine.CurrentDay,
                    });
                }
            }

            RoundtableDiagnostics.Log(
                $"[私人行为] {kingdom.Name} 的 {clan.Name} → {type}（目标 {TargetLabel(target)}）");

            // 劫掠村庄抬高外交敌意
            if (type == PrivateActionType.Plunder)
            {
                var state = RoundtableEngine.GetOrCreateState(kingdom);
                // A plunder adds 2 enmity, capped at 100.
                state.DiplomaticEnmity = Clamp(state.DiplomaticEnmity + 2f, 0f, 100f);
            }

            RoundtableEvents.RaisePrivateAction(clan, type, target);
        }

        /// <summary>取一个敌国聚落作私自行动目标：优先取其宿敌家族的聚落，否则取敌国任一聚落。
        /// attacker=null 时直接取敌国任一聚落。</summary>
        private static Settlement GetEnemySettlement(Kingdom enemy, Clan attacker = null)
        {
            if (enemy == null) return null;
            // The settlement list for an enemy is built on the first request and reused until it
            // is empty or one of its settlements has left that enemy (or belongs to an older game).
            if (!EnemySettlementCache.TryGetValue(enemy.StringId, out var list)
                || list.Count == 0 || list.Any(s => s.OwnerClan?.Kingdom != enemy))
            {
                // The list is rebuilt by scanning every settlement for one whose owning clan
                // belongs to the enemy. Villages and other settlement kinds are included along
                // with towns.
                list = Settlement.All.Where(s => s.OwnerClan?.Kingdom == enemy).ToList();
                EnemySettlementCache[enemy.StringId] = list;
            }
            if (attacker != null)
            {
                // A settlement owned by a clan that is a rival of the attacker is preferred.
                // Otherwise the first settlement in list order is returned.
                var rival = list.FirstOrDefault(s => s.OwnerClan != null
                                                      && RoundtableEngine.AreRivals(attacker, s.OwnerClan));
                if (rival != null) return rival;
            }
            return list.FirstOrDefault();
        }

        private static string TargetLabel(object target)
        {
            if (target is Settlement s) return s.Name?.ToString() ?? "未知聚落";
            if (target is Clan c) return c.Name?.ToString() ?? "未知家族";
            return target?.ToString() ?? "无";
        }

        /// <summary>Daily mobilization cost, applied only while the kingdom is <b>at war</b>:
        /// <list type="bullet">
        ///   <item>城镇 <c>Loyalty/Security/Prosperity</c> 下降（有下限）</item>
        ///   <item>各家族族长 <c>Hero.Gold</c> 扣减（按家族等级递增）</item>
        ///   <item>各家族影响力扣减（乘 InfluenceScale）</item>
        /// </list>
        /// CostScale = 0 关闭全部成本。</summary>
        private static void ApplyMobilizationCost(Kingdom kingdom, KingdomState state, float intensity, bool atWar)
        {
            if (intensity <= 0f) return;            // 未动员
            // Costs apply only while the kingdom is at war with some kingdom. An offensive plan
            // without a war costs nothing.
            if (!atWar) return;
            float scale = intensity * CostScale;     // 动员强度 × 成本倍率
            if (scale <= 0f) return;                // CostScale = 0 关闭

            // ① 城镇：民心、治安、繁荣下降
            if (kingdom.Fiefs != null)
            {
                foreach (var town in kingdom.Fiefs)
                {
                    if (town == null) continue;
                    try
                    {
                        // Each drain is the per-day constant times scale. At scale 1 a town loses
                        // 0.6 loyalty, 0.7 security and 60 prosperity, never going below the
                        // floors.
                        town.Loyalty = Math.Max(LoyaltyFloor, town.Loyalty - LoyaltyDrainPerDay * scale);
                        town.Security = Math.Max(SecurityFloor, town.Security - SecurityDrainPerDay * scale);
                        town.Prosperity = Math.Max(ProsperityFloor,
                            town.Prosperity - ProsperityDrainPerDay * scale);
                    }
                    catch { }
                }
            }

            // ② 族长金币扣减
            foreach (Clan kc in kingdom.Clans)
            {
                Hero leader = kc?.Leader;
                if (leader == null) continue;
                try
                {
                    // Example at scale 1: a tier-3 leader loses 60 + 40 × 3 = 180 gold. The value
                    // is truncated to an int, so a very small scale can produce 0, and nothing is
                    // charged.
                    int drain = (int)(GoldCostPerDayBase * scale + GoldCostPerTier * scale * kc.Tier);
                    if (drain > 0) leader.ChangeHeroGold(-drain);
                }
                catch { }
            }

            // ③ 每日影响力扣减
            if (InfluenceScale > 0f)
            {
                // Example: scale 1 and InfluenceScale 0.5 give 0.3 influence per clan per day.
                float drain = InfluenceDrainPerDayBase * scale * InfluenceScale;   // 基线 0.6 × 动员倍率 × InfluenceScale
                if (drain > 0f)
                    foreach (Clan clan in kingdom.Clans)
                    {
                        if (clan == null) continue;
                        try { ChangeClanInfluenceAction.Apply(clan, -drain); }
                        catch { }
                    }
            }
        }

        /// <summary>Human-readable daily mobilization cost line for the in-game HUD.
        /// 与 ApplyMobilizationCost 同缩放。UI-only（不改游戏状态）。</summary>
        public static string DescribeMobilizationCost(MobilizationLevel level)
        {
            float intensity = PatchHelpers.MobilizationIntensity(level);
            if (intensity <= 0f) return Localizer.Get("mobcost_none");
            float scale = intensity * CostScale;
            if (scale <= 0f) return Localizer.Get("mobcost_none_disabled");   // CostScale = 0
            // Only the base part of the gold cost is shown, without the per-tier amount that
            // ApplyMobilizationCost adds. The disloyalty figure likewise omits the culture,
            // government and war-time terms.
            int goldPerLeader = (int)(GoldCostPerDayBase * scale);            // 单家族日金
            float influencePerDay = InfluenceDrainPerDayBase * scale * InfluenceScale;    // 每日影响力扣减
            return Localizer.Get("mobcost_daily",
                LoyaltyDrainPerDay * scale, SecurityDrainPerDay * scale, ProsperityDrainPerDay * scale,
                goldPerLeader, influencePerDay, MobilizationDisloyaltyPerDay * scale);
        }

        /// <summary>每日推进国家疲态：
        /// —— <c>DiplomaticEnmity</c>（外交敌意）：每新增一个交战国 +0.5，按日自然衰减 0.1%；
        /// —— <c>WarFatigue</c>（战争疲态）：和平时回落，交战时按动员档位累积；
        /// —— <c>FiscalOverdraft</c>（财政透支）：高动员档位交战时累积；
        /// —— <c>PublicWeariness</c>（百姓厌战）：交战时按动员持续天数累积。</summary>
        private static void UpdateNationalFatigue(Kingdom kingdom, KingdomState state)
        {
            float scale = (Global.GlobalSettings<RoundtableSettings>.Instance?.NationalFatigueScale ?? 100) / 100f;   // 设置「国民反馈倍率」
            bool atWar = Kingdom.All.Any(k => k != kingdom && kingdom.IsAtWarWith(k));
            var res = state.CurrentResolution;
            var mob = res?.Level ?? MobilizationLevel.Build;
            // The count is taken only when the kingdom is at war, and is 0 otherwise, so a return
            // to peace resets the baseline.
            int wars = atWar ? Kingdom.All.Count(k => k != kingdom && kingdom.IsAtWarWith(k)) : 0;  // 交战国数快照
            // On the first day for a kingdom there is no cached count, so no gain is applied.
            // Example: going from 1 to 3 wars at scale 1 adds 1.0 enmity.
            if (WarCountCache.TryGetValue(kingdom.StringId, out int last) && wars > last)
            {
                // 新增交战 → 外交敌意上涨（每个交战国 +0.5）
                float gain = 0.5f * (wars - last) * scale;
                state.DiplomaticEnmity = Clamp(state.DiplomaticEnmity + gain, 0f, 100f);
                RoundtableDiagnostics.Log($"[国民度] {kingdom.Name} 新开战 → 外交敌意 +{gain:F1}（现 {state.DiplomaticEnmity:F1}）");
            }
            WarCountCache[kingdom.StringId] = wars;
            // 敌意自然衰减
            state.DiplomaticEnmity = Clamp(state.DiplomaticEnmity * 0.999f, 0f, 100f);
            if (!atWar)
            {
                // 和平：疲态回落
                state.WarFatigue = Clamp(state.WarFatigue - 0.5555556f, 0f, 100f);
                return;
            }
            // 交战：疲态基线累积，高动员档位额外累积
            state.WarFatigue = Clamp(state.WarFatigue + 0.022f * scale, 0f, 100f);
            // At war the base gain is 0.022 per day at scale 1. Expedition adds 0.011, for 0.033,
            // and GreatExpedition adds another 0.022 when it also passes this comparison.
            if (mob >= MobilizationLevel.Expedition)
                state.WarFatigue = Clamp(state.WarFatigue + 0.011f * scale, 0f, 100f);
            if (mob == MobilizationLevel.GreatExpedition)
                state.WarFatigue = Clamp(state.WarFatigue + 0.022f * scale, 0f, 100f);
            // 高动员档位：财政透支累积
            if (mob >= MobilizationLevel.Expedition)
            {
                state.FiscalOverdraft = Clamp(state.FiscalOverdraft + 0.005f * scale, 0f, 100f);
            }
            // 百姓厌战：按本次动员持续天数累积
            int activeDays = res?.StartDay > 0 ? Math.Max(0, RoundtableEngine.CurrentDay - res.StartDay) : 0;
            state.PublicWeariness = Clamp(state.PublicWeariness + 0.001f * activeDays / 30f
                                          * scale * SpiritDisloyaltyFactor(state), 0f, 100f);  // 精神匮乏时累积加速
        }

        /// <summary>每场自选重新开局时清空战事疲态缓存（否则上局的开战国数会误判为「新增交战 → 敌意飙升」）。</summary>
        public static void ResetFatigueCache()
        {
            // Only the war-count cache is cleared. The enemy settlement cache validates itself
            // when it is read.
            WarCountCache.Clear();
        }

        /// <summary>国家精神目标值（0–100）——Id/Ego/SuperEgo 按 0.3/0.3/0.4 基础权重加政体补正并归一；
        /// 精神 = LowSpiritThreshold + (加权指数 − LowSpiritThreshold) × SpiritSpreadFactor。</summary>
        private static float ComputeSpiritTarget(KingdomState state)
        {
            // 基础权重 0.3/0.3/0.4，政体补正
            GovernmentProfile profile = RoundtableEngine.GetGovernment(DraftGenerator.FindKingdom(state?.KingdomId));
            float idWeight = 0.3f + profile.IdBonus, egoWeight = 0.3f + profile.EgoBonus, superWeight = 0.4f + profile.SuperBonus;
            float sum = idWeight + egoWeight + superWeight;
            // If government bonuses drive the weight sum to zero or below, the default weights are
            // used instead of dividing by a non-positive sum.
            if (sum <= 0f) { idWeight = 0.3f; egoWeight = 0.3f; superWeight = 0.4f; sum = 1f; }
            idWeight /= sum; egoWeight /= sum; superWeight /= sum;
            float blended = state.IdIndex * idWeight + state.EgoIndex * egoWeight + state.SuperEgoIndex * superWeight;
            // Example: all three indices at 60 with no bonuses gives 50 + 10 × 2 = 70. All at 30
            // gives 10. The result is then clamped to 0–100.
            float spirit = LowSpiritThreshold + (blended - LowSpiritThreshold) * SpiritSpreadFactor;   // 轴 50：指数 ≥50 升、<50 缩
            return spirit < 0f ? 0f : (spirit > 100f ? 100f : spirit);
        }

        /// <summary>首次初始化国家精神：直接取目标值。已初始化时不做任何事。</summary>
        public static void EnsureNationalSpiritInitialized(KingdomState state)
        {
            if (state == null || state.NationalSpiritInitialized) return;
            state.NationalSpirit = ComputeSpiritTarget(state);
            state.NationalSpiritInitialized = true;
        }

        private static void UpdateNationalSpirit(Kingdom kingdom, KingdomState state)
        {
            // 滞后跟随目标（0.85×当前 + 0.15×目标）；变化超过 0.25 才发事件
            float target = ComputeSpiritTarget(state);
            float old = state.NationalSpirit;
            // Example: current 40 and target 60 give 40 × 0.85 + 60 × 0.15 = 43. The change is 3,
            // which is above 0.25, so the event is raised.
            float next = state.NationalSpiritInitialized ? old * 0.85f + target * 0.15f : target;   // 未初始化时直接取目标值
            state.NationalSpirit = next;
            state.NationalSpiritInitialized = true;
            if (Math.Abs(next - old) > 0.25f)
                RoundtableEvents.RaiseNationalSpiritChanged(kingdom, old, next);
        }


        /// <summary>
        /// No NaN handling: NaN fails both comparisons and is returned unchanged.
        /// </summary>
        private static float Clamp(float v, float lo, float hi)
            => v < lo ? lo : (v > hi ? hi : v);
    }
}
