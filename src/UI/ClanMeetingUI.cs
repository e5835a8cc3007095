/*
 * Runs the player clan's family meeting as a chain of choice dialogs, each shown through
 * M2ChoiceScreen when M2Ui.Enabled is set and through the game's multi-selection inquiry
 * otherwise. Request stores a kingdom, and ProcessPending opens the agenda once M2LayerHost
 * reports that a screen can be opened. The politics item logs the meeting and hands off to
 * PoliticalEcologyUI. The found item walks through picking companions, then picking a cost track
 * (one of the leader's own fiefs, or a 50000 gold payment), and ends in CreateFoundMotion, which
 * registers a motion. Three static flags are shared across the chain, and every exit path is meant
 * to clear them through Reset.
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

using CampaignKingdom = TaleWorlds.CampaignSystem.Kingdom;

namespace CalradiaRoundtable.UI
{
    // ============================================================
    // 家族会议：议题单（M2ChoiceScreen；M2 未启用时退回 TW inquiry）。
    // 选中议题 → 转发到对应入口（政治生态 / 立族）。
    // ============================================================
    public static class ClanMeetingUI
    {
        /// <summary>
        /// Sentinel item id for the gold-track row in the fief picker. Both confirm handlers turn
        /// it into an empty string before calling CreateFoundMotion.
        /// </summary>
        private const string PayGoldChoiceId = "__pay_gold__";

        /// <summary>
        /// Kingdom waiting to be shown. It stays set while the dialog chain is open and is cleared
        /// only by Reset.
        /// </summary>
        private static CampaignKingdom _pending;
        /// <summary>
        /// True from the moment the agenda is opened until Reset, so repeated ProcessPending calls
        /// cannot open a second agenda over the first.
        /// </summary>
        private static bool _showing;
        // 有 pending 却不在可挂屏（在据点菜单里发起）：等回到大地图自动开议。
        private static bool _waitingForMapScreen;

        /// <summary>
        /// A new request replaces any earlier pending kingdom and clears the waiting flag, so a
        /// fresh "waiting" log can be written for it.
        /// </summary>
        public static void Request(CampaignKingdom kingdom) { _pending = kingdom; _waitingForMapScreen = false; }

        /// <summary>
        /// Does nothing while a meeting is showing or nothing is pending. Otherwise it either
        /// defers the request or opens the agenda, so it can be called repeatedly until the request
        /// is consumed.
        /// </summary>
        public static void ProcessPending()
        {
            if (_showing || _pending == null) return;
            if (!M2LayerHost.CanOpenNow())
            {
                // The flag makes the deferral log fire once per wait instead of on every call
                // while the player stays in a non-hostable screen.
                if (!_waitingForMapScreen)
                {
                    _waitingForMapScreen = true;
                    RoundtableDiagnostics.LogError("[家族会议] 当前不在可挂屏（多半是在据点菜单里发起的）：已挂起，回到大地图后自动开议");
                }
                return;
            }
            _waitingForMapScreen = false;
            var kingdom = _pending;
            // Set before ShowAgenda runs so that a call made during it returns early. Any
            // exception goes to Reset, which leaves the next request free to open.
            _showing = true;
            try { ShowAgenda(kingdom); }
            catch (Exception ex) { RoundtableDiagnostics.LogError("[家族会议] 议事单异常：" + ex.GetType().Name + ": " + ex.Message); Reset(); }
        }

        private static void Reset()
        {
            _showing = false;
            _pending = null;
            _waitingForMapScreen = false;
        }

        // ---------- 议题单 ----------

        private static void ShowAgenda(CampaignKingdom kingdom)
        {
            // Reset on a missing player clan clears the pending kingdom, so the request is dropped
            // rather than retried.
            var clan = Clan.PlayerClan;
            if (clan == null) { Reset(); return; }

            var items = BuildAgenda(clan);
            if (items.Count == 0) // 空单不开
            {
                RoundtableDiagnostics.LogError("[家族会议] 无可议议程，界面未开");
                RoundtableDiagnostics.Notify(Localizer.Get("clan_meeting_none"));
                Reset();
                return;
            }
            // Computed once and reused as the headline in both the M2 and the inquiry variants.
            var statusLine = ClanMeetingEngine.DescribeClanStatus(clan);

            if (M2Ui.Enabled)
            {
                var req = new M2ChoiceRequest
                {
                    Title = Localizer.Get("clan_meeting_title"),
                    HeadLine = statusLine,
                    SubLine = Localizer.Get("clan_meeting_hint"),
                    FootNote = Localizer.Get("clan_meeting_footnote"),
                    Items = items,
                    MultiSelect = false,
                    PrimaryLabel = Localizer.Get("clan_meeting_confirm"),
                    CancelLabel = Localizer.Get("clan_meeting_cancel"),
                    LogTag = "[家族会议]",
                    OnConfirm = ids =>
                    {
                        // State is cleared before routing, so the follow-up dialogs opened by
                        // Route run with _showing already false.
                        Reset();
                        if (ids != null && ids.Count > 0) Route(kingdom, ids[0]);
                    },
                    OnCancel = Reset,
                };
                M2ChoiceScreen.Request(req);
                return;
            }

            // The inquiry fallback requires exactly one selection (min 1, max 1). Each element's
            // identifier is the item's Id string, which the callback casts back for Route.
            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(
                Localizer.Get("clan_meeting_title"),
                statusLine,
                items.Select(it => new InquiryElement(it.Id, it.Title, null, it.Enabled, it.Detail)).ToList(),
                true, 1, 1,
                Localizer.Get("clan_meeting_confirm"),
                Localizer.Get("clan_meeting_cancel"),
                sel =>
                {
                    // Reset runs in finally after Route returns, including after Route has queued
                    // the next inquiry.
                    try { if (sel != null && sel.Count > 0) Route(kingdom, sel[0].Identifier as string); }
                    catch (Exception ex) { RoundtableDiagnostics.LogError("[家族会议] 议题跳转异常：" + ex.GetType().Name + ": " + ex.Message); }
                    finally { Reset(); }
                },
                sel => { Reset(); }),
                true, false);
        }

        /// <summary>两个议题：① 政治生态；② 立族。</summary>
        private static List<M2ChoiceItem> BuildAgenda(Clan clan)
        {
            // Each detail text is the localized description followed on a new line by
            // ClanMeetingEngine's stance summary for that agenda key. The keys "politics" and
            // "found" must match the cases in Route.
            return new List<M2ChoiceItem>
            {
                new M2ChoiceItem("politics",
                    Localizer.Get("clan_agenda_politics"),
                    Localizer.Get("clan_agenda_politics_hint"),
                    detail: Localizer.Get("clan_agenda_politics_detail") + "\n" + ClanMeetingEngine.DescribeStances(clan, "politics")),
                new M2ChoiceItem("found",
                    Localizer.Get("clan_agenda_found"),
                    Localizer.Get("clan_agenda_found_hint"),
                    detail: Localizer.Get("clan_agenda_found_detail") + "\n" + ClanMeetingEngine.DescribeStances(clan, "found")),
            };
        }

        /// <summary>政治生态当即 LogMeeting 后转发；立族在动议产出时才 LogMeeting。</summary>
        private static void Route(CampaignKingdom kingdom, string agenda)
        {
            // An unknown or null agenda matches no case and does nothing. The caller has already
            // reset or will reset in finally.
            switch (agenda)
            {
                case "politics":
                    ClanMeetingEngine.LogMeeting(Clan.PlayerClan, agenda);
                    PoliticalEcologyUI.Request(kingdom);
                    break;
                case "found": RouteFound(kingdom); break;
            }
        }

        // ============================================================
        // 立族：选随迁同伴 → 选代价轨（地轨：家主拟拆自家封地；钱轨：主家出 50000
        // 立族钱）→ 生成动议，交御前会议审批。
        // ============================================================
        private static void RouteFound(CampaignKingdom kingdom)
        {
            // The early returns below do not call Reset, because both callers of Route clear state
            // themselves. The M2 confirm handler resets before routing, and the inquiry callback
            // resets in its finally block.
            var clan = Clan.PlayerClan;
            if (clan == null) { Reset(); return; }
            if (!RoundtableEngine.IsPlayerProposer(kingdom))
            {
                RoundtableDiagnostics.LogError(string.Format("[家族会议] 立族动议被拒：{0} 无动议资格", clan.Name) + "（雇佣军服务期内不可提立族动议；立族须先入国）");
                RoundtableDiagnostics.Notify(Localizer.Get("clan_found_no_qualify"));
                return;
            }

            var candidates = new List<Hero>();
            // Copies the companion list before iterating and skips null entries. The resulting
            // count also sets the inquiry's maximum selection.
            foreach (var x in clan.Companions.ToList()) if (x != null) candidates.Add(x);
            if (candidates.Count == 0)
            {
                RoundtableDiagnostics.LogError(string.Format("[家族会议] 立族动议被拒：{0} 队伍里没有可指派的同伴", clan.Name));
                RoundtableDiagnostics.Notify(Localizer.Get("clan_found_no_companion"));
                return;
            }

            // Candidates are ordered by level, highest first. The hero's StringId becomes the item
            // id, and CreateFoundMotion matches on that id later.
            var items = candidates.OrderByDescending(h => h.Level)
                .Select(h => new M2ChoiceItem(h.StringId, h.Name?.ToString() ?? "?",
                    Localizer.Get("clan_found_companion_hint", h.Level), true, null,
                    Localizer.Get("clan_found_companion_detail", h.Name?.ToString() ?? "?")))
                .ToList();

            if (M2Ui.Enabled)
            {
                var req = new M2ChoiceRequest
                {
                    Title = Localizer.Get("clan_found_pick_title"),
                    HeadLine = Localizer.Get("clan_found_pick_head"),
                    SubLine = Localizer.Get("clan_found_pick_sub"),
                    FootNote = Localizer.Get("clan_found_pick_footnote", 50000),
                    Items = items,
                    MultiSelect = true,
                    PrimaryLabel = Localizer.Get("clan_found_pick_confirm"),
                    CancelLabel = Localizer.Get("clan_meeting_cancel"),
                    LogTag = "[家族会议]",
                    OnConfirm = ids => RouteFoundFief(clan, ids),
                    OnCancel = Reset,
                };
                // In the M2 path, state is not reset here. RouteFoundFief resets on an empty
                // selection, and CreateFoundMotion resets on entry.
                M2ChoiceScreen.Request(req);
                return;
            }

            // Allows one up to all candidates to be selected. For example, 4 companions give min
            // 1, max 4.
            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(
                Localizer.Get("clan_found_pick_title"),
                Localizer.Get("clan_found_pick_head"),
                items.Select(it => new InquiryElement(it.Id, it.Title, null, it.Enabled, it.Detail)).ToList(),
                true, 1, candidates.Count,
                Localizer.Get("clan_found_pick_confirm"),
                Localizer.Get("clan_meeting_cancel"),
                sel =>
                {
                    // A null selection produces a null list, which RouteFoundFief treats as "no
                    // companion chosen".
                    try { RouteFoundFief(clan, sel?.Select(x => x.Identifier as string).ToList()); }
                    catch (Exception ex) { RoundtableDiagnostics.LogError("[家族会议] 立族动议异常：" + ex.GetType().Name + ": " + ex.Message); }
                    finally { Reset(); }
                },
                sel => { Reset(); }),
                true, false);
        }

        /// <summary>选完随迁同伴 → 自有封地不足 3 块（拆分后须留一块）直接走钱轨；
        /// 否则让玩家在地轨封地与钱轨之间挑选。</summary>
        private static void RouteFoundFief(Clan clan, List<string> chosenIds)
        {
            // Guards against an empty selection, which can reach here from the M2 confirm handler
            // or from the inquiry callback.
            if (clan == null || chosenIds == null || chosenIds.Count == 0)
            {
                Reset();
                RoundtableDiagnostics.LogError("[家族会议] 立族动议未产出：没有指定任何同伴");
                return;
            }

            var own = ClanFoundationEngine.SourceOwnFiefs(clan);
            // A fief split must leave the clan at least one fief, so fewer than 3 own
            // fiefs skips the picker. For example, 2 fiefs go straight to gold, while 3 fiefs open
            // the picker.
            if (own.Count < 3)
            {
                RoundtableDiagnostics.LogError(
                    $"[家族会议] 立族·代价轨：{clan.Name} 自有封地 {own.Count} 块" +
                    "（＜ 3 块的拆分门槛，§4.9 C-1 拆分后须留一块）" +
                    "⇒ **封地不够，下退到给钱**（主家出 50000 立族钱）");
                // An empty offeredSettlementId means the gold track in CreateFoundMotion.
                CreateFoundMotion(clan, chosenIds, "");
                return;
            }

            ShowFoundFiefPicker(clan, chosenIds, own);
        }

        /// <summary>候选 = 家主自有封地（ClanFoundationEngine.SourceOwnFiefs）+ 钱轨一项；
        /// 选钱轨时以空串建动议。</summary>
        private static void ShowFoundFiefPicker(Clan clan, List<string> chosenIds, List<Settlement> own)
        {
            // One row per own fief, keyed by settlement StringId, followed by a single gold row.
            // With 3 fiefs, the picker shows 4 rows.
            var items = own.Select(s => new M2ChoiceItem(s.StringId, s.Name?.ToString() ?? "?",
                    Localizer.Get("clan_found_fief_row_hint"), true, null,
                    Localizer.Get("clan_found_fief_row_detail", s.Name?.ToString() ?? "?")))
                .ToList();
            items.Add(new M2ChoiceItem(PayGoldChoiceId, Localizer.Get("clan_found_pay_gold"),
                Localizer.Get("clan_found_pay_gold_hint", 50000), true, null,
                Localizer.Get("clan_found_pay_gold_detail", 50000)));

            if (M2Ui.Enabled)
            {
                var req = new M2ChoiceRequest
                {
                    Title = Localizer.Get("clan_found_fief_pick_title"),
                    HeadLine = Localizer.Get("clan_found_fief_pick_head", 50000),
                    SubLine = Localizer.Get("clan_found_fief_pick_sub"),
                    FootNote = Localizer.Get("clan_found_fief_pick_footnote", 50000),
                    Items = items,
                    MultiSelect = false,
                    PrimaryLabel = Localizer.Get("clan_found_fief_pick_confirm"),
                    CancelLabel = Localizer.Get("clan_meeting_cancel"),
                    LogTag = "[家族会议]",
                    OnConfirm = ids =>
                    {
                        // If nothing is picked, pick is null and passes through unchanged.
                        // CreateFoundMotion's IsNullOrEmpty check then treats it as the gold
                        // track, the same as the sentinel.
                        var pick = ids != null && ids.Count > 0 ? ids[0] : null;
                        CreateFoundMotion(clan, chosenIds, pick == PayGoldChoiceId ? "" : pick);
                    },
                    OnCancel = Reset,
                };
                M2ChoiceScreen.Request(req);
                return;
            }

            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(
                Localizer.Get("clan_found_fief_pick_title"),
                Localizer.Get("clan_found_fief_pick_head", 50000),
                items.Select(it => new InquiryElement(it.Id, it.Title, null, it.Enabled, it.Detail)).ToList(),
                true, 1, 1,
                Localizer.Get("clan_found_fief_pick_confirm"),
                Localizer.Get("clan_meeting_cancel"),
                sel =>
                {
                    try
                    {
                        // Same mapping as the M2 handler: the sentinel becomes an empty string,
                        // and anything else is passed through as a settlement id.
                        var pick = sel != null && sel.Count > 0 ? sel[0].Identifier as string : null;
                        CreateFoundMotion(clan, chosenIds, pick == PayGoldChoiceId ? "" : pick);
                    }
                    catch (Exception ex) { RoundtableDiagnostics.LogError("[家族会议] 立族动议异常：" + ex.GetType().Name + ": " + ex.Message); Reset(); }
                },
                sel => { Reset(); }),
                true, false);
        }

        /// <summary>offeredSettlementId 非空 = 地轨（家主拟拆该封地）；空 = 钱轨。</summary>
        private static void CreateFoundMotion(Clan clan, List<string> chosenIds, string offeredSettlementId)
        {
            // Clearing state first means every return below leaves the meeting closed and ready
            // for the next request.
            Reset();
            if (clan == null || chosenIds == null || chosenIds.Count == 0)
            {
                RoundtableDiagnostics.LogError("[家族会议] 立族动议未产出：没有指定任何同伴");
                return;
            }

            // Re-resolves the chosen ids against the clan's current companions. Ids that no longer
            // match a companion are silently dropped, and the motion proceeds with the rest.
            var companions = new List<Hero>();
            foreach (var x in clan.Companions.ToList())
                if (x != null && chosenIds.Contains(x.StringId)) companions.Add(x);
            if (companions.Count == 0)
            {
                RoundtableDiagnostics.LogError("[家族会议] 立族动议未产出：指定的人已不在队伍中");
                RoundtableDiagnostics.Notify(Localizer.Get("clan_found_no_companion"));
                return;
            }

            var migrate = ClanFoundationEngine.BuildMigrateSetForCompanions(companions);
            // Whole campaign days, truncated, used as the proposal day in both the record and the
            // log line.
            int today = (int)CampaignTime.Now.ToDays;
            // The registry returns null when no record is produced. The log below attributes that
            // to an empty migrate set.
            var rec = ClanMotionRegistry.Create(clan, clan.Leader, migrate, today, offeredSettlementId);
            if (rec == null)
            {
                RoundtableDiagnostics.LogError("[家族会议] 立族动议未产出：随迁集合为空");
                return;
            }
            // Found is logged only after a record exists, unlike politics, which is logged as soon
            // as it is routed.
            ClanMeetingEngine.LogMeeting(clan, "found");
            bool fief = !string.IsNullOrEmpty(offeredSettlementId);
            // Looks up the settlement only on the fief track. If no settlement matches, the name
            // falls back to the raw id, and on the gold track it becomes an empty string.
            var sourceSettlement = fief
                ? Settlement.All.FirstOrDefault(s => s != null && s.StringId == offeredSettlementId)
                : null;
            var sourceName = sourceSettlement?.Name?.ToString() ?? offeredSettlementId ?? "";
            RoundtableDiagnostics.LogError(
                $"[家族会议] 动议已产出：{rec.Id}｜来源 {clan.Name}｜提议者 {clan.Leader?.Name}" +
                $"｜随迁 {migrate.Count} 人：{string.Join(",", migrate.Select(m => m.Name?.ToString()))}" +
                (fief
                    ? $"｜代价轨 **地轨**（家主拟拆自家封地「{sourceName}」，待君主准拆）"
                    : "｜代价轨 **钱轨**（主家出 50000 立族钱，封地请君主划）") +
                $"｜提案日 {today}｜待御前会议审批");
            // Uses the migrate-set count rather than the number of companions picked, so the
            // notice reflects what BuildMigrateSetForCompanions returned.
            RoundtableDiagnostics.Notify(fief
                ? Localizer.Get("clan_found_motion_created_fief", migrate.Count, sourceName)
                : Localizer.Get("clan_found_motion_created_gold", migrate.Count, 50000));
        }
    }
}
