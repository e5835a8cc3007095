/*
 * Queues defense requests from clans and takes the player through them one at a time, across
 * ticks, in two steps. ProcessPending first serves an approved request held in the pending fields
 * by opening the source picker. Otherwise it peeks at the queue head, drops it when it is null,
 * has no kingdom or state, or is already resolved, and else opens the approve/deny menu. Approving
 * only stores kingdom, state and request so the next tick opens ShowSourcePicker; denying or
 * choosing sources goes to DefenseRequestEngine.Resolve. _showing keeps a single popup open, and
 * OnResolved and FinishPending clear it and dequeue the handled request.
 */
using CalradiaRoundtable.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Localization;
using CalradiaRoundtable.UI.Gauntlet;
using CalradiaRoundtable.Models;

namespace CalradiaRoundtable.UI
{
    /// <summary>
    /// Popup for a clan's defense request. Two steps: (1) approve or deny; (2) after
    /// approving, pick which of the player's garrisons send militia.
    /// </summary>
    public static class DefenseRequestUI
    {
        /// <summary>
        /// The request being shown stays at the head while its popups are open; it is removed by
        /// the drops in ProcessPending or by OnResolved.
        /// </summary>
        private static readonly Queue<DefenseRequest> _queue = new Queue<DefenseRequest>();
        /// <summary>
        /// True while a step-1 or step-2 popup is open; ProcessPending does nothing until a
        /// callback clears it.
        /// </summary>
        private static bool _showing;
        // Set once the player approves; the next tick opens the source picker.
        private static Kingdom _pendingKingdom;
        private static KingdomState _pendingState;
        /// <summary>
        /// A non-null _pendingReq is what ProcessPending tests; the three fields are set together
        /// on approve and cleared together by FinishPending.
        /// </summary>
        private static DefenseRequest _pendingReq;

        public static void ProcessPending()
        {
            if (_showing) return;
            // An approved request takes priority over the queue; it is still the queue head,
            // because the approve callback skips OnResolved.
            if (_pendingReq != null)
            {
                // Approved: pick the garrisons that send militia.
                _showing = true;
                try { ShowSourcePicker(_pendingKingdom, _pendingState, _pendingReq); }
                catch (Exception ex)
                {
                    RoundtableDiagnostics.LogError("[协防] 兵源选择异常：" + ex.GetType().Name + ": " + ex.Message);
                    // FinishPending clears the pending fields and dequeues the request, so a
                    // picker that throws is not retried every tick.
                    FinishPending(_pendingReq);
                }
                return;
            }
            if (_queue.Count == 0) return;

            // Drop empty entries.
            var req = _queue.Peek();
            // Peek, then Dequeue only when dropping, so the request being shown stays queued until
            // it is handled.
            if (req == null) { _queue.Dequeue(); return; }
            // The kingdom comes from the requesting clan's current kingdom; an unknown clan, or a
            // clan with no kingdom, drops the request.
            var kingdom = FindKingdomOf(req);
            var state = kingdom != null ? RoundtableEngine.GetOrCreateState(kingdom) : null;
            if (kingdom == null || state == null) { _queue.Dequeue(); return; }

            // If this one was already resolved by another path, drop it.
            if (req.Resolved) { _queue.Dequeue(); return; }

            // Set before ShowMenu, because the callbacks that clear it run only after the player
            // answers.
            _showing = true;
            try { ShowMenu(kingdom, state, req); }
            catch (Exception ex)
            {
                RoundtableDiagnostics.LogError("[协防] 弹窗异常：" + ex.GetType().Name + ": " + ex.Message);
                _showing = false;
                // On failure this request is removed only if it is still the head, so the next
                // tick moves on to the following one.
                if (_queue.Count > 0 && _queue.Peek() == req)
                    _queue.Dequeue();
            }
        }

        // New request arrived: append to the queue. If nothing's showing the next tick will pop it up.
        public static void Enqueue(Kingdom kingdom, KingdomState state, DefenseRequest req)
        {
            // Null or already resolved requests are ignored, and Contains stops the same request
            // from being queued twice. kingdom and state are not stored; ProcessPending derives
            // them again.
            if (req == null || req.Resolved) return;
            if (!_queue.Contains(req)) _queue.Enqueue(req);
        }

        // Step 1: approve / deny. Approve only triggers the transfer after step 2 picks a source.
        private static void ShowMenu(Kingdom kingdom, KingdomState state, DefenseRequest req)
        {
            var threat = FindSettlement(req.SettlementId);
            var clan = FindClan(req.RequestingClanId);
            // Missing settlement or clan falls back to localized placeholder names, so the menu
            // still opens.
            string settlementName = threat?.Name?.ToString() ?? Localizer.Get("defense_request_fallback_settlement");
            string clanName = clan?.Name?.ToString() ?? Localizer.Get("defense_request_fallback_clan");
            string leaderName = clan?.Leader?.Name?.ToString();
            if (!string.IsNullOrEmpty(leaderName))
                clanName = Localizer.Get("defense_request_clan_with_lord", clanName, leaderName);

            var player = Clan.PlayerClan;
            int required = DefenseRequestEngine.RequiredMilitia(threat);
            int affordable = DefenseRequestEngine.AffordableMilitia(clan);
            int pool = DefenseRequestEngine.ClanMilitiaAvailable(player, threat);
            // willSend is the smallest of the militia required, the amount the requesting clan can
            // afford and the player's pool; for example, required 30, affordable 20 and pool 50
            // give 20.
            int willSend = Math.Min(Math.Min(required, affordable), pool);

            string threatLine = DefenseRequestEngine.ThreatText(threat, kingdom);
            // willSend * DenarsPerMilitia is passed precomputed; with willSend 20 that argument is 200.
            string approveDetail = Localizer.Get("defense_request_approve_detail", settlementName, required, willSend, pool, clanName, DefenseRequestEngine.DenarsPerMilitia, willSend * DefenseRequestEngine.DenarsPerMilitia, BuildCostNote(settlementName, willSend, clanName));

            // === Native branch: M2 picker — same data, same two steps. ===
            if (M2Ui.Enabled)
            {
                var nreq = new M2ChoiceRequest();
                nreq.Title = Localizer.Get("defense_request_title");
                nreq.HeadLine = Localizer.Get("defense_request_desc", clanName, settlementName);
                nreq.SubLine = Localizer.Get("defense_request_subline", required, pool, willSend);
                nreq.FootNote = Localizer.Get("defense_request_footnote", threatLine);
                var nitems = new List<M2ChoiceItem>();
                // The ids "approve" and "deny" are what the confirm callback compares the pick
                // against.
                nitems.Add(new M2ChoiceItem("approve", Localizer.Get("defense_request_approve"), Localizer.Get("defense_request_approve_hint", willSend), true, null, approveDetail));
                nitems.Add(new M2ChoiceItem("deny", Localizer.Get("defense_request_deny"), Localizer.Get("defense_request_deny_hint"), true, null, Localizer.Get("defense_request_deny_detail")));
                nreq.Items = nitems;
                nreq.MultiSelect = false;
                nreq.PrimaryLabel = Localizer.Get("defense_request_confirm");
                nreq.CancelLabel = Localizer.Get("defense_request_later");
                nreq.LogTag = "[协防]";
                // The finally clears _showing and dequeues the request, except when approval just
                // made it the pending request, which must stay queued for step 2.
                nreq.OnConfirm = (ids) =>
                {
                    try
                    {
                        string pick = ids != null && ids.Count > 0 ? ids[0] : null;
                        // Only an exact "approve" pick moves on to step 2; any other pick,
                        // including none, resolves the request as denied.
                        if (pick == "approve") { _pendingKingdom = kingdom; _pendingState = state; _pendingReq = req; }
                        else DefenseRequestEngine.Resolve(kingdom, state, req, false, null);
                    }
                    catch (Exception ex) { RoundtableDiagnostics.LogError("[协防] 裁定异常：" + ex.GetType().Name + ": " + ex.Message); }
                    finally { _showing = false; if (!ReferenceEquals(_pendingReq, req)) OnResolved(req); }
                };
                // "Later" leaves the request unresolved but removes it from the queue, so it
                // returns only if Enqueue is called again.
                nreq.OnCancel = () => { OnResolved(req); };
                M2ChoiceScreen.Request(nreq);
                return;
            }

            // String identifiers match the M2 ids, so both branches share the same pick logic.
            var options = new List<InquiryElement>
            {
                new InquiryElement("approve", Localizer.Get("defense_request_approve"), null, true,
                    approveDetail),
                new InquiryElement("deny", Localizer.Get("defense_request_deny"), null, true, Localizer.Get("defense_request_deny_detail"))
            };

            // The native description joins the request text, the threat line and the cost note
            // into one string, which the M2 branch spreads over its headline, subline and
            // footnote.
            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(
                Localizer.Get("defense_request_title"),
                Localizer.Get("defense_request_desc", clanName, settlementName) + Localizer.Get("defense_request_threat_line", threatLine) + BuildCostNote(settlementName, willSend, clanName),
                options, true, 1, 1,
                Localizer.Get("defense_request_confirm"),
                Localizer.Get("defense_request_later"),
                (List<InquiryElement> selected) =>
                {
                    try
                    {
                        // An identifier that is not a string yields null and is treated as a
                        // denial.
                        string pick = (selected != null && selected.Count > 0) ? selected[0].Identifier as string : null;
                        if (pick == "approve")
                        {
                            _pendingKingdom = kingdom;
                            _pendingState = state;
                            _pendingReq = req;
                        }
                        else
                            DefenseRequestEngine.Resolve(kingdom, state, req, false, null);
                    }
                    catch (Exception ex)
                    {
                        RoundtableDiagnostics.LogError("[协防] 裁定异常：" + ex.GetType().Name + ": " + ex.Message);
                    }
                    finally
                    {
                        _showing = false;
                        if (!ReferenceEquals(_pendingReq, req)) OnResolved(req);
                    }
                },
                // Later: take this request off the queue.
                (List<InquiryElement> selected) => { OnResolved(req); },
                "", false), true, false);
        }

        /// <summary>Cost note for drafting [sName]'s garrison for [cName], shown in the
        /// step-1 description and approve detail.</summary>
        private static string BuildCostNote(string sName, int willSend, string cName)
        {
            // Passes the militia count, both names and the per-militia denar and influence rates;
            // the localized format decides how they are shown.
            return Localizer.Get("defense_cost_note", willSend, sName, cName, DefenseRequestEngine.DenarsPerMilitia, DefenseRequestEngine.InfluencePerMilitia);
        }

        // Step 2: pick source → transfer → close.
        private static void ShowSourcePicker(Kingdom kingdom, KingdomState state, DefenseRequest req)
        {
            // target is null when the settlement id no longer resolves, and then no source is
            // excluded.
            var target = FindSettlement(req.SettlementId);
            // Sources are the player's own towns and castles, listed with the largest militia
            // first.
            var sources = Settlement.All
                .Where(s => s != null && (s.IsTown || s.IsCastle)
                            && ReferenceEquals(s.OwnerClan, Clan.PlayerClan)
                            // The threatened settlement itself can't be a source.
                            && !ReferenceEquals(s, target))
                .OrderByDescending(s => s.Militia)
                .ToList();

            // With no source, the request is resolved as approved with a null source list, and the
            // flow ends without a picker.
            if (sources.Count == 0)
            {
                DefenseRequestEngine.Resolve(kingdom, state, req, true, null);
                FinishPending(req);
                return;
            }

            if (M2Ui.Enabled)
            {
                var nitems = sources.Select(s =>
                {
                    // Each row is labelled frontline or rear; frontline rows add an extra note to
                    // their detail.
                    bool nthreatened = DefenseRequestEngine.IsSettlementThreatened(s, kingdom);
                    string nloc = Localizer.Get(nthreatened ? "defense_source_frontline" : "defense_source_rear");
                    string nnote = nthreatened ? Localizer.Get("defense_source_frontline_note") : "";
                    return new M2ChoiceItem(s.StringId, s.Name.ToString(), Localizer.Get("defense_source_row_hint", s.Militia, nloc), true, null, Localizer.Get("defense_source_row_detail", s.Militia, nloc, nnote));
                }).ToList();
                // Cancelling here resolves the request as denied, unlike "Later" in step 1, and
                // any error from Resolve is swallowed; confirm and cancel both end in
                // FinishPending.
                M2ChoiceScreen.Request(new M2ChoiceRequest
                {
                    Title = Localizer.Get("defense_source_title"),
                    HeadLine = Localizer.Get("defense_source_desc"),
                    SubLine = Localizer.Get("defense_source_subline"),
                    FootNote = Localizer.Get("defense_source_footnote"),
                    Items = nitems,
                    MultiSelect = true,
                    PrimaryLabel = Localizer.Get("defense_source_confirm"),
                    CancelLabel = Localizer.Get("defense_source_cancel"),
                    LogTag = "[协防]",
                    OnConfirm = (ids) =>
                    {
                        try
                        {
                            // A null list becomes empty and empty ids are filtered out, so Resolve
                            // gets only real settlement ids, possibly none.
                            var pick = (ids ?? new List<string>()).Where(x => !string.IsNullOrEmpty(x)).ToList();
                            DefenseRequestEngine.Resolve(kingdom, state, req, true, pick);
                        }
                        catch (Exception ex) { RoundtableDiagnostics.LogError("[协防] 出兵异常：" + ex.GetType().Name + ": " + ex.Message); }
                        finally { FinishPending(req); }
                    },
                    OnCancel = () => { try { DefenseRequestEngine.Resolve(kingdom, state, req, false, null); } catch { } finally { FinishPending(req); } }
                });
                return;
            }
            var options = sources.Select(s =>
            {
                bool threatened = DefenseRequestEngine.IsSettlementThreatened(s, kingdom);
                string loc = Localizer.Get(threatened ? "defense_source_frontline" : "defense_source_rear");
                string note = threatened ? Localizer.Get("defense_source_frontline_note") : "";
                return new InquiryElement(s.StringId, s.Name.ToString(), null, true, Localizer.Get("defense_source_row_detail", s.Militia, loc, note));
            }).ToList();

            // At least one and at most every listed source can be ticked.
            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(
                Localizer.Get("defense_source_title"), Localizer.Get("defense_source_desc"),
                options, true, 1, options.Count,
                Localizer.Get("defense_source_confirm"), Localizer.Get("defense_source_cancel"),
                (List<InquiryElement> sel) =>
                {
                    try
                    {
                        // Identifiers that are not strings become null and are filtered with the
                        // empty ones.
                        var ids = (sel ?? new List<InquiryElement>())
                            .Select(e => e.Identifier as string).Where(x => !string.IsNullOrEmpty(x)).ToList();
                        DefenseRequestEngine.Resolve(kingdom, state, req, true, ids);
                    }
                    catch (Exception ex) { RoundtableDiagnostics.LogError("[协防] 出兵异常：" + ex.GetType().Name + ": " + ex.Message); }
                    finally { FinishPending(req); }
                },
                (List<InquiryElement> sel) =>
                { try { DefenseRequestEngine.Resolve(kingdom, state, req, false, null); } catch { } finally { FinishPending(req); } },
                "", false), true, false);
        }

        /// <summary>
        /// Ends step 2: clearing the pending fields lets ProcessPending return to the queue, then
        /// the request is dequeued if it is the head.
        /// </summary>
        private static void FinishPending(DefenseRequest req) { _showing = false; _pendingReq = null; _pendingKingdom = null; _pendingState = null; OnResolved(req); }

        /// <summary>
        /// The request is removed only when it is the head, so calling this for a request that is
        /// not at the front leaves the queue unchanged.
        /// </summary>
        private static void OnResolved(DefenseRequest req)
        {
            _showing = false;
            if (_queue.Count > 0 && _queue.Peek() == req)
                _queue.Dequeue();
            // If not empty, leave it to the next tick.
        }

        private static Kingdom FindKingdomOf(DefenseRequest req)
        {
            // Null when the clan cannot be found or has no kingdom.
            return FindClan(req.RequestingClanId)?.Kingdom;
        }

        private static Settlement FindSettlement(string id)
        {
            // A null or empty id returns null without scanning Settlement.All; otherwise the first
            // settlement with that StringId is used.
            if (!string.IsNullOrEmpty(id))
                return Settlement.All.FirstOrDefault(s => s.StringId == id);
            return null;
        }

        private static Clan FindClan(string id)
        {
            // Same lookup rule as FindSettlement, over Clan.All.
            if (!string.IsNullOrEmpty(id))
                return Clan.All.FirstOrDefault(c => c.StringId == id);
            return null;
        }
    }
}
