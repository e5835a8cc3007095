/*
 * Collects the council's agenda items for one kingdom into a single-choice list and hands the
 * chosen item to the matching screen's Request. Request only records the kingdom, and
 * ProcessPending, which callers invoke repeatedly, opens the list once nothing is already on
 * screen. The _showing and _pending flags are shared by every path and cleared together by Reset,
 * which runs on confirm, on cancel, or when building the list fails. The list appears in the
 * custom M2 choice screen or, when that is off, in the game's multi-selection inquiry; both are
 * fed by the same items.
 */
using CalradiaRoundtable.UI.Gauntlet;
using System;

namespace CalradiaRoundtable.UI
{
    using System.Collections.Generic;
    using CalradiaRoundtable.Core;
    using CalradiaRoundtable.Models;
    using TaleWorlds.CampaignSystem;
    using TaleWorlds.Core;
    using TaleWorlds.Localization;

    /// <summary>
    /// 御前会议伞式议程单：把各项议题汇成一张单子，选定后转到对应的界面。
    /// 「重议国是」始终在列；君主另有守备、催封、政体等专条。
    /// </summary>
    public static class PrivyCouncilUI
    {
        /// <summary>
        /// Kingdom waiting to be shown; a second Request before ProcessPending runs replaces the
        /// first.
        /// </summary>
        private static Kingdom _pending;
        /// <summary>
        /// True from the moment a list is opened until Reset, so ProcessPending cannot open a
        /// second list on top of it.
        /// </summary>
        private static bool _showing;

        public static void Request(Kingdom kingdom) { _pending = kingdom; }

        public static void ProcessPending()
        {
            if (_showing || _pending == null)
                return;
            // _pending stays set while the list is on screen; only Reset clears it, so once a list
            // closes a fresh Request is needed before another one appears.
            var kingdom = _pending;
            _showing = true;
            try
            {
                ShowAgenda(kingdom);
            }
            catch (Exception ex)
            {
                // If building or opening the list throws, both flags are cleared so a later
                // Request can still open a list.
                RoundtableDiagnostics.LogError("[御前会议] 议事单异常：" + ex.GetType().Name + ": " + ex.Message);
                Reset();
            }
        }

        private static void Reset() { _showing = false; _pending = null; }

        private static void ShowAgenda(Kingdom kingdom)
        {
            var items = BuildAgenda(kingdom);
            // Each branch must reach Reset through its callbacks, or _showing stays true and no
            // further list can open.
            if (M2Ui.Enabled)
            {
                // Reset runs before Route here, so the screen that Route opens starts with the
                // flags already cleared; only the first selected id is used.
                M2ChoiceScreen.Request(new M2ChoiceRequest
                {
                    Title = Localizer.Get("privy_agenda_title"),
                    HeadLine = Localizer.Get("privy_agenda_desc_full"),
                    SubLine = Localizer.Get("privy_agenda_hint_line"),
                    FootNote = Localizer.Get("privy_agenda_footnote"),
                    Items = items,
                    MultiSelect = false,
                    PrimaryLabel = Localizer.Get("privy_agenda_confirm"),
                    CancelLabel = Localizer.Get("privy_agenda_cancel"),
                    LogTag = "[御前会议]",
                    OnConfirm = delegate(List<string> ids) { Reset(); if (ids != null && ids.Count > 0) Route(kingdom, ids[0]); },
                    OnCancel = Reset
                });
                return;
            }
            // Minimum and maximum selection are both 1, so confirming needs exactly one element;
            // Route runs first and Reset sits in finally, so the flags clear even if Route throws.
            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(
                Localizer.Get("privy_agenda_title"),
                Localizer.Get("privy_agenda_desc"),
                ToInquiryElements(items),
                true,
                1,
                1,
                Localizer.Get("privy_agenda_confirm"),
                Localizer.Get("privy_agenda_cancel"),
                delegate(List<InquiryElement> sel)
                {
                    try
                    {
                        if (sel != null && sel.Count > 0)
                            Route(kingdom, sel[0].Identifier as string);
                    }
                    catch (Exception ex)
                    {
                        RoundtableDiagnostics.LogError("[御前会议] 议题跳转异常：" + ex.GetType().Name + ": " + ex.Message);
                    }
                    finally { Reset(); }
                },
                delegate(List<InquiryElement> sel) { Reset(); },
                "",
                false),
                true,
                false);
        }

        /// <summary>
        /// 议程的组成由「你是臣下还是君主」定夺：臣下只有重议国是与封地两条；君主另有守备、催封、政体三条专条。
        /// </summary>
        private static List<M2ChoiceItem> BuildAgenda(Kingdom kingdom)
        {
            bool ruler = RoundtableEngine.IsPlayerRuler(kingdom);
            // Strategy and fief are listed for everyone; the fief title, hint and detail switch on
            // ruler, and the vassal variant quotes the claim influence cost.
            var items = new List<M2ChoiceItem>
            {
                new M2ChoiceItem("strategy", Localizer.Get("privy_agenda_strategy"),
                    Localizer.Get("privy_agenda_strategy_hint"), true, null, Localizer.Get("privy_agenda_strategy_detail")),
                new M2ChoiceItem("fief", ruler ? Localizer.Get("privy_agenda_fief_ruler") : Localizer.Get("privy_agenda_fief_vassal"),
                    ruler ? Localizer.Get("privy_agenda_fief_ruler_hint") : Localizer.Get("fief_council_claim_hint", FiefCouncilUI.ClaimInfluenceCost),
                    true, null, ruler ? Localizer.Get("privy_agenda_fief_ruler_detail") : Localizer.Get("privy_agenda_fief_vassal_detail", FiefCouncilUI.ClaimInfluenceCost))
            };
            if (ruler)
            {
                items.Add(new M2ChoiceItem("defense", Localizer.Get("privy_agenda_defense"),
                    Localizer.Get("privy_agenda_defense_hint"), true, null, Localizer.Get("privy_agenda_defense_detail")));
                items.Add(new M2ChoiceItem("expedite", Localizer.Get("privy_agenda_expedite"),
                    Localizer.Get("privy_agenda_expedite_hint"), true, null, Localizer.Get("privy_agenda_expedite_detail")));
                // The government item names the current government and its summary, each picked by
                // language, and quotes both reform costs.
                var g = RoundtableEngine.GetGovernment(kingdom);
                items.Add(new M2ChoiceItem("government", Localizer.Get("privy_agenda_government"),
                    string.Format(Localizer.Get("privy_agenda_gov_hint"), Localizer.Pick(g.Name, g.NameEn)),
                    true, null, string.Format(Localizer.Get("privy_agenda_gov_detail"), Localizer.Pick(g.Name, g.NameEn), Localizer.Pick(g.Summary, g.SummaryEn), GovernmentUI.ReformInfluenceCost, GovernmentUI.ReformGoldCost)));
            }
            // Worked case: a ruler with clan meetings enabled and 2 pending motions gets strategy,
            // fief, defense, expedite, government and motion, six items; a vassal with clan
            // meetings disabled gets strategy, fief and politics, three items.
            if (!ClanMeetingEngine.Enabled)
            {
                var state = RoundtableEngine.GetState(kingdom);
                int pacts = RoundtableEngine.ActivePacts(state).Count;
                // A missing state or faction list counts as zero alliances.
                int alliances = state?.Factions?.Count ?? 0;
                items.Add(new M2ChoiceItem("politics", Localizer.Get("privy_agenda_politics"),
                    Localizer.Get("privy_agenda_politics_hint", pacts, alliances), true, null,
                    Localizer.Get("privy_agenda_politics_detail", pacts, alliances)));
            }
            else if (ruler)
            {
                // 尚待裁决的动议，统一在这里列出
                var motions = ClanMotionRegistry.PendingFor(kingdom);
                // With no pending motions the item is left out entirely rather than shown with a
                // zero count.
                if (motions.Count > 0)
                    items.Add(new M2ChoiceItem("motion", Localizer.Get("privy_agenda_motion", motions.Count),
                        Localizer.Get("privy_agenda_motion_hint", motions.Count), true, null,
                        Localizer.Get("privy_agenda_motion_detail", motions.Count)));
            }
            return items;
        }

        /// <summary>
        /// The id becomes the element identifier, which Route reads back with an as-string cast;
        /// the detail text becomes the hover hint, and no image is set.
        /// </summary>
        private static List<InquiryElement> ToInquiryElements(List<M2ChoiceItem> items)
        {
            var list = new List<InquiryElement>();
            foreach (var it in items)
                list.Add(new InquiryElement(it.Id, it.Title, null, it.Enabled, it.Detail));
            return list;
        }

        /// <summary>
        /// Ids not matched below, including null, fall through with no action.
        /// </summary>
        private static void Route(Kingdom kingdom, string agenda)
        {
            switch (agenda)
            {
                case "strategy": RoundtableEngine.TriggerCouncil(kingdom, RoundtableReason.Manual, true, true); break;
                // BuildAgenda never produces this id; receiving it only logs an error.
                case "m2ui": RoundtableDiagnostics.LogError("[御前会议] 收到已下线的议程 m2ui（自绘决议选择已正式接入，请走「重议国是」）"); break;
                case "motion": ClanMotionUI.Request(kingdom); break;
                case "fief": FiefCouncilUI.Request(kingdom); break;
                case "defense": DefenseCouncilUI.Request(kingdom); break;
                case "expedite": FiefExpediteUI.Request(kingdom); break;
                case "government": GovernmentUI.Request(kingdom); break;
                case "politics": PoliticalEcologyUI.Request(kingdom); break;
            }
        }
    }
}
