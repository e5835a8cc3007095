/*
 * Walks the player, as an inner-circle member of a kingdom, through deciding pending clan-founding
 * motions. It does this as a chain of single-choice dialogs, with one dialog shown per
 * ProcessPending call. Shared static fields carry the kingdom, the chosen motion, the action and a
 * stage number from one dialog to the next. Each confirm callback clears _showing and then either
 * advances _stage, so the next ProcessPending call shows the next step, or ends in DecideReject,
 * DecideApprove or Reset. Every dialog is built as M2ChoiceItem rows and shown through
 * M2ChoiceScreen when M2Ui.Enabled, otherwise through the game's multi-selection inquiry with the
 * same rows. Request must run first to set the kingdom, and every end path, cancel included, calls
 * Reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalradiaRoundtable.Core;
using CalradiaRoundtable.Models;
using CalradiaRoundtable.UI.Gauntlet;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Core.ImageIdentifiers;
using TaleWorlds.Localization;

namespace CalradiaRoundtable.UI
{
    /// <summary>
    /// 内环批准 UI：玩家是内环成员时，待批清单非空 → 下一帧弹选单。
    ///
    ///   动议选单 → 批准/驳回 → 有偿划出授权（若提出给地）→ 选封地 → 定案
    ///
    /// 安全网：
    ///   ① ProcessPending 用 try-catch 包住；
    ///   ② 弹窗如果出错，Reset 把状态清零。
    /// </summary>
    public static class ClanMotionUI
    {
        /// <summary>
        /// Kingdom whose motions are being decided; while it is null, ProcessPending does nothing.
        /// </summary>
        private static Kingdom _pending;
        /// <summary>
        /// Motion chosen at stage 0; later stages and both decision methods read it, and each of
        /// them resets the flow if it is null.
        /// </summary>
        private static ClanMotionRecord _motion;
        private static string _action;   // "approve" | "reject"
        private static int _stage;       // 0=选动议 / 1=批准还是驳回 / 2=是否有偿划出授权 / 3=选封地
        /// <summary>
        /// True from the moment ProcessPending opens a dialog until that dialog's callback or Reset
        /// clears it, so repeated ProcessPending calls don't stack dialogs.
        /// </summary>
        private static bool _showing;

        /// <summary>
        /// Queues the kingdom and restarts at the motion list. It leaves _showing alone, so a
        /// dialog that is already open keeps blocking ProcessPending until its own callback or
        /// cancel runs.
        /// </summary>
        public static void Request(Kingdom kingdom)
        {
            _pending = kingdom; _motion = null; _action = null; _stage = 0;
        }

        /// <summary>
        /// Shows the dialog for the current _stage and returns without waiting for the player. The
        /// next stage appears only on a later call, after a callback has changed _stage and cleared
        /// _showing.
        /// </summary>
        public static void ProcessPending()
        {
            if (_showing || _pending == null) return;
            // Set before any dialog code runs, so a call arriving while a dialog is up returns
            // early.
            _showing = true;
            try
            {
                // Any stage value other than 1, 2 or 3, including the 0 set by Request and Reset,
                // falls back to the motion list.
                switch (_stage)
                {
                    case 1: ShowActionPicker(_pending); break;
                    case 2: ShowSplitPicker(_pending); break;
                    case 3: ShowRulerFiefPicker(_pending); break;
                    default: ShowMotionPicker(_pending); break;
                }
            }
            catch (Exception ex)
            {
                // The exception type and message go to the diagnostics log. Reset then clears all
                // state, so the failing stage is not retried; a new Request starts again from the
                // motion list.
                RoundtableDiagnostics.LogError("[御前会议] 待批动议异常：" + ex.GetType().Name + ": " + ex.Message);
                Reset();
            }
        }

        /// <summary>
        /// Clears every shared field, _showing included, which ends the whole approval flow; it is
        /// used for cancel, invalid input and completion alike.
        /// </summary>
        private static void Reset()
        {
            _showing = false; _pending = null; _motion = null; _action = null; _stage = 0;
        }

        // ─────────────────────────────────────────────────────────────
        // ① 动议选单：这一轮要裁决哪几条
        // ─────────────────────────────────────────────────────────────
        private static void ShowMotionPicker(Kingdom kingdom)
        {
            // When no motion is pending for the kingdom, a notice replaces the dialog and the flow
            // ends.
            var pending = ClanMotionRegistry.PendingFor(kingdom);
            if (pending.Count == 0)
            {
                RoundtableDiagnostics.Notify(Localizer.Get("motion_none"));
                Reset();
                return;
            }

            // One row per pending motion, keyed by motion Id so the callback can look it up again.
            // The title is the source clan's name, or a localized unknown-clan text when the clan
            // no longer resolves. The hint carries the member count (0 when MemberIds is null) and
            // the proposal day.
            var items = pending.Select(m =>
            {
                var clan = ClanMotionRegistry.ResolveClan(m.SourceClanId);
                var clanName = clan?.Name?.ToString() ?? Localizer.Get("motion_unknown_clan");
                return new M2ChoiceItem(
                    m.Id,
                    clanName,
                    Localizer.Get("motion_row_hint", m.MemberIds?.Count ?? 0, m.ProposedDay),
                    true,
                    null,
                    DescribeMotion(m));
            }).ToList();

            // Both branches show the same rows and route the choice the same way; only the
            // presentation differs.
            if (M2Ui.Enabled)
            {
                M2ChoiceScreen.Request(new M2ChoiceRequest
                {
                    Title = Localizer.Get("motion_pick_title"),
                    HeadLine = Localizer.Get("motion_pick_head"),
                    SubLine = Localizer.Get("motion_pick_sub"),
                    FootNote = Localizer.Get("motion_pick_footnote"),
                    Items = items,
                    MultiSelect = false,
                    PrimaryLabel = Localizer.Get("motion_pick_confirm"),
                    CancelLabel = Localizer.Get("motion_pick_cancel"),
                    LogTag = "[御前会议]",
                    OnConfirm = ids =>
                    {
                        // Cleared first, so that whatever follows, a stage change or Reset, leaves
                        // ProcessPending free to run again.
                        _showing = false;
                        // The motion is fetched again by Id rather than taken from the list, and
                        // it is dropped if it is gone or no longer pending by the time the player
                        // confirms.
                        var m = ClanMotionRegistry.Find(ids?.Count > 0 ? ids[0] : null);
                        if (m == null || !m.IsPending) { Reset(); return; }
                        _motion = m; _stage = 1;
                    },
                    OnCancel = () => Reset(),
                });
            }
            else
            {
                // The vanilla inquiry gets only Id, Title, Enabled and Detail from each row; the
                // row's second text and its fifth constructor argument are not carried over.
                var elements = items.Select(it => new InquiryElement(
                    it.Id, it.Title, null, it.Enabled, it.Detail)).ToList();
                // Exit button shown, with minimum and maximum selection both 1, so exactly one
                // motion is picked; the negative callback resets just as cancel does.
                MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(
                    Localizer.Get("motion_pick_title"), Localizer.Get("motion_pick_head"),
                    elements, true, 1, 1,
                    Localizer.Get("motion_pick_confirm"), Localizer.Get("motion_pick_cancel"),
                    sel =>
                    {
                        _showing = false;
                        // Identifier holds the row Id as an object, so it is cast back to string;
                        // an empty selection passes null to Find, as in the M2 branch.
                        var m = ClanMotionRegistry.Find(sel?.Count > 0 ? sel[0].Identifier as string : null);
                        if (m == null || !m.IsPending) { Reset(); return; }
                        _motion = m; _stage = 1;
                    }, sel => Reset(), "", false), true, false);
            }
        }

        // ─────────────────────────────────────────────────────────────
        // ② 批准 / 驳回
        //   批准 → ③ 有没有偿划出授权 → ④ 选封地 → 执行建族
        //   驳回 → 动议作废（家族会议能再次立案）
        // ─────────────────────────────────────────────────────────────
        private static void ShowActionPicker(Kingdom kingdom)
        {
            // Reached only after a stage-0 callback stored _motion; a null motion means the state
            // was lost, so the flow ends.
            if (_motion == null) { Reset(); return; }

            var src = ClanMotionRegistry.ResolveClan(_motion.SourceClanId);
            var srcName = src?.Name?.ToString() ?? Localizer.Get("motion_unknown_clan");
            // hasOffer means the source clan proposed one of its own settlements; canAfford asks
            // the foundation engine whether the source clan can pay the gold support.
            bool hasOffer = !string.IsNullOrEmpty(_motion.OfferedSettlementId);
            bool canAfford = ClanFoundationEngine.SourceCanAffordSupport(src);
            // Approve is enabled when at least one route is open. With an offer but no gold it
            // still works through the land route; with neither, only reject remains.
            bool canApprove = hasOffer | canAfford;
            // The offered id is looked up among all settlements. If nothing matches, the raw id is
            // shown as the name, and an empty string is used when there is no offer.
            var offered = hasOffer
                ? Settlement.All.FirstOrDefault(s => s != null && s.StringId == _motion.OfferedSettlementId)
                : null;
            var offeredName = offered?.Name?.ToString() ?? _motion.OfferedSettlementId ?? "";

            // The approve row's detail follows the route priority: offered-fief text first, then
            // gold text, otherwise the cannot-afford text, which also fills the disabled slot. The
            // 50000 figure is a literal here and in every other picker and message, so changing it
            // means changing each occurrence.
            var items = new List<M2ChoiceItem>
            {
                new M2ChoiceItem(
                    "approve",
                    Localizer.Get("motion_approve"),
                    Localizer.Get("motion_approve_hint"),
                    canApprove,
                    canApprove ? null : Localizer.Get("motion_approve_poor", srcName, 50000),
                    hasOffer
                        ? Localizer.Get("motion_approve_detail_fief", srcName, offeredName, 50000)
                        : canAfford
                            ? Localizer.Get("motion_approve_detail_gold", srcName, 50000)
                            : Localizer.Get("motion_approve_poor", srcName, 50000)),
                new M2ChoiceItem(
                    "reject",
                    Localizer.Get("motion_reject"),
                    Localizer.Get("motion_reject_hint"),
                    true,
                    null,
                    Localizer.Get("motion_reject_detail")),
            };

            if (M2Ui.Enabled)
            {
                M2ChoiceScreen.Request(new M2ChoiceRequest
                {
                    Title = Localizer.Get("motion_action_title"),
                    HeadLine = DescribeMotion(_motion),
                    SubLine = Localizer.Get("motion_action_sub"),
                    FootNote = Localizer.Get("motion_action_footnote", 50000),
                    Items = items,
                    MultiSelect = false,
                    PrimaryLabel = Localizer.Get("motion_action_confirm"),
                    CancelLabel = Localizer.Get("motion_action_cancel"),
                    LogTag = "[御前会议]",
                    OnConfirm = ids =>
                    {
                        _showing = false;
                        var id = ids?.Count > 0 ? ids[0] : null;
                        // Approve goes to the route choice only when a settlement was offered.
                        // Without an offer the gold route is the only one, so the flow jumps to
                        // the ruler's fief list at stage 3. Reject decides at once, and anything
                        // else ends the flow.
                        if (id == "approve") { _action = "approve"; _stage = hasOffer ? 2 : 3; }
                        else if (id == "reject") DecideReject(kingdom);
                        else Reset();
                    },
                    OnCancel = () => Reset(),
                });
            }
            else
            {
                var elements = items.Select(it => new InquiryElement(
                    it.Id, it.Title, null, it.Enabled, it.Detail)).ToList();
                MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(
                    Localizer.Get("motion_action_title"), DescribeMotion(_motion),
                    elements, true, 1, 1,
                    Localizer.Get("motion_action_confirm"), Localizer.Get("motion_action_cancel"),
                    sel =>
                    {
                        _showing = false;
                        var id = sel?.Count > 0 ? sel[0].Identifier as string : null;
                        // Same routing as the M2 branch; hasOffer is the value captured when this
                        // dialog was built.
                        if (id == "approve") { _action = "approve"; _stage = hasOffer ? 2 : 3; }
                        else if (id == "reject") DecideReject(kingdom);
                        else Reset();
                    }, sel => Reset(), "", false), true, false);
            }
        }

        // ─────────────────────────────────────────────────────────────
        // ③ 有偿划出授权：钱轨 v. 地轨
        // ─────────────────────────────────────────────────────────────
        private static void ShowSplitPicker(Kingdom kingdom)
        {
            // Stage 2 is valid only after approve was chosen for a stored motion.
            if (_motion == null || _action != "approve") { Reset(); return; }

            // 如果这张动议没有给地，直接跳到钱轨。
            if (string.IsNullOrEmpty(_motion.OfferedSettlementId))
            {
                _stage = 3; return;
            }

            var src = ClanMotionRegistry.ResolveClan(_motion.SourceClanId);
            var srcName = src?.Name?.ToString() ?? Localizer.Get("motion_unknown_clan");
            var settlement = Settlement.All
                .FirstOrDefault(s => s != null && s.StringId == _motion.OfferedSettlementId);
            var settlementName = settlement?.Name?.ToString() ?? _motion.OfferedSettlementId;
            // Used only in displayed texts; nothing passes an amount on from here, since Found
            // receives only the costPaidInGold flag.
            int cost = 50000;
            // Gates the gold row: when the source clan can't pay, split_no is disabled and the
            // land route becomes the only way to approve.
            bool srcAffords = ClanFoundationEngine.SourceCanAffordSupport(src);

            var items = new List<M2ChoiceItem>
            {
                new M2ChoiceItem(
                    "split_yes",
                    Localizer.Get("motion_split_yes"),
                    Localizer.Get("motion_split_yes_hint"),
                    true,
                    null,
                    Localizer.Get("motion_split_yes_detail", srcName, settlementName)),
                new M2ChoiceItem(
                    "split_no",
                    Localizer.Get("motion_split_no"),
                    Localizer.Get("motion_split_no_hint"),
                    // ★ 钱不够可以用地；地不够可以用钱。
                    //   但两个都不行就只能驳回（驳回在 stage 1 始终可选）
                    srcAffords,
                    srcAffords ? null : Localizer.Get("motion_approve_poor", srcName, cost),
                    srcAffords
                        ? Localizer.Get("motion_split_no_detail", srcName, cost)
                        : Localizer.Get("motion_approve_poor", srcName, cost)),
            };

            if (M2Ui.Enabled)
            {
                M2ChoiceScreen.Request(new M2ChoiceRequest
                {
                    Title = Localizer.Get("motion_split_title"),
                    HeadLine = Localizer.Get("motion_split_head", settlementName, cost),
                    SubLine = Localizer.Get("motion_split_sub"),
                    FootNote = Localizer.Get("motion_split_footnote"),
                    Items = items,
                    MultiSelect = false,
                    PrimaryLabel = Localizer.Get("motion_split_confirm"),
                    CancelLabel = Localizer.Get("motion_action_cancel"),
                    LogTag = "[御前会议]",
                    OnConfirm = ids =>
                    {
                        _showing = false;
                        var id = ids?.Count > 0 ? ids[0] : null;
                        // Land route: approves at once with the offered settlement and
                        // costPaidInGold false, skipping the ruler's fief list, while split_no
                        // continues to stage 3 for the gold route.
                        if (id == "split_yes") DecideApprove(kingdom, _motion?.OfferedSettlementId, false);
                        else if (id == "split_no") _stage = 3;
                        else Reset();
                    },
                    OnCancel = () => Reset(),
                });
            }
            else
            {
                var elements = items.Select(it => new InquiryElement(
                    it.Id, it.Title, null, it.Enabled, it.Detail)).ToList();
                MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(
                    Localizer.Get("motion_split_title"),
                    Localizer.Get("motion_split_head", settlementName, cost),
                    elements, true, 1, 1,
                    Localizer.Get("motion_split_confirm"), Localizer.Get("motion_action_cancel"),
                    sel =>
                    {
                        _showing = false;
                        var id = sel?.Count > 0 ? sel[0].Identifier as string : null;
                        if (id == "split_yes") DecideApprove(kingdom, _motion?.OfferedSettlementId, false);
                        else if (id == "split_no") _stage = 3;
                        else Reset();
                    }, sel => Reset(), "", false), true, false);
            }
        }

        // ─────────────────────────────────────────────────────────────
        // ④ 执金决议：从君主名下挑封地
        // ─────────────────────────────────────────────────────────────
        // ★ 取主君名下的城镇 / 城堡列表走 FiefCouncilUI.CandidateSettlements——
        //   两个弹窗实现共用一份卷宗。
        private static void ShowRulerFiefPicker(Kingdom kingdom)
        {
            // Shared end point of the gold route, whether reached from stage 1 without an offer or
            // from split_no at stage 2.
            if (_motion == null || _action != "approve") { Reset(); return; }

            // Candidates come from FiefCouncilUI, so this list matches the fief council's. With no
            // candidates the gold route is impossible: the failure is logged with the motion Id,
            // the player is told, and the flow ends without Decide being called.
            var candidates = FiefCouncilUI.CandidateSettlements(kingdom);
            if (candidates.Count == 0)
            {
                RoundtableDiagnostics.LogError(
                    $"[御前会议] 立族动议 {_motion.Id} 无法批准：君主名下没有可划拨的城镇 / 城堡");
                RoundtableDiagnostics.Notify(Localizer.Get("motion_no_fief"));
                Reset(); return;
            }

            // Row Id is the settlement's StringId, which DecideApprove later resolves back to a
            // Settlement.
            var items = candidates.Select(s => new M2ChoiceItem(
                s.StringId, s.Name?.ToString() ?? "?",
                Localizer.Get("motion_fief_row_hint"), true, null,
                Localizer.Get("motion_fief_row_detail", s.Name?.ToString() ?? "?"))).ToList();
            int cost = 50000;

            if (M2Ui.Enabled)
            {
                M2ChoiceScreen.Request(new M2ChoiceRequest
                {
                    Title = Localizer.Get("motion_fief_title"),
                    HeadLine = Localizer.Get("motion_fief_head"),
                    SubLine = Localizer.Get("motion_fief_sub"),
                    FootNote = Localizer.Get("motion_fief_footnote", cost),
                    Items = items,
                    MultiSelect = false,
                    PrimaryLabel = Localizer.Get("motion_fief_confirm"),
                    CancelLabel = Localizer.Get("motion_action_cancel"),
                    LogTag = "[御前会议]",
                    OnConfirm = ids =>
                    {
                        _showing = false;
                        // costPaidInGold true marks the gold route; an empty selection passes
                        // null, which DecideApprove turns into a logged no-fief stop.
                        DecideApprove(kingdom, ids?.Count > 0 ? ids[0] : null, true);
                    },
                    OnCancel = () => Reset(),
                });
            }
            else
            {
                var elements = items.Select(it => new InquiryElement(
                    it.Id, it.Title, null, it.Enabled, it.Detail)).ToList();
                MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(
                    Localizer.Get("motion_fief_title"), Localizer.Get("motion_fief_head"),
                    elements, true, 1, 1,
                    Localizer.Get("motion_fief_confirm"), Localizer.Get("motion_action_cancel"),
                    sel =>
                    {
                        _showing = false;
                        DecideApprove(kingdom, sel?.Count > 0 ? sel[0].Identifier as string : null, true);
                    }, sel => Reset(), "", false), true, false);
            }
        }

        // ─────────────────────────────────────────────────────────────
        // 结果分支
        // ─────────────────────────────────────────────────────────────
        private static void DecideReject(Kingdom kingdom)
        {
            // Works on a local copy of the stored motion; the flow ends early when it is missing.
            var m = _motion;
            if (m == null) { Reset(); return; }

            // Campaign time truncated to whole days, e.g. 123.8 becomes 123; the same value goes
            // to the registry and to the log.
            int day = (int)CampaignTime.Now.ToDays;
            // Records the rejection with no settlement and no gold; the log below notes that the
            // motion is void and that the family council may propose it again.
            ClanMotionRegistry.Decide(m, false, null, day, false);

            var src = ClanMotionRegistry.ResolveClan(m.SourceClanId);
            RoundtableDiagnostics.LogError(
                $"[御前会议] 立族·审批 否决：动议 {m.Id}｜来源 {src?.Name}｜裁决日 {day}" +
                "｜动议作废（家族会议可再次提出）");
            RoundtableDiagnostics.Notify(
                Localizer.Get("motion_done_rejected", src?.Name?.ToString() ?? "?"));
            Reset();
        }

        /// <summary>
        /// Final step for both routes. settlementId is the offered settlement on the land route or
        /// the ruler's fief picked at stage 3 on the gold route, and costPaidInGold tells the
        /// registry and Found which route was taken.
        /// </summary>
        private static void DecideApprove(Kingdom kingdom, string settlementId, bool costPaidInGold)
        {
            var m = _motion;
            if (m == null) { Reset(); return; }

            // ★ 批准不能没有封地
            if (string.IsNullOrEmpty(settlementId))
            {
                // Returns before Decide is called, so no decision is recorded for the motion.
                RoundtableDiagnostics.LogError(
                    $"[御前会议] 立族动议 {m.Id} 未落定：没有指定封地");
                Reset(); return;
            }

            int day = (int)CampaignTime.Now.ToDays;

            // The decision is recorded before Found runs, and nothing in this method undoes it
            // when Found returns false or throws.
            ClanMotionRegistry.Decide(m, true, settlementId, day, costPaidInGold);

            var src = ClanMotionRegistry.ResolveClan(m.SourceClanId);
            // May be null when no settlement has this id; in that case it is passed to Found as
            // is, and the raw id is shown as the name.
            var settlement = Settlement.All.FirstOrDefault(s => s != null && s.StringId == settlementId);
            var fiefName = settlement?.Name?.ToString() ?? settlementId;

            RoundtableDiagnostics.LogError(
                $"[御前会议] 立族·审批 批准：动议 {m.Id}｜来源 {src?.Name}" +
                $"｜随迁 {m.MemberIds.Count} 人｜授封地 {fiefName}" +
                (costPaidInGold
                    ? $"｜**钱轨**：主家出 {50000} 立族钱（封地取自君主下表）"
                    : "｜**地轨**：主家出地（拆自家封地）、不出钱") +
                $"｜裁决日 {day}｜**执行建族**");

            // ok stays false when Found throws, so an exception and a false return both end in the
            // execution-failed notice.
            bool ok = false;
            try
            {
                ok = ClanFoundationEngine.Found(kingdom, m, settlement, costPaidInGold);
            }
            catch (Exception ex)
            {
                // Found 自己有 catch + 回滚；这层是保险
                RoundtableDiagnostics.LogError(
                    $"[御前会议] 立族执行异常（Found 内部应已回滚）：{ex.GetType().Name}: {ex.Message}");
            }

            // The success notice names the route: gold together with the amount, or land without
            // one.
            if (ok)
            {
                if (costPaidInGold)
                {
                    RoundtableDiagnostics.Notify(
                        Localizer.Get("motion_done_approved_gold",
                            src?.Name?.ToString() ?? "?", fiefName, 50000));
                }
                else
                {
                    RoundtableDiagnostics.Notify(
                        Localizer.Get("motion_done_approved_fief",
                            src?.Name?.ToString() ?? "?", fiefName));
                }
            }
            else
            {
                RoundtableDiagnostics.Notify(
                    Localizer.Get("motion_exec_failed"));
            }
            // Every outcome, success or failure, ends the flow.
            Reset();
        }

        // ─────────────────────────────────────────────────────────────
        // 文本
        // ─────────────────────────────────────────────────────────────
        private static string DescribeMotion(ClanMotionRecord m)
        {
            // Builds the summary used as the row detail at stage 0 and as the headline at stage 1;
            // a null motion gives an empty string.
            if (m == null) return "";
            var src = ClanMotionRegistry.ResolveClan(m.SourceClanId);
            var proposer = ClanMotionRegistry.ResolveHero(m.ProposerHeroId);

            var memberNames = new List<string>();
            // Each member id becomes a name, or a member-gone text for heroes that no longer
            // resolve, so there is one entry per id; a null list gives no names.
            foreach (var id in m.MemberIds ?? new List<string>())
            {
                var h = ClanMotionRegistry.ResolveHero(id);
                memberNames.Add(h?.Name?.ToString() ?? Localizer.Get("motion_member_gone"));
            }

            // Without an offered settlement the motion is described as the gold offer with the
            // 50000 amount; with one, it is described by the settlement's name, or by the raw id
            // if no settlement matches.
            string offerText;
            if (string.IsNullOrEmpty(m.OfferedSettlementId))
            {
                offerText = Localizer.Get("motion_offer_gold", 50000);
            }
            else
            {
                var s = Settlement.All.FirstOrDefault(x => x != null && x.StringId == m.OfferedSettlementId);
                offerText = Localizer.Get("motion_offer_fief", s?.Name?.ToString() ?? m.OfferedSettlementId);
            }

            // Member names are joined with the enumeration comma "、", e.g. three members give
            // A、B、C.
            return Localizer.Get("motion_detail",
                src?.Name?.ToString() ?? Localizer.Get("motion_unknown_clan"),
                proposer?.Name?.ToString() ?? Localizer.Get("motion_unknown_clan"),
                m.ProposedDay, string.Join("、", memberNames), offerText);
        }
    }
}
