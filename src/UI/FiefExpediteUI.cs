/*
 * Lets the player push forward the kingdom's unfinished fief auctions through a single-choice menu
 * that opens on a later call instead of at request time. Request only stores the kingdom.
 * ProcessPending then opens the menu and holds a showing flag until confirm, cancel or an error
 * clears both fields through Reset. Rows come from the kingdom state's ActiveAuctions and are
 * shown either on the M2 choice screen or in the stock multi-selection inquiry. The chosen auction
 * goes to ExpediteByState, which sends undecided auctions of a player ruler to FiefGrantUI and
 * every other auction to FiefAuctionEngine.Expedite.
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

namespace CalradiaRoundtable.UI
{
    public static class FiefExpediteUI
    {
        /// <summary>
        /// Kingdom waiting to be shown. A second Request before ProcessPending replaces it, so only
        /// the latest is kept.
        /// </summary>
        private static Kingdom _pending;
        /// <summary>
        /// Set while a menu is open. Reset also clears _pending, so a Request made while a menu is
        /// showing is dropped when that menu closes.
        /// </summary>
        private static bool _showing;

        /// <summary>
        /// Only records the kingdom; nothing appears until ProcessPending is next called.
        /// </summary>
        public static void Request(Kingdom kingdom) => _pending = kingdom;

        /// <summary>
        /// Does nothing while a menu is open or when nothing is queued. _pending stays set here and
        /// is cleared only by Reset.
        /// </summary>
        public static void ProcessPending()
        {
            if (_showing || _pending == null) return;
            var k = _pending;
            _showing = true;
            // If Show throws before any dialog callback exists, the catch resets so later requests
            // can still open a menu. Otherwise the dialog callbacks are responsible for calling
            // Reset.
            try { Show(k); }
            catch (Exception ex) { RoundtableDiagnostics.LogError("[分封] 催办界面异常：" + ex.GetType().Name + ": " + ex.Message); Reset(); }
        }

        private static void Reset() { _showing = false; _pending = null; }

        private static void Show(Kingdom kingdom)
        {
            var state = RoundtableEngine.GetOrCreateState(kingdom);
            // A null ActiveAuctions counts as empty. Null entries and finalized auctions are
            // skipped, so only auctions still in progress are listed.
            var open = (state.ActiveAuctions ?? new Dictionary<string, FiefAuctionState>())
                .Values.Where(a => a != null && !a.Finalized).ToList();
            // No dialog will open on this path, so Reset must run here or _showing would stay set
            // and block every later request.
            if (open.Count == 0)
            {
                RoundtableDiagnostics.Notify(Localizer.Get("privy_expedite_none"));
                Reset();
                return;
            }

            if (M2Ui.Enabled)
            {
                var items = open.Select(a =>
                {
                    // Uses the live settlement's current name when the id still resolves, and
                    // otherwise falls back to the name stored on the auction.
                    var s = Settlement.All.FirstOrDefault(x => x.StringId == a.SettlementId);
                    string name = s != null ? s.Name.ToString() : a.SettlementName;
                    // The item id is the SettlementId; the confirm callback passes it to Expedite,
                    // which looks the auction up again.
                    return new M2ChoiceItem(a.SettlementId, name, StageText(a), true, null,
                        string.Format(Localizer.Get("privy_expedite_item_detail"), a.BasePrice, StageText(a)));
                }).ToList();
                M2ChoiceScreen.Request(new M2ChoiceRequest
                {
                    Title = Localizer.Get("privy_expedite_title"),
                    HeadLine = Localizer.Get("privy_expedite_desc"),
                    SubLine = Localizer.Get("ui_choice_hint_line"),
                    FootNote = Localizer.Get("ui_choice_footnote"),
                    Items = items,
                    MultiSelect = false,
                    PrimaryLabel = Localizer.Get("privy_expedite_confirm"),
                    CancelLabel = Localizer.Get("privy_agenda_cancel"),
                    LogTag = "[分封]",
                    OnConfirm = ids =>
                    {
                        // Single selection, so only ids[0] is used. The finally block resets even
                        // when Expedite throws.
                        try { Expedite(kingdom, state, ids[0]); }
                        catch (Exception ex) { RoundtableDiagnostics.LogError("[分封] 催办异常：" + ex.GetType().Name + ": " + ex.Message); }
                        finally { Reset(); }
                    },
                    OnCancel = Reset,
                });
                // Returns here so the stock inquiry is not shown as well.
                return;
            }

            var elements = open.Select(a =>
            {
                var s = Settlement.All.FirstOrDefault(x => x.StringId == a.SettlementId);
                string name = s != null ? s.Name.ToString() : a.SettlementName;
                string desc = string.Format(Localizer.Get("privy_expedite_item_hint"), a.BasePrice, StageText(a));
                // The identifier is the auction object itself, so this path skips the lookup by
                // id.
                return new InquiryElement(a, name, null, true, desc);
            }).ToList();

            // Minimum and maximum selection counts of 1 make this a single choice. Both the
            // confirm and the negative action end in Reset.
            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(
                Localizer.Get("privy_expedite_title"),
                Localizer.Get("privy_expedite_desc"),
                elements,
                true, 1, 1,
                Localizer.Get("privy_expedite_confirm"),
                Localizer.Get("privy_agenda_cancel"),
                sel =>
                {
                    try
                    {
                        // An empty selection or a non-auction identifier expedites nothing, but
                        // finally still resets.
                        if (sel != null && sel.Count > 0 && sel[0].Identifier is FiefAuctionState a)
                            ExpediteByState(kingdom, state, a);
                    }
                    catch (Exception ex) { RoundtableDiagnostics.LogError("[分封] 催办异常：" + ex.GetType().Name + ": " + ex.Message); }
                    finally { Reset(); }
                },
                sel => Reset(), "", false),
                true, false);
        }

        /// <summary>
        /// Takes the first auction whose SettlementId matches. If none is found, it logs and stops
        /// without notifying the player.
        /// </summary>
        private static void Expedite(Kingdom kingdom, KingdomState state, string settlementId)
        {
            var a = (state.ActiveAuctions ?? new Dictionary<string, FiefAuctionState>())
                .Values.FirstOrDefault(x => x != null && x.SettlementId == settlementId);
            if (a == null)
            {
                RoundtableDiagnostics.LogError("[分封] 催办失败：找不到 " + settlementId + " 的分封记录（可能已落定）");
                return;
            }
            ExpediteByState(kingdom, state, a);
        }

        /// <summary>
        /// The grant menu is only queued by FiefGrantUI.TryShow and opens on that class's next
        /// ProcessPending. By then the calling menu's Reset has already run.
        /// </summary>
        private static void ExpediteByState(Kingdom kingdom, KingdomState state, FiefAuctionState a)
        {
            // 推进前若仍未决，先走分封方式的决定流程。
            if (!a.GrantDecided && RoundtableEngine.IsPlayerRuler(kingdom))
                FiefGrantUI.TryShow(kingdom, state, a);
            else
                FiefAuctionEngine.Expedite(kingdom, state, a);
        }

        /// <summary>
        /// An undecided grant always shows the undecided text, whatever its mode. A decided
        /// KeepByRuler auction shows the open or closed text depending on IsRequestOpen. Any
        /// decided mode other than Auction or KeepByRuler falls through to the pending text.
        /// </summary>
        private static string StageText(FiefAuctionState a)
        {
            if (!a.GrantDecided) return Localizer.Get("privy_expedite_stage_undecided");
            if (a.GrantMode == FiefGrantMode.Auction) return Localizer.Get("privy_expedite_stage_auction");
            if (a.GrantMode == FiefGrantMode.KeepByRuler)
                return FiefAuctionEngine.IsRequestOpen(a)
                    ? Localizer.Get("privy_expedite_stage_keep_open")
                    : Localizer.Get("privy_expedite_stage_keep_closed");
            return Localizer.Get("privy_expedite_stage_pending");
        }
    }
}
