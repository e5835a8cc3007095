/*
 * Runs a one-shot council screen that offers one card per mobilization level, showing feasibility,
 * cost, clan support and pass score, then hands the player's choice back to the caller's flow. A
 * call to Request only queues kingdom and state. The per-frame ProcessPending then opens the
 * screen through Open, which builds the cards and view model and subscribes to its events. Confirm
 * or abstain stores a closure in _pendingHandoff and closes the layer, and ProcessPendingHandoff
 * runs that closure on a later call. All state is static, so only one screen can exist at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalradiaRoundtable.Core;
using CalradiaRoundtable.Models;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.ScreenSystem;

namespace CalradiaRoundtable.UI.Gauntlet
{
    /// <summary>
    /// 决议选择 Gauntlet 界面 —— 在卡面上展示各动员等级的可行性、代价与家族支持度：
    /// 玩家先看清取舍，再点选，点选后交还原生流程（游说 → 代价确认 → 落定）。
    /// 退出交由圆桌 / 附议君主裁定（AbstainFromExternal）。
    /// </summary>
    public class M2CouncilSelectScreen
    {
        private const string MovieName = "M2CouncilSelect";
        private const string LayerName = "M2CouncilSelectLayer";

        /// <summary>
        /// The single shared layer host; its IsOpen flag is what Request and ProcessPendingHandoff
        /// check to decide whether a screen is up.
        /// </summary>
        private static readonly M2LayerHost Host = new M2LayerHost("[M2]", LayerName, 500);

        private static M2CouncilSelectViewModel _viewModel;
        private static Kingdom _kingdom;
        private static KingdomState _state;
        private static Clan _playerClan;
        private static bool _isRuler;
        /// <summary>
        /// Set as a side effect of BuildGovLine and read by UpdateDetail when nothing is selected,
        /// so BuildGovLine must run before the first UpdateDetail.
        /// </summary>
        private static string _govSummary = "";
        private static List<CardData> _cards;
        /// <summary>
        /// -1 means no card is selected; any other value indexes _cards.
        /// </summary>
        private static int _selected = -1;

        /// <summary>
        /// Written by Request and consumed by ProcessPending; while true, further requests are
        /// refused.
        /// </summary>
        private static bool _pendingOpen;
        private static Kingdom _pendingKingdom;
        private static KingdomState _pendingState;
        /// <summary>
        /// Set by confirm or abstain after the layer closes, and run at most once by
        /// ProcessPendingHandoff.
        /// </summary>
        private static Action _pendingHandoff;

        /// <summary>议事会裁定命中时请求打开选择界面（挂起，下一帧处理）。</summary>
        public static void Request(Kingdom kingdom, KingdomState state)
        {
            if (kingdom == null || state == null)
            {
                RoundtableDiagnostics.LogError("[M2] Request 被拒：kingdom 或 state 为 null（该国尚无状态数据）");
                return;
            }
            // Duplicate requests are dropped rather than queued, whether the screen is open or a
            // request is still waiting.
            if (Host.IsOpen || _pendingOpen)
            {
                RoundtableDiagnostics.LogError("[M2] Request 被拒：界面已打开（重复请求）");
                return;
            }
            _pendingKingdom = kingdom;
            _pendingState = state;
            _pendingOpen = true;
        }

        /// <summary>
        /// The flag is cleared before opening, so a failed or rejected open is not retried on every
        /// frame. If Open returns false or throws, Close undoes any event subscriptions it already
        /// made.
        /// </summary>
        public static void ProcessPending()
        {
            if (!_pendingOpen)
            {
                return;
            }
            _pendingOpen = false;
            if (Clan.PlayerClan == null)
            {
                RoundtableDiagnostics.LogError("[M2] 玩家无家族，不打开决议选择界面");
                return;
            }
            try
            {
                if (Open())
                {
                    RoundtableDiagnostics.Log("[M2] 决议选择界面已挂到地图屏（层 M2CouncilSelectLayer）");
                }
                else
                {
                    Close();
                }
            }
            catch (Exception ex)
            {
                RoundtableDiagnostics.LogError("[M2] 打开失败：" + ex.GetType().Name + ": " + ex.Message);
                Close();
            }
        }

        /// <summary>
        /// Escape closes without storing a handoff. The early return skips the handoff check, which
        /// is harmless because a handoff is only stored after Close.
        /// </summary>
        public static void ProcessPendingHandoff()
        {
            if (Host.IsOpen && Input.IsKeyPressed(InputKey.Escape))
            {
                RoundtableDiagnostics.Log("[M2] ESC 关闭（未做任何决定）");
                Close();
                return;
            }
            // The handoff is read and cleared before it is invoked, so a handoff that queues new
            // work cannot run the same action twice.
            var handoff = _pendingHandoff;
            _pendingHandoff = null;
            if (handoff == null)
            {
                return;
            }
            handoff.Invoke();
        }

        /// <summary>
        /// Copies the pending request into the active fields, then builds everything before
        /// subscribing. The view model's constructor arguments run BuildGovLine, which sets
        /// _govSummary before UpdateDetail reads it.
        /// </summary>
        private static bool Open()
        {
            _kingdom = _pendingKingdom;
            _state = _pendingState;
            _playerClan = Clan.PlayerClan;
            _isRuler = RoundtableEngine.IsPlayerRuler(_kingdom);

            _cards = BuildCards();
            _selected = -1;
            _viewModel = new M2CouncilSelectViewModel(
                BuildSessionLine(),
                BuildGovLine(),
                BuildSummary(),
                Localizer.Get(_isRuler ? "propose_ruler" : "propose_vassal"),
                Localizer.Get(_isRuler ? "abstain_ruler" : "abstain_vassal"));

            // Bars take each index divided by 100 and clamped. For example, an IdIndex of 135
            // gives a full bar while its text still reads "135". The gold figure uses the leader's
            // gold when there is a leader, otherwise the clan's.
            _viewModel.SetTopIndices(
                Norm01(_state.IdIndex / 100f),
                Norm01(_state.EgoIndex / 100f),
                Norm01(_state.SuperEgoIndex / 100f),
                $"{_state.IdIndex:F0}",
                $"{_state.EgoIndex:F0}",
                $"{_state.SuperEgoIndex:F0}",
                $"国家精神 {_state.NationalSpirit:F0}",
                $"财力：影响力 {_playerClan.Influence:F0} / 第纳尔 {_playerClan.Leader?.Gold ?? _playerClan.Gold}");

            for (int i = 0; i < _cards.Count; i++)
            {
                var c = _cards[i];
                _viewModel.SetCardContent(i, c.Name, c.Vector, c.Fit, c.Labels, c.Values, c.DefaultButtonLabel);
                // Dimmed cards can still be selected so their details can be read;
                // OnConfirmRequested is what blocks them.
                _viewModel.SetCardDimmed(i, !c.Feasible || !c.Affordable);
            }
            UpdateDetail();

            _viewModel.SelectRequested += OnSelectRequested;
            _viewModel.ConfirmRequested += OnConfirmRequested;
            _viewModel.AbstainRequested += OnAbstainRequested;

            return Host.Open(MovieName, _viewModel, "ui_kingdom", true);
        }

        /// <summary>
        /// _kingdom and _state are left in place; only the view model, cards and selection are
        /// reset.
        /// </summary>
        private static void Close()
        {
            if (_viewModel != null)
            {
                _viewModel.SelectRequested -= OnSelectRequested;
                _viewModel.ConfirmRequested -= OnConfirmRequested;
                _viewModel.AbstainRequested -= OnAbstainRequested;
            }
            Host.Close();
            _viewModel = null;
            _cards = null;
            _selected = -1;
        }

        private static void OnSelectRequested(int index)
        {
            // Out-of-range indices are ignored. Selection does not check feasibility or cost.
            if (_cards == null || index < 0 || index >= _cards.Count)
            {
                return;
            }
            _selected = index;
            SetButtonLabels();
            UpdateDetail();
            RoundtableDiagnostics.Log($"[M2] 选中第 {index + 1} 卡「{DraftGenerator.NameOf(_cards[index].Level)}」");
        }

        private static void OnConfirmRequested()
        {
            // Checks run in order: no selection, then infeasible, then unaffordable. Each failure
            // only shows a notice and leaves the screen open.
            if (_selected < 0)
            {
                RoundtableDiagnostics.Notify(Localizer.Get("m2_select_pick_first"));
                return;
            }
            var card = _cards[_selected];
            if (!card.Feasible)
            {
                RoundtableDiagnostics.Notify(Localizer.Get("m2_select_infeasible", DraftGenerator.NameOf(card.Level)));
                return;
            }
            if (!card.Affordable)
            {
                RoundtableDiagnostics.Notify(Localizer.Get("m2_select_unaffordable", card.InfluenceCost, card.GoldCost));
                return;
            }
            RoundtableDiagnostics.Log($"[M2] 选定「{DraftGenerator.NameOf(card.Level)}」，下一帧交回原生流程（游说 → 代价确认 → 落定）");
            // Kingdom, state and level are copied into locals so the closure does not read static
            // fields that a later Open would overwrite.
            var kingdom = _kingdom;
            var state = _state;
            var level = card.Level;
            _pendingHandoff = () => RoundtableUI.ProposeFromExternal(kingdom, state, level);
            Close();
        }

        private static void OnAbstainRequested()
        {
            // Abstaining needs no selection and is always accepted.
            RoundtableDiagnostics.Log("[M2] 玩家选择退出（交由圆桌决定 / 附议君主裁定）");
            var kingdom = _kingdom;
            var state = _state;
            _pendingHandoff = () => RoundtableUI.AbstainFromExternal(kingdom, state);
            Close();
        }

        private static void SetButtonLabels()
        {
            for (int i = 0; i < _cards.Count; i++)
            {
                // Only the selected card shows the "selected" label; every other card goes back to
                // the label chosen when the cards were built.
                _viewModel.SetCardButtonLabel(i, i == _selected ? Localizer.Get("m2_select_selected") : _cards[i].DefaultButtonLabel);
            }
        }

        private static void UpdateDetail()
        {
            if (_selected < 0)
            {
                // With no selection, the panel shows the government summary plus a hint line.
                _viewModel.Detail = _govSummary + "\n" + Localizer.Get("m2_select_hint_line");
                return;
            }
            var card = _cards[_selected];
            // An infeasible card shows the peacetime note instead of its own detail text.
            _viewModel.Detail = card.Feasible
                ? card.DetailText
                : Localizer.Get("note_peacetime");
        }

        /// <summary>
        /// Builds one card per MobilizationLevel value in Enum.GetValues order, and each card's
        /// list index is also its index in the view model. Nobles are the kingdom's clans that have
        /// a leader.
        /// </summary>
        private static List<CardData> BuildCards()
        {
            var cards = new List<CardData>();
            var gov = RoundtableEngine.GetGovernment(_kingdom);
            var nobles = _kingdom.Clans.Where(c => c?.Leader != null).ToList();
            var tendency = DraftGenerator.GetNationalTendency(_state);
            foreach (MobilizationLevel level in Enum.GetValues(typeof(MobilizationLevel)))
            {
                var feasible = DraftGenerator.IsFeasible(_kingdom, _state, level);
                ResolutionCost.CalculateFinalCost(_state, _playerClan, level, out var influenceCost, out var goldCost);
                var affordable = ResolutionCost.CanAfford(_playerClan, influenceCost, goldCost);
                float nationalFit = DraftGenerator.NationalAlignment(_state, level);
                bool isTendency = level == tendency;

                var clanSupport = new Dictionary<string, float>();
                int approveCount = 0;
                foreach (var c in nobles)
                {
                    float s = DraftGenerator.CalculateClanSupportForDraft(_state, c, level);
                    clanSupport[c.StringId] = s;
                    // A clan counts as approving when its support is at least SupportThreshold.
                    if (s >= RoundtableUIConstants.SupportThreshold) approveCount++;
                }
                // A temporary resolution with only Level and ClanSupport filled in, used just to
                // compute the pass score against the government's PassThreshold.
                var res = new StrategicResolution { Level = level, ClanSupport = clanSupport };
                float score = DraftGenerator.RecalculatePassedScore(_kingdom, res);
                bool passes = score >= gov.PassThreshold;

                string kindWord = DraftGenerator.TargetKindOf(level);
                var target = DraftGenerator.GetTargetFor(_kingdom, _state, level);
                // With no target kind, the card shows the "none" text. Otherwise it names the
                // target if there is one, or just the kind. The war-desire text always follows on
                // a new line.
                string vector = (string.IsNullOrEmpty(kindWord)
                    ? Localizer.Get("m2_card_spearhead_none")
                    : target != null
                        ? Localizer.Get("m2_card_spearhead_target", kindWord, target.Name)
                        : Localizer.Get("m2_card_spearhead", kindWord))
                    + "\n" + DraftGenerator.WarDesireText(level);

                string labels = Localizer.Get("m2_card_row_labels");
                // Rows are newline-separated in the order of the label rows: influence cost, gold
                // cost, approvals, score and daily upkeep. For example, 3 of 8 approving with
                // score 52.34 and threshold 50 shows "3/8" and "52.3 ✓".
                string values = $"{influenceCost}\n{goldCost}\n{approveCount}/{nobles.Count}\n{score:F1}{(passes ? " ✓" : "")}\n{DailyLabel(level)}";

                var detail = new System.Text.StringBuilder();
                var support = new List<string>();
                var oppose = new List<string>();
                // Only the five most influential noble clans appear in the detail. A clan missing
                // from clanSupport counts as 0 and is listed as opposing.
                foreach (var c in nobles.OrderByDescending(c => c.Influence).Take(5))
                {
                    float s = clanSupport.TryGetValue(c.StringId, out var v) ? v : 0f;
                    if (s >= RoundtableUIConstants.SupportThreshold)
                    {
                        support.Add($"{c.Name} {s:F0}");
                    }
                    else
                    {
                        oppose.Add($"{c.Name} {s:F0}");
                    }
                }
                // The support prefix is always printed, even when its list is empty, while the
                // oppose part appears only when there is at least one opposer.
                detail.AppendLine(RoundtableUIConstants.SupportPrefix + string.Join(Localizer.Get("m2_list_sep"), support)
                    + (oppose.Count > 0 ? "    " + RoundtableUIConstants.OpposePrefix + string.Join(Localizer.Get("m2_list_sep"), oppose) : ""));
                detail.AppendLine(Localizer.Get("m2_card_cost_line", ResolutionCost.DescribeCost(influenceCost, goldCost)));
                detail.Append(StateManager.DescribeMobilizationCost(level));

                cards.Add(new CardData
                {
                    Level = level,
                    Name = (isTendency ? "★ " : "") + DraftGenerator.NameOf(level),
                    Vector = vector,
                    Fit = Norm01(nationalFit / 0.6f),
                    Labels = labels,
                    Values = values,
                    DefaultButtonLabel = feasible ? (affordable ? Localizer.Get("m2_card_btn_select") : Localizer.Get("m2_card_btn_unaffordable")) : Localizer.Get("m2_card_btn_infeasible"),
                    DetailText = detail.ToString(),
                    Feasible = feasible,
                    Affordable = affordable,
                    InfluenceCost = influenceCost,
                    GoldCost = goldCost
                });
            }
            return cards;
        }

        private static string BuildSessionLine()
        {
            // Uses the annual-term text when the state has no term label.
            string term = string.IsNullOrEmpty(_state.CouncilTermLabel)
                ? Localizer.Get("term_annual")
                : _state.CouncilTermLabel;
            string reason = RoundtableEngine.ReasonPhrase(_state.RoundtableReason, _state);
            var sb = new System.Text.StringBuilder();
            sb.Append(Localizer.Get("m2_session_line", _kingdom.Name, _state.CouncilYear, _state.CouncilTerm, term));
            if (!string.IsNullOrEmpty(reason))
            {
                // Trailing Chinese and ASCII punctuation is trimmed so the reason reads cleanly
                // after the separator.
                sb.Append(" · " + reason.TrimEnd('，', '：', '。', ',', ':', '.'));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Besides returning the government line, this fills _govSummary with the localized
        /// summary.
        /// </summary>
        private static string BuildGovLine()
        {
            var gov = RoundtableEngine.GetGovernment(_kingdom);
            _govSummary = Localizer.Pick(gov.Summary, gov.SummaryEn);
            return Localizer.Get("gov_label") + string.Format(Localizer.Get("gov_gate"), Localizer.Pick(gov.Name, gov.NameEn), gov.PassThreshold);
        }

        private static string BuildSummary()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(Localizer.Get("national_tendency") + DraftGenerator.NameOf(DraftGenerator.GetNationalTendency(_state)));
            // The key-proposal section is added only when BuildProposals returns at least one
            // draft.
            var drafts = DraftGenerator.BuildProposals(_kingdom, _state, RoundtableUIConstants.SummaryProposalCount);
            if (drafts.Count > 0)
            {
                var names = drafts.Select(p => ClanDisplayName(p.ClanId) + "→" + DraftGenerator.Describe(p));
                sb.Append("    " + Localizer.Get("key_clan_proposals") + string.Join(" · ", names));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Clamps to the range 0 to 1. NaN fails both comparisons and is returned unchanged.
        /// </summary>
        private static float Norm01(float v)
        {
            if (v < 0f)
            {
                return 0f;
            }
            if (v > 1f)
            {
                return 1f;
            }
            return v;
        }

        /// <summary>
        /// Build and Defend share the "none" label; any level not listed here shows a dash.
        /// </summary>
        private static string DailyLabel(MobilizationLevel level)
        {
            switch (level)
            {
                case MobilizationLevel.Build:
                case MobilizationLevel.Defend:
                    return Localizer.Get("m2_daily_none");
                case MobilizationLevel.Harass:
                    return Localizer.Get("m2_daily_low");
                case MobilizationLevel.Raid:
                    return Localizer.Get("m2_daily_mid");
                case MobilizationLevel.Expedition:
                    return Localizer.Get("m2_daily_high");
                case MobilizationLevel.GreatExpedition:
                    return Localizer.Get("m2_daily_very_high");
                default:
                    return "—";
            }
        }

        private static string ClanDisplayName(string clanId)
        {
            // Falls back to the raw id when no clan matches or its name is null.
            return Clan.All.FirstOrDefault(c => c.StringId == clanId)?.Name?.ToString() ?? clanId;
        }

        /// <summary>
        /// A per-card snapshot computed once in Open. Its cached costs let the unaffordable notice
        /// repeat the same numbers the card displayed.
        /// </summary>
        private sealed class CardData
        {
            public MobilizationLevel Level;
            public string Name;
            public string Vector;
            public float Fit;
            public string Labels;
            public string Values;
            public string DefaultButtonLabel;
            public string DetailText;
            public bool Feasible;
            public bool Affordable;
            public int InfluenceCost;
            public int GoldCost;
        }
    }
}
