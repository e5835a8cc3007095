using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Localization;
using CalradiaRoundtable.Models;
using CalradiaRoundtable.Core.Settings;

namespace CalradiaRoundtable.Core
{
    /// <summary>
    /// Vassal-defense mutual aid: when an own-kingdom vassal town/castle is threatened
    /// by an enemy army, its lord may ask the kingdom's capable vassals for
    /// reinforcement. NPC providers answer on relation (optionally shaded by temperament);
    /// a request to the player is queued. Militia contract and compensation are shared
    /// with the proactive reinforce path.
    /// 封臣守城协助：封臣城池受敌军威胁时，城主可请求本国具备能力的封臣驰援，
    /// NPC 按关系（可叠加性格契合）决议、玩家方入待办队列。计时/契约/补偿同主动协防。
    /// </summary>
    public static class DefenseRequestEngine
    {
        /// <summary>
        /// Measured in campaign map units against each army party's position.
        /// </summary>
        private const float ThreatRadius = 35f; // ≈ one day's ride / 约一日骑程
        /// <summary>Cooldown between repeat requests for the same settlement by the same provider / 同 (请求方·城·提供方) 请求的冷却天数。</summary>
        public const int DefenseCooldownDays = 7;
        /// <summary>
        /// One militia costs 10 gold or 1 influence, so 10 gold equals 1 influence.
        /// </summary>
        public const int DenarsPerMilitia = 10;
        public const int InfluencePerMilitia = 1;
        /// <summary>Town/castle/village need / 城/堡/村所需民兵。</summary>
        public const int TownMilitiaNeed = 300;
        public const int CastleMilitiaNeed = 200;
        public const int VillageMilitiaNeed = 80;
        /// <summary>Relation hit between provider and requester when a request is refused / 请求被驳回时双方的关系损失。</summary>
        private const int DenyRelationPenalty = 10;
        /// <summary>关系↔不忠挂钩比例 / relation↔disloyalty ratio。</summary>
        private const float RelationToDisloyaltyRatio = 0.05f;

        /// <summary>One provider lord counts as "bar met" when it clears ANY ONE line / 提供方「达标」门槛（任一即可）。</summary>
        private const int ProviderGoldBar = 20000;
        private const float ProviderInfluenceBar = 100f;
        private const int ProviderMilitiaBar = 400;

        /// <summary>Resolved requests are dropped after this many days / 已处理请求保留天数。</summary>
        private const int ResolvedKeepDays = 25;
        /// <summary>NPC approve line: relation ≥ -20 / 一律批准线。</summary>
        private const int BaseApproveRelation = -20;

        /// <summary>Approve-threshold shift per unit of affinity deviation / 契合偏差→关系门槛的换算系数。</summary>
        private const float RelationToleranceScale = 60f;

        /// <summary>Defense-willingness coefficient applied to the militia drawn by this request / 应召者出兵意愿系数的调节增益（中性=1）。</summary>
        private const float DefenseWillingnessGain = 1.8f;
        /// <summary>Defense-willingness clamp band / 「出兵意愿」的封顶保底（0.6~1.4）。</summary>
        private const float MinWillingness = 0.6f;
        private const float MaxWillingness = 1.4f;

        // ---- required militia by target / 所需守军 ----------------------------------------

        /// <summary>Militia a settlement needs: town 300 / castle 200 / + 80 per bound village.</summary>
        public static int RequiredMilitia(Settlement target)
        {
            if (target == null) return 0;
            // Villages add 80 each even when the base need is 0. A castle with 2 villages needs
            // 200 + 160 = 360.
            int baseNeed = target.IsTown ? TownMilitiaNeed : target.IsCastle ? CastleMilitiaNeed : 0;
            int villages = 0;
            // If reading the bound villages fails, the settlement is treated as having none.
            try { villages = target.BoundVillages?.Count ?? 0; } catch { }
            return baseNeed + villages * VillageMilitiaNeed;
        }

        // ---- detection ---------------------------------------------------------------------

        /// <summary>
        /// Scan own-kingdom ruled vassal settlements: if threatened by an enemy army within
        /// the threat radius, queue a request (one open per settlement),
        /// then service any open requests (NPC auto-resolve / player to queue).
        /// 扫本国封臣城池；受威胁则发一条请求，然后处理待办请求。
        /// </summary>
        public static void UpdateDefenseRequests(Kingdom kingdom, KingdomState state)
        {
            if (kingdom == null || state == null) return;
            state.DefenseRequests ??= new List<DefenseRequest>();
            int today = RoundtableEngine.CurrentDay;

            // prune old resolved ones / 清旧
            state.DefenseRequests.RemoveAll(r => r.Resolved && today - r.Day > ResolvedKeepDays);

            // detect / 发现
            foreach (var s in Settlement.All)
            {
                if (!IsOwnVassalSettlement(s, kingdom)) continue;
                if (!CanRequesterPay(s.OwnerClan)) continue; // 拉不出资费 → 不请求 / requester can't afford → no request
                // IsThreatened scans every mobile party, so it runs after the cheaper ownership
                // and payment checks.
                if (!IsThreatened(s, kingdom)) continue;
                // one open aid request per settlement / 每城至多一条在途的守城请求。
                if (state.DefenseRequests.Any(r => !r.Resolved && r.SettlementId == s.StringId)) continue;

                // Pick a provider for THIS settlement (skip the requester) / 挑选提供方（排除请求方）。
                var provider = PickProviderClan(kingdom, s.OwnerClan, s);
                // With no qualified provider, no request is made and no cooldown is stamped, so
                // the settlement is tried again on the next update.
                if (provider == null) continue;
                // 7-day cooldown per (requester, settlement, provider). 每 (请求方·城·提供方) 冷却 7 天。
                string requesterId = s.OwnerClan?.StringId;
                if (IsOnCooldown(state, requesterId, s.StringId, provider.StringId, today)) continue;
                // The cooldown is stamped when the request is created, not when it is resolved.
                // The same requester, settlement and provider cannot raise a new request for 7
                // days, even if this one closes on the next update.
                RecordCooldown(state, requesterId, s.StringId, provider.StringId, today);

                state.DefenseRequests.Add(new DefenseRequest
                {
                    RequestingClanId = s.OwnerClan?.StringId,
                    ProviderClanId = provider.StringId,
                    SettlementId = s.StringId,
                    Day = today,
                });
            }

            // service open requests / 处理待办
            foreach (var req in state.DefenseRequests.Where(r => !r.Resolved).ToList())
            {
                var settlement = FindSettlement(req.SettlementId);
                // A request closes once its settlement is gone or no enemy army is within the
                // radius. Closed requests stay in the list 25 days before pruning.
                if (settlement == null || !IsThreatened(settlement, kingdom)) { req.Resolved = true; continue; } // threat passed / 威胁解除

                // Provider reassignment only when the provider is gone / 提供方丢失时改派。
                var provider = FindClan(req.ProviderClanId);
                // Reassignment happens only when the provider clan can no longer be found. A
                // provider that still exists but has stopped qualifying keeps the request.
                if (provider == null)
                {
                    provider = PickProviderClan(kingdom, FindClan(req.RequestingClanId), settlement);
                    if (provider == null) { req.Resolved = true; continue; }
                    req.ProviderClanId = provider.StringId;
                }

                // A request to the player is not marked resolved here, so it is enqueued again on
                // every update while the threat lasts and no answer has come in.
                if (provider == Clan.PlayerClan)
                    UiPort.EnqueueDefenseRequest(kingdom, state, req);   // asked of the player / 请玩家定夺
                else
                    Resolve(kingdom, state, req, AutoApprove(kingdom, req));
            }
        }

        private static bool IsOwnVassalSettlement(Settlement s, Kingdom k)
        {
            // Only towns and castles whose map faction is this kingdom count. The ruling clan's
            // own holdings are excluded.
            if (s == null || (!s.IsTown && !s.IsCastle)) return false;
            if (s.MapFaction != k) return false;
            var owner = s.OwnerClan;
            return owner != null && owner.Kingdom == k && owner != k.RulingClan;
        }

        /// <summary>Any enemy lord's army within the threat radius / 威胁判定：敌军骑程圈带。</summary>
        private static bool IsThreatened(Settlement s, Kingdom k)
        {
            var pos = s.GetPosition2D;
            foreach (var p in MobileParty.All)
            {
                // Only hero-led lord parties that belong to an army count. Parties of non-kingdom
                // factions, or of kingdoms not at war with k, are ignored.
                if (p == null || !p.IsLordParty || p.LeaderHero == null || p.Army == null) continue;
                var f = p.MapFaction; if (f == null || f == k) continue;
                if (f is not Kingdom other || !k.IsAtWarWith(other)) continue;
                // This is straight-line map distance, not path length.
                if (pos.Distance(p.GetPosition2D) <= ThreatRadius) return true;
            }
            return false;
        }

        /// <summary>
        /// Localized nearest-enemy description for the defense notification and the controller
        /// card. / 最近敌情简述：敌王国 + 敌方领主 + 直线骑程。
        /// </summary>
        public static string ThreatText(Settlement s, Kingdom k)
        {
            if (s == null || k == null) return Localizer.Get("dr_threat_unknown");
            var pos = s.GetPosition2D;
            MobileParty nearest = null; float best = float.MaxValue;
            foreach (var p in MobileParty.All)
            {
                if (p == null || !p.IsLordParty || p.LeaderHero == null || p.Army == null) continue;
                var f = p.MapFaction; if (f == null || f == k) continue;
                if (f is not Kingdom other || !k.IsAtWarWith(other)) continue;
                float d = pos.Distance(p.GetPosition2D);
                // The filter matches IsThreatened, so a threatened settlement always yields a
                // named enemy here. The distance shown is the nearest one within the radius.
                if (d <= ThreatRadius && d < best) { best = d; nearest = p; }
            }
            if (nearest == null) return Localizer.Get("dr_no_enemy_army");
            string lord = nearest.LeaderHero?.Name?.ToString() ?? Localizer.Get("dr_some_lord");
            string realm = nearest.MapFaction?.Name?.ToString() ?? Localizer.Get("dr_enemy_realm");
            return Localizer.Get("dr_threat_desc", realm, lord, best);
        }

        /// <summary>Public threat test (used by UI before a manual relief call).
        /// 公开的威胁判定（UI 请求调兵前用）。</summary>
        public static bool IsSettlementThreatened(Settlement s, Kingdom k) => IsThreatened(s, k);

        // ---- affinity ----------------------------------------------------------------------

        /// <summary>Defense-stance affinity weights / 防御性心态契合权重。</summary>
        private static readonly IndexWeights DefenseStance = IndexWeights.Normalize(0.32f, 0.18f, 0.5f);

        /// <summary>五维轨防御性心态 profile / five-track defense-stance profile。</summary>
        private static readonly TraitProfile DefenseStanceTrait = TraitProfile.Normalize(0.32f, 0.18f, 0.25f, 0.15f, 0.1f);

        private static float DefenseAffinity(IndexWeights traits)
            => DecisionModule.Score(traits.Spread(DraftGenerator.DecisionSpreadFactor), DefenseStance);

        /// <summary>
        /// 提供方的五维轨协防契合分 / five-track defense affinity of the provider.
        /// </summary>
        private static float DefenseAffinityTrait(Clan provider)
            => DecisionModule.Score(
                   RoundtableEngine.GetClanTraitProfile(provider).Spread(DraftGenerator.DecisionSpreadFactor),
                   DefenseStanceTrait) * DecisionModule.TraitToSharedScale;

        private static float ClampWillingness(float scale)
        {
            if (scale < MinWillingness) return MinWillingness;
            if (scale > MaxWillingness) return MaxWillingness;
            return scale;
        }

        /// <summary>
        /// 应召者的「出兵意愿」系数（量域[0.6,1.4]，中性=1）/ relief-dispatch willingness scale,
        /// gated by the trait-profile / decision-module settings.
        /// 兵额 × 系数，仍以请求方付费能力截停。机制关闭=恒等（1）。
        /// </summary>
        private static float ReliefWillingnessScale(Clan provider)
        {
            if (provider == null) return 1.0f; // 无提供方：中性 / no provider → neutral
            // 五维轨优先；三维轨仅记日志对照。
            // Five-track first; the 3-track value is logged for comparison.
            if (MCM.Abstractions.Base.Global.GlobalSettings<RoundtableSettings>.Instance?.TraitProfileEnabled == true)
            {
                float aff5 = DefenseAffinityTrait(provider);
                // Willingness = 1 + (affinity − 1/3) × 1.8, clamped to [0.6, 1.4]. Affinity 1/3
                // gives exactly 1.0, and affinity 0.5 gives 1.30. Affinity 0 gives 0.4, which is
                // raised to 0.6, and affinity 1 gives 2.2, which is capped at 1.4.
                float aff = ClampWillingness(1f + (aff5 - DecisionModule.NeutralBase) * DefenseWillingnessGain);
                // The three-track value is computed only for the log line and does not affect the
                // result.
                float legacy = ClampWillingness(1f + (DefenseAffinity(RoundtableEngine.GetClanTraitWeights(provider))
                    - DecisionModule.NeutralBase) * DefenseWillingnessGain);
                RoundtableDiagnostics.LogTraitProfileSwitchOnce();
                RoundtableDiagnostics.Log(
                    $"[决策·协防·量] 提供方={provider.Name}性格{RoundtableEngine.GetClanTraitProfile(provider)}"
                    + $" 契合={aff5:F4} → 五维轨倍数={aff:F3}（三维轨倍数={legacy:F3}）");
                return aff;
            }
            // With both switches off, willingness stays 1 and the draw is not scaled.
            if (MCM.Abstractions.Base.Global.GlobalSettings<RoundtableSettings>.Instance?.DecisionModuleEnabled != true) return 1.0f;
            float aff3 = DefenseAffinity(RoundtableEngine.GetClanTraitWeights(provider));
            return ClampWillingness(1f + (aff3 - DecisionModule.NeutralBase) * DefenseWillingnessGain);
        }

        /// <summary>
        /// NPC auto-decision. Reject when the provider has no militia to spare or the
        /// requester cannot pay; otherwise approve when the requester's relation with the
        /// ruling clan reaches the threshold (-20, shifted by provider temperament when enabled).
        /// NPC 自动决议：无兵可给或付不起即拒；否则关系 ≥ 门槛即批准。
        /// </summary>
        private static bool AutoApprove(Kingdom kingdom, DefenseRequest req)
        {
            var requester = FindClan(req.RequestingClanId);
            if (requester == null) return false;
            // This is re-checked at decision time because the requester's purse may have changed
            // since the request was raised.
            if (!CanRequesterPay(requester)) return false;                              // 付不起 / can't pay
            var settlement = FindSettlement(req.SettlementId);
            var provider = FindClan(req.ProviderClanId);
            // A missing provider or settlement counts as having nothing to give, so the request is
            // rejected.
            if (ClanMilitiaAvailable(provider, settlement) <= 0) return false;          // nothing to give / 无兵可给
            // This is the requester's relation with the ruling clan, not with the provider. With
            // no ruling clan it counts as 0, which passes the plain −20 line.
            int relation = kingdom.RulingClan != null ? requester.GetRelationWithClan(kingdom.RulingClan) : 0;
            if (MCM.Abstractions.Base.Global.GlobalSettings<RoundtableSettings>.Instance?.TraitProfileEnabled == true && provider != null)
            {
                // 五维轨优先 / Five-track first.
                float aff5 = DefenseAffinityTrait(provider);
                // Threshold = −20 + (1/3 − affinity) × 60, with no clamp. Affinity 0.5 gives −30
                // (easier to pass), and affinity 0 gives 0. Affinity 1 gives −60.
                float thr5 = BaseApproveRelation + (DecisionModule.NeutralBase - aff5) * RelationToleranceScale;
                bool ok5 = relation >= thr5;
                RoundtableDiagnostics.LogTraitProfileSwitchOnce();
                RoundtableDiagnostics.Log(
                    $"[决策·协防] 提供方={provider.Name}性格{RoundtableEngine.GetClanTraitProfile(provider)}"
                    + $" 契合={aff5:F4} 门槛={thr5:F1} 关系={relation}"
                    + $" → 五维轨={(ok5 ? "批准" : "驳回")}（三维轨={(relation >= BaseApproveRelation ? "批准" : "驳回")}）");
                return ok5;
            }
            if (MCM.Abstractions.Base.Global.GlobalSettings<RoundtableSettings>.Instance?.DecisionModuleEnabled == true && provider != null)
            {
                var traits = RoundtableEngine.GetClanTraitWeights(provider);
                float aff = DefenseAffinity(traits);
                // higher affinity lowers the threshold / 契合=愿出兵=更易过线。
                float newThr = BaseApproveRelation + (DecisionModule.NeutralBase - aff) * RelationToleranceScale;
                bool ok = relation >= newThr;
                RoundtableDiagnostics.LogDecisionModuleSwitchOnce();
                RoundtableDiagnostics.Log($"[决策·协防] 提供方={provider.Name}性格{traits} 契合={aff:F4} 门槛={newThr:F1}" +
                    $" 关系={relation} → 新轨={(ok ? "批准" : "驳回")}（旧轨={(relation >= BaseApproveRelation ? "批准" : "驳回")}）");
                return ok;
            }
            // 一律批准线：关系 ≥ -20 批准。
            return relation >= BaseApproveRelation;
        }

        // ---- resolution --------------------------------------------------------------------

        /// <summary>
        /// Settle a request. Approve: draw militia from the provider (and other qualified
        /// providers, or the given source settlements) and debit compensation from the requester;
        /// requester disloyalty eases. Deny: provider-requester relation hit, plus disloyalty
        /// when help was possible.
        /// 解决请求（批准=调兵+报酬；驳回=关系损失，可出兵而拒则记不忠）。
        /// </summary>
        public static void Resolve(Kingdom kingdom, KingdomState state, DefenseRequest req, bool approve, List<string> sourceIds = null)
        {
            // Marking the request resolved before any side effect makes a second call a no-op,
            // even if a later step throws.
            if (req == null || req.Resolved) return;
            req.Resolved = true;

            var settlement = FindSettlement(req.SettlementId);
            var requester = FindClan(req.RequestingClanId);
            var provider = FindClan(req.ProviderClanId);
            string cityName = settlement?.Name?.ToString() ?? Localizer.Get("dr_fallback_settlement");
            string reqName = requester?.Name?.ToString() ?? Localizer.Get("dr_fallback_clan");
            string provName = provider?.Name?.ToString() ?? Localizer.Get("dr_fallback_provider");

            if (approve)
            {
                int totalSent = 0;
                int usedCities = 0;
                string cost = Localizer.Get("dr_cost_no_royal_militia");
                string willingnessNote = string.Empty;
                if (settlement != null)
                {
                    // Willingness is computed at decision time / 意愿在决策时计算。
                    bool fromPlayerRuler = sourceIds != null && sourceIds.Count > 0;
                    int requiredMilitia = RequiredMilitia(settlement);
                    int goldCap = AffordableMilitia(requester); // 请求方可负担的民兵上限 / requester's affordable militia
                    // Need is capped by affordability. A town with 3 villages needs 300 + 240 =
                    // 540. A requester with 2,000 gold and 50 influence can afford 200 + 50 = 250,
                    // so the target is 250.
                    int targetMilitia = Math.Min(requiredMilitia, goldCap);
                    if (targetMilitia > 0 && !fromPlayerRuler)
                    {
                        float willingness = ReliefWillingnessScale(provider);
                        // An exact 1.0 leaves the target and the note untouched.
                        if (willingness != 1.0f)
                        {
                            // Willingness is applied after the affordability cap and then capped
                            // again, so it can shrink the draw but never push it past what the
                            // requester can pay. The int cast truncates: 250 × 1.3 = 325, which
                            // drops back to 250.
                            targetMilitia = Math.Min((int)(targetMilitia * willingness), goldCap);
                            willingnessNote = $"意愿 ×{willingness:F2}，目标 {targetMilitia} 名；";
                        }
                    }
                    // The requester cannot pay for a single militia, so no contributor is drawn
                    // from and nothing is charged.
                    if (targetMilitia <= 0)
                    {
                        // Requester can't even pay a single militia — don't consume provider forces. / 付不起即不消耗兵力。
                        cost = Localizer.Get("dr_cost_requester_cannot_pay");
                    }
                    else
                    {
                        int remaining = targetMilitia;
                        var parts = new List<string>();
                        // The primary always goes first, even when it is null. A null entry draws
                        // 0 and is skipped before its name is used.
                        List<Clan> contributors = fromPlayerRuler
                            ? (provider == null ? new List<Clan>() : new List<Clan> { provider })
                            : BuildContributors(kingdom, requester, settlement, provider);
                        foreach (var c in contributors)
                        {
                            if (remaining <= 0) break;
                            int sent = fromPlayerRuler ? DrawFromSettlements(sourceIds, settlement, remaining, out int used)
                                                       : DrawMilitiaFromClan(c, settlement, remaining, out used);
                            if (sent <= 0) continue;
                            totalSent += sent; usedCities += used; remaining -= sent;
                            // Each contributor is paid separately for its own share, so one
                            // requester may be charged several times in one approval.
                            parts.Add(Localizer.Get("dr_part_line", c.Name, PayMixed(requester, c, sent)));
                            // In a ruler-directed draw the loop stops after the first line that
                            // sent anyone, even if the need is not filled.
                            if (fromPlayerRuler) break; // player / votes: draw all from this line only.
                        }
                        if (totalSent > 0)
                        {
                            // Sources lose militia inside the draw calls; the target receives the
                            // sum only once, after all contributors have drawn.
                            settlement.Militia += totalSent;
                            cost = parts.Count > 0 ? string.Join(Localizer.Get("dr_part_sep"), parts) : Localizer.Get("dr_cost_none_sent");
                        }
                    }
                }
                // Disloyalty eases on every approval, including when no militia arrived.
                AdjustDisloyalty(state, requester, -1.0f);
                RoundtableDiagnostics.Log($"[协防] {kingdom.Name}：应 {reqName} 之请驰援「{cityName}」，需求 {RequiredMilitia(settlement)} 名，" +
                    $"实到 {totalSent} 名（{willingnessNote}动用 {usedCities} 座城池，起于 {provName}）；请求方付出 {cost}");
                // The player hears about this only for their own kingdom, and only when they were
                // not the provider.
                if (provider != Clan.PlayerClan && kingdom == Clan.PlayerClan?.Kingdom)
                    RoundtableDiagnostics.Notify(Localizer.Get("dr_notify_reinforce", provName, totalSent, reqName, cityName, cost));
            }
            else
            {
                // Both sides always lose 10 relation. The 0.5 disloyalty is added only when the
                // provider had spare militia and the requester could afford at least one.
                bool okToDeny = ClanMilitiaAvailable(provider, settlement) > 0 && AffordableMilitia(requester) > 0;
                AdjustRelation(provider, requester, -DenyRelationPenalty);
                if (okToDeny) AdjustDisloyalty(state, requester, 0.5f); // could answer but refused / 本可批而拒
                RoundtableDiagnostics.Log($"[协防] {kingdom.Name}：{provName} 驳回 {reqName} 对「{cityName}」的协防请求"
                    + $"（关系 -{DenyRelationPenalty}" + (okToDeny ? $"；本可出兵却拒绝，不忠 +{0.5f:F1}" : "；无兵/对方付不起，不记不忠") + "）");
                if (provider == Clan.PlayerClan)
                    RoundtableDiagnostics.Notify(Localizer.Get("dr_notify_deny_player", reqName, cityName, DenyRelationPenalty));
            }
        }

        private static void AdjustRelation(Clan a, Clan b, int delta)
        {
            var ha = a?.Leader; var hb = b?.Leader;
            // Clans without a leader, or sharing the same leader, get no relation change.
            if (ha == null || hb == null || ha == hb) return;
            try { ChangeRelationAction.ApplyRelationChangeBetweenHeroes(ha, hb, delta, true); } catch { }
        }

        private static void AdjustDisloyalty(KingdomState state, Clan clan, float delta)
        {
            if (state == null || clan == null) return;
            state.ObedienceRecords ??= new List<ClanObedienceRecord>();
            var rec = state.ObedienceRecords.FirstOrDefault(r => r.ClanId == clan.StringId);
            if (rec == null) { rec = new ClanObedienceRecord { ClanId = clan.StringId }; state.ObedienceRecords.Add(rec); }
            // The score stays within [0, 10]: 9.8 + 0.5 gives 10, and 0.3 − 1 gives 0.
            rec.DisloyaltyScore = Math.Max(0f, Math.Min(10f, rec.DisloyaltyScore + delta));
        }

        // ---- player: proactive reinforce / 玩家主动驰援

        /// <summary>
        /// The player clan proactively reinforces a threatened own-kingdom settlement,
        /// drawing from its own towns/castles with the same militia contract and compensation
        /// as an on-command relief, without relation or disloyalty changes.
        /// 玩家主动调拨自有城池民兵驰援，报酬同协防契约，不涉关系与不忠。
        /// </summary>
        public static void ProactiveReinforce(Kingdom kingdom, KingdomState state, Settlement settlement)
        {
            if (kingdom == null || state == null || settlement == null) return;
            var lord = Clan.PlayerClan;
            int sources;
            // This asks for the full requirement with no affordability cap; the settlement owner
            // pays afterwards for whatever was sent.
            int sent = DrawMilitiaFromClan(lord, settlement, RequiredMilitia(settlement), out sources);
            if (sent > 0) settlement.Militia += sent;
            var owner = settlement.OwnerClan;
            // The player's own settlement, or one with no owner, costs nothing.
            string cost = owner != null && owner != lord ? PayMixed(owner, lord, sent) : Localizer.Get("dr_cost_own_land");
            RoundtableDiagnostics.Log($"[协防] {kingdom.Name} 主动为「{settlement.Name}」调拨守备"
                + $"（自 {sources} 座王室城池征调民兵 {sent} 名；{cost}）");
            RoundtableDiagnostics.Notify(Localizer.Get("dr_notify_proactive", settlement.Name, sources, sent, cost));
        }

        // ---- provider picking & drawing ----------------------------------------------------

        /// <summary>
        /// Draw up to `need` militia from towns/castles a clan owns (excluding the target),
        /// richest first. Returns the count drawn; `sources` gets the number of cities used.
        /// 从 provider 领主所有的城(除对象)征兵，富城优先；返回征得数。
        /// </summary>
        private static int DrawMilitiaFromClan(Clan provider, Settlement target, int need, out int sources)
        {
            sources = 0;
            if (provider == null || target == null || need <= 0) return 0;
            // Richest settlements are drained first. Any with less than 1 militia are left out,
            // and sources counts only the settlements actually drawn from.
            var candidates = Settlement.All
                .Where(s => s != null && (s.IsTown || s.IsCastle) && s.OwnerClan == provider && s != target && s.Militia >= 1f)
                .OrderByDescending(s => s.Militia)
                .ToList();
            if (candidates.Count == 0) return 0;

            int totalSent = 0;
            foreach (var s in candidates)
            {
                if (totalSent >= need) break;
                // Militia is a float and the take is truncated. A settlement holding 57.6 with 100
                // still needed gives 57 and keeps 0.6.
                int take = (int)Math.Min(s.Militia, need - totalSent);
                if (take <= 0) continue;
                s.Militia -= take;
                totalSent += take;
                sources++;
            }
            return totalSent;
        }

        /// <summary>混合支付（金钱优先→名声）报酬：1 兵 = 10 金 = 1 名声；金钱付给收款方领主。</summary>
        private static string PayMixed(Clan payer, Clan payee, int militia)
        {
            int debt = militia * DenarsPerMilitia;
            if (payer?.Leader == null || debt <= 0) return Localizer.Get("dr_pay_unpayable");
            int goldPart = Math.Min(debt, Math.Max(0, payer.Gold));
            // If the gold change throws, goldPart is reset to 0 and the whole debt falls to
            // influence.
            if (goldPart > 0) { try { payer.Leader.ChangeHeroGold(-goldPart); } catch { goldPart = 0; } }
            // This is the denar debt left unpaid by gold, converted at 10 denars per influence
            // with integer division. 1,200 debt with 700 gold leaves 500, which becomes 50
            // influence. A remainder of 495 becomes 49.
            int influencePart = (debt - goldPart) / DenarsPerMilitia;
            if (influencePart > 0) { try { ChangeClanInfluenceAction.Apply(payer, -Math.Min(influencePart, Math.Max(0f, payer.Influence))); } catch { } }
            // The payee receives only the gold portion; influence is deducted from the payer and
            // goes to no one.
            if (goldPart > 0 && payee?.Leader != null && payee != payer) { try { payee.Leader.ChangeHeroGold(goldPart); } catch { } }
            return Localizer.Get("dr_cost_pay_mixed", goldPart, influencePart);
        }

        /// <summary>Militia a clan can recruit from all towns/castles (excluding target) / 某领主自身可征的全城民兵总额。</summary>
        public static int ClanMilitiaAvailable(Clan provider, Settlement target)
        {
            if (provider == null) return 0;
            float total = 0f;
            foreach (var s in Settlement.All)
            {
                if (s == null || s == target) continue;
                if (!(s.IsTown || s.IsCastle)) continue;
                if (s.OwnerClan == provider) total += s.Militia;
            }
            // Fractional militia across settlements is summed first, then truncated once.
            return (int)total;
        }

        /// <summary>A living provider lord in the kingdom who has MET ANY ONE bar
        /// / 达标判定：富 or 高名 or 兵足（且自身城池未受威胁）。</summary>
        private static bool IsQualifiedProvider(Clan clan, Kingdom kingdom, Settlement target)
        {
            if (clan?.Leader == null || !clan.Leader.IsAlive) return false;
            if (kingdom != null && clan.Kingdom != kingdom) return false;
            if (clan.Gold >= ProviderGoldBar) return true;
            if (clan.Influence >= ProviderInfluenceBar) return true;
            // The militia bar counts only while none of the clan's own towns or castles is
            // threatened. The gold and influence bars qualify a clan regardless of threat.
            if (ClanMilitiaAvailable(clan, target) >= ProviderMilitiaBar && !HasThreatenedSettlement(clan)) return true;
            return false;
        }

        /// <summary>Assemble contributors: primary first + other qualified providers, militia desc. / 先主提供方 + 其余达标者（按兵力降序）。</summary>
        private static List<Clan> BuildContributors(Kingdom kingdom, Clan requester, Settlement target, Clan primary)
        {
            var list = new List<Clan>();
            list.Add(primary);
            list.AddRange(OtherProviders(kingdom, requester, target, primary));
            return list;
        }

        /// <summary>Draw militia from the given settlements in order, skipping the target. / 按给定城池依次征兵，跳过目标城。</summary>
        private static int DrawFromSettlements(List<string> sourceIds, Settlement target, int need, out int used)
        {
            used = 0;
            if (sourceIds == null || target == null || need <= 0) return 0;
            int totalSent = 0;
            foreach (var id in sourceIds)
            {
                if (totalSent >= need) break;
                var s = FindSettlement(id);
                // Draw order follows the order of sourceIds, and used counts only the settlements
                // that gave militia.
                if (s == null || s == target) continue; // skip target / 跳过目标城
                int take = (int)Math.Min(s.Militia, need - totalSent);
                if (take <= 0) continue;
                s.Militia -= take;
                totalSent += take;
                used++;
            }
            return totalSent;
        }

        /// <summary>Other qualified providers besides requester and the excluded primary, militia desc. / 除请求方及主提供方外其余达标者，按兵力降序。</summary>
        private static List<Clan> OtherProviders(Kingdom kingdom, Clan requester, Settlement target, Clan exclude)
        {
            var qualified = new List<Clan>();
            if (kingdom?.Clans == null) return qualified;
            foreach (Clan candidate in kingdom.Clans)
            {
                // The requester and the primary provider are excluded so that neither is drawn
                // twice nor drawn from for itself.
                if (candidate == null || candidate == requester || candidate == exclude) continue;
                if (!IsQualifiedProvider(candidate, kingdom, target)) continue;
                qualified.Add(candidate);
            }
            return qualified.OrderByDescending(c => ClanMilitiaAvailable(c, target)).ToList();
        }

        private static bool HasThreatenedSettlement(Clan clan)
        {
            if (clan?.Kingdom == null) return false;
            foreach (var s in Settlement.All)
                if (s != null && s.OwnerClan == clan && (s.IsTown || s.IsCastle) && IsThreatened(s, clan.Kingdom))
                    return true;
            return false;
        }

        private static Clan PickProviderClan(Kingdom kingdom, Clan requester, Settlement target)
        {
            if (kingdom?.Clans == null) return null;
            Clan best = null; int bestMilitia = 0;
            foreach (var c in kingdom.Clans)
            {
                if (c == null || c == requester) continue;
                if (!IsQualifiedProvider(c, kingdom, target)) continue;
                int militia = ClanMilitiaAvailable(c, target);
                // The comparison is strict and starts from zero, so a clan that qualifies only on
                // gold or influence but has no spare militia is never picked. On a tie the clan
                // earlier in kingdom.Clans wins.
                if (militia > bestMilitia) { bestMilitia = militia; best = c; }
            }
            return best;
        }

        /// <summary>请求方可负担的民兵上限 / affordable militia cap (10 gold or 1 influence per militia).</summary>
        public static int AffordableMilitia(Clan clan)
        {
            if (clan?.Leader == null) return 0;
            // Gold is integer-divided by 10 and influence counts one per militia; negative
            // balances count as zero. 2,005 gold and 12.7 influence give 200 + 12.7, which
            // truncates to 212. A clan without a leader can afford nothing.
            return (int)(Math.Max(0, clan.Gold) / DenarsPerMilitia + Math.Max(0f, clan.Influence) / InfluencePerMilitia);
        }

        /// <summary>
        /// One militia's worth is enough to ask: 10 gold or 1 influence. Unlike AffordableMilitia,
        /// this does not require a leader.
        /// </summary>
        private static bool CanRequesterPay(Clan clan)
            => clan != null && (clan.Gold >= DenarsPerMilitia || clan.Influence >= InfluencePerMilitia);

        // ---- cooldown (anti-spam, persisted in KingdomState.DefenseCooldowns) / 防刷冷却（落 KingdomState 持久化）

        private static string CooldownKey(string requesterId, string settlementId, string providerId)
            => requesterId + "|" + settlementId + "|" + providerId;

        /// <summary>(requester, settlement, provider) fired within DefenseCooldownDays? / 该组合在冷却期内是否已触发过。</summary>
        private static bool IsOnCooldown(KingdomState state, string requesterId, string settlementId, string providerId, int today)
        {
            // An empty settlement id is never on cooldown. A null requester id joins as empty
            // text, giving a key like "|s|p".
            if (state?.DefenseCooldowns == null || string.IsNullOrEmpty(settlementId)) return false;
            return state.DefenseCooldowns.TryGetValue(CooldownKey(requesterId, settlementId, providerId), out int last)
                   && today - last < DefenseCooldownDays;
        }

        private static void RecordCooldown(KingdomState state, string requesterId, string settlementId, string providerId, int today)
        {
            if (state == null || string.IsNullOrEmpty(settlementId)) return;
            state.DefenseCooldowns ??= new Dictionary<string, int>();
            state.DefenseCooldowns[CooldownKey(requesterId, settlementId, providerId)] = today;
        }

        private static Settlement FindSettlement(string id)
            => string.IsNullOrEmpty(id) ? null : Settlement.All.FirstOrDefault(s => s.StringId == id);

        private static Clan FindClan(string id)
            => string.IsNullOrEmpty(id) ? null : Clan.All.FirstOrDefault(c => c.StringId == id);

    }
}
