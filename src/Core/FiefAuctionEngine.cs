/*
 * Hands out towns and castles a kingdom captures. TakeDiff spots owner changes against the static
 * OwnerSnapshot. ScheduleFiefDistribution moves each fief to the ruling clan and opens a
 * FiefAuctionState in ActiveAuctions, and ReassertCrownOwnership pulls open fiefs back to the
 * crown. Each record gets a mode from the ruler's preference or the player: a free grant to the
 * first loyal merit clan, a sealed-bid auction that TickAuctionV2 steps by phase to the hammer, or
 * ruler-held until vassals claim or contest it. GrantFree and FinalizeAuction set Finalized and
 * run ApplyFiefAuctionConsequences, which adjusts disloyalty; TickLoanRepayments collects loan
 * instalments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Settlements;
using CalradiaRoundtable.Core.Settings;
using CalradiaRoundtable.Models;
using MCM.Abstractions.Base.Global;

namespace CalradiaRoundtable.Core
{
    /// <summary>
    /// 分封系统。
    ///   ① 先收归再分封 —— 战争胜利后，获胜方将城堡/城镇先收归王室名下，再召开分封圆桌。
    ///   ② 自主决策 —— 王室作为君主自主裁量：论功行赏、挂出拍卖或暂持；不忠越线者剔除。
    ///   ③ 分封后果 —— 战功前列未得地者、战功榜外的受封者记不忠。
    /// </summary>
    public static class FiefAuctionEngine
    {
        /// <summary>
        /// AuctionStartDay is set this many days after the capture, and PhaseOf returns Scheduled
        /// until then. A fief taken on day 10 reaches its round table on day 13.
        /// </summary>
        public const int AuctionDelayDays = 3;     // 圆桌召开提前量
        /// <summary>
        /// AuctionEndDay is stored from this value, but the five-day flow in PhaseOf counts
        /// V2AuctionDurationDays instead.
        /// </summary>
        public const int AuctionDurationDays = 3;  // 代理竞价：圆桌召开 → 落槌的天数
        /// <summary>
        /// Feeds EstimatePrice: a town's 1000 becomes 3000 and a castle's 600 becomes 1800.
        /// </summary>
        public const int BasePriceYears = 3;       // 评估价 = 据点意义 × 3 年
        // ---- 分封（暗标/贷款/不服后果）----
        public const float LoanInterestRate = 0.05f; // 军功贷款年利率
        public const int LoanTermDays = 168;          // 8 个季度（2 年）期限
        /// <summary>
        /// A loan pays one instalment each time this many days pass since its StartDay, so a
        /// 168-day term divides into 8 instalments.
        /// </summary>
        public const int SeasonDays = 21;
        public const int GameDaysPerYear = 84;        // 4 季 × 21 天

        /// <summary>
        /// WantsMoreLand returns false for a clan already holding this many fiefs. That keeps the
        /// clan out of contests and out of vassal claims.
        /// </summary>
        public const int MaxFiefsForBid = 5; // 已持有封地达上限者不参拍
        /// <summary>
        /// Subtracted from the top contributor's disloyalty in ApplyFiefAuctionConsequences on
        /// every award, whoever wins.
        /// </summary>
        private const float MeritTopRelief = 2f;  // 战功第一者的不忠减免
        /// <summary>
        /// An alternative to the relation test: a claimant whose influence reaches 1.2 times the
        /// ruling clan's is approved regardless of relation, for example 600 against a ruler's 500.
        /// </summary>
        private const float GrantInfluenceRatio = 1.2f; // 王室可拒赐除非申领者影响力是王室 ×1.2
        /// <summary>
        /// IsRequestOpen and ProcessVassalRequests wait this many days after GrantDecidedDay.
        /// Expedite moves GrantDecidedDay back by the same amount to open claims at once.
        /// </summary>
        private const int VassalRequestDelayDays = 10; // 保留据点一段时间后才允许封臣申领
        // ---- 全自动御前拍卖（5 天制）----
        public const int V2AuctionDurationDays = 5;   // 圆桌召开 → 定调落槌的天数
        private const int V2RevealDay = 2;            // 第2天公开出价
        private const int V2BackroomEndDay = 3;       // 第3天桌下讨价还价
        private const int V2PresentDay = 4;           // 第4天呈上
        /// <summary>
        /// With the opening offer this allows three offers in all. Against an 1800 asking price
        /// they run 900, 1350, then 2025.
        /// </summary>
        private const int MaxRaiseRounds = 2;         // 桌下最多提 2 轮价
        private const float RaiseStepRatio = 1.5f;    // 每轮加价倍率
        private const float BribeOpenRatio = 0.5f;    // 桌下开价 = 心理价位 ×50%
        private const float MaxBribeShareRatio = 0.8f; // 出手方动用身家上限
        private const int YieldRelation = 30;        // 关系≥30 可主动退出角逐
        /// <summary>
        /// Honourable clans, and rivals of the buyer, get 0, which means they cannot be bought out.
        /// A town valued at 3000 gives 1800 and a castle at 1800 gives 1080.
        /// </summary>
        private const float BuyoutPriceRatio = 0.6f;  // 非荣誉方收买价 = 评估价 × 60%
        /// <summary>
        /// StartContest adds 500 weight for the top contributor before this cut is applied.
        /// </summary>
        private const int MaxContestants = 5;         // 角逐者按权重取前 5 名

        /// <summary>
        /// Clears the capture baseline. The next TakeDiff only records owners again and reports no
        /// captures.
        /// </summary>
        public static void Reset()
        {
            OwnerSnapshot.Clear();
        }

        /// <summary>对比上次快照，检出刚易主且新主为王国的据点，并刷新快照。</summary>
        public static void TakeDiff(List<CaptureEvent> captures)
        {
            // Settlements with no map faction are left out of cur, so they also drop out of the
            // rebuilt snapshot.
            var cur = new Dictionary<string, Settlement>();
            foreach (var s in Settlement.All)
                if (s?.MapFaction != null)
                    cur[s.StringId] = s;

            foreach (var kv in cur)
            {
                string now = kv.Value.MapFaction.StringId;
                // A settlement missing from the previous snapshot is never reported, so the first
                // call after Reset only builds the baseline.
                if (!OwnerSnapshot.TryGetValue(kv.Key, out var was)) continue;
                if (was == now) continue;
                // A change to a map faction that is not a Kingdom is stored in the new snapshot
                // but not reported.
                if (!(kv.Value.MapFaction is Kingdom nk)) continue;
                captures.Add(new CaptureEvent
                {
                    Settlement = kv.Value,
                    NewOwner = nk,
                });
            }

            // The snapshot is rebuilt only after the comparison, so each change is reported once.
            // For an owner that went A → B, this call compares against A and the next call against
            // B.
            OwnerSnapshot.Clear();
            foreach (var kv in cur)
                OwnerSnapshot[kv.Key] = kv.Value.MapFaction.StringId;
        }

        /// <summary>
        /// TakeDiff appends one of these per detected change: the settlement and the kingdom that
        /// now holds its map faction.
        /// </summary>
        public struct CaptureEvent
        {
            public Settlement Settlement;
            public Kingdom NewOwner;
        }

        /// <summary>
        /// 易主后：先将据点收归王室名下，再排程分封圆桌（3 天后召开）。
        /// 这是战争胜利后分封的必经第一步——没有这一步，王室名下无地可分。
        /// </summary>
        public static void ScheduleFiefDistribution(Kingdom kingdom, KingdomState state, Settlement settlement)
        {
            if (kingdom == null || state == null || settlement == null) return;
            // Villages and any other settlement that is neither town nor castle are never
            // distributed.
            if (!settlement.IsTown && !settlement.IsCastle) return;
            if (state.ActiveAuctions == null)
                state.ActiveAuctions = new Dictionary<string, FiefAuctionState>();
            // An open record blocks rescheduling; a finalized one is overwritten by the new record
            // below.
            if (state.ActiveAuctions.TryGetValue(settlement.StringId, out var open) && !open.Finalized) return;

            var ruling = kingdom.RulingClan;
            // The fief moves only to the ruling clan's leader. If that throws, the record is still
            // created below, and ReassertCrownOwnership retries the move while the holder belongs
            // to this kingdom.
            if (ruling?.Leader != null && settlement.OwnerClan != ruling)
            {
                try
                {
                    ChangeOwnerOfSettlementAction.ApplyByDefault(ruling.Leader, settlement);
                }
                catch (Exception ex)
                {
                    RoundtableDiagnostics.Log($"[分封] 收归王室失败（{settlement.Name}）：{ex.Message}");
                }
            }

            int basePrice = EstimatePrice(settlement); // 当时即刻估价，玩家看见的就是这个数
            // RankByMerit is called here only to choose the log wording. RankContributors calls it
            // again and falls back to influence when it is empty.
            bool hasContributionData = WarMeritTracker.RankByMerit(kingdom, settlement).Count > 0;
            var ranked = RankContributors(kingdom, settlement);
            int day = RoundtableEngine.CurrentDay;

            // A capture on day 10 gives AuctionStartDay 13 and AuctionEndDay 16. GrantDecided
            // stays false, so the first tick from day 13 runs the Propose phase.
            state.ActiveAuctions[settlement.StringId] = new FiefAuctionState
            {
                SettlementId = settlement.StringId,
                SettlementName = settlement.Name.ToString(),
                BasePrice = basePrice,
                CurrentBid = 0,
                CurrentBidderClanId = null,
                GrantMode = FiefGrantMode.Undecided,
                AuctionStartDay = day + AuctionDelayDays,
                AuctionEndDay = day + AuctionDelayDays + AuctionDurationDays,
                TopContributorClanId = ranked.FirstOrDefault(),
                TopContributors = ranked,
            };
            RoundtableDiagnostics.Log($"[分封] {kingdom.Name} 攻下「{settlement.Name}」，先收归王室（{ClanName(ruling?.StringId)}），"
                + $"{AuctionDelayDays} 天后召开分封圆桌（评估价 {basePrice}，战功第一：{ClanName(ranked.FirstOrDefault())}，"
                + "依据：" + (hasContributionData ? "实战贡献" : "影响力·无战斗记录") + "）");
        }

        /// <summary>
        /// 未落定的分封据点若被原版裁决分给他人，拉回王室名下，听候分封圆桌处置。
        /// </summary>
        public static void ReassertCrownOwnership(Kingdom kingdom, KingdomState state)
        {
            if (kingdom?.RulingClan?.Leader == null || state?.ActiveAuctions == null) return;
            var crown = kingdom.RulingClan;
            // ToList takes a copy because records for fiefs lost to another realm are removed
            // during the loop.
            foreach (var auction in state.ActiveAuctions.Values.ToList())
            {
                if (auction == null || auction.Finalized) continue;
                var settlement = FindSettlement(auction.SettlementId);
                // Any holder of this kingdom other than the crown is reverted, while the record is
                // open, each time this runs. A fief another realm now holds is lost: its record is dropped.
                if (settlement == null || settlement.OwnerClan == crown) continue;
                if (settlement.OwnerClan?.Kingdom != kingdom) { state.ActiveAuctions.Remove(settlement.StringId); continue; }
                var heldBy = settlement.OwnerClan;
                try
                {
                    ChangeOwnerOfSettlementAction.ApplyByDefault(crown.Leader, settlement);
                    RoundtableDiagnostics.Log($"[分封] 「{settlement.Name}」被原版裁决分给 {ClanName(heldBy?.StringId)}，"
                        + $"已拉回王室（{crown.Name}）听候分封圆桌处置");
                }
                catch (Exception ex)
                {
                    RoundtableDiagnostics.Log($"[分封] 拉回王室失败（{settlement.Name}）：{ex.Message}");
                }
            }
        }

        /// <summary>
        /// The sign of the ruler's preference picks the mode: positive gives FreeGrant, negative
        /// KeepByRuler, zero Auction. The mode goes straight to ApplyGrantMode, so a free grant
        /// transfers the fief in this same call.
        /// </summary>
        public static void DecideGrantMode(Kingdom kingdom, KingdomState state, FiefAuctionState auction)
        {
            if (kingdom == null || state == null || auction == null) return;
            // A record already decided or finalized is left alone, so repeated ticks or Expedite
            // cannot switch its mode.
            if (auction.GrantDecided || auction.Finalized) return;

            int pref = RoundtableEngine.RulerGrantPreference(kingdom.RulingClan);
            var mode = pref > 0 ? FiefGrantMode.FreeGrant : pref < 0 ? FiefGrantMode.KeepByRuler : FiefGrantMode.Auction;
            ApplyGrantMode(kingdom, state, auction, mode, null);
        }

        /// <summary>御前会议裁定的拍卖入口：不再待定 3 天，直接挂出拍卖。</summary>
        public static void StartAuctionNow(Kingdom kingdom, KingdomState state, Settlement settlement)
        {
            if (kingdom == null || state == null || settlement == null) return;
            if (!settlement.IsTown && !settlement.IsCastle) return;
            if (state.ActiveAuctions == null)
                state.ActiveAuctions = new Dictionary<string, FiefAuctionState>();
            // Unlike ScheduleFiefDistribution, any existing record stops this call, even a
            // finalized one.
            if (state.ActiveAuctions.ContainsKey(settlement.StringId)) return;

            int basePrice = EstimatePrice(settlement);
            int day = RoundtableEngine.CurrentDay;
            var ranked = RankContributors(kingdom, settlement);
            // GrantDecidedDay and AuctionStartDay are both today, so PhaseOf reports Bidding today
            // and the hammer phase five days later.
            state.ActiveAuctions[settlement.StringId] = new FiefAuctionState
            {
                SettlementId = settlement.StringId,
                SettlementName = settlement.Name.ToString(),
                BasePrice = basePrice,
                CurrentBid = 0,
                CurrentBidderClanId = null,
                GrantMode = FiefGrantMode.Auction,
                GrantDecided = true,
                GrantDecidedDay = day,
                AuctionStartDay = day,
                AuctionEndDay = day + AuctionDurationDays,
                TopContributorClanId = ranked.FirstOrDefault(),
                TopContributors = ranked,
            };
            RoundtableDiagnostics.Log($"[分封] 御前会议裁定：「{settlement.Name}」挂出拍卖"
                + $"（评估价 {EstimatePrice(settlement)}），{AuctionDurationDays} 天后落槌");
        }

        /// <summary>君主/候选 的 代理拍板入口：直接授予（免费）。</summary>
        public static void GrantSettlementTo(Kingdom kingdom, KingdomState state, Settlement settlement,
            Clan target, string reason)
        {
            if (kingdom == null || state == null || settlement == null || target?.Leader == null) return;

            FiefAuctionState auction;
            if (state.ActiveAuctions == null)
                state.ActiveAuctions = new Dictionary<string, FiefAuctionState>();
            // A fief with no open record gets a FreeGrant record built on the spot, naming the
            // target as top contributor.
            if (!state.ActiveAuctions.TryGetValue(settlement.StringId, out auction))
            {
                auction = new FiefAuctionState
                {
                    SettlementId = settlement.StringId,
                    SettlementName = settlement.Name.ToString(),
                    BasePrice = EstimatePrice(settlement),
                    GrantMode = FiefGrantMode.FreeGrant,
                    GrantDecided = true,
                    GrantDecidedDay = RoundtableEngine.CurrentDay,
                    AuctionStartDay = RoundtableEngine.CurrentDay,
                    AuctionEndDay = RoundtableEngine.CurrentDay,
                    TopContributorClanId = target.StringId,
                };
            }

            // A target over the disloyalty line gets the crown's cheapest fief instead of this
            // one.
            if (StateManager.IsDisloyalToClaim(state, target))
            {
                GrantLowestFiefTo(kingdom, state, auction, target, reason);
                return;
            }

            GrantFree(kingdom, state, auction, target, reason);
            // GrantFree leaves Finalized false when the transfer throws or the target lacks a
            // leader, so only a completed grant removes the record.
            if (auction.Finalized)
                state.ActiveAuctions.Remove(settlement.StringId);
            else
                RoundtableDiagnostics.Log($"[分封] 「{settlement.Name}」本次未落定（易主失败），保留待下次重试");
        }

        /// <summary>
        /// Walks the merit list: the top contributor first, then TopContributors in rank order,
        /// with duplicates removed. Returns the first clan that has a leader, is not the ruling
        /// clan, still belongs to the kingdom and is under the disloyalty line. Returns null when
        /// no clan qualifies.
        /// </summary>
        private static Clan FirstLoyalCandidate(Kingdom kingdom, KingdomState state, FiefAuctionState auction)
        {
            if (auction == null) return null;
            var merit = new List<string>();
            if (!string.IsNullOrEmpty(auction.TopContributorClanId)) merit.Add(auction.TopContributorClanId);
            if (auction.TopContributors != null) merit.AddRange(auction.TopContributors);

            foreach (var id in merit.Distinct())
            {
                var clan = FindClan(id);
                if (clan?.Leader == null) continue;
                if (clan == kingdom?.RulingClan) continue; // 王室自身不受赏
                if (kingdom?.Clans != null && !kingdom.Clans.Contains(clan)) continue;
                if (StateManager.IsDisloyalToClaim(state, clan)) // 不忠越线
                {
                    RoundtableDiagnostics.Log($"[分封] {clan.Name} 不忠越线，论功行赏剔除，顺延下一位");
                    continue;
                }
                return clan;
            }
            return null;
        }

        /// <summary>
        /// 越线者论功行赏时改赐王室名下评估价最低值的据点（"封一块边角料"）。
        /// </summary>
        private static void GrantLowestFiefTo(Kingdom kingdom, KingdomState state, FiefAuctionState auction,
            Clan target, string reason)
        {
            var ruling = kingdom?.RulingClan;
            if (ruling?.Fiefs == null || target?.Leader == null) return;
            // EstimatePrice only tells towns from castles, so any castle ranks below every town.
            // Among equal prices OrderBy keeps the ruling clan's Fiefs order, so the first castle
            // listed wins.
            var lowest = ruling.Fiefs
                .Select(f => f?.Settlement)
                .Where(s => s != null && (s.IsTown || s.IsCastle))
                .OrderBy(s => EstimatePrice(s))
                .FirstOrDefault();
            // With no town or castle left under the crown, nothing is granted and the original
            // record keeps its mode.
            if (lowest == null)
            {
                RoundtableDiagnostics.Log($"[分封] {target.Name} 不忠越线，且王室名下已无地可赐——本次不予分封");
                if (target == Clan.PlayerClan) RoundtableDiagnostics.Notify(Localizer.Get("fief_notify_grant_no_land_disloyal", ruling.Name));
                return;
            }

            var origSettlement = auction != null ? FindSettlement(auction.SettlementId) : null;
            // If the cheapest fief is the one under review, the normal free grant runs on the
            // original record.
            if (origSettlement != null && origSettlement == lowest)
            {
                // 巧合：原拍卖据点恰是王室名下评估价最低者，直接按原意封赐
                GrantFree(kingdom, state, auction, target, reason);
                if (auction.Finalized) state.ActiveAuctions?.Remove(lowest.StringId);
                return;
            }

            // The original record is dated today, so vassals can claim that fief once
            // VassalRequestDelayDays have passed.
            if (auction != null && origSettlement != null)
            {
                // 原据点改由 君主自领，不再出拍。
                auction.GrantMode = FiefGrantMode.KeepByRuler;
                auction.GrantDecided = true;
                auction.GrantDecidedDay = RoundtableEngine.CurrentDay;
            }

            if (state.ActiveAuctions == null)
                state.ActiveAuctions = new Dictionary<string, FiefAuctionState>();
            // An existing record for the cheapest fief is reused as it stands, whatever its mode.
            // Otherwise a same-day FreeGrant record is stored.
            if (!state.ActiveAuctions.TryGetValue(lowest.StringId, out var lowAuction))
            {
                lowAuction = new FiefAuctionState
                {
                    SettlementId = lowest.StringId,
                    SettlementName = lowest.Name.ToString(),
                    BasePrice = EstimatePrice(lowest),
                    GrantMode = FiefGrantMode.FreeGrant,
                    GrantDecided = true,
                    GrantDecidedDay = RoundtableEngine.CurrentDay,
                    AuctionStartDay = RoundtableEngine.CurrentDay,
                    AuctionEndDay = RoundtableEngine.CurrentDay,
                    TopContributorClanId = target.StringId,
                };
                state.ActiveAuctions[lowest.StringId] = lowAuction;
            }

            GrantFree(kingdom, state, lowAuction, target, reason);
            // Removed only on success; after a failed transfer the new record stays in
            // ActiveAuctions.
            if (lowAuction.Finalized)
                state.ActiveAuctions.Remove(lowest.StringId);

            // The original name comes from the live settlement when it still exists, otherwise
            // from the stored SettlementName.
            var origName = origSettlement?.Name.ToString() ?? auction?.SettlementName;
            RoundtableDiagnostics.Log(
                $"[分封] {target.Name} 不忠越线，本不得受封「{origName}」；"
                + $"君主恩赐改为王室评估价最低的「{lowest.Name}」（评估价 {EstimatePrice(lowest)}）");
            if (target == Clan.PlayerClan)
                RoundtableDiagnostics.Notify(Localizer.Get("fief_notify_grant_lowest_disloyal", ruling.Name, lowest.Name.ToString(), origName));
        }

        /// <summary>
        /// Records the chosen mode and today's date, then acts on it. The GrantDecidedDay set here
        /// is what PhaseOf and the vassal-claim wait count from.
        /// </summary>
        public static void ApplyGrantMode(Kingdom kingdom, KingdomState state, FiefAuctionState auction,
            FiefGrantMode mode, Clan grantTo = null)
        {
            if (auction == null) return;

            auction.GrantMode = mode;
            auction.GrantDecided = true;
            auction.GrantDecidedDay = RoundtableEngine.CurrentDay;

            switch (mode)
            {
                case FiefGrantMode.FreeGrant:
                {
                    // An explicit grantTo bypasses the merit list, but it is still checked for
                    // disloyalty on the next line.
                    var target = grantTo ?? FirstLoyalCandidate(kingdom, state, auction);
                    if (target?.Leader != null && StateManager.IsDisloyalToClaim(state, target))
                        GrantLowestFiefTo(kingdom, state, auction, target, Localizer.Get("grant_reason_merit"));
                    else if (target?.Leader == null)
                    {
                        // With no loyal merit clan, the fief falls back to the ruler.
                        auction.GrantMode = FiefGrantMode.KeepByRuler;
                        RoundtableDiagnostics.Log($"[分封] 「{auction.SettlementName}」论功行赏无合格受赏者（战功前列均不忠越线），改由王室暂持");
                    }
                    else GrantFree(kingdom, state, auction, target);
                    // 未能落定（如易主失败）：改由王室暂持，申领期后再裁决
                    if (!auction.Finalized) auction.GrantMode = FiefGrantMode.KeepByRuler;
                    break;
                }
                case FiefGrantMode.Auction:
                    // 3 天后落槌。
                    auction.AuctionEndDay = RoundtableEngine.CurrentDay + AuctionDurationDays;
                    RoundtableDiagnostics.Log($"[分封] 「{auction.SettlementName}」挂出拍卖（评估价 {auction.BasePrice}），"
                        + $"{AuctionDurationDays} 天后落槌");
                    break;
                // Nothing transfers. The fief stays with the crown until a claim, a contest or
                // Expedite resolves it.
                case FiefGrantMode.KeepByRuler:
                    // 君主暂持；等待期过后封臣可申领。
                    RoundtableDiagnostics.Log($"[分封] {kingdom?.Name} 的 {kingdom?.RulingClan?.Name} 留下「{auction.SettlementName}」，暂不分配");
                    break;
            }
        }

        /// <summary>
        /// Handles a player claim raised at the council. The influence cost is paid before the
        /// ruler's answer and is not refunded on rejection; only a disloyal player escapes the
        /// charge.
        /// </summary>
        public static bool TryPlayerClaim(Kingdom kingdom, KingdomState state, Settlement settlement, int influenceCost)
        {
            var player = Clan.PlayerClan;
            if (kingdom?.RulingClan?.Leader == null || state == null || settlement == null || player?.Leader == null)
                return false;

            if (StateManager.IsDisloyalToClaim(state, player))
            {
                float sc = StateManager.GetDisloyalty(state, player);
                RoundtableDiagnostics.Log($"[分封] 玩家于御前会议申领「{settlement.Name}」被拒：不忠 {sc:0.0}"
                    + $" ≥ {StateManager.DisloyaltyFiefThreshold:0.0}，已失申领资格（未扣影响力）");
                RoundtableDiagnostics.Notify(Localizer.Get("fief_notify_claim_blocked_disloyal", sc.ToString("0.0")));
                return false;
            }
            // Charges only as much as is held: a cost of 100 against 60 influence takes 60.
            if (influenceCost > 0)
            {
                // 玩家申领须支付影响力；不足时扣至 0
                try { ChangeClanInfluenceAction.Apply(player, -Math.Min((float)influenceCost, Math.Max(0f, player.Influence))); }
                catch { }
            }

            var ruler = kingdom.RulingClan;
            var relation = player.Leader.GetRelation(ruler.Leader);
            // The threshold depends on the ruler's grant preference through RequiredRelation: 20,
            // 40 or 60.
            int need = RequiredRelation(RoundtableEngine.RulerGrantPreference(ruler));
            // Either test passes the claim. Influence is compared after the cost above was paid,
            // so paying can drop the player below 1.2 × the ruler's influence.
            if (relation >= need || player.Influence >= ruler.Influence * GrantInfluenceRatio)
            {
                RoundtableDiagnostics.Log($"[分封] 玩家于御前会议申领「{settlement.Name}」获批"
                    + $"（与君主关系 {relation}，门槛 {need}）");
                // GrantSettlementTo repeats the disloyalty check and builds a record when none is
                // open.
                GrantSettlementTo(kingdom, state, settlement, player, Localizer.Get("grant_reason_approved_claim"));
                return true;
            }

            // A rejected claim adds 1 disloyalty, capped at 10 by AddDisloyalty.
            AddDisloyalty(state, player.StringId, 1f, "fief_reason_claim_rejected");
            RoundtableDiagnostics.Log($"[分封] 玩家于御前会议申领「{settlement.Name}」被驳回"
                + $"（与君主关系 {relation}，需 {need}）");
            RoundtableDiagnostics.Notify(Localizer.Get("fief_notify_claim_rejected", ruler.Name, settlement.Name, relation, need));
            return false;
        }

        // ================================================================
        // 分封 5 天拍卖
        // 封标(第0-1天) → 揭示(第2天) → 桌下(第3天) → 呈上(第4天) → 落槌(第5天)
        // ================================================================

        /// <summary>五日拍卖总开关（MCM 设置）。</summary>
        public static bool V2Enabled =>
            GlobalSettings<RoundtableSettings>.Instance?.FiefAuctionV2Enabled ?? false;
        /// <summary>玩家出价占家族财富的比例（默认 10%）。</summary>
        public static float BidWealthRatio =>
            (GlobalSettings<RoundtableSettings>.Instance?.FiefBidWealthPercent ?? 10) / 100f;
        /// <summary>玩家出价下限（第纳尔，默认 0 = 无下限）。</summary>
        public static int BidMinGold => GlobalSettings<RoundtableSettings>.Instance?.FiefBidMinGold ?? 0;

        /// <summary>按开标后经过的天数给出拍卖阶段：第 0-1 天封标，第 2 天揭示，第 3 天桌下，第 4 天呈上，第 5 天起落槌。</summary>
        public static FiefAuctionPhase PhaseOf(FiefAuctionState auction, int today)
        {
            // Before the start day nothing happens; a null record also reads as Scheduled.
            if (auction == null || today < auction.AuctionStartDay) return FiefAuctionPhase.Scheduled;
            if (!auction.GrantDecided) return FiefAuctionPhase.Propose; // 兼容旧档
            // Free-grant and ruler-held records stay in Propose, where TickAuctionV2 handles
            // claims and contests.
            if (auction.GrantMode != FiefGrantMode.Auction) return FiefAuctionPhase.Propose;
            // Example: a record decided on day 13 with start day 13 gives Bidding on days 13–14,
            // Reveal on 15, Backroom on 16 and Present on 17, then Decide from day 18. A record
            // decided after its start day counts from the decision day.
            int offset = Math.Max(0, today - Math.Max(auction.AuctionStartDay, auction.GrantDecidedDay));
            if (offset >= V2AuctionDurationDays) return FiefAuctionPhase.Decide;   // 第5天起落槌
            if (offset == V2PresentDay) return FiefAuctionPhase.Present;             // 第4天呈上
            if (offset == V2BackroomEndDay) return FiefAuctionPhase.Backroom;        // 第3天桌下
            if (offset == V2RevealDay) return FiefAuctionPhase.Reveal;               // 第2天揭示
            return FiefAuctionPhase.Bidding;                                         // 第0-1天封标
        }

        /// <summary>每日入口：按阶段分发。</summary>
        public static void TickAuctionV2(Kingdom kingdom, KingdomState state, FiefAuctionState auction, int today)
        {
            // Each phase step is guarded by a flag on the record (BiddingDone, RevealLogged,
            // BackroomDone). Repeat calls within a phase therefore do nothing further.
            if (kingdom == null || state == null || auction == null || auction.Finalized) return;

            switch (PhaseOf(auction, today))
            {
                case FiefAuctionPhase.Scheduled:
                    break;
                case FiefAuctionPhase.Propose:
                    // 未定档：君主是玩家则弹窗由玩家定档；否则按君主偏好定档。
                    if (!auction.GrantDecided)
                    {
                        // A player ruler is asked through UiPort instead of having the mode
                        // decided here.
                        if (RoundtableEngine.IsPlayerRuler(kingdom)) { UiPort.RequestFiefGrant(kingdom, state, auction); }
                        else { DecideGrantMode(kingdom, state, auction); } // AI 君主偏好定档
                        break;
                    }
                    // A ruler-held record moves to a contest only once the claim wait has passed
                    // and no claim has been handled.
                    if (auction.GrantMode == FiefGrantMode.KeepByRuler && !auction.RequestHandled && IsRequestOpen(auction))
                    {
                        // 君主为 NPC 且玩家可提议时，询问玩家一次；否则直接裁决角逐。
                        if (!RoundtableEngine.IsPlayerRuler(kingdom) && RoundtableEngine.IsPlayerProposer(kingdom) && !auction.PlayerRequestAsked)
                            UiPort.RequestFiefContest(kingdom, state, auction);
                        else
                            ResolveContest(kingdom, state, auction);
                    }
                    break;

                case FiefAuctionPhase.Bidding:
                    // 封标：AI 密封出价，并通知玩家
                    if (!auction.BiddingDone)
                    {
                        // BiddingDone is set after the AI bids, so a second tick during the
                        // Bidding days does not bid again.
                        AuctionAI.RunSealedBidding(kingdom, state, auction);
                        auction.BiddingDone = true;
                        if (!auction.PlayerNotified)
                            UiPort.NotifyFiefAuction(kingdom, state, auction);
                    }
                    break;

                case FiefAuctionPhase.Reveal:
                    // 第 2 天：公开出价。
                    if (!auction.RevealLogged)
                    {
                        RevealBids(auction);
                        auction.RevealLogged = true;
                    }
                    break;

                case FiefAuctionPhase.Backroom:
                    // 第 3 天：桌下讨价还价；玩家在场时弹窗。
                    if (!auction.BackroomDone)
                    {
                        // If the player holds an active bid and has not been asked, the backroom
                        // is left to the player's prompt. The Present phase settles it if it is
                        // still open a day later.
                        if (PlayerInAuctionV2(auction) && !auction.PlayerRequestAsked)
                            UiPort.RequestFiefBackroom(kingdom, state, auction);
                        else
                            ResolveBackroomV2(kingdom, state, auction);
                    }
                    break;

                case FiefAuctionPhase.Present:
                    // Makes sure the backroom runs before the hammer even if the player never
                    // answered.
                    if (!auction.BackroomDone)
                        ResolveBackroomV2(kingdom, state, auction);
                    break;

                default:
                    // Decide phase; FinalizeAuction ignores a record that is already finalized.
                    FinalizeAuction(kingdom, state, auction); // 第 5 天起落槌
                    break;
            }
        }

        /// <summary>
        /// 登记密封出价（不改写他人出价）；fromLoan 标记该出价是否以贷款支撑。
        /// </summary>
        public static bool PlaceSealedBid(FiefAuctionState auction, Clan clan, int amount, bool fromLoan)
        {
            // A clan bidding again replaces its own amount. CurrentBid only ever rises;
            // FinalizeAuction recomputes the winner from the contestants anyway.
            if (auction == null || clan == null || auction.Finalized || amount <= 0) return false;
            var c = EnsureContestant(auction, clan);
            c.BidAmount = amount;
            c.BidFromLoan = fromLoan;
            auction.BidHistory = auction.BidHistory ?? new List<FiefBidEntry>();
            auction.BidHistory.Add(new FiefBidEntry { ClanId = clan.StringId, BidAmount = amount });
            if (amount > auction.CurrentBid) { auction.CurrentBid = amount; auction.CurrentBidderClanId = clan.StringId; }
            return true;
        }

        /// <summary>
        /// Weight is the clan's influence when first seen and is not refreshed later. The buyout
        /// price is recomputed whenever it is still 0, so honourable clans are re-evaluated on each
        /// call.
        /// </summary>
        private static FiefContestant EnsureContestant(FiefAuctionState auction, Clan clan)
        {
            auction.Contestants = auction.Contestants ?? new List<FiefContestant>();
            var ex = auction.Contestants.FirstOrDefault(c => c.ClanId == clan.StringId);
            if (ex == null)
            {
                ex = new FiefContestant { ClanId = clan.StringId, Weight = clan.Influence, BuyoutPrice = BuyoutPriceOf(clan, auction) };
                auction.Contestants.Add(ex);
            }
            if (ex.BuyoutPrice <= 0) ex.BuyoutPrice = BuyoutPriceOf(clan, auction);
            return ex;
        }

        /// <summary>
        /// 揭示：日志公示所有有效出价（按出价从高到低）。
        /// </summary>
        public static void RevealBids(FiefAuctionState auction)
        {
            if (auction == null) return;
            // Only active contestants with a bid are shown, highest first.
            var withBid = (auction.Contestants ?? new List<FiefContestant>())
                .Where(c => !c.Withdrawn && c.BidAmount > 0).OrderByDescending(c => c.BidAmount).ToList();
            if (withBid.Count == 0)
            {
                RoundtableDiagnostics.Log($"[分封·开价] 「{auction.SettlementName}」评估价 {auction.BasePrice}：无人出价（本场将退回战功第一）");
                return;
            }
            var tags = withBid.Select(c =>
            {
                var name = FindClan(c.ClanId)?.Name?.ToString() ?? c.ClanId;
                // Sincerity is the bid over the valuation, so 3600 on a 3000 town shows 1.20.
                // Loan-backed bids are tagged.
                float sincerity = auction.BasePrice > 0 ? (float)c.BidAmount / auction.BasePrice : 0f;
                return $"{name} {c.BidAmount}（诚意 {sincerity:0.00}{(c.BidFromLoan ? "·贷款" : "")}）";
            });
            RoundtableDiagnostics.Log($"[分封·开价] 「{auction.SettlementName}」评估价 {auction.BasePrice}｜"
                + string.Join("｜", tags));
        }

        /// <summary>
        /// 加急：未定档则先定档；拍卖立即落槌；君主暂持则立即开放申领并裁决。
        /// </summary>
        public static void Expedite(Kingdom kingdom, KingdomState state, FiefAuctionState auction)
        {
            // Finalized records are ignored; an open FreeGrant record falls through every branch
            // unchanged.
            if (kingdom == null || state == null || auction == null || auction.Finalized) return;
            // An undecided record only gets its mode decided here; a second call is needed to act
            // on it.
            if (!auction.GrantDecided) { DecideGrantMode(kingdom, state, auction); return; }

            if (auction.GrantMode == FiefGrantMode.Auction)
            {
                // FinalizeAuction does not wait for any phase, so the sealed bids placed so far
                // decide the winner now.
                auction.AuctionEndDay = RoundtableEngine.CurrentDay; // 立即落槌
                FinalizeAuction(kingdom, state, auction);
                return;
            }
            if (auction.GrantMode == FiefGrantMode.KeepByRuler)
            {
                if (!IsRequestOpen(auction))
                    auction.GrantDecidedDay = RoundtableEngine.CurrentDay - VassalRequestDelayDays; // 立即开放申领
                if (!auction.RequestHandled) ResolveContest(kingdom, state, auction);
                return;
            }
        }

        /// <summary>把地过户给 target（免费分封），并结算分封后果。</summary>
        public static void GrantFree(Kingdom kingdom, KingdomState state, FiefAuctionState auction,
            Clan target, string reason = null)
        {
            // Finalized is set only after the ownership change succeeds. On an exception the
            // record stays open and no consequences apply, which callers read to retry or fall
            // back.
            if (auction == null || auction.Finalized) return;
            if (reason == null) reason = Localizer.Get("grant_reason_merit");

            var settlement = FindSettlement(auction.SettlementId);
            if (target?.Leader == null || settlement == null) return;

            try
            {
                ChangeOwnerOfSettlementAction.ApplyByDefault(target.Leader, settlement);
            }
            catch (Exception ex)
            {
                RoundtableDiagnostics.Log($"[分封] 易主失败（{settlement.Name} → {target.Name}）：{ex.Message}");
                return;
            }

            // CurrentBid 0 marks a free award, so no gold is charged on this path.
            auction.CurrentBid = 0;
            auction.CurrentBidderClanId = target.StringId;
            auction.Finalized = true;

            // Consequences run only for a completed transfer.
            ApplyFiefAuctionConsequences(kingdom, state, auction, target);
            RoundtableDiagnostics.Log($"[分封] 「{auction.SettlementName}」由 {kingdom?.RulingClan?.Name} 免费分给 {target.Name}"
                + $"（战功第一：{ClanName(auction.TopContributorClanId)}）");
            if (target == Clan.PlayerClan)
                RoundtableDiagnostics.Notify(Localizer.Get("fief_notify_granted_player",
                    kingdom?.RulingClan?.Name, auction.SettlementName, reason));
        }

        // ---------------- 封臣独立判断：有资格的人都可以申领 ----------------

        public static void ProcessVassalRequests(Kingdom kingdom, KingdomState state, FiefAuctionState auction)
        {
            if (kingdom?.RulingClan?.Leader == null || state == null || auction == null) return;
            if (auction.Finalized || auction.GrantMode != FiefGrantMode.KeepByRuler) return;
            // Waits VassalRequestDelayDays after the keep decision: a fief kept on day 20 can be
            // claimed from day 30.
            if (RoundtableEngine.CurrentDay - auction.GrantDecidedDay < VassalRequestDelayDays) return;

            var ruler = kingdom.RulingClan;
            // Any member clan other than the ruler that wants more land counts as a candidate.
            var candidates = kingdom.Clans.Where(c => c?.Leader != null && c != ruler && WantsMoreLand(c)).ToList();

            var eligible = candidates.Where(c => !StateManager.IsDisloyalToClaim(state, c)).ToList();
            if (eligible.Count == 0)
            {
                if (candidates.Count > 0)
                    RoundtableDiagnostics.Log($"[分封] 「{auction.SettlementName}」无人可申领："
                        + $"{candidates.Count} 家有意向者均已不忠越线");
                return;
            }

            // The top contributor goes first if eligible, otherwise the clan with the highest
            // influence. Only this one clan is judged per call.
            var claimant = eligible
                .OrderBy(c => c.StringId == auction.TopContributorClanId ? 0 : 1)
                .ThenByDescending(c => c.Influence)
                .FirstOrDefault();
            if (claimant == null) return;

            // Marked before the decision, so even a rejected claim counts as handled.
            // TickAuctionV2 and Expedite then skip ResolveContest.
            auction.RequestHandled = true;

            var relation = claimant.Leader.GetRelation(ruler.Leader);
            int need = RequiredRelation(RoundtableEngine.RulerGrantPreference(ruler));
            if (relation >= need || claimant.Influence >= ruler.Influence * GrantInfluenceRatio)
            {
                RoundtableDiagnostics.Log($"[分封] {claimant.Name} 申领「{auction.SettlementName}」获批"
                    + $"（与君主关系 {relation}，门槛 {need}）");
                GrantFree(kingdom, state, auction, claimant, Localizer.Get("grant_reason_approved_claim"));
            }
            else
            {
                // Rejection leaves the fief with the ruler and costs the claimant 1 disloyalty.
                AddDisloyalty(state, claimant.StringId, 1f, "fief_reason_claim_rejected");
                RoundtableDiagnostics.Log($"[分封] {claimant.Name} 申领「{auction.SettlementName}」被驳回"
                    + $"（与君主关系 {relation}，门槛 {need}）—— 君主暂不松手");
            }
        }

        // ================================================================
        // 角逐：封臣之间的让位、收买与最终授予
        // ================================================================

        /// <summary>荣誉型家族：不收钱让位。</summary>
        public static bool IsHonorable(Clan clan)
        {
            if (clan == null) return false;

            // First rule: the five-trait profile scored against HonorStanceTrait, honourable above
            // 0.2. A log line is written on every call.
            if (GlobalSettings<RoundtableSettings>.Instance?.TraitProfileEnabled ?? false)
            {
                var prof = RoundtableEngine.GetClanTraitProfile(clan);
                float score = DecisionModule.Score(prof.Spread(DraftGenerator.DecisionSpreadFactor), HonorStanceTrait);
                bool honorable = score > 0.2f;
                var legacy = RoundtableEngine.GetClanTraitWeights(clan);
                RoundtableDiagnostics.LogTraitProfileSwitchOnce();
                RoundtableDiagnostics.Log($"[决策·荣誉] {clan.Name}性格{prof} 契合={score:F4}"
                    + $" → 五维轨={(honorable ? "荣誉型" : "非荣誉型")}（三维轨={(legacy.Super > legacy.Ego ? "荣誉型" : "非荣誉型")}）");
                return honorable;
            }

            var w = RoundtableEngine.GetClanTraitWeights(clan);
            // Second rule: the index weights scored against HonorStance, honourable above 1/3,
            // also logged on every call.
            if (GlobalSettings<RoundtableSettings>.Instance?.DecisionModuleEnabled ?? false)
            {
                float score = DecisionModule.Score(w.Spread(DraftGenerator.DecisionSpreadFactor), HonorStance);
                bool honorable = score > 1f / 3f;
                RoundtableDiagnostics.LogDecisionModuleSwitchOnce();
                RoundtableDiagnostics.Log($"[决策·荣誉] {clan.Name}性格{w} 契合={score:F4}"
                    + $" → 新轨={(honorable ? "荣誉型" : "非荣誉型")}（旧轨={(w.Super > w.Ego ? "荣誉型" : "非荣誉型")}）");
                return honorable;
            }
            // With both settings off, a clan whose Super weight exceeds its Ego weight is
            // honourable; equal weights are not.
            return w.Super > w.Ego;
        }

        /// <summary>收买让位价：荣誉方为 0；与买方为敌时为 0；否则评估价 × BuyoutPriceRatio。</summary>
        public static int BuyoutPriceOf(Clan clan, FiefAuctionState auction, Clan buyer = null)
        {
            if (IsHonorable(clan)) return 0;
            // The buyer is optional. EnsureContestant and StartContest pass none, so rivalry only
            // lowers the price where a buyer is given, as in PlayerYieldOfferV2.
            if (buyer != null && RoundtableEngine.AreRivals(clan, buyer)) return 0; // 敌对家族间不收买
            return (int)((auction?.BasePrice ?? 0) * BuyoutPriceRatio);
        }

        /// <summary>
        /// 开始角逐：由想要更多封地的封臣组成名单（战功第一加权），按权重取前 MaxContestants 名。
        /// 已有出价时不重建名单。
        /// </summary>
        public static void StartContest(Kingdom kingdom, FiefAuctionState auction)
        {
            // Runs once per record through ContestStarted, and never when sealed bids exist, so it
            // cannot wipe an auction's bidders.
            if (kingdom?.RulingClan == null || auction == null || auction.ContestStarted) return;
            if (auction.Contestants != null && auction.Contestants.Any(c => c.BidAmount > 0)) return;
            auction.ContestStarted = true;

            auction.Contestants = auction.Contestants ?? new List<FiefContestant>();
            // Clears any earlier contestants before rebuilding the list.
            auction.Contestants.Clear();
            foreach (var clan in kingdom.Clans)
            {
                if (clan?.Leader == null || clan == kingdom.RulingClan || !WantsMoreLand(clan)) continue;
                // Weight is influence plus 500 for the top contributor: 100 influence becomes 600,
                // ahead of a clan with 550.
                auction.Contestants.Add(new FiefContestant
                {
                    ClanId = clan.StringId,
                    Weight = clan.Influence + (clan.StringId == auction.TopContributorClanId ? 500f : 0f),
                    BuyoutPrice = BuyoutPriceOf(clan, auction),
                });
            }
            // Sorted and cut to five; clans beyond that never enter the contest.
            auction.Contestants = auction.Contestants
                .OrderByDescending(c => c.Weight)
                .Take(MaxContestants)
                .ToList();
        }

        /// <summary>裁决角逐：其余角逐者与首位同派、交好或被收买时退出，随后授予最佳人选。</summary>
        public static void ResolveContest(Kingdom kingdom, KingdomState state, FiefAuctionState auction)
        {
            if (kingdom?.RulingClan == null || state == null || auction == null) return;
            if (auction.Finalized) return;
            StartContest(kingdom, auction);

            var player = Clan.PlayerClan;
            var ruler = kingdom.RulingClan;
            // Ranked by GrantRank, as GrantToBest ranks them, so the clan the others yield to is
            // the one the grant goes to.
            var contestants = auction.Contestants.Where(c => !c.Withdrawn)
                .OrderByDescending(c => GrantRank(c.Weight, FindClan(c.ClanId), ruler))
                .ToList();
            if (contestants.Count > 1)
            {
                // contestants[0] is the best-ranked active contestant.
                var topRank = FindClan(contestants[0].ClanId);
                // Each lower-ranked clan may yield to the leader: first for the same faction, then
                // for a relation of at least 30, then for a buyout. The player's own entry is
                // never withdrawn here.
                foreach (var participant in contestants.Skip(1).ToList())
                {
                    if (participant.ClanId == player?.StringId) continue; // 玩家不代裁
                    var candidate = FindClan(participant.ClanId);
                    if (candidate?.Leader == null) continue;
                    if (topRank?.Leader == null) continue;

                    var rel = candidate.Leader.GetRelation(topRank.Leader);
                    if (RoundtableEngine.SameFaction(state, candidate, topRank))
                    {
                        participant.Withdrawn = true;
                        participant.WithdrawReason = Localizer.Get("fief_withdraw_same_faction", topRank.Name);
                        RoundtableDiagnostics.Log($"[分封] {candidate.Name} 与 {topRank.Name} 同属一派，"
                            + $"主动退出「{auction.SettlementName}」角逐");
                        continue;
                    }
                    if (rel >= YieldRelation)
                    {
                        participant.Withdrawn = true;
                        participant.WithdrawReason = Localizer.Get("fief_withdraw_relation", topRank.Name, rel);
                        RoundtableDiagnostics.Log($"[分封] {candidate.Name} 与 {topRank.Name} 关系甚好（{rel}），"
                            + $"主动退出「{auction.SettlementName}」角逐");
                        continue;
                    }
                    // A buyout needs no rivalry, a price above 0, a leader who is not the player,
                    // and the leader's clan gold covering the price. With 1800 asked and 1500
                    // gold, no buyout happens.
                    if (!RoundtableEngine.AreRivals(candidate, topRank) && participant.BuyoutPrice > 0
                        && topRank != player && CanAfford(topRank, participant.BuyoutPrice)) // 玩家的钱不由 AI 代付
                    {
                        // The buyout transfers gold between the two leaders immediately, before
                        // GrantToBest picks the winner.
                        topRank.Leader.ChangeHeroGold(-participant.BuyoutPrice);
                        candidate.Leader.ChangeHeroGold(participant.BuyoutPrice);
                        participant.Withdrawn = true;
                        participant.WithdrawReason = Localizer.Get("fief_withdraw_buyout", topRank.Name, participant.BuyoutPrice);
                        RoundtableDiagnostics.Log($"[分封] {topRank.Name} 以 {participant.BuyoutPrice} 第纳尔收买 {candidate.Name}，"
                            + $"后者退出「{auction.SettlementName}」角逐");
                    }
                }
            }

            // Withdrawn clans are excluded from the grant that follows.
            GrantToBest(kingdom, state, auction);
        }

        /// <summary>
        /// True only while the player has an active contestant entry with a positive sealed bid.
        /// </summary>
        public static bool PlayerInAuctionV2(FiefAuctionState auction)
        {
            var player = Clan.PlayerClan;
            if (auction?.Contestants == null || player == null) return false;
            return auction.Contestants.Any(c => c.ClanId == player.StringId && !c.Withdrawn && c.BidAmount > 0);
        }

        /// <summary>桌下（第 3 天）：出价较低者可因同派、私盟、交好或收买而向出价较高者让位。只执行一次。</summary>
        public static void ResolveBackroomV2(Kingdom kingdom, KingdomState state, FiefAuctionState auction)
        {
            if (kingdom?.RulingClan == null || state == null || auction == null) return;
            if (auction.Finalized || auction.BackroomDone) return;
            auction.BackroomDone = true; // 无论是否出价/成行均只落一次

            var player = Clan.PlayerClan;
            // 出价从高到低。
            var ranked = (auction.Contestants ?? new List<FiefContestant>())
                .Where(c => !c.Withdrawn && c.BidAmount > 0).OrderByDescending(c => c.BidAmount).ToList();
            // With fewer than two active bids there is no one to yield to. The flag is already
            // set, so this day is not retried.
            if (ranked.Count < 2) return; // 单价即终领，无讨价还价环节

            // Each lower bidder, from the second highest down, tries every higher bidder in turn
            // and stops at the first deal. With A 3000, B 2500, C 2000: B tries A; C tries A, then
            // B unless B has withdrawn.
            for (int s = 1; s < ranked.Count; s++)
            {
                var seller = ranked[s];
                if (seller.Withdrawn) continue;
                var sellerClan = FindClan(seller.ClanId);
                if (sellerClan?.Leader == null) continue;
                if (sellerClan.StringId == player?.StringId) continue; // 玩家走 PlayerYieldOfferV2
                for (int b = 0; b < s; b++)
                {
                    var buyer = ranked[b];
                    if (buyer.Withdrawn) continue;
                    var buyerClan = FindClan(buyer.ClanId);
                    if (buyerClan?.Leader == null) continue;
                    if (buyerClan.StringId == player?.StringId) continue; // 玩家作为买家时不代为出价
                    if (TryYieldingV2(state, auction, buyer, buyerClan, seller, sellerClan)) break;
                }
            }
        }

        /// <summary>
        /// Tests run in order. Same faction and a private pact yield for free, and rivals never
        /// deal. An honourable seller with relation 30 or more yields for free. All others go to
        /// bribery, where a price of 0 fails.
        /// </summary>
        private static bool TryYieldingV2(KingdomState state, FiefAuctionState auction,
            FiefContestant buyer, Clan buyerClan, FiefContestant seller, Clan sellerClan)
        {
            if (RoundtableEngine.SameFaction(state, sellerClan, buyerClan))
                return WithdrawV2(auction, seller, sellerClan, Localizer.Get("fief_withdraw_same_faction", buyerClan.Name), $"与 {buyerClan.Name} 同属一派");

            if (RoundtableEngine.HasPact(state, sellerClan, buyerClan))
                return WithdrawV2(auction, seller, sellerClan, Localizer.Get("fief_withdraw_pact", buyerClan.Name), $"与 {buyerClan.Name} 有私盟");

            if (RoundtableEngine.AreRivals(sellerClan, buyerClan))
                return false;

            var relation = sellerClan.Leader.GetRelation(buyerClan.Leader);
            if (IsHonorable(sellerClan) && relation >= YieldRelation)
                return WithdrawV2(auction, seller, sellerClan, Localizer.Get("fief_withdraw_relation", buyerClan.Name, relation), $"与 {buyerClan.Name} 关系甚好（{relation}）");

            return TryBribeV2(auction, buyer, buyerClan, seller, sellerClan);
        }

        /// <summary>
        /// Always returns true, so the caller's loop stops at the first buyer that won the seller
        /// over.
        /// </summary>
        private static bool WithdrawV2(FiefAuctionState auction, FiefContestant c, Clan clan,
            string reason, string logWord)
        {
            c.Withdrawn = true;
            c.WithdrawReason = reason;
            RoundtableDiagnostics.Log($"[分封·桌下] {clan.Name} {logWord}，退出「{auction.SettlementName}」角逐");
            return true;
        }

        private static bool TryBribeV2(FiefAuctionState auction, FiefContestant buyer, Clan buyerClan,
            FiefContestant seller, Clan sellerClan)
        {
            // 心理价位 = BuyoutPrice（荣誉方恒为 0，不可收买）。
            int trueBuyout = seller.BuyoutPrice;
            if (trueBuyout <= 0) return false;

            int budget = BribeBudgetV2(buyerClan, buyer);
            if (budget <= 0) return false;

            // Example with a town asking 1800 and a 1600 budget: offers run 900, 1350, then 2025
            // capped to 1600. That is still short, so talks end. With a 3000 budget the third
            // offer of 2025 is paid in full.
            int bid = Math.Max(1, (int)(trueBuyout * BribeOpenRatio));
            for (int r = 0; r <= MaxRaiseRounds; r++)
            {
                if (r > 0) bid = Math.Max(1, (int)(bid * RaiseStepRatio));
                if (bid > budget) bid = budget; // 不超过可动用上限
                if (bid >= trueBuyout)
                {
                    // The buyer pays the whole offer, which may exceed the asking price, and still
                    // owes its own bid if it wins at the hammer.
                    buyerClan.Leader.ChangeHeroGold(-bid);
                    sellerClan.Leader.ChangeHeroGold(bid);
                    seller.Withdrawn = true;
                    seller.YieldOffer = bid;
                    seller.WithdrawReason = Localizer.Get("fief_withdraw_buyout", buyerClan.Name, bid);
                    RoundtableDiagnostics.Log($"[分封·桌下] {buyerClan.Name} 提价至 {bid} 第纳尔收买 {sellerClan.Name}"
                        + $"（提价 {r} 轮，可动用上限 {budget}），后者退出「{auction.SettlementName}」角逐");
                    return true;
                }
                RoundtableDiagnostics.Log($"[分封·桌下] {buyerClan.Name} 向 {sellerClan.Name} 出价 {bid}"
                    + $"（心理价位 {trueBuyout}，可动用上限 {budget}）被拒"
                    + (r < MaxRaiseRounds ? "——提价再试" : "——谈崩，不再提价"));
                // Once the budget cap is reached, further raises cannot help.
                if (bid >= budget) break;
            }
            return false;
        }

        /// <summary>买家可动用的收买金：扣除自身出价后身家的 MaxBribeShareRatio。</summary>
        public static int BribeBudgetV2(Clan clan, FiefContestant buyer)
        {
            // Gold minus the buyer's own bid, times 0.8, floored at 0. 5000 gold with a 3000 bid
            // leaves 1600; a bid above gold gives 0.
            if (clan == null) return 0;
            return (int)Math.Max(0, (clan.Gold - (buyer?.BidAmount ?? 0)) * MaxBribeShareRatio);
        }

        /// <summary>玩家出价较低时，出价更高者愿付的收买金；0 表示无人收买。</summary>
        public static int PlayerYieldOfferV2(FiefAuctionState auction)
        {
            // Runs the same offer ladder as TryBribeV2 but moves no gold. Returns the deal amount,
            // or 0 when the ladder fails.
            var player = Clan.PlayerClan;
            if (auction == null || player == null || player.Leader == null) return 0;
            var mine = auction.Contestants?.FirstOrDefault(c => c.ClanId == player.StringId);
            if (mine == null || mine.Withdrawn || mine.BidAmount <= 0) return 0;

            // Only the single highest active bidder above the player is considered as the buyer.
            var topBidder = (auction.Contestants ?? new List<FiefContestant>())
                .Where(c => !c.Withdrawn && c.BidAmount > mine.BidAmount).OrderByDescending(c => c.BidAmount)
                .FirstOrDefault();
            var buyerClan = topBidder != null ? FindClan(topBidder.ClanId) : null;
            if (buyerClan?.Leader == null) return 0;
            if (RoundtableEngine.AreRivals(player, buyerClan)) return 0; // 敌手不收买

            // The player's own honour decides the price through BuyoutPriceOf, so an honourable
            // player clan is never offered anything.
            int buyout = BuyoutPriceOf(player, auction, buyerClan);
            if (buyout <= 0) return 0;

            int budget = BribeBudgetV2(buyerClan, topBidder);
            if (budget <= 0) return 0;

            int bid = Math.Max(1, (int)(buyout * BribeOpenRatio));
            for (int r = 0; r <= MaxRaiseRounds; r++)
            {
                if (r > 0) bid = Math.Max(1, (int)(bid * RaiseStepRatio));
                if (bid > budget) bid = budget;
                if (bid >= buyout) return bid;
                if (bid >= budget) return 0;
            }
            return 0;
        }

        private static void GrantToBest(Kingdom kingdom, KingdomState state, FiefAuctionState auction)
        {
            var ruler = kingdom.RulingClan;
            // Withdrawn, leaderless and disloyal contestants are dropped; the rest are ranked by
            // weight plus twice their relation with the ruler.
            var best = (auction.Contestants ?? new List<FiefContestant>())
                .Where(c => !c.Withdrawn)
                .Select(c => new { Contestant = c, Clan = FindClan(c.ClanId) })
                .Where(x => x.Clan?.Leader != null && !StateManager.IsDisloyalToClaim(state, x.Clan)) // 不忠越线剔除
                .OrderByDescending(x => GrantRank(x.Contestant.Weight, x.Clan, ruler))
                .FirstOrDefault();

            Clan winner = best?.Clan;
            if (winner == null)
                winner = FirstLoyalCandidate(kingdom, state, auction); // 角逐者均越线则论功行赏

            // With no winner, the record stays unfinalized in its current mode.
            if (winner == null)
            {
                RoundtableDiagnostics.Log($"[分封] 「{auction.SettlementName}」无可受封者（角逐者均不忠越线），由王室暂持");
                return;
            }
            GrantFree(kingdom, state, auction, winner, Localizer.Get("grant_reason_contest_win"));
        }

        /// <summary>受封排位：权重 + 与君主关系 ×2。GrantToBest 与 ResolveContest 共用。</summary>
        private static float GrantRank(float weight, Clan clan, Clan ruler)
            => weight + (ruler?.Leader != null && clan?.Leader != null ? clan.Leader.GetRelation(ruler.Leader) * 2f : 0f);

        /// <summary>君主暂持且已过申领等待期时，封臣可申领。</summary>
        public static bool IsRequestOpen(FiefAuctionState auction)
        {
            // A ruler-held record decided on day 5 opens on day 15; Expedite opens it at once by
            // moving the date back.
            return auction != null
                && !auction.Finalized
                && auction.GrantMode == FiefGrantMode.KeepByRuler
                && RoundtableEngine.CurrentDay - auction.GrantDecidedDay >= VassalRequestDelayDays;
        }

        /// <summary>玩家申领所需的与君主关系门槛（用于界面展示）。</summary>
        public static int PlayerRequestRelationNeeded(Kingdom kingdom)
        {
            // Returns 0 when the kingdom has no ruler leader.
            var ruler = kingdom?.RulingClan;
            if (ruler?.Leader == null) return 0;
            return RequiredRelation(RoundtableEngine.RulerGrantPreference(ruler));
        }

        /// <summary>
        /// 处理玩家对君主暂持据点的申领：不忠越线者直接被拒；关系或影响力达标则获赐，否则记不忠。
        /// </summary>
        public static void ProcessPlayerRequest(Kingdom kingdom, KingdomState state, FiefAuctionState auction)
        {
            if (kingdom?.RulingClan?.Leader == null || state == null || auction == null) return;
            if (auction.Finalized || auction.GrantMode != FiefGrantMode.KeepByRuler) return;
            var player = Clan.PlayerClan;
            if (player?.Leader == null) return;

            // Both flags are set before any outcome. One answer closes this record's claim window
            // whether the claim is granted, refused or blocked.
            auction.RequestHandled = true;
            auction.PlayerRequestAsked = true; // 标记已询问玩家，避免再次弹窗

            if (StateManager.IsDisloyalToClaim(state, player))
            {
                float sc = StateManager.GetDisloyalty(state, player);
                RoundtableDiagnostics.Log($"[分封] 玩家申领「{auction.SettlementName}」被拒：不忠 {sc:0.0}"
                    + $" ≥ {StateManager.DisloyaltyFiefThreshold:0.0}，已失申领资格");
                RoundtableDiagnostics.Notify(Localizer.Get("fief_notify_claim_blocked_disloyal", sc.ToString("0.0")));
                return;
            }

            var ruler = kingdom.RulingClan;
            var relation = player.Leader.GetRelation(ruler.Leader);
            int need = RequiredRelation(RoundtableEngine.RulerGrantPreference(ruler));

            // Same test as vassal claims, with no influence cost on this path.
            if (relation >= need || player.Influence >= ruler.Influence * GrantInfluenceRatio)
            {
                RoundtableDiagnostics.Log($"[分封] 玩家申领「{auction.SettlementName}」获批（与君主关系 {relation}，门槛 {need}）");
                GrantFree(kingdom, state, auction, player, Localizer.Get("grant_reason_approved_claim"));
            }
            else
            {
                AddDisloyalty(state, player.StringId, 1f, "fief_reason_claim_rejected");
                RoundtableDiagnostics.Log($"[分封] 玩家申领「{auction.SettlementName}」被驳回（与君主关系 {relation}，门槛 {need}）");
                RoundtableDiagnostics.Notify(Localizer.Get("fief_notify_claim_rejected", ruler.Name, auction.SettlementName, relation, need));
            }
        }

        /// <summary>
        /// 申领所需关系门槛：偏好赐地的君主 20，中立 40，偏好暂持的君主 60。
        /// </summary>
        private static int RequiredRelation(int preference)
        {
            if (preference > 0) return 20;
            if (preference < 0) return 60;
            return 40;
        }

        private static bool WantsMoreLand(Clan clan)
        {
            // A null Fiefs list counts as zero fiefs.
            int ownedFiefs = clan.Fiefs != null ? clan.Fiefs.Count : 0;
            if (ownedFiefs >= MaxFiefsForBid) return false;

            if (GlobalSettings<RoundtableSettings>.Instance?.TraitProfileEnabled ?? false)
            {
                var prof = RoundtableEngine.GetClanTraitProfile(clan);
                // On the trait path, a score against LandHungerStance above 0.2 means the clan
                // wants land; a log line is written each time.
                float wantsProf = DecisionModule.Score(
                    prof.Spread(DraftGenerator.DecisionSpreadFactor),
                    LandHungerStance);
                bool wants = wantsProf > 0.2f;
                var legacy = RoundtableEngine.GetClanTraitWeights(clan);
                RoundtableDiagnostics.LogTraitProfileSwitchOnce();
                RoundtableDiagnostics.Log($"[决策·参拍] {clan.Name}性格{prof} 契合={wantsProf:F4}"
                    + $" → 五维轨={(wants ? "参拍" : "不参拍")}（三维轨={(legacy.Ego >= legacy.Super ? "参拍" : "不参拍")}）");
                return wants;
            }

            var w = RoundtableEngine.GetClanTraitWeights(clan);
            // Fallback: Ego at least Super, so a tie counts as wanting land.
            return w.Ego >= w.Super;
        }

        public static int EstimatePrice(Settlement settlement)
        {
            // Depends only on the settlement type: 3000 for a town, 1800 for a castle, 750 for
            // anything else.
            float baseValue = settlement.IsTown ? 1000f : (settlement.IsCastle ? 600f : 250f);
            return (int)(baseValue * BasePriceYears);
        }

        /// <summary>取战功排名；无实战记录时按影响力取前 5。</summary>
        public static List<string> RankContributors(Kingdom kingdom, Settlement settlement)
        {
            if (kingdom == null) return new List<string>();
            // A non-empty merit ranking is returned as is. The influence fallback may include the
            // ruling clan, which FirstLoyalCandidate and the consequence rules skip.
            var byContrib = WarMeritTracker.RankByMerit(kingdom, settlement);
            if (byContrib.Count > 0) return byContrib;

            return kingdom.Clans
                .Where(c => c?.Leader != null)
                .OrderByDescending(c => c.Influence)
                .Take(5)
                .Select(c => c.StringId)
                .ToList();
        }

        /// <summary>
        /// An amount equal to the clan's gold counts as affordable.
        /// </summary>
        public static bool CanAfford(Clan clan, int amount)
        {
            return clan != null && clan.Gold >= amount;
        }

        /// <summary>
        /// Ascending bids: each must top CurrentBid and be affordable at the time. No gold is held
        /// back when a bid is placed.
        /// </summary>
        public static bool PlaceBid(FiefAuctionState auction, Clan clan, int amount)
        {
            if (auction == null || clan == null || auction.Finalized) return false;
            // 须高于当前最高标。
            if (amount <= auction.CurrentBid) return false;
            // 标价须可支付；实际扣款在落槌时进行。
            if (!CanAfford(clan, amount)) return false;

            auction.CurrentBid = amount;
            auction.CurrentBidderClanId = clan.StringId;
            auction.BidHistory = auction.BidHistory ?? new List<FiefBidEntry>();
            auction.BidHistory.Add(new FiefBidEntry
            {
                ClanId = clan.StringId,
                BidAmount = amount,
            });
            return true;
        }

        /// <summary>
        /// 申领军功贷款：将贷款记入 ActiveLoans，立即发放 Gold，按 5% 年利率计息。
        /// </summary>
        public static bool ApplyFiefLoan(KingdomState state, Clan clan, FiefAuctionState auction, int loanAmount)
        {
            // The gold reaches the leader at once, and the debt exists only as this record.
            // TickLoanRepayments first asks for payment 21 days after StartDay.
            if (state == null || clan?.Leader == null || auction == null || loanAmount <= 0) return false;

            state.ActiveLoans = state.ActiveLoans ?? new List<FiefLoanRecord>();
            state.ActiveLoans.Add(new FiefLoanRecord
            {
                ClanId = clan.StringId,
                SettlementId = auction.SettlementId,
                LoanAmount = loanAmount,
                RepaidAmount = 0,
                StartDay = RoundtableEngine.CurrentDay,
                TermDays = LoanTermDays,
                InterestRate = LoanInterestRate,
            });

            clan.Leader.ChangeHeroGold(loanAmount);
            RoundtableDiagnostics.Log($"[分封] {clan.Name} 申请军功贷款 {loanAmount}（年利率 {LoanInterestRate:P0}）");
            return true;
        }

        /// <summary>
        /// 胜出结算：扣胜者 Gold + 易主（授封给胜出者）。
        /// </summary>
        public static void FinalizeAuction(Kingdom kingdom, KingdomState state, FiefAuctionState auction)
        {
            if (auction == null || auction.Finalized) return;

            // 密封竞价：已退出角逐者（让位、被收买）不得中标，由未退出者中出价最高者得。
            if (auction.Contestants != null && auction.Contestants.Any(c => c.BidAmount > 0))
            {
                // The winner is the highest active sealed bid. If every bidder has withdrawn, the
                // id becomes null and the top contributor gets the fief for free below.
                var top = auction.Contestants.Where(c => !c.Withdrawn && c.BidAmount > 0).OrderByDescending(c => c.BidAmount).FirstOrDefault();
                auction.CurrentBidderClanId = top?.ClanId;
                auction.CurrentBid = top?.BidAmount ?? 0;
            }

            // Without sealed bids, the CurrentBidderClanId left by PlaceBid is used.
            Clan winner = FindClan(auction.CurrentBidderClanId);
            if (winner == null) winner = FindClan(auction.TopContributorClanId);

            if (winner == null)
            {
                // An award with nobody to receive it is closed with no transfer and no
                // consequences.
                auction.Finalized = true;
                RoundtableDiagnostics.Log($"[分封] 「{auction.SettlementName}」无人可授，处置作废");
                return;
            }

            var settlement = FindSettlement(auction.SettlementId);
            if (settlement == null || winner.Leader == null)
            {
                auction.Finalized = true;
                RoundtableDiagnostics.Log($"[分封] 「{auction.SettlementName}」无处可授（据点或得主已失效），处置作废");
                return;
            }

            try
            {
                ChangeOwnerOfSettlementAction.ApplyByDefault(winner.Leader, settlement);
            }
            catch (Exception ex)
            {
                RoundtableDiagnostics.Log($"[分封] 易主失败（{settlement.Name} → {winner.Name}）：{ex.Message}"
                    + "；不扣款、不记后果，留待后续重试");
                // Returning without Finalized leaves the record open, so the next Decide-phase
                // tick tries again.
                return;
            }

            // Taken from the winner's leader only after the transfer. With the five-day auction
            // enabled, the same amount goes to the ruling clan's leader; otherwise it is paid to
            // no one here.
            if (auction.CurrentBid > 0)
                winner.Leader.ChangeHeroGold(-auction.CurrentBid); // 落槌时扣标款
            if (auction.CurrentBid > 0 && V2Enabled)
                kingdom?.RulingClan?.Leader?.ChangeHeroGold(auction.CurrentBid); // 五日拍卖：标款入君主私库
            auction.Finalized = true;

            ApplyFiefAuctionConsequences(kingdom, state, auction, winner);

            RoundtableDiagnostics.Log($"[分封] 「{auction.SettlementName}」由 {winner.Name} 以 {auction.CurrentBid} 第纳尔拍得"
                + $"（评估价 {auction.BasePrice}，战功第一：{ClanName(auction.TopContributorClanId)}）");
        }

        /// <summary>
        /// 分封后果：战功第一者减免不忠，若其未得地另记不忠 3；战功第二、三名未得地记不忠 1；
        /// 战功榜外的受封者（王室除外）记不忠 2。
        /// </summary>
        public static void ApplyFiefAuctionConsequences(Kingdom kingdom, KingdomState state,
            FiefAuctionState auction, Clan winner)
        {
            if (state == null || auction == null) return;
            string wid = winner?.StringId;
            string rid = kingdom?.RulingClan?.StringId;
            var contributors = auction.TopContributors ?? new List<string>();

            if (!string.IsNullOrEmpty(auction.TopContributorClanId))
            {
                // The relief of 2 applies on every award, including when the top contributor is
                // the winner.
                var topClan = FindClan(auction.TopContributorClanId);
                if (topClan != null)
                    StateManager.ReduceDisloyalty(state, topClan, MeritTopRelief, "violation_merit_top", auction.SettlementName);
            }

            // Example with merit list [A, B, C, D] and winner D, not the ruler: A is reduced by 2
            // then gains 3, B and C gain 1 each, and D gains nothing because it is listed. A
            // winner E outside the list gains 2.
            if (CountsAsResentment(state, auction.TopContributorClanId, wid, rid))
                AddDisloyalty(state, auction.TopContributorClanId, 3f, "fief_reason_top_contributor");

            // Only ranks two and three; rank four and below are not affected.
            foreach (var id in contributors.Skip(1).Take(2))
            {
                if (CountsAsResentment(state, id, wid, rid))
                    AddDisloyalty(state, id, 1f, "fief_reason_top_three");
            }

            if (!string.IsNullOrEmpty(wid) && !contributors.Contains(wid) && wid != rid)
                AddDisloyalty(state, wid, 2f, "fief_reason_non_participant");
        }

        /// <summary>未得地的战功者是否记怨：非受封者、非王室、且尚未不忠越线。</summary>
        private static bool CountsAsResentment(KingdomState state, string clanId, string winnerId, string rulingId)
        {
            // Clans already over the disloyalty line gain no more from awards.
            if (string.IsNullOrEmpty(clanId)) return false;
            if (clanId == winnerId || clanId == rulingId) return false;
            var c = FindClan(clanId);
            return c != null && !StateManager.IsDisloyalToClaim(state, c);
        }

        /// <summary>
        /// 加不忠分（上限 10），并在该派阀 ObedienceRecords 上记一笔违约记录。
        /// </summary>
        private static void AddDisloyalty(KingdomState state, string clanId, float amount, string reasonKey)
        {
            // Creates the clan's obedience record on first use.
            if (string.IsNullOrEmpty(clanId)) return;
            state.ObedienceRecords = state.ObedienceRecords ?? new List<ClanObedienceRecord>();
            var rec = state.ObedienceRecords.FirstOrDefault(r => r.ClanId == clanId);
            if (rec == null)
            {
                rec = new ClanObedienceRecord { ClanId = clanId };
                state.ObedienceRecords.Add(rec);
            }
            // Capped at 10: a score of 9.5 plus 1 becomes 10, but the violation entry still
            // records the full amount.
            rec.DisloyaltyScore = Math.Min(10f, rec.DisloyaltyScore + amount);
            rec.Violations.Add(ViolationEntry.Create(
                "violation_fief_grant", amount, new[] { ViolationEntry.Key(reasonKey) }));
        }

        /// <summary>
        /// 分期偿还——每日调用：
        /// 每满一季度（21 天）还一期本息（等额分期），付不起则 +1 不忠。
        /// </summary>
        public static void TickLoanRepayments(Kingdom kingdom, KingdomState state)
        {
            if (state?.ActiveLoans == null || state.ActiveLoans.Count == 0) return;

            var today = RoundtableEngine.CurrentDay;
            foreach (var loan in state.ActiveLoans.ToList())
            {
                // Example: 1000 for 168 days at 5% gives 8 periods and a total of 1100, so each
                // instalment is 1100 / 8 + 1 = 138. Seven payments make 966, and the eighth is
                // capped at the remaining 134.
                int periods = Math.Max(1, loan.TermDays / SeasonDays);
                int totalOwed = loan.LoanAmount + (int)Math.Ceiling(
                    loan.LoanAmount * loan.InterestRate * (loan.TermDays / (float)GameDaysPerYear));
                int stillOwed = totalOwed - loan.RepaidAmount;
                // Settled loans are removed before any date check.
                if (stillOwed <= 0) { state.ActiveLoans.Remove(loan); continue; }

                // 未满一季不还款
                if (today - loan.StartDay < SeasonDays) continue;

                var clan = FindClan(loan.ClanId);
                // A loan whose clan or leader is gone is dropped with no payment or penalty.
                if (clan?.Leader == null) { state.ActiveLoans.Remove(loan); continue; }

                int periodDue = Math.Min(stillOwed, totalOwed / periods + 1);
                if (clan.Gold >= periodDue)
                {
                    clan.Leader.ChangeHeroGold(-periodDue);
                    loan.RepaidAmount += periodDue;
                }
                else
                {
                    // A missed instalment is not added to the debt: the same amount comes due next
                    // window, and each miss adds 1 disloyalty.
                    AddDisloyalty(state, loan.ClanId, 1f, "fief_reason_loan_overdue");
                }

                // The window restarts from today whether or not the instalment was paid, so
                // instalments fall every 21 days after the first.
                loan.StartDay = today; // 下一期窗口
                if (totalOwed - loan.RepaidAmount <= 0)
                {
                    state.ActiveLoans.Remove(loan);
                    RoundtableDiagnostics.Log($"[分封] {clan.Name} 已还清军功贷款（本金 {loan.LoanAmount} ＋ 利息 {totalOwed - loan.LoanAmount}）");
                }
            }
        }

        /// <summary>
        /// Linear search over every clan; a null or empty id returns null.
        /// </summary>
        private static Clan FindClan(string clanId)
        {
            if (string.IsNullOrEmpty(clanId)) return null;
            return Clan.All.FirstOrDefault(c => c.StringId == clanId);
        }

        /// <summary>
        /// Linear search over every settlement; a null or empty id returns null.
        /// </summary>
        private static Settlement FindSettlement(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            return Settlement.All.FirstOrDefault(s => s.StringId == id);
        }

        /// <summary>
        /// Unknown or missing ids are logged under a localized placeholder name.
        /// </summary>
        private static string ClanName(string clanId)
        {
            var c = FindClan(clanId);
            return c != null ? c.Name.ToString() : Localizer.Get("clan_name_unknown");
        }

        /// <summary>据点 → 上次记录的归属派阀。</summary>
        private static readonly Dictionary<string, string> OwnerSnapshot = new Dictionary<string, string>();

        // 性格立场：荣誉型（三维/五维）与求土型（五维）。
        private static readonly IndexWeights HonorStance = IndexWeights.Normalize(0.25f, 0.15f, 0.6f);
        /// <summary>
        /// Passed to DecisionModule.Score on IsHonorable's five-trait path, where a score above 0.2
        /// counts as honourable.
        /// </summary>
        private static readonly TraitProfile HonorStanceTrait = TraitProfile.Normalize(0.25f, 0.15f, 0.30f, 0.2f, 0.1f);
        /// <summary>
        /// Passed to DecisionModule.Score on WantsMoreLand's five-trait path, where a score above
        /// 0.2 means the clan wants more land.
        /// </summary>
        private static readonly TraitProfile LandHungerStance = TraitProfile.Normalize(0.15f, 0.40f, 0.15f, 0.15f, 0.15f);
    }
}
