/*
 * Lets the player pick one of a kingdom's towns or castles to reinforce, with the picker opened
 * from a per-tick call rather than at request time. Request only stores the kingdom.
 * ProcessPending, when no picker is open, marks one as showing and calls Show, which builds the
 * list and opens either the M2 choice screen or the native multi-selection inquiry, depending on
 * M2Ui.Enabled. Both confirm paths pass the chosen settlement and the kingdom's state to
 * DefenseRequestEngine.ProactiveReinforce. Confirm, cancel, an empty list and an exception all end
 * in Reset, so a later Request can be shown.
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
using TaleWorlds.ObjectSystem;

namespace CalradiaRoundtable.UI
{
    /// <summary>
    /// Privy Council "Defense dispatch" (proactive reinforcement) UI. Request sets _pending;
    /// ProcessPending then shows the settlement picker, and the chosen settlement is
    /// reinforced through DefenseRequestEngine.ProactiveReinforce.
    /// </summary>
    public static class DefenseCouncilUI
    {
        /// <summary>
        /// Only one slot: a second Request before processing overwrites the first, and a Request
        /// made while the picker is open is cleared by the Reset that closes it.
        /// </summary>
        private static Kingdom _pending;   // kingdom awaiting the picker
        /// <summary>
        /// True from ProcessPending until Reset; while set, ProcessPending opens nothing, even
        /// though the picker's callbacks run later.
        /// </summary>
        private static bool _showing;

        public static void Request(Kingdom kingdom) { _pending = kingdom; }

        public static void ProcessPending()
        {
            // _pending is not cleared here; it stays set until Reset, so the kingdom remains
            // recorded while its picker is open.
            if (_showing || _pending == null) return;
            var k = _pending;
            // Set before Show so that later ticks do not reopen the picker while it is waiting for
            // the player.
            _showing = true;
            try { Show(k); }
            catch (Exception ex)
            {
                RoundtableDiagnostics.LogError("[协防] 主动协防界面异常：" + ex.GetType().Name + ": " + ex.Message);
                // Clearing both fields on failure keeps the UI from being stuck as showing and
                // drops the failed kingdom.
                Reset();
            }
        }

        private static void Reset()
        {
            _showing = false;
            _pending = null;
        }

        // Pick which of the kingdom's towns and castles to reinforce; towns come first.
        private static void Show(Kingdom kingdom)
        {
            // Only towns and castles whose MapFaction is this kingdom count; OrderByDescending is
            // stable, so towns come first and each group keeps Settlement.All order.
            var sources = Settlement.All
                .Where(s => s != null && (s.IsTown || s.IsCastle)
                            && s.MapFaction == kingdom)
                .OrderByDescending(s => s.IsTown ? 1 : 0)
                .ToList();

            // With nothing to reinforce, the player is notified and state is released without
            // opening any picker.
            if (sources.Count == 0)
            {
                RoundtableDiagnostics.Notify(Localizer.Get("privy_defense_none"));
                Reset();
                return;
            }

            // Both branches show the same rows. The M2 screen identifies rows by StringId, while
            // the native inquiry uses the Settlement object itself.
            if (M2Ui.Enabled)
            {
                var nitems = new List<M2ChoiceItem>();
                foreach (var s in sources)
                    nitems.Add(BuildItem(kingdom, s));
                M2ChoiceScreen.Request(new M2ChoiceRequest
                {
                    Title = Localizer.Get("privy_defense_title"),
                    HeadLine = Localizer.Get("privy_defense_desc"),
                    SubLine = Localizer.Get("ui_choice_hint_line"),
                    FootNote = Localizer.Get("ui_choice_footnote"),
                    Items = nitems,
                    MultiSelect = false,
                    PrimaryLabel = Localizer.Get("privy_defense_confirm"),
                    CancelLabel = Localizer.Get("privy_agenda_cancel"),
                    LogTag = "[协防]",
                    OnConfirm = (ids) =>
                    {
                        try
                        {
                            // M2 hands back string ids, so the settlement is looked up again by
                            // StringId; MultiSelect is false, so only ids[0] is read, and an id
                            // that matches nothing leaves target null and nothing is reinforced.
                            var target = Settlement.All.FirstOrDefault(x => x.StringId == ids[0]);
                            if (target != null)
                                DefenseRequestEngine.ProactiveReinforce(kingdom,
                                    RoundtableEngine.GetOrCreateState(kingdom), target);
                        }
                        catch (Exception ex)
                        {
                            RoundtableDiagnostics.LogError("[协防] 主动调拨异常：" + ex.GetType().Name + ": " + ex.Message);
                        }
                        finally { Reset(); }
                    },
                    OnCancel = Reset
                });
                return;
            }

            var items = sources.Select(s =>
            {
                var owner = s.OwnerClan;
                string oname = owner?.Name?.ToString() ?? "?";
                bool isLords = owner != null && owner == kingdom.RulingClan;
                // The pool is counted for the player's clan against settlement s, the same call
                // BuildItem makes, not for the owning clan.
                int pool = DefenseRequestEngine.ClanMilitiaAvailable(Clan.PlayerClan, s);
                // DenarsPerMilitia and InfluencePerMilitia fill the paid-detail text. BuildItem
                // passes the same pair.
                string detail = isLords
                    ? string.Format(Localizer.Get("privy_defense_own_detail"), oname, pool)
                    : string.Format(Localizer.Get("privy_defense_pay_detail"), oname, pool, DefenseRequestEngine.DenarsPerMilitia, DefenseRequestEngine.InfluencePerMilitia);
                // The Settlement itself is the identifier, which the confirm callback casts back
                // with as.
                return new InquiryElement(s, s.Name.ToString(), null, true, detail);
            }).ToList();

            // Minimum and maximum selection are both 1, so exactly one settlement is chosen.
            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(
                Localizer.Get("privy_defense_title"), Localizer.Get("privy_defense_desc"),
                items, true, 1, 1,
                Localizer.Get("privy_defense_confirm"), Localizer.Get("privy_agenda_cancel"),
                // On confirm: do the transfer and clear state.
                (List<InquiryElement> selected) =>
                {
                    try
                    {
                        if (selected != null && selected.Count > 0)
                        {
                            var target = selected[0].Identifier as Settlement;
                            if (target != null)
                                DefenseRequestEngine.ProactiveReinforce(kingdom,
                                    RoundtableEngine.GetOrCreateState(kingdom), target);
                        }
                    }
                    catch (Exception ex)
                    {
                        RoundtableDiagnostics.LogError("[协防] 主动调拨异常：" + ex.GetType().Name + ": " + ex.Message);
                    }
                    finally { Reset(); }
                },
                // On cancel: just close.
                (List<InquiryElement> selected) => { Reset(); },
                "", false), true, false);
        }

        /// <summary>
        /// Builds one M2 row keyed by StringId. The hint always uses the own-hint text with owner
        /// name and pool, while the detail switches on ownership the same way as the native rows.
        /// </summary>
        private static M2ChoiceItem BuildItem(Kingdom kingdom, Settlement s)
        {
            var owner = s.OwnerClan;
            string oname = owner?.Name?.ToString() ?? "?";
            // isLords holds when the owner clan is the kingdom's ruling clan; otherwise the detail
            // uses the pay text, which adds the per-militia denar and influence rates.
            bool isLords = owner != null && owner == kingdom.RulingClan;
            int pool = DefenseRequestEngine.ClanMilitiaAvailable(Clan.PlayerClan, s);
            string hint = string.Format(Localizer.Get("privy_defense_own_hint"), oname, pool);
            string detail = isLords
                ? string.Format(Localizer.Get("privy_defense_own_detail"), oname, pool)
                : string.Format(Localizer.Get("privy_defense_pay_detail"), oname, pool, DefenseRequestEngine.DenarsPerMilitia, DefenseRequestEngine.InfluencePerMilitia);
            return new M2ChoiceItem(s.StringId, s.Name.ToString(), hint, true, null, detail);
        }
    }
}
