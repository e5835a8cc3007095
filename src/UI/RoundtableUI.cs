/*
 * Runs the player's part of a kingdom council. It shows the proposal list, lets the player lobby
 * undecided clans, confirms the cost, optionally lets them trade influence for gold, and for a
 * ruler's offensive motion asks for a target. It then writes the resulting resolution into the
 * kingdom state and charges the player. Each step has two forms: a Gauntlet screen when
 * M2Ui.Enabled is set, or the game's native inquiry dialogs otherwise, and both forms lead to the
 * same next step. Native follow-up dialogs opened from inside another dialog's callback wait in
 * one pending slot until ProcessPendingInquiry runs them. The static set of lobbied clan ids links
 * the steps; it is cleared at each entry point and after finalizing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CalradiaRoundtable.Core;
using CalradiaRoundtable.Core.Settings;
using CalradiaRoundtable.Models;
using Helpers;
using CalradiaRoundtable.UI.Gauntlet;
using MCM.Abstractions.Base.Global;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;

namespace CalradiaRoundtable.UI
{
    /// <summary>
    /// Static and stateful: the pending dialog slot and the lobbied clan set are shared by every
    /// council shown through this class, so only one proposal chain can be in progress at a time.
    /// </summary>
    public static class RoundtableUI
    {
        /// <summary>
        /// Number of cells in each index bar drawn by Bar; also reused as the large step of the
        /// influence substitution number input.
        /// </summary>
        private const int BarLength = 10;
        /// <summary>
        /// How many clan proposals BuildCouncilText asks DraftGenerator.BuildProposals for in the
        /// council summary.
        /// </summary>
        private const int SummaryProposalCount = 3;
        /// <summary>
        /// Upper bound passed to GetTargetCandidates, and shown to the player in the target
        /// screen's subline.
        /// </summary>
        private const int MaxTargetOptions = 12;
        /// <summary>
        /// Support score at or above which a clan counts as a supporter; the same cut-off is used
        /// by DescribeSupportFor, ShowLobby and DescribeLobbySupport, so the lists agree.
        /// </summary>
        private const float SupportThreshold = 50f;
        /// <summary>
        /// In the lobby list, a non-supporting clan whose score is strictly above this is labelled
        /// neutral, and anything at or below it is labelled opposed; for example 35 is neutral and
        /// 20 is opposed.
        /// </summary>
        private const float NeutralStanceThreshold = 20f;
        
        /// <summary>
        /// Holds at most one deferred dialog; scheduling a second one before ProcessPendingInquiry
        /// runs replaces the first, which is then never shown.
        /// </summary>
        private static Action? _pendingInquiry;

        /// <summary>把原生询问「推迟到下一帧」执行，由 ProcessPendingInquiry 取出并执行。</summary>
        private static void ShowInquiryNextFrame(Action showAction) => _pendingInquiry = showAction;

        /// <summary>
        /// Meant to be called repeatedly by the host, for example once per frame; each call shows
        /// at most one deferred dialog.
        /// </summary>
        public static void ProcessPendingInquiry()
        {
            // The slot is copied and cleared before the action runs, so an action that schedules
            // another deferred dialog keeps it for the next call instead of having it wiped here.
            Action? a = _pendingInquiry;
            if (a == null) return;
            _pendingInquiry = null;
            try { a(); } catch { /* 推迟执行失败就本次作罢，下一次询问会再开 */ }
        }

        /// <summary>
        /// Entry point for the council. It returns silently unless a current resolution exists, the
        /// player's clan belongs to this kingdom and the engine says the player is this council's
        /// proposer.
        /// </summary>
        public static void ShowCouncil(Kingdom kingdom, KingdomState state)
        {
            Clan? clanPlayer = Clan.PlayerClan;

            // A current resolution is required because abstaining only keeps it, and the later
            // screens describe it.
            if (state.CurrentResolution == null)
            {
                return;
            }
            
            if (clanPlayer == null || clanPlayer.Kingdom != kingdom) return;
            if (!RoundtableEngine.IsPlayerProposer(kingdom)) return;

            // 出议会前先放一段「过场」。
            // 出问题就只把这条演示拿掉——议会本身不受影响。
            try
            {
                // A missing settings instance counts as the cutscene being enabled.
                if (GlobalSettings<RoundtableSettings>.Instance?.CouncilCutsceneEnabled ?? true)
                {
                    // The scene notification is wrapped in try/catch, so a failure only drops the
                    // cutscene and the council dialogs still open.
                    MBInformationManager.ShowSceneNotification(new RoundtableSceneNotificationItem(kingdom));
                }
            }
            catch { }

            // The Gauntlet branch clears the lobbied set itself because it skips
            // ShowProposalSelection, which normally does that.
            if (CalradiaRoundtable.UI.Gauntlet.M2Ui.Enabled)
            {
                _lobbiedClans.Clear();
                CalradiaRoundtable.UI.Gauntlet.M2CouncilSelectScreen.Request(kingdom, state);
                return;
            }

            ShowProposalSelection(kingdom, state);
        }

        /// <summary>
        /// Reports that the player cannot pay. Only one unit is named: influence if the player's
        /// influence is below the amount needed, otherwise denars, even when both are short.
        /// </summary>
        private static void NotifySubstituteShortfall(Clan playerClan, int influence, int gold)
        {
            string shortUnit = Localizer.Get(playerClan.Influence < influence ? "unit_influence" : "unit_denars");
            RoundtableDiagnostics.Notify(Localizer.Get("substitute_shortfall", influence, gold, shortUnit));
        }

        /// <summary>
        /// Back path used by every cancel and shortfall in the chain. It routes like ShowCouncil
        /// but skips the membership checks and the cutscene, because the chain already passed them.
        /// </summary>
        private static void ReturnToProposalSelection(Kingdom kingdom, KingdomState state)
        {
            if (CalradiaRoundtable.UI.Gauntlet.M2Ui.Enabled)
            {
                _lobbiedClans.Clear();
                CalradiaRoundtable.UI.Gauntlet.M2CouncilSelectScreen.Request(kingdom, state);
                return;
            }
            ShowProposalSelection(kingdom, state);
        }

        /// <summary>
        /// Native proposal list. Exactly one level must be picked (minimum and maximum 1); the
        /// affirmative button leads to OnPropose and the negative one to OnAbstain, with titles and
        /// labels worded for ruler or vassal.
        /// </summary>
        private static void ShowProposalSelection(Kingdom kingdom, KingdomState state)
        {
            _lobbiedClans.Clear();
            bool isRuler = RoundtableEngine.IsPlayerRuler(kingdom);

            MultiSelectionInquiryData data = new MultiSelectionInquiryData(
                isRuler ? Localizer.Get("council_title_ruler") : Localizer.Get("council_title_vassal"),
                BuildCouncilText(kingdom, state, isRuler),
                BuildProposalOptions(kingdom, state),
                true,
                1, 1,
                isRuler ? Localizer.Get("propose_ruler") : Localizer.Get("propose_vassal"),
                isRuler ? Localizer.Get("abstain_ruler") : Localizer.Get("abstain_vassal"),
                delegate(List<InquiryElement> selected) { OnPropose(kingdom, state, selected); },
                delegate(List<InquiryElement> _) { OnAbstain(kingdom, state); },
                "", false);

            MBInformationManager.ShowMultiSelectionInquiry(data, true);
        }

        /// <summary>
        /// Builds one option per feasible MobilizationLevel in enum declaration order. Each
        /// element's identifier is the level itself, so OnPropose can cast it back.
        /// </summary>
        private static List<InquiryElement> BuildProposalOptions(Kingdom kingdom, KingdomState state)
        {
            List<InquiryElement> elements = new List<InquiryElement>();
            foreach (MobilizationLevel level in (MobilizationLevel[])Enum.GetValues(typeof(MobilizationLevel)))
            {
                // Infeasible levels are left out entirely rather than shown disabled.
                if (!DraftGenerator.IsFeasible(kingdom, state, level)) continue;
                Kingdom? target = DraftGenerator.GetTargetFor(kingdom, state, level);
                string targetKindId = DraftGenerator.TargetKindIdOf(level);
                string targetKind = DraftGenerator.TargetKindOf(level);
                string price = StateManager.DescribeMobilizationCost(level);
                string desire = DraftGenerator.WarDesireText(level);
                // The closing hint depends on whether the level targets a whole kingdom (the
                // "kingdom" kind id) or something else.
                string nextSlot = targetKindId == "kingdom"
                    ? Localizer.Get("proposal_next_kingdom")
                    : Localizer.Get("proposal_next_target");
                // Levels without a target use a shorter text that omits the target kind, the name
                // and the next-step hint.
                string detail = target != null
                    ? Localizer.Get("proposal_option_with_target", targetKind, target.Name, desire, price, nextSlot)
                    : Localizer.Get("proposal_option_no_target", desire, price);
                string supportLine = DescribeSupportFor(kingdom, state, level);
                // DescribeSupportFor returns an empty string when none of the top clans had a
                // leader, so no empty support line is added.
                if (!string.IsNullOrEmpty(supportLine))
                {
                    detail += "\n" + supportLine;
                }

                elements.Add(new InquiryElement(level, DraftGenerator.NameOf(level), null, true, detail));
            }

            return elements;
        }

        /// <summary>
        /// Lets the player cover part of the influence cost with gold at GoldPerInfluence denars
        /// per point. Both callers pass the confirmed total gold (proposal gold plus lobbying) as
        /// lobbyGold, so the substitution is worked out on top of that sum.
        /// </summary>
        private static void ShowSubstituteInput(Kingdom kingdom, KingdomState state, Clan playerClan,
            MobilizationLevel level, int lobbyGold, List<Clan> opponents, bool isRuler)
        {
            int baseInfluence = ResolutionCost.BaseInfluenceCost(state, playerClan, level);
            int maxSub = ResolutionCost.MaxSubstituteInfluence(state, playerClan, level);
            // Falls back to 1000 denars per influence point when no settings instance is
            // available.
            int gpi = GlobalSettings<RoundtableSettings>.Instance?.GoldPerInfluence ?? 1000;

            if (CalradiaRoundtable.UI.Gauntlet.M2Ui.Enabled)
            {
                var req = new CalradiaRoundtable.UI.Gauntlet.M2ChoiceRequest();
                req.Title = Localizer.Get("substitute_title");
                req.HeadLine = Localizer.Get("substitute_head",
                    DraftGenerator.NameOf(level), baseInfluence, maxSub, gpi,
                    lobbyGold > 0 ? Localizer.Get("substitute_lobby_note", lobbyGold) : "");
                req.SubLine = Localizer.Get("substitute_subline");
                req.FootNote = Localizer.Get("substitute_footnote");
                req.MultiSelect = false;
                req.PrimaryLabel = Localizer.Get("substitute_confirm");
                req.CancelLabel = Localizer.Get("substitute_cancel");
                req.LogTag = "[提案代价]";
                // The input ranges from 0 to maxSub and starts at 0, so confirming without
                // changing anything keeps the original influence and gold split.
                req.NumberInput = new CalradiaRoundtable.UI.Gauntlet.M2NumberInputSpec
                {
                    Min = 0, Max = maxSub, Initial = 0, UnitLabel = Localizer.Get("unit_points"),
                    StepSmall = 1, StepLarge = BarLength,
                    Preview = (int v) =>
                    {
                        // The preview only computes and formats the adjusted influence and gold
                        // for the current value; the unaffordable suffix is appended when the
                        // split cannot be paid.
                        ResolutionCost.ApplySubstitute(state, playerClan, level, v, lobbyGold, out int infP, out int gldP);
                        bool affP = ResolutionCost.CanAfford(playerClan, infP, gldP);
                        return Localizer.Get("substitute_preview", v, infP, gldP)
                            + (affP ? "" : Localizer.Get("substitute_preview_short"));
                    },
                    OnConfirm = (int v) =>
                    {
                        // Affordability is checked again for the chosen split, because moving cost
                        // to gold can make a previously affordable total unaffordable.
                        ResolutionCost.ApplySubstitute(state, playerClan, level, v, lobbyGold, out int subInfluence, out int subGold);
                        if (!ResolutionCost.CanAfford(playerClan, subInfluence, subGold))
                        {
                            NotifySubstituteShortfall(playerClan, subInfluence, subGold);
                            // On shortfall the player goes back to the proposal list, and nothing
                            // is paid, since payment happens only in FinalizeResolution.
                            ShowInquiryNextFrame(() => ReturnToProposalSelection(kingdom, state));
                            return;
                        }
                        ContinueProposal(kingdom, state, playerClan, level, isRuler, subInfluence, subGold);
                    },
                };
                // Cancelling returns to the proposal list through the deferred slot rather than
                // directly.
                req.OnCancel = () => ShowInquiryNextFrame(() => ReturnToProposalSelection(kingdom, state));
                CalradiaRoundtable.UI.Gauntlet.M2ChoiceScreen.Request(req);
                return;
            }

            // Native fallback: the same information as plain text, followed by a prompt asking for
            // a number between 0 and maxSub.
            var sb = new StringBuilder();
            sb.AppendLine(Localizer.Get("substitute_native_head", DraftGenerator.NameOf(level), baseInfluence));
            sb.AppendLine(Localizer.Get("substitute_native_max", maxSub, gpi));
            if (lobbyGold > 0)
            {
                sb.AppendLine(Localizer.Get("substitute_native_lobby", lobbyGold));
            }

            sb.AppendLine();
            sb.AppendLine(Localizer.Get("substitute_native_prompt", maxSub));

            // Deferred because this runs inside the previous dialog's confirm callback.
            ShowInquiryNextFrame(() => InformationManager.ShowTextInquiry(new TextInquiryData(
            Localizer.Get("substitute_title"),
            sb.ToString(),
            true, true,
            Localizer.Get("substitute_confirm"),
            Localizer.Get("substitute_cancel"),
            delegate(string input)
            {
                // Input that is empty or does not parse becomes 0, meaning no substitution.
                if (!int.TryParse(input?.Trim(), out int value)) value = 0;
                ResolutionCost.ApplySubstitute(state, playerClan, level, value, lobbyGold, out int subInfluence, out int subGold);
                if (!ResolutionCost.CanAfford(playerClan, subInfluence, subGold))
                {
                    NotifySubstituteShortfall(playerClan, subInfluence, subGold);
                    ShowInquiryNextFrame(() => ReturnToProposalSelection(kingdom, state));
                    return;
                }
                ContinueProposal(kingdom, state, playerClan, level, isRuler, subInfluence, subGold);
            },
            () => ShowInquiryNextFrame(() => ReturnToProposalSelection(kingdom, state)),
            false, null, "", ""), false));
        }

        /// <summary>
        /// Summarises support for a level among the five clans with the most influence, splitting
        /// them into supporters and opponents at SupportThreshold.
        /// </summary>
        private static string DescribeSupportFor(Kingdom kingdom, KingdomState state, MobilizationLevel level)
        {
            List<string> support = new List<string>();
            List<string> oppose = new List<string>();
            // Clans are ordered by influence before taking five, so with ten clans only the five
            // largest by influence appear.
            foreach (Clan clan in kingdom.Clans.OrderByDescending(x => x.Influence).Take(5))
            {
                // Clans without a leader are skipped and do not count towards either list.
                if (clan?.Leader == null) continue;
                float score = DraftGenerator.CalculateClanSupportForDraft(state, clan, level);
                if (score >= SupportThreshold) support.Add(clan.Name.ToString());
                else oppose.Add(clan.Name.ToString());
            }

            // Empty only when no clan among the top five has a leader; otherwise both prefixes are
            // printed, even with one side empty.
            if (support.Count == 0 && oppose.Count == 0) return "";
            return RoundtableUIConstants.SupportPrefix + string.Join("、", support) + " / " + RoundtableUIConstants.OpposePrefix + string.Join("、", oppose);
        }

        /// <summary>
        /// Composes the council body text: the term line, an optional reason, a peacetime note, the
        /// government, three index bars, the national tendency, key clan proposals and the player's
        /// role.
        /// </summary>
        private static string BuildCouncilText(Kingdom kingdom, KingdomState state, bool isRuler)
        {
            StringBuilder sb = new StringBuilder();
            // An empty term label falls back to the localized annual label.
            string season = string.IsNullOrEmpty(state.CouncilTermLabel) ? Localizer.Get("term_annual") : state.CouncilTermLabel;
            sb.AppendLine(Localizer.Get("council_term_line", kingdom.Name, state.CouncilYear, state.CouncilTerm, season));
            string reasonText = RoundtableEngine.ReasonPhrase(state.RoundtableReason, state);
            if (!string.IsNullOrEmpty(reasonText))
            {
                // The reason phrase may end in a full-width comma or colon meant for joining text;
                // these are trimmed so it reads as a standalone line.
                sb.AppendLine(reasonText.TrimEnd('，', '：'));
            }

            if (state.RoundtableReason == RoundtableReason.Peacetime)
            {
                sb.AppendLine();
                sb.AppendLine(Localizer.Get("note_peacetime"));
            }

            GovernmentProfile profile = RoundtableEngine.GetGovernment(kingdom);
            // Localizer.Pick chooses between the profile's native and English name and summary.
            sb.AppendLine(Localizer.Get("gov_label") + Localizer.Pick(profile.Name, profile.NameEn) + Localizer.Get("gov_summary_sep") + Localizer.Pick(profile.Summary, profile.SummaryEn));
            sb.AppendLine();

            // Each index is drawn as a bar plus its number; Bar assumes indices on a 0–100 scale.
            sb.AppendLine(Localizer.Get("council_index_id", Bar(state.IdIndex), state.IdIndex));
            sb.AppendLine(Localizer.Get("council_index_ego", Bar(state.EgoIndex), state.EgoIndex));
            sb.AppendLine(Localizer.Get("council_index_superego", Bar(state.SuperEgoIndex), state.SuperEgoIndex));
            sb.AppendLine();
            sb.AppendLine(Localizer.Get("national_tendency") + DraftGenerator.NameOf(DraftGenerator.GetNationalTendency(state)));
            sb.AppendLine();
            sb.AppendLine(Localizer.Get("key_clan_proposals"));
            // Lists whatever BuildProposals returns for the requested count, each with its clan
            // resolved to a display name.
            var proposals = DraftGenerator.BuildProposals(kingdom, state, SummaryProposalCount);
            foreach (RoundtableProposal proposal in proposals)
            {
                sb.AppendLine("  " + ClanName(proposal.ClanId) + "：" + DraftGenerator.Describe(proposal));
            }

            sb.AppendLine();
            sb.AppendLine(isRuler ? Localizer.Get("identity_ruler") : Localizer.Get("identity_vassal"));
            return sb.ToString();
        }

        /// <summary>
        /// Maps a 0–100 value onto BarLength cells. For 47: 47/100×10 = 4.7, which rounds to 5 lit
        /// cells followed by 5 empty ones.
        /// </summary>
        private static string Bar(float value)
        {
            // Math.Round uses banker's rounding by default, so 45 gives 4.5 and rounds to 4 lit
            // cells, while 55 gives 5.5 and rounds to 6.
            int lit = (int)Math.Round(value / 100f * BarLength);
            // Out-of-range values are clamped: 130 gives 10 lit cells and negative values give
            // none.
            lit = Math.Max(0, Math.Min(BarLength, lit));
            return new string('█', lit) + new string('░', BarLength - lit);
        }

        /// <summary>
        /// Linear scan of Clan.All; an unknown id is shown raw instead of failing.
        /// </summary>
        private static string ClanName(string clanId)
        {
            Clan? clan = Clan.All.FirstOrDefault(c => c.StringId == clanId);
            return clan == null ? clanId : clan.Name.ToString();
        }

        private static void OnPropose(Kingdom kingdom, KingdomState state, List<InquiryElement> selected)
        {
            Clan? clanPlayer = Clan.PlayerClan;

            // A null or empty selection does nothing and leaves the dialog chain closed.
            if (clanPlayer == null || selected == null || selected.Count == 0) return;

            // The identifier is the MobilizationLevel stored by BuildProposalOptions.
            MobilizationLevel level = (MobilizationLevel)selected[0].Identifier;

            bool isRuler = RoundtableEngine.IsPlayerRuler(kingdom);

            // The base influence and gold cost is fixed here, before lobbying, and passed
            // unchanged down the chain; lobbying gold is added later as a separate amount.
            ResolutionCost.CalculateFinalCost(state, clanPlayer, level, out int influenceCost, out int goldCost);

            List<Clan> opponents = DraftGenerator.GetOpposingClans(kingdom, level);
            ShowLobby(kingdom, state, clanPlayer, level, influenceCost, goldCost, opponents, isRuler);
        }

        /// <summary>
        /// Offers clans that do not yet support the level for lobbying at a fixed gold price each.
        /// Confirm leads to ConfirmLobby; skip leads straight to cost confirmation without
        /// lobbying.
        /// </summary>
        private static void ShowLobby(Kingdom kingdom, KingdomState state, Clan playerClan,
            MobilizationLevel level, int influenceCost, int goldCost,
            List<Clan> opponents, bool isRuler)
        {
            // Starts each lobby round empty so earlier selections cannot leak into this proposal.
            _lobbiedClans.Clear();

            Clan? ruler = kingdom.RulingClan;
            var candidates = new List<CalradiaRoundtable.UI.Gauntlet.M2ChoiceItem>();
            // The per-clan price shown in the texts is LobbyGoldCost for a count of one.
            int oneGold = ResolutionCost.LobbyGoldCost(1);
            foreach (Clan clan in kingdom.Clans)
            {
                // The player and the ruling clan are never lobbying targets, and leaderless clans
                // are ignored.
                if (clan == playerClan || clan == ruler || clan?.Leader == null) continue;
                float score = DraftGenerator.CalculateClanSupportForDraft(state, clan, level);
                if (score >= SupportThreshold) continue; // 本来就支持的，用不着游说
                string stance = Localizer.Get(score > NeutralStanceThreshold ? "lobby_stance_neutral" : "lobby_stance_oppose");
                string detail = Localizer.Get("lobby_detail", stance, score, oneGold);
                // Candidates start selected, so confirming without changes lobbies every undecided
                // clan.
                candidates.Add(new CalradiaRoundtable.UI.Gauntlet.M2ChoiceItem(
                    clan.StringId, clan.Name?.ToString() ?? clan.StringId,
                    Localizer.Get("lobby_row_hint", stance, score),
                    initiallySelected: true, detail: detail));
            }

            // With nobody left to persuade, the lobby step is skipped and the chain goes straight
            // to cost confirmation.
            if (candidates.Count == 0)
            {
                ShowCostConfirmation(kingdom, state, playerClan, level, influenceCost, goldCost, opponents, isRuler);
                return;
            }

            if (CalradiaRoundtable.UI.Gauntlet.M2Ui.Enabled)
            {
                var req = new CalradiaRoundtable.UI.Gauntlet.M2ChoiceRequest();
                req.Title = Localizer.Get("lobby_title");
                req.HeadLine = Localizer.Get("lobby_head", DraftGenerator.NameOf(level), oneGold);
                req.SubLine = Localizer.Get("lobby_subline", ResolutionCost.DescribeCost(influenceCost, goldCost));
                req.FootNote = Localizer.Get("lobby_footnote");
                req.Items = candidates;
                req.MultiSelect = true;
                req.PrimaryLabel = Localizer.Get("lobby_confirm");
                req.CancelLabel = Localizer.Get("lobby_skip");
                req.LogTag = "[游说]";
                req.OnConfirm = ids => ConfirmLobby(kingdom, state, playerClan, level, influenceCost, goldCost, opponents, isRuler, ids);
                req.OnCancel = () => ShowCostConfirmation(kingdom, state, playerClan, level, influenceCost, goldCost, opponents, isRuler);
                CalradiaRoundtable.UI.Gauntlet.M2ChoiceScreen.Request(req);
                return;
            }

            var elements = new List<InquiryElement>();
            foreach (CalradiaRoundtable.UI.Gauntlet.M2ChoiceItem item in candidates)
            {
                // The native dialog carries Clan objects, so each candidate id is mapped back to
                // its clan; an id that matches no clan is dropped.
                Clan? c = Clan.All.FirstOrDefault(x => x.StringId == item.Id);
                if (c != null) elements.Add(new InquiryElement(c, item.Title, null, true, item.Detail));
            }
            var sb = new StringBuilder();
            sb.AppendLine(Localizer.Get("lobby_native_head", DraftGenerator.NameOf(level)));
            sb.AppendLine(Localizer.Get("lobby_native_price", ResolutionCost.LobbyGoldCost(1)));
            sb.AppendLine(Localizer.Get("lobby_native_cost", ResolutionCost.DescribeCost(influenceCost, goldCost)));
            sb.AppendLine(Localizer.Get("lobby_native_hint"));

            // The minimum of 0 lets the player confirm with nothing selected, which behaves like
            // skipping. Deferred like the other follow-up dialogs, as this runs inside the
            // proposal dialog's callback.
            ShowInquiryNextFrame(() => MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(
                Localizer.Get("lobby_title"),
                sb.ToString(),
                elements,
                true, 0, elements.Count,
                Localizer.Get("lobby_confirm"), Localizer.Get("lobby_skip"),
                delegate(List<InquiryElement> sel) { ConfirmLobby(kingdom, state, playerClan, level, influenceCost, goldCost, opponents, isRuler, ToClanIds(sel)); },
                delegate(List<InquiryElement> _) { ShowCostConfirmation(kingdom, state, playerClan, level, influenceCost, goldCost, opponents, isRuler); },
                "", false), true));
        }

        /// <summary>
        /// Converts native selections back to clan ids so both branches can call ConfirmLobby the
        /// same way. A null selection gives an empty list, which means no lobbying.
        /// </summary>
        private static List<string> ToClanIds(List<InquiryElement>? selected)
        {
            var result = new List<string>();
            if (selected == null) return result;
            foreach (InquiryElement e in selected)
            {
                if (e.Identifier is Clan c && c != null) result.Add(c.StringId);
            }
            return result;
        }

        /// <summary>
        /// Records the selected clans, logs the spend and, if any clan was lobbied, previews the
        /// outcome before showing the cost screen.
        /// </summary>
        private static void ConfirmLobby(Kingdom kingdom, KingdomState state, Clan playerClan,
            MobilizationLevel level, int influenceCost, int goldCost,
            List<Clan> opponents, bool isRuler, List<string> clanIds)
        {
            _lobbiedClans.Clear();
            if (clanIds != null)
            {
                // Null or empty ids are ignored, and the HashSet removes duplicates.
                foreach (string id in clanIds) { if (!string.IsNullOrEmpty(id)) _lobbiedClans.Add(id); }
            }
            // Ids are resolved against Clan.All, so ids that match no clan neither count nor cost
            // gold.
            List<Clan> lobbied = ResolveLobbiedClans();
            int lobbyCount = lobbied.Count;
            // The lobby price follows the resolved count; for zero clans the value is still passed
            // on, but the cost screen shows lobby lines only when the count is positive.
            int lobbyGold = ResolutionCost.LobbyGoldCost(lobbyCount);
            if (lobbyCount > 0)
            {
                string names = string.Join("、", lobbied.Select(c => c.Name.ToString()));
                // Written through LogError, so the spend is always recorded in the diagnostics
                // log.
                RoundtableDiagnostics.LogError($"[游说] {playerClan.Name} 花费 {lobbyGold} 第纳尔游说 {lobbyCount} 家：{names}");
            }

            float? previewScore = null;
            if (lobbyCount > 0)
            {
                // A throwaway resolution is generated with the lobbied clans only to read its
                // PassedScore; it is not stored in state. Ruler and vassal use the same generators
                // as FinalizeResolution.
                var preview = isRuler
                    ? DraftGenerator.GeneratePlayerResolution(kingdom, state, playerClan, level, null, null, lobbied)
                    : DraftGenerator.GenerateResolutionWithPlayerProposal(
                        kingdom, state, kingdom.RulingClan,
                        DraftGenerator.GetClanProposal(kingdom, kingdom.RulingClan), playerClan, level,
                        lobbied);
                previewScore = preview.PassedScore;
            }
            ShowCostConfirmation(kingdom, state, playerClan, level, influenceCost, goldCost, opponents, isRuler, lobbyGold, lobbyCount, previewScore);
        }

        /// <summary>
        /// Returns the clans whose ids are in the lobbied set, in Clan.All order rather than the
        /// order they were selected.
        /// </summary>
        private static List<Clan> ResolveLobbiedClans()
        {
            var list = new List<Clan>();
            foreach (Clan c in Clan.All)
            {
                if (_lobbiedClans.Contains(c.StringId)) list.Add(c);
            }
            return list;
        }

        private static string DescribeLobbySupport(Kingdom kingdom, StrategicResolution resolution)
        {
            // resolution.ClanSupport 已按游说后结果写好，这里只负责按同样的赞成/反对阈值插上游说标记
            List<string> support = new List<string>();
            List<string> oppose = new List<string>();
            // Unlike DescribeSupportFor, this covers every clan with a leader, not only the top
            // five.
            foreach (Clan clan in kingdom.Clans)
            {
                if (clan?.Leader == null) continue;
                // A clan missing from ClanSupport counts as 0 and is listed as opposed.
                float score = resolution.ClanSupport.TryGetValue(clan.StringId, out float v) ? v : 0f;
                string mark = _lobbiedClans.Contains(clan.StringId) ? "（" + RoundtableUIConstants.LobbiedMark + "）" : "";
                if (score >= SupportThreshold) support.Add($"{clan.Name}{mark}");
                else oppose.Add($"{clan.Name}{mark}");
            }

            return RoundtableUIConstants.SupportPrefix + string.Join("、", support) + " / " + RoundtableUIConstants.OpposePrefix + string.Join("、", oppose);
        }

        /// <summary>
        /// Final branch before finalizing. Influence and gold arrive already adjusted by
        /// substitution or lobbying, and vassals never get to pick a target.
        /// </summary>
        private static void ContinueProposal(Kingdom kingdom, KingdomState state, Clan playerClan,
            MobilizationLevel level, bool isRuler, int influenceCost, int goldCost)
        {
            // 只有君主提出进攻性动议时才需要点名目标
            if (isRuler && DraftGenerator.IsOffensive(level))
            {
                // Deferred because this is reached from a dialog's confirm callback; this is why
                // ShowTargetSelection can open its native dialog directly.
                ShowInquiryNextFrame(() => ShowTargetSelection(kingdom, state, playerClan, level, influenceCost, goldCost));
                return;
            }

            // Passing isRuler keeps the vassal path, which merges the player's proposal with the
            // ruler's.
            FinalizeResolution(kingdom, state, playerClan, level, null, isRuler, influenceCost, goldCost);
        }

        /// <summary>
        /// The only place in this class where the proposal cost is charged; it is called from
        /// FinalizeResolution.
        /// </summary>
        private static void PayProposalCost(Clan clan, int influence, int gold)
        {
            ResolutionCost.ApplyCost(clan, influence, gold);
        }

        /// <summary>
        /// Shows who opposes the level, any lobbying and its preview score, the total cost and the
        /// player's wealth, then asks for confirmation. Nothing is charged here.
        /// </summary>
        private static void ShowCostConfirmation(Kingdom kingdom, KingdomState state, Clan playerClan,
            MobilizationLevel level, int influenceCost, int goldCost,
            List<Clan> opponents, bool isRuler, int lobbyGold = 0, int lobbyCount = 0, float? previewScore = null)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(Localizer.Get("costconfirm_opposed_head", DraftGenerator.NameOf(level)));

            // At most four opponents are listed by name, each with the level their clan is
            // pushing; if there are more, only the count is added.
            foreach (Clan rival in opponents.Take(4))
            {
                sb.AppendLine(Localizer.Get("costconfirm_opposed_row", rival.Name, DraftGenerator.NameOf(DraftGenerator.GetClanProposal(kingdom, rival))));
            }

            if (opponents.Count > 4)
            {
                sb.AppendLine(Localizer.Get("costconfirm_opposed_more", opponents.Count));
            }

            if (lobbyCount > 0)
            {
                sb.AppendLine(Localizer.Get("costconfirm_lobby_line", lobbyCount, lobbyGold));
                if (previewScore.HasValue)
                {
                    sb.AppendLine(Localizer.Get("costconfirm_lobby_preview", previewScore.Value));
                }
            }
            sb.AppendLine();

            // Lobby gold is added to the base gold; for example a base of 2000 plus 1500 of
            // lobbying gives 3500, which is what affordability and all later steps use.
            int totalGold = goldCost + lobbyGold;
            bool affordable = ResolutionCost.CanAfford(playerClan, influenceCost, totalGold);
            sb.AppendLine(Localizer.Get("costconfirm_total", ResolutionCost.DescribeCost(influenceCost, totalGold)));
            // Shows the clan leader's gold when there is a leader, otherwise the clan's own gold.
            sb.AppendLine(Localizer.Get("costconfirm_wealth", playerClan.Influence, playerClan.Leader?.Gold ?? playerClan.Gold));
            sb.AppendLine(affordable ? Localizer.Get("costconfirm_ask") : Localizer.Get("costconfirm_unaffordable"));

            if (CalradiaRoundtable.UI.Gauntlet.M2Ui.Enabled)
            {
                // The compact opponent line uses the same four-name cut as the native text.
                string oppLine = Localizer.Get("costconfirm_opp_line", string.Join("、", opponents.Take(4).Select(c => c.Name.ToString())) + (opponents.Count > 4 ? Localizer.Get("costconfirm_opp_more", opponents.Count) : ""));
                var detail = new StringBuilder();
                detail.Append(Localizer.Get("costconfirm_total", ResolutionCost.DescribeCost(influenceCost, totalGold)));
                detail.Append("\n" + Localizer.Get("costconfirm_wealth", playerClan.Influence, playerClan.Leader?.Gold ?? playerClan.Gold));
                if (lobbyCount > 0)
                {
                    detail.Append("\n" + Localizer.Get("costconfirm_lobby_compact", lobbyCount, lobbyGold)
                        + (previewScore.HasValue ? Localizer.Get("costconfirm_lobby_preview_inline", previewScore.Value) : ""));
                }
                detail.Append(affordable ? Localizer.Get("costconfirm_detail_confirm") : Localizer.Get("costconfirm_detail_unaffordable"));
                var req = new CalradiaRoundtable.UI.Gauntlet.M2ChoiceRequest();
                req.Title = Localizer.Get("proposal_cost_title");
                req.HeadLine = Localizer.Get("costconfirm_head", DraftGenerator.NameOf(level), oppLine);
                req.SubLine = Localizer.Get("costconfirm_total", ResolutionCost.DescribeCost(influenceCost, totalGold))
                    + (lobbyCount > 0 ? Localizer.Get("costconfirm_subline_lobby", lobbyGold) : "");
                req.FootNote = affordable ? Localizer.Get("costconfirm_foot_ok") : Localizer.Get("costconfirm_foot_no");
                // A single "ok" item that is selectable only when the total is affordable; its
                // hint switches to the unaffordable text otherwise.
                req.Items = new List<CalradiaRoundtable.UI.Gauntlet.M2ChoiceItem> {
                    new CalradiaRoundtable.UI.Gauntlet.M2ChoiceItem("ok",
                        affordable ? Localizer.Get("costconfirm_item_ok") : Localizer.Get("costconfirm_item_no"),
                        affordable ? ResolutionCost.DescribeCost(influenceCost, totalGold) : Localizer.Get("costconfirm_item_pay_no"),
                        affordable,
                        Localizer.Get("costconfirm_item_pay_no_detail", ResolutionCost.DescribeCost(influenceCost, totalGold)),
                        detail.ToString())
                };
                req.MultiSelect = false;
                req.PrimaryLabel = Localizer.Get("proposal_cost_confirm");
                req.CancelLabel = Localizer.Get("proposal_cost_cancel");
                req.LogTag = "[提案代价]";
                req.OnConfirm = ids =>
                {
                    // If any influence can be substituted, confirming always goes to the
                    // substitution screen, which checks affordability again after the split.
                    if (ResolutionCost.MaxSubstituteInfluence(state, playerClan, level) > 0)
                    {
                        ShowSubstituteInput(kingdom, state, playerClan, level, totalGold, opponents, isRuler);
                        return;
                    }
                    // With no substitution available, an unaffordable total ends the chain here
                    // with nothing charged.
                    if (!ResolutionCost.CanAfford(playerClan, influenceCost, totalGold)) return;
                    ContinueProposal(kingdom, state, playerClan, level, isRuler, influenceCost, totalGold);
                };
                // Cancel goes back to the proposal list, so a different level can be chosen.
                req.OnCancel = () => ShowInquiryNextFrame(() => ReturnToProposalSelection(kingdom, state));
                CalradiaRoundtable.UI.Gauntlet.M2ChoiceScreen.Request(req);
                return;
            }

            // 看清之前不能扣——所以对话框关掉（返回、ESC）= 影响力也好、第纳尔也好，一分不少。
            ShowInquiryNextFrame(() => InformationManager.ShowInquiry(new InquiryData(
            Localizer.Get("proposal_cost_title"),
            sb.ToString(),
            affordable,
            true,
            Localizer.Get("proposal_cost_confirm"),
            Localizer.Get("proposal_cost_cancel"),
            delegate
            {
                // Same decision as the Gauntlet confirm; in this native dialog the confirm button
                // is shown only when the total was affordable.
                if (ResolutionCost.MaxSubstituteInfluence(state, playerClan, level) > 0)
                {
                    ShowSubstituteInput(kingdom, state, playerClan, level, totalGold, opponents, isRuler);
                    return;
                }
                if (!ResolutionCost.CanAfford(playerClan, influenceCost, totalGold)) return;
                ContinueProposal(kingdom, state, playerClan, level, isRuler, influenceCost, totalGold);
            },
            () => ShowInquiryNextFrame(() => ReturnToProposalSelection(kingdom, state))), true));
        }

        /// <summary>
        /// Lets a ruler name the target of an offensive level. A great expedition targets a kingdom
        /// and is handled separately; every other offensive level picks a settlement.
        /// </summary>
        private static void ShowTargetSelection(Kingdom kingdom, KingdomState state, Clan playerClan,
            MobilizationLevel level, int influenceCost, int goldCost)
        {
            if (level == MobilizationLevel.GreatExpedition)
            {
                ShowTargetKingdomSelection(kingdom, state, playerClan, influenceCost, goldCost);
                return;
            }

            List<Settlement> candidates = DraftGenerator.GetTargetCandidates(kingdom, state, level, MaxTargetOptions);
            // Without candidates the resolution is finalized with no target instead of blocking
            // the proposal.
            if (candidates.Count == 0)
            {
                RoundtableDiagnostics.Notify(Localizer.Get("target_none", DraftGenerator.TargetKindOf(level)));
                FinalizeResolution(kingdom, state, playerClan, level, null, true, influenceCost, goldCost);
                return;
            }

            if (CalradiaRoundtable.UI.Gauntlet.M2Ui.Enabled)
            {
                // Items are keyed by settlement StringId so the confirm callback can look the
                // settlement up again.
                var items = candidates.Select(s => new CalradiaRoundtable.UI.Gauntlet.M2ChoiceItem(
                    s.StringId, s.Name?.ToString() ?? "", DraftGenerator.TargetKindOf(level),
                    initiallySelected: true,
                    detail: Localizer.Get("target_item_hint", DraftGenerator.TargetKindOf(level), s.MapFaction?.Name?.ToString() ?? "", s.Name))).ToList();
                var req = new CalradiaRoundtable.UI.Gauntlet.M2ChoiceRequest();
                req.Title = Localizer.Get("target_title");
                req.HeadLine = Localizer.Get("target_desc", DraftGenerator.NameOf(level), DraftGenerator.TargetKindOf(level));
                req.SubLine = Localizer.Get("target_subline", MaxTargetOptions);
                req.FootNote = Localizer.Get("target_footnote");
                req.Items = items;
                req.MultiSelect = false;
                req.PrimaryLabel = Localizer.Get("target_confirm");
                req.CancelLabel = Localizer.Get("target_back");
                req.LogTag = "[提案目标]";
                req.OnConfirm = ids =>
                {
                    // An id that matches no settlement gives a null target, so the resolution is
                    // finalized without a named target.
                    Settlement? t = Settlement.All.FirstOrDefault(x => x.StringId == ids[0]);
                    FinalizeResolution(kingdom, state, playerClan, level, t, true, influenceCost, goldCost);
                };
                req.OnCancel = () => ShowInquiryNextFrame(() => ReturnToProposalSelection(kingdom, state));
                CalradiaRoundtable.UI.Gauntlet.M2ChoiceScreen.Request(req);
                return;
            }

            List<InquiryElement> elements = new List<InquiryElement>();
            foreach (Settlement s in candidates)
            {
                string factionName = s.MapFaction?.Name?.ToString() ?? "";
                string hint = Localizer.Get("target_native_hint", DraftGenerator.TargetKindOf(level), factionName);
                elements.Add(new InquiryElement(s, s.Name?.ToString() ?? "", null, true, hint));
            }

            // Shown directly rather than deferred, because ContinueProposal already deferred the
            // call to this method.
            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(
                Localizer.Get("target_title"),
                Localizer.Get("target_desc", DraftGenerator.NameOf(level), DraftGenerator.TargetKindOf(level)),
                elements,
                false,
                1, 1,
                Localizer.Get("target_confirm"), Localizer.Get("target_back"),
                delegate(List<InquiryElement> sel)
                {
                    // An empty selection leaves the dialog closed without finalizing.
                    if (sel == null || sel.Count == 0) return;
                    FinalizeResolution(kingdom, state, playerClan, level, sel[0].Identifier as Settlement, true, influenceCost, goldCost);
                },
                delegate(List<InquiryElement> _) { ShowInquiryNextFrame(() => ReturnToProposalSelection(kingdom, state)); },
                "", false), true);
        }

        /// <summary>
        /// Chooses the enemy kingdom for a great expedition; the kingdom goes into targetKingdom
        /// and the settlement target stays null.
        /// </summary>
        private static void ShowTargetKingdomSelection(Kingdom kingdom, KingdomState state, Clan playerClan,
            int influenceCost, int goldCost)
        {
            List<Kingdom> candidates = DraftGenerator.GetTargetKingdomCandidates(kingdom, state);
            if (candidates.Count == 0)
            {
                RoundtableDiagnostics.Notify(Localizer.Get("target_none", DraftGenerator.TargetKindOf(MobilizationLevel.GreatExpedition)));
                FinalizeResolution(kingdom, state, playerClan, MobilizationLevel.GreatExpedition, null, true, influenceCost, goldCost);
                return;
            }

            if (CalradiaRoundtable.UI.Gauntlet.M2Ui.Enabled)
            {
                var items = candidates.Select(k =>
                {
                    // A kingdom whose Fiefs is null is shown with zero fiefs.
                    int fiefs = k.Fiefs != null ? k.Fiefs.Count : 0;
                    return new CalradiaRoundtable.UI.Gauntlet.M2ChoiceItem(
                        k.StringId, k.Name?.ToString() ?? "",
                        Localizer.Get("target_kingdom_item_hint", fiefs),
                        initiallySelected: true,
                        detail: Localizer.Get("target_kingdom_item_detail", fiefs));
                }).ToList();
                CalradiaRoundtable.UI.Gauntlet.M2ChoiceScreen.Request(new CalradiaRoundtable.UI.Gauntlet.M2ChoiceRequest
                {
                    Title = Localizer.Get("target_title"),
                    HeadLine = Localizer.Get("target_kingdom_desc"),
                    SubLine = Localizer.Get("target_kingdom_subline"),
                    FootNote = Localizer.Get("target_kingdom_footnote"),
                    Items = items,
                    MultiSelect = false,
                    PrimaryLabel = Localizer.Get("target_confirm"),
                    CancelLabel = Localizer.Get("target_back"),
                    LogTag = "[提案目标]",
                    OnConfirm = ids =>
                    {
                        // A kingdom id that matches no kingdom finalizes with a null
                        // targetKingdom.
                        Kingdom? k = Kingdom.All.FirstOrDefault(x => x.StringId == ids[0]);
                        FinalizeResolution(kingdom, state, playerClan, MobilizationLevel.GreatExpedition, null, true, influenceCost, goldCost, k);
                    },
                    OnCancel = () => ShowInquiryNextFrame(() => ReturnToProposalSelection(kingdom, state)),
                });
                return;
            }

            List<InquiryElement> elements = new List<InquiryElement>();
            foreach (Kingdom k in candidates)
            {
                int fiefs = k.Fiefs != null ? k.Fiefs.Count : 0;
                string hint = Localizer.Get("target_kingdom_native_hint", fiefs);
                elements.Add(new InquiryElement(k, k.Name?.ToString() ?? "", null, true, hint));
            }

            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(
                Localizer.Get("target_title"),
                Localizer.Get("target_kingdom_desc"),
                elements,
                false,
                1, 1,
                Localizer.Get("target_confirm"), Localizer.Get("target_back"),
                delegate(List<InquiryElement> sel)
                {
                    if (sel == null || sel.Count == 0) return;
                    FinalizeResolution(kingdom, state, playerClan, MobilizationLevel.GreatExpedition, null, true, influenceCost, goldCost, sel[0].Identifier as Kingdom);
                },
                delegate(List<InquiryElement> _) { ShowInquiryNextFrame(() => ReturnToProposalSelection(kingdom, state)); },
                "", false), true);
        }

        /// <summary>
        /// Builds the resolution, stamps its start day, charges the player, logs and notifies, then
        /// clears the lobbied set. The lobbied clans must still be in the set when this runs.
        /// </summary>
        private static void FinalizeResolution(Kingdom kingdom, KingdomState state, Clan playerClan,
            MobilizationLevel level, Settlement? target, bool isRuler, int influenceCost, int goldCost,
            Kingdom? targetKingdom = null)
        {
            List<Clan> lobbyClans = ResolveLobbiedClans();
            if (isRuler)
            {
                // A ruler's resolution is generated from the player's choice directly, including
                // any settlement or kingdom target.
                state.CurrentResolution = DraftGenerator.GeneratePlayerResolution(kingdom, state, playerClan, level, target, targetKingdom, lobbyClans);
            }
            else
            {
                Clan? ruler = kingdom.RulingClan;
                // Without a ruling clan, the default MobilizationLevel value stands in for the
                // ruler's proposal.
                MobilizationLevel rulerProposal = ruler != null ? DraftGenerator.GetClanProposal(kingdom, ruler) : default(MobilizationLevel);
                // A vassal's proposal is combined with the ruler's own proposal, and the lobbied
                // clans are passed in.
                state.CurrentResolution = DraftGenerator.GenerateResolutionWithPlayerProposal(
                    kingdom, state, ruler, rulerProposal, playerClan, level, lobbyClans);
            }

            // 全面战争级的决议记下本届议会的起始日，其余清零。
            if (state.CurrentResolution != null)
            {
                // Only total war levels keep the council day as StartDay; every other level gets
                // 0.
                if (RoundtableEngine.IsTotalWarLevel(state.CurrentResolution.Level))
                {
                    state.CurrentResolution.StartDay = state.CouncilDay;
                }
                else
                {
                    state.CurrentResolution.StartDay = 0;
                }
            }

            // Payment happens after the resolution is stored, so every cancel earlier in the chain
            // costs nothing.
            PayProposalCost(playerClan, influenceCost, goldCost);
            // Built before the set is cleared below, because DescribeLobbySupport reads the
            // lobbied marks from it.
            string lobbyNote = _lobbiedClans.Count > 0 ? " | " + DescribeLobbySupport(kingdom, state.CurrentResolution) : "";
            RoundtableDiagnostics.Log($"[提案] {playerClan.Name}（影响力 {playerClan.Influence:F0}）提出「{DraftGenerator.NameOf(level)}」" +
                                 (target != null ? $"，点名目标 {target.Name}" : "（未点名具体目标）") +
                                 (lobbyClans.Count > 0 ? $"，游说 {lobbyClans.Count} 家" : "") +
                                 $" → 决议 {DraftGenerator.Describe(state.CurrentResolution)}" + lobbyNote);
            RoundtableDiagnostics.Notify(Localizer.Get("notify_council_resolution", DraftGenerator.Describe(state.CurrentResolution)));
            // Cleared last, so the next proposal cannot inherit this one's lobbied clans.
            _lobbiedClans.Clear();
        }

        /// <summary>
        /// Abstaining changes no state; it only logs and announces the resolution already in place.
        /// </summary>
        private static void OnAbstain(Kingdom kingdom, KingdomState state)
        {
            RoundtableDiagnostics.Log($"[附议] {kingdom.Name}：沿用议会裁定 {DraftGenerator.Describe(state.CurrentResolution)}");
            RoundtableDiagnostics.Notify(Localizer.Get("notify_council_abstain", DraftGenerator.Describe(state.CurrentResolution)));
        }
        
        /// <summary>
        /// Starts the chain at the lobby step for a level chosen elsewhere. Unlike ShowCouncil, it
        /// checks only that a player clan exists.
        /// </summary>
        public static void ProposeFromExternal(Kingdom kingdom, KingdomState state, MobilizationLevel level)
        {
            Clan? clanPlayer = Clan.PlayerClan;
            if (clanPlayer == null) return;
            // Cleared here because this path bypasses ShowProposalSelection.
            _lobbiedClans.Clear();

            ResolutionCost.CalculateFinalCost(state, clanPlayer, level, out int influenceCost, out int goldCost);
            List<Clan> opponents = DraftGenerator.GetOpposingClans(kingdom, level);
            ShowLobby(kingdom, state, clanPlayer, level, influenceCost, goldCost, opponents,
                RoundtableEngine.IsPlayerRuler(kingdom));
        }

        /// <summary>
        /// Public access to the abstain outcome for callers outside this class.
        /// </summary>
        public static void AbstainFromExternal(Kingdom kingdom, KingdomState state)
        {
            OnAbstain(kingdom, state);
        }

        // 玩家这次提案时游说（需额外花钱）过的家族，仅在一次提案对话框的生命周期内有效
        private static readonly System.Collections.Generic.HashSet<string> _lobbiedClans = new();
    }
}
