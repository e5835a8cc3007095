/*
 * Runs a chain of choice screens through which the player's clan takes part in a kingdom's pacts
 * and clan factions: it can forge or break a pact, form or join a faction, and issue or revoke a
 * faction directive. Request stores the kingdom, and ProcessPending opens the overview when no
 * session is open. The _showing flag then stays set across every follow-up picker until some path
 * calls Reset. RouteAction sends the chosen action to its picker, and each picker hands the chosen
 * id to a RoundtableEngine call that applies the change. Each screen uses the M2 choice screen, or
 * the game's multi-selection inquiry when M2Ui.Enabled is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalradiaRoundtable.Core;
using CalradiaRoundtable.Models;
using CalradiaRoundtable.UI.Gauntlet;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;

namespace CalradiaRoundtable.UI
{
    /// <summary>
    /// 圆桌·政治生态界面。玩家 M2 加入「结盟（同盟）」与「结派（自选家族）」
    /// 两条举措 —— 结盟与结派是盟主自动流程，无论结盟结派一向不问玩家，现在放出上桌子的口子。
    ///
    /// 第一界面允许直接确认结盟、解盟和结派，再进入目标选择界面。准入条件与自动机保持一致。
    /// </summary>
    public static class PoliticalEcologyUI
    {
        /// <summary>
        /// Kingdom whose screen is waiting to open. It is cleared only by Reset, so a Request made
        /// while a session is open is dropped when that session ends.
        /// </summary>
        private static Kingdom _pending;
        /// <summary>
        /// True from the moment ProcessPending opens the overview until Reset. While it is set,
        /// ProcessPending does nothing, so at most one session runs at a time.
        /// </summary>
        private static bool _showing;

        /// <summary>
        /// Only records the kingdom. A second Request before ProcessPending runs replaces it, and
        /// nothing is shown until ProcessPending is called.
        /// </summary>
        public static void Request(Kingdom kingdom)
        {
            _pending = kingdom;
        }

        public static void ProcessPending()
        {
            if (_showing || _pending == null)
            {
                return;
            }
            var k = _pending;
            // The flag is set before ShowOverview, so a ProcessPending call during the session
            // cannot open a second one. If ShowOverview throws, the catch calls Reset so a later
            // request can open again.
            _showing = true;
            try
            {
                ShowOverview(k);
            }
            catch (Exception e)
            {
                RoundtableDiagnostics.LogError("[政治生态] 界面异常：" + e.GetType().Name + ": " + e.Message);
                Reset();
            }
        }

        /// <summary>
        /// Ends the session. Every cancel, finished action, failure and empty picker lands here;
        /// without it _showing would stay true and ProcessPending would never open the screen
        /// again.
        /// </summary>
        private static void Reset()
        {
            _showing = false;
            _pending = null;
        }

        // ---------- 界面一：人脉一览 + 举措入口 ----------

        private static void ShowOverview(Kingdom kingdom)
        {
            // State is fetched or created on each call, and every picker below fetches it again
            // instead of receiving this instance.
            var state = RoundtableEngine.GetOrCreateState(kingdom);
            var me = Clan.PlayerClan;
            // Each engine gate returns null when the action is allowed and otherwise a reason
            // string. The same value both enables the entry and supplies the reason shown when it
            // is disabled.
            var pactReason = RoundtableEngine.PlayerPactActionBlockReason(kingdom, state);
            var factionReason = RoundtableEngine.PlayerFactionActionBlockReason(kingdom, state);
            var directiveReason = RoundtableEngine.PlayerDirectiveActionBlockReason(kingdom, state);
            RoundtableDiagnostics.LogError(
                $"[政治生态] 玩家打开人脉界面：盟约 {RoundtableEngine.ActivePacts(state).Count} · " +
                $"派系 {state.Factions?.Count ?? 0}，我方君主={me == kingdom.RulingClan}，" +
                $"结盟闸={pactReason ?? "通"}，结派闸={factionReason ?? "通"}，训示闸={directiveReason ?? "通"}");

            // The RoundtableEngine constants passed here and in the pickers below only fill
            // localized text; the engine runs its own checks.
            var items = new List<M2ChoiceItem>
            {
                new M2ChoiceItem("act_pact", Localizer.Get("politics_act_pact"),
                    string.Format(Localizer.Get("politics_act_pact_hint"),
                        RoundtableEngine.PlayerPactInfluenceCost, RoundtableEngine.PlayerPactGoldCost),
                    pactReason == null, pactReason,
                    string.Format(Localizer.Get("politics_act_pact_detail"),
                        RoundtableEngine.PlayerPactMinRelation, RoundtableEngine.PlayerPactInfluenceCost, RoundtableEngine.PlayerPactGoldCost)),
                new M2ChoiceItem("act_faction", Localizer.Get("politics_act_faction"),
                    string.Format(Localizer.Get("politics_act_faction_hint"),
                        RoundtableEngine.PlayerFactionRelation),
                    factionReason == null, factionReason,
                    string.Format(Localizer.Get("politics_act_faction_detail"),
                        RoundtableEngine.PlayerFactionRelation)),
            };

            // Pacts that name the player's clan on either side; with no player clan the list is
            // empty.
            var myPacts = me == null
                ? new List<ClanPactRecord>()
                : RoundtableEngine.ActivePacts(state)
                    .Where(p => p.ClanAId == me.StringId || p.ClanBId == me.StringId).ToList();
            // The break entry has no engine gate and is enabled when at least one own pact exists.
            // For example, with pacts between the player and clan A and between clans B and C,
            // myPacts holds 1, so the entry is enabled and its hint shows 1.
            items.Add(new M2ChoiceItem("act_break", Localizer.Get("politics_act_break"),
                string.Format(Localizer.Get("politics_act_break_hint"), myPacts.Count), myPacts.Count > 0,
                myPacts.Count > 0 ? null : Localizer.Get("politics_act_break_none"), Localizer.Get("politics_act_break_detail")));
            items.Add(new M2ChoiceItem("act_directive", Localizer.Get("politics_act_directive"),
                string.Format(Localizer.Get("politics_act_directive_hint"), state.Factions?.Count ?? 0),
                directiveReason == null, directiveReason,
                string.Format(Localizer.Get("politics_act_directive_detail"),
                    RoundtableEngine.DirectiveObeyRelation, RoundtableEngine.DirectiveDurationDays)));

            // Faction and pact rows are added disabled with one shared read-only reason; they only
            // display current state.
            var readonlyReason = Localizer.Get("politics_readonly_reason");
            // A null faction list counts as empty, and factions that are null or have no member
            // list are skipped.
            foreach (var f in state.Factions ?? new List<ClanFaction>())
            {
                if (f?.MemberClanIds == null)
                {
                    continue;
                }
                var leaderName = RoundtableEngine.ClanNameById(f.LeaderClanId);
                // Marks the row as the player's own when the player's clan is among the members.
                var mine = me != null && f.MemberClanIds.Contains(me.StringId);
                // 只读浏览也亮派系训示 —— 玩家的人脉界面不再只看得见盟约
                var directive = RoundtableEngine.ActiveDirective(f);
                // The directive line is added to the hint only while a directive is active;
                // otherwise the hint holds just the member count.
                var directiveLine = directive == FactionDirective.None
                    ? ""
                    : string.Format(Localizer.Get("politics_row_faction_directive"),
                        RoundtableEngine.DirectiveName(directive), RoundtableEngine.DirectiveRemainingDays(f));
                // Row ids carry a faction_ or pact_ prefix, which RouteAction does not match, so
                // such an id would reach its default case and close the session.
                items.Add(new M2ChoiceItem("faction_" + f.LeaderClanId,
                    string.Format(Localizer.Get("politics_row_faction"), leaderName)
                        + (mine ? Localizer.Get("politics_row_mine") : ""),
                    string.Format(Localizer.Get("politics_row_faction_hint"), f.MemberClanIds.Count) + directiveLine,
                    false, readonlyReason,
                    string.Format(Localizer.Get("politics_row_faction_detail"), leaderName,
                        RoundtableEngine.FactionMembersLine(f))));
            }
            foreach (var p in RoundtableEngine.ActivePacts(state))
            {
                var a = RoundtableEngine.ClanNameById(p.ClanAId);
                var b = RoundtableEngine.ClanNameById(p.ClanBId);
                var mine = me != null && (p.ClanAId == me.StringId || p.ClanBId == me.StringId);
                items.Add(new M2ChoiceItem("pact_" + p.ClanAId + "_" + p.ClanBId,
                    string.Format(Localizer.Get("politics_row_pact"), a, b) + (mine ? Localizer.Get("politics_row_mine") : ""),
                    string.Format(Localizer.Get("politics_row_pact_hint"), RoundtableEngine.PactRemainingDays(p)),
                    false, readonlyReason,
                    string.Format(Localizer.Get("politics_row_pact_detail"), a, b)));
            }

            var head = string.Format(Localizer.Get("politics_head"),
                RoundtableEngine.ActivePacts(state).Count, state.Factions?.Count ?? 0);

            // M2Ui.Enabled selects the M2 choice screen, and the return keeps the inquiry fallback
            // below from opening as well.
            if (M2Ui.Enabled)
            {
                M2ChoiceScreen.Request(new M2ChoiceRequest
                {
                    Title = Localizer.Get("politics_title"),
                    HeadLine = head,
                    SubLine = Localizer.Get("politics_sub"),
                    FootNote = Localizer.Get("politics_footnote"),
                    Items = items,
                    MultiSelect = false,
                    PrimaryLabel = Localizer.Get("politics_next"),
                    CancelLabel = Localizer.Get("politics_close"),
                    LogTag = "[政治生态]",
                    OnConfirm = ids =>
                    {
                        // Only the first id is used because the screen is single-select, and an
                        // empty or null selection routes as null and closes. The catch needs Reset
                        // because no picker has taken over the session.
                        try { RouteAction(kingdom, ids != null && ids.Count > 0 ? ids[0] : null); }
                        catch (Exception e)
                        {
                            RoundtableDiagnostics.LogError("[政治生态] 举措跳转异常：" + e.GetType().Name + ": " + e.Message);
                            Reset();
                        }
                    },
                    OnCancel = Reset,
                });
                return;
            }

            // The fallback requires exactly one selection, and each element's identifier is the
            // item's string id, read back with as string.
            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(
                Localizer.Get("politics_title"), head, ToInquiryElements(items),
                isExitShown: true, minSelectableOptionCount: 1, maxSelectableOptionCount: 1,
                affirmativeText: Localizer.Get("politics_next"), negativeText: Localizer.Get("politics_close"),
                affirmativeAction: sel =>
                {
                    try { RouteAction(kingdom, sel != null && sel.Count > 0 ? sel[0].Identifier as string : null); }
                    catch (Exception e)
                    {
                        RoundtableDiagnostics.LogError("[政治生态] 举措跳转异常：" + e.GetType().Name + ": " + e.Message);
                        Reset();
                    }
                },
                negativeAction: _ => Reset()),
                true, false);
        }

        private static void RouteAction(Kingdom kingdom, string action)
        {
            // The four action ids each open a follow-up picker and leave _showing set, so the
            // session continues on that screen; only the default case ends it here.
            switch (action)
            {
                case "act_pact":
                    PickPactTarget(kingdom);
                    return;
                case "act_faction":
                    PickFactionTarget(kingdom);
                    return;
                case "act_break":
                    PickBreakPact(kingdom);
                    return;
                case "act_directive":
                    PickDirectiveFaction(kingdom);
                    return;
                default: // 只读浏览的人脉行码出到这里 = 点在未选中状态，静默关掉
                    Reset();
                    return;
            }
        }

        // ---------- 派系训示 · 对哪个派系 ----------

        private static void PickDirectiveFaction(Kingdom kingdom)
        {
            var state = RoundtableEngine.GetOrCreateState(kingdom);
            // The callback searches this same list reference by leader clan id, and a faction it
            // no longer finds gives the target-gone notice.
            var factions = state.Factions ?? new List<ClanFaction>();
            var items = new List<M2ChoiceItem>();
            foreach (var f in factions)
            {
                if (f?.MemberClanIds == null)
                {
                    continue;
                }
                var leaderName = RoundtableEngine.ClanNameById(f.LeaderClanId);
                var directive = RoundtableEngine.ActiveDirective(f);
                // The leader clan id doubles as the item id. If two factions shared a leader, the
                // callback's FirstOrDefault would take the first.
                items.Add(new M2ChoiceItem(f.LeaderClanId,
                    string.Format(Localizer.Get("politics_row_faction"), leaderName),
                    directive == FactionDirective.None
                        ? Localizer.Get("politics_directive_hint_none")
                        : string.Format(Localizer.Get("politics_directive_hint_active"),
                            RoundtableEngine.DirectiveName(directive), RoundtableEngine.DirectiveRemainingDays(f)),
                    true, null,
                    string.Format(Localizer.Get("politics_row_faction_detail"), leaderName,
                        RoundtableEngine.FactionMembersLine(f))));
            }

            // Returning true tells ShowPicker that the kind picker now owns the session, so
            // ShowPicker skips Reset. Returning false after the notice ends the session.
            ShowPicker(Localizer.Get("politics_pick_directive_title"),
                string.Format(Localizer.Get("politics_pick_directive_desc"), RoundtableEngine.DirectiveObeyRelation),
                items, Localizer.Get("politics_next"), id =>
                {
                    var faction = factions.FirstOrDefault(f => f != null && f.LeaderClanId == id);
                    if (faction == null)
                    {
                        RoundtableDiagnostics.Notify(Localizer.Get("politics_target_gone"));
                        return false;
                    }
                    PickDirectiveKind(kingdom, faction);
                    return true;
                });
        }

        private static void PickDirectiveKind(Kingdom kingdom, ClanFaction faction)
        {
            var state = RoundtableEngine.GetOrCreateState(kingdom);
            var leaderName = RoundtableEngine.ClanNameById(faction.LeaderClanId);
            var current = RoundtableEngine.ActiveDirective(faction);
            // Directive kinds are identified by the enum's integer value written as a string,
            // which the callback parses and casts back.
            var items = new List<M2ChoiceItem>
            {
                new M2ChoiceItem(((int)FactionDirective.Aggressive).ToString(),
                    Localizer.Get("politics_directive_aggressive"), Localizer.Get("politics_directive_aggressive_hint"),
                    true, null, Localizer.Get("politics_directive_aggressive_detail")),
                new M2ChoiceItem(((int)FactionDirective.Defensive).ToString(),
                    Localizer.Get("politics_directive_defensive"), Localizer.Get("politics_directive_defensive_hint"),
                    true, null, Localizer.Get("politics_directive_defensive_detail")),
            };
            // Revoke is offered only while a directive is active.
            if (current != FactionDirective.None)
            {
                items.Add(new M2ChoiceItem("revoke", Localizer.Get("politics_directive_revoke"),
                    string.Format(Localizer.Get("politics_directive_revoke_hint"),
                        RoundtableEngine.DirectiveName(current)),
                    true, null, Localizer.Get("politics_directive_revoke_detail")));
            }

            ShowPicker(string.Format(Localizer.Get("politics_pick_directive_kind_title"), leaderName),
                string.Format(Localizer.Get("politics_pick_directive_kind_desc"), leaderName,
                    RoundtableEngine.DirectiveObeyRelation, RoundtableEngine.DirectiveDurationDays),
                items, Localizer.Get("politics_next"), id =>
                {
                    // Every branch returns false, so the session ends after one directive change.
                    // An id that is neither revoke nor numeric applies nothing and still resets.
                    if (id == "revoke")
                    {
                        RoundtableEngine.PlayerRevokeDirective(kingdom, state, faction);
                        return false;
                    }
                    if (int.TryParse(id, out var raw))
                    {
                        RoundtableEngine.PlayerIssueDirective(kingdom, state, faction, (FactionDirective)raw);
                    }
                    return false;
                });
        }

        // ---------- 结盟 · 对象 ----------

        private static void PickPactTarget(Kingdom kingdom)
        {
            var state = RoundtableEngine.GetOrCreateState(kingdom);
            var me = Clan.PlayerClan;
            var items = new List<M2ChoiceItem>();
            // Every other clan of the kingdom is listed, including clans the engine blocks. Those
            // stay visible but disabled, carrying the engine's reason.
            foreach (var clan in kingdom.Clans)
            {
                if (clan == null || clan == me)
                {
                    continue;
                }
                var block = RoundtableEngine.PlayerPactBlockReason(kingdom, state, clan);
                // The hint shows the player clan's relation to this clan, and the detail adds the
                // same relation with the cost constants.
                items.Add(new M2ChoiceItem(clan.StringId, clan.Name.ToString(),
                    string.Format(Localizer.Get("politics_rel_hint"), me.GetRelationWithClan(clan)),
                    block == null, block,
                    string.Format(Localizer.Get("politics_pact_target_detail"),
                        clan.Name, me.GetRelationWithClan(clan), RoundtableEngine.PlayerPactInfluenceCost, RoundtableEngine.PlayerPactGoldCost)));
            }

            ShowTargetPicker(kingdom, Localizer.Get("politics_pick_pact_title"),
                string.Format(Localizer.Get("politics_pick_pact_desc"), RoundtableEngine.PlayerPactInfluenceCost, RoundtableEngine.PlayerPactGoldCost, RoundtableEngine.PlayerPactMinRelation),
                items, string.Format(Localizer.Get("politics_confirm_pact"), RoundtableEngine.PlayerPactInfluenceCost, RoundtableEngine.PlayerPactGoldCost),
                clan => RoundtableEngine.PlayerForgePact(kingdom, clan));
        }

        // ---------- 结派 · 对象 ----------

        private static void PickFactionTarget(Kingdom kingdom)
        {
            var state = RoundtableEngine.GetOrCreateState(kingdom);
            var me = Clan.PlayerClan;
            var items = new List<M2ChoiceItem>();
            foreach (var clan in kingdom.Clans)
            {
                if (clan == null || clan == me)
                {
                    continue;
                }
                var block = RoundtableEngine.PlayerFactionBlockReason(kingdom, state, clan);
                // HasFaction only switches the hint between joining an existing faction and
                // forming a new one. The confirm action is PlayerForgeFaction in both cases.
                var isJoin = RoundtableEngine.HasFaction(state, clan);
                items.Add(new M2ChoiceItem(clan.StringId, clan.Name.ToString(),
                    isJoin ? Localizer.Get("politics_faction_hint_join") : Localizer.Get("politics_faction_hint_new"),
                    block == null, block,
                    string.Format(Localizer.Get("politics_faction_target_detail"),
                        clan.Name, me.GetRelationWithClan(clan),
                        RoundtableEngine.PlayerFactionRelation)));
            }

            ShowTargetPicker(kingdom, Localizer.Get("politics_pick_faction_title"),
                Localizer.Get("politics_pick_faction_desc"),
                items, Localizer.Get("politics_confirm_faction"),
                clan => RoundtableEngine.PlayerForgeFaction(kingdom, clan));
        }

        // ---------- 解盟 · 对哪条盟约 ----------

        private static void PickBreakPact(Kingdom kingdom)
        {
            var state = RoundtableEngine.GetOrCreateState(kingdom);
            var me = Clan.PlayerClan;
            var items = new List<M2ChoiceItem>();
            foreach (var p in RoundtableEngine.ActivePacts(state))
            {
                // Only pacts with the player's clan on one side are listed. Each row is keyed by
                // the other clan's StringId, which ShowTargetPicker resolves back to a clan.
                var aIsMe = p.ClanAId == me.StringId;
                if (!aIsMe && p.ClanBId != me.StringId)
                {
                    continue;
                }
                var otherId = aIsMe ? p.ClanBId : p.ClanAId;
                // Pacts whose other clan cannot be found in Clan.All are left out of the list.
                var other = Clan.All.FirstOrDefault(c => c.StringId == otherId);
                if (other == null)
                {
                    continue;
                }
                items.Add(new M2ChoiceItem(other.StringId, other.Name.ToString(),
                    string.Format(Localizer.Get("politics_break_hint"),
                        RoundtableEngine.PactRemainingDays(p), me.GetRelationWithClan(other)),
                    true, null,
                    string.Format(Localizer.Get("politics_break_detail"), other.Name)));
            }
            // With no breakable pact, one disabled placeholder is added. The picker then still
            // opens and shows the reason, instead of ShowPicker's empty-list notice.
            if (items.Count == 0)
            {
                items.Add(new M2ChoiceItem("none", Localizer.Get("politics_act_break_none"), "",
                    false, Localizer.Get("politics_act_break_none"), null));
            }

            ShowTargetPicker(kingdom, Localizer.Get("politics_pick_break_title"),
                Localizer.Get("politics_pick_break_desc"), items, Localizer.Get("politics_confirm_break"),
                clan => RoundtableEngine.PlayerBreakPact(kingdom, clan));
        }

        // ---------- 公共：对象选择 → act(clanId) ----------

        private static void ShowTargetPicker(Kingdom kingdom, string title, string headLine,
            List<M2ChoiceItem> items, string primaryLabel, Func<Clan, bool> act)
        {
            ShowPicker(title, headLine, items, primaryLabel, id =>
            {
                // Clans are matched by StringId. A clan that no longer exists gives a notice.
                // act's bool is its success, not a hand-off, so every outcome returns false and
                // ends the session in Reset.
                var clan = Clan.All.FirstOrDefault(c => c.StringId == id);
                if (clan == null)
                {
                    RoundtableDiagnostics.LogError("[政治生态] 找不到家族 " + id + "（可能已覆灭）");
                    RoundtableDiagnostics.Notify(Localizer.Get("politics_target_gone"));
                    return false; // 翻回人脉一览，别让玩家找不着路
                }
                act(clan);
                return false;
            });
        }

        /// <summary>
        /// M2 选一；点选即确认，成了关掉，没成弹原因翻回。null = 关掉。
        /// </summary>
        private static void ShowPicker(string title, string headLine, List<M2ChoiceItem> items,
            string primaryLabel, Func<string, bool> onPick)
        {
            // A picker with nothing to list closes the session with a notice and never opens a
            // screen.
            if (items.Count == 0)
            {
                RoundtableDiagnostics.LogError("[政治生态] 「" + title + "」无可选项，界面未开");
                RoundtableDiagnostics.Notify(Localizer.Get("politics_none_available"));
                Reset();
                return;
            }
            // This is the shared completion for both UI paths. When onPick returns true it has
            // opened another screen and keeps the session; false or an exception falls through to
            // Reset. The M2 path passes its list as given, so ids[0] expects at least one id.
            Action<List<string>> onConfirm = ids =>
            {
                try
                {
                    if (onPick(ids[0]))
                    {
                        return;
                    }
                }
                catch (Exception e)
                {
                    RoundtableDiagnostics.LogError("[政治生态] 执行异常：" + e.GetType().Name + ": " + e.Message);
                }
                Reset();
            };
            if (M2Ui.Enabled)
            {
                M2ChoiceScreen.Request(new M2ChoiceRequest
                {
                    Title = title,
                    HeadLine = headLine,
                    SubLine = Localizer.Get("ui_choice_hint_line"),
                    FootNote = Localizer.Get("ui_choice_footnote"),
                    Items = items,
                    MultiSelect = false,
                    PrimaryLabel = primaryLabel,
                    CancelLabel = Localizer.Get("politics_close"),
                    LogTag = "[政治生态]",
                    OnConfirm = onConfirm,
                    OnCancel = Reset,
                });
                return;
            }

            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(
                title, headLine, ToInquiryElements(items),
                isExitShown: true, minSelectableOptionCount: 1, maxSelectableOptionCount: 1,
                affirmativeText: primaryLabel, negativeText: Localizer.Get("politics_close"),
                affirmativeAction: sel =>
                {
                    try
                    {
                        // Only a string identifier from a non-empty selection reaches onConfirm.
                        // Any other selection, or an exception thrown here, resets the session.
                        if (sel != null && sel.Count > 0 && sel[0].Identifier is string id)
                        {
                            onConfirm(new List<string> { id });
                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        RoundtableDiagnostics.LogError("[政治生态] 执行异常：" + e.GetType().Name + ": " + e.Message);
                    }
                    Reset();
                },
                negativeAction: _ => Reset()),
                true, false);
        }

        /// <summary>
        /// Maps items for the inquiry fallback. The id, title, enabled flag and detail carry over,
        /// with the detail becoming the element's hint and no image given; the item's hint line and
        /// disabled reason are not passed.
        /// </summary>
        private static List<InquiryElement> ToInquiryElements(List<M2ChoiceItem> items)
        {
            var list = new List<InquiryElement>();
            foreach (var it in items)
            {
                list.Add(new InquiryElement(it.Id, it.Title, null, it.Enabled, it.Detail));
            }
            return list;
        }
    }
}
