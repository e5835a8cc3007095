/*
 * Runs a two-step council dialog over the towns and castles held by a kingdom's ruling clan: the
 * player first picks a settlement, then picks what to do with it. Request records the kingdom, and
 * each ProcessPending call opens the dialog for the current step unless one is already waiting for
 * an answer. The dialog callbacks clear _showing and either store the chosen settlement, which
 * moves the next ProcessPending call to the action step, or hand a string id to Apply, which
 * carries out the action. Each step has two renderings, the M2 choice screen when M2Ui.Enabled and
 * the built-in multi-selection inquiry otherwise, and both feed the same ids into Apply.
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
    public static class FiefCouncilUI
    {
        /// <summary>
        /// Influence the player spends on a vassal claim; it is shown in the hints and details and
        /// passed unchanged to TryPlayerClaim.
        /// </summary>
        public const int ClaimInfluenceCost = 200;

        /// <summary>
        /// Marks a grant choice id: the clan's StringId follows the prefix, and Apply strips it
        /// again with Substring(ClanPrefix.Length).
        /// </summary>
        private const string ClanPrefix = "clan:";
        /// <summary>
        /// A non-null value means a council is in progress; the callbacks compare it against the
        /// kingdom they were opened for.
        /// </summary>
        private static Kingdom _pendingKingdom;
        /// <summary>
        /// Null selects the settlement step, non-null the action step for that settlement.
        /// </summary>
        private static Settlement _pendingSettlement;
        /// <summary>
        /// True while a dialog is open, so ProcessPending does not stack a second one.
        /// </summary>
        private static bool _showing;

        /// <summary>
        /// Opens nothing and leaves _showing alone: a call while a dialog is open only redirects
        /// the council, and the open settlement picker then discards its answer.
        /// </summary>
        public static void Request(Kingdom kingdom)
        {
            _pendingKingdom = kingdom;
            _pendingSettlement = null;
        }

        /// <summary>
        /// Each call advances at most one step, so it has to be called again after each answer for
        /// the council to continue.
        /// </summary>
        public static void ProcessPending()
        {
            if (_showing || _pendingKingdom == null)
            {
                return;
            }
            // Captured so the callbacks can tell whether Request switched the kingdom while their
            // dialog was open.
            var kingdom = _pendingKingdom;
            // Set before the dialog opens so calls made before a callback runs return early.
            _showing = true;
            try
            {
                if (_pendingSettlement == null)
                {
                    ShowSettlementPicker(kingdom);
                }
                else
                {
                    ShowActionPicker(kingdom, _pendingSettlement);
                }
            }
            catch (Exception ex)
            {
                // A failure while building either dialog drops the whole request, not just the
                // current step.
                RoundtableDiagnostics.LogError("[分封] 御前会议分城异常：" + ex.GetType().Name + ": " + ex.Message);
                Reset();
            }
        }

        /// <summary>
        /// Ends the council completely; the next ProcessPending does nothing until Request is
        /// called again.
        /// </summary>
        private static void Reset()
        {
            _showing = false;
            _pendingKingdom = null;
            _pendingSettlement = null;
        }

        /// <summary>
        /// With no candidates the player is told so and the council ends without a dialog.
        /// </summary>
        private static void ShowSettlementPicker(Kingdom kingdom)
        {
            var settlements = CandidateSettlements(kingdom);
            if (settlements.Count == 0)
            {
                RoundtableDiagnostics.Notify(Localizer.Get("fief_council_none"));
                Reset();
                return;
            }

            // The ruler sees a pick hint without a cost; a vassal's hint includes
            // ClaimInfluenceCost.
            var playerRuler = RoundtableEngine.IsPlayerRuler(kingdom);
            var hint = playerRuler
                ? Localizer.Get("fief_council_pick_ruler")
                : Localizer.Get("fief_council_pick_vassal", ClaimInfluenceCost);
            if (M2Ui.Enabled)
            {
                // M2 items are keyed by settlement StringId, so the confirm callback has to look
                // the settlement up again in Settlement.All.
                var m2Items = settlements.Select(s =>
                {
                    var price = FiefAuctionEngine.EstimatePrice(s);
                    var detail = playerRuler
                        ? string.Format(Localizer.Get("fief_council_pick_detail_ruler"), s.Name, price)
                        : string.Format(Localizer.Get("fief_council_pick_detail_vassal"), s.Name, price, ClaimInfluenceCost);
                    return new M2ChoiceItem(s.StringId,
                        s.Name.ToString(),
                        string.Format(Localizer.Get("fief_council_price_hint"), price),
                        true,
                        null,
                        detail);
                }).ToList();
                M2ChoiceScreen.Request(new M2ChoiceRequest
                {
                    Title = Localizer.Get("fief_council_title"),
                    HeadLine = hint,
                    SubLine = Localizer.Get("ui_choice_hint_line"),
                    FootNote = Localizer.Get("ui_choice_footnote"),
                    Items = m2Items,
                    MultiSelect = false,
                    PrimaryLabel = Localizer.Get("fief_council_next"),
                    CancelLabel = Localizer.Get("fief_council_cancel"),
                    LogTag = "[分封]",
                    OnConfirm = ids =>
                    {
                        // Cleared first so the next ProcessPending can open a dialog whatever
                        // happens below.
                        _showing = false;
                        if (_pendingKingdom != kingdom) return; // 期间已改请他国：此选择作废，下一轮为新王国重开
                        // MultiSelect is false, so only the first id is read.
                        var chosen = Settlement.All.FirstOrDefault(x => x.StringId == ids[0]);
                        if (chosen != null)
                        {
                            _pendingSettlement = chosen;
                        }
                        else
                        {
                            // An id matching no settlement ends the council.
                            Reset();
                        }
                    },
                    OnCancel = Reset
                });
                return;
            }
            // The built-in inquiry carries the Settlement object itself as the identifier, and the
            // 1, 1 arguments below require exactly one selection.
            var elements = settlements.Select(s => new InquiryElement(
                s,
                s.Name.ToString(),
                null,
                true,
                string.Format(Localizer.Get("fief_council_price_hint"), FiefAuctionEngine.EstimatePrice(s)))).ToList();
            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(
                Localizer.Get("fief_council_title"),
                hint,
                elements,
                true,
                1,
                1,
                Localizer.Get("fief_council_next"),
                Localizer.Get("fief_council_cancel"),
                sel =>
                {
                    _showing = false;
                    if (_pendingKingdom != kingdom) return; // 期间已改请他国：此选择作废，下一轮为新王国重开
                    // Anything other than one selected Settlement ends the council.
                    if (sel != null && sel.Count > 0 && sel[0].Identifier is Settlement chosen)
                    {
                        _pendingSettlement = chosen;
                    }
                    else
                    {
                        Reset();
                    }
                },
                sel =>
                {
                    // Cancelling at the first step ends the council.
                    Reset();
                }));
        }

        /// <summary>
        /// A player ruler gets keep, auction and free grants to up to eight clans; a vassal gets
        /// only a claim, disabled when StateManager reports too much disloyalty. Both get a back
        /// option that returns to the settlement step.
        /// </summary>
        private static void ShowActionPicker(Kingdom kingdom, Settlement settlement)
        {
            var state = RoundtableEngine.GetOrCreateState(kingdom);
            var playerRuler = RoundtableEngine.IsPlayerRuler(kingdom);
            var name = settlement.Name.ToString();
            // Estimated once here for the headline of either rendering.
            var price = FiefAuctionEngine.EstimatePrice(settlement);

            if (M2Ui.Enabled)
            {
                var m2Items = new List<M2ChoiceItem>();
                if (playerRuler)
                {
                    m2Items.Add(new M2ChoiceItem("keep", Localizer.Get("fief_council_keep"), Localizer.Get("fief_council_keep_hint"), true, null, Localizer.Get("fief_council_keep_detail")));
                    m2Items.Add(new M2ChoiceItem("auction", Localizer.Get("fief_council_auction"), string.Format(Localizer.Get("fief_grant_auction_hint"), FiefAuctionEngine.AuctionDurationDays), true, null, string.Format(Localizer.Get("fief_council_auction_detail"), FiefAuctionEngine.AuctionDurationDays)));
                    foreach (var clan in GrantCandidates(kingdom))
                    {
                        // The id is ClanPrefix plus the clan's StringId, which Apply splits back
                        // apart.
                        m2Items.Add(new M2ChoiceItem(ClanPrefix + clan.StringId, Localizer.Get("fief_council_grant_to", clan.Name.ToString()), Localizer.Get("fief_council_free_grant"), true, null, string.Format(Localizer.Get("fief_council_grant_detail"), clan.Name)));
                    }
                }
                else
                {
                    var clan = Clan.PlayerClan;
                    // Shown with one decimal in the blocked texts, e.g. 12.345 becomes "12.3",
                    // next to DisloyaltyFiefThreshold.
                    var disloyalty = StateManager.GetDisloyalty(state, clan);
                    // The claim item's enabled flag comes from this value, so a blocked claim
                    // stays visible but cannot be picked.
                    var canClaim = !StateManager.IsDisloyalToClaim(state, clan);
                    m2Items.Add(new M2ChoiceItem("claim", Localizer.Get("fief_council_claim", ClaimInfluenceCost),
                        canClaim
                            ? string.Format(Localizer.Get("fief_council_claim_hint"), ClaimInfluenceCost)
                            : Localizer.Get("fief_council_claim_blocked_hint", disloyalty.ToString("0.0")),
                        canClaim,
                        null,
                        canClaim
                            ? string.Format(Localizer.Get("fief_council_claim_detail"), ClaimInfluenceCost, name)
                            : Localizer.Get("fief_council_claim_blocked_detail", disloyalty.ToString("0.0"), StateManager.DisloyaltyFiefThreshold.ToString("0.0"))));
                }
                // "back" has no case in Apply and falls to its default branch, which keeps the
                // kingdom and reopens the settlement step.
                m2Items.Add(new M2ChoiceItem("back", Localizer.Get("fief_council_back"), Localizer.Get("fief_council_back_hint"), true, null, Localizer.Get("fief_council_back_detail")));

                M2ChoiceScreen.Request(new M2ChoiceRequest
                {
                    Title = Localizer.Get("fief_council_title"),
                    HeadLine = string.Format(Localizer.Get("fief_council_action_headline"), name, price),
                    SubLine = Localizer.Get("ui_choice_hint_line"),
                    FootNote = Localizer.Get("ui_choice_footnote"),
                    Items = m2Items,
                    MultiSelect = false,
                    PrimaryLabel = Localizer.Get("fief_council_confirm"),
                    CancelLabel = Localizer.Get("fief_council_cancel"),
                    LogTag = "[分封]",
                    OnConfirm = ids =>
                    {
                        // A failing Apply is only logged; the pending kingdom and settlement stay
                        // set, so the next ProcessPending reopens this action picker.
                        try
                        {
                            Apply(kingdom, state, settlement, ids[0]);
                        }
                        catch (Exception ex)
                        {
                            RoundtableDiagnostics.LogError("[分封] 御前会议处置异常：" + ex.GetType().Name + ": " + ex.Message);
                        }
                        finally
                        {
                            // Cleared in finally so a thrown Apply cannot leave ProcessPending
                            // blocked.
                            _showing = false;
                        }
                    },
                    OnCancel = Reset
                });
                return;
            }

            // Fixed options carry string identifiers, while grants carry the Clan object and are
            // converted to prefixed ids on confirm.
            var elements = new List<InquiryElement>();
            if (playerRuler)
            {
                elements.Add(new InquiryElement("keep", Localizer.Get("fief_council_keep"), null, true, Localizer.Get("fief_council_keep_detail")));
                elements.Add(new InquiryElement("auction", Localizer.Get("fief_council_auction"), null, true, string.Format(Localizer.Get("fief_council_auction_detail"), FiefAuctionEngine.AuctionDurationDays)));
                foreach (var clan in GrantCandidates(kingdom))
                {
                    elements.Add(new InquiryElement(clan, Localizer.Get("fief_council_grant_to", clan.Name.ToString()), null, true, string.Format(Localizer.Get("fief_council_grant_detail"), clan.Name)));
                }
            }
            else
            {
                var clan = Clan.PlayerClan;
                var disloyalty = StateManager.GetDisloyalty(state, clan);
                var canClaim = !StateManager.IsDisloyalToClaim(state, clan);
                elements.Add(new InquiryElement("claim", Localizer.Get("fief_council_claim", ClaimInfluenceCost), null, canClaim,
                    canClaim
                        ? string.Format(Localizer.Get("fief_council_claim_detail"), ClaimInfluenceCost, name)
                        : Localizer.Get("fief_council_claim_blocked_detail", disloyalty.ToString("0.0"), StateManager.DisloyaltyFiefThreshold.ToString("0.0"))));
            }
            elements.Add(new InquiryElement("back", Localizer.Get("fief_council_back"), null, true, Localizer.Get("fief_council_back_detail")));

            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(
                Localizer.Get("fief_council_title"),
                string.Format(Localizer.Get("fief_council_action_headline"), name, price),
                elements,
                true,
                1,
                1,
                Localizer.Get("fief_council_confirm"),
                Localizer.Get("fief_council_cancel"),
                sel =>
                {
                    try
                    {
                        // An empty selection ends the council instead of reaching Apply.
                        if (sel == null || sel.Count == 0)
                        {
                            Reset();
                            return;
                        }
                        var chosen = sel[0].Identifier;
                        // Turns a Clan identifier into the same "clan:" id the M2 path builds, so
                        // Apply handles both renderings alike.
                        Apply(kingdom, state, settlement, chosen is Clan c ? ClanPrefix + c.StringId : chosen as string);
                    }
                    catch (Exception ex)
                    {
                        RoundtableDiagnostics.LogError("[分封] 御前会议处置异常：" + ex.GetType().Name + ": " + ex.Message);
                    }
                    finally
                    {
                        // Same rule as the M2 path: always cleared, even after a logged failure.
                        _showing = false;
                    }
                },
                sel =>
                {
                    Reset();
                }));
        }

        /// <summary>
        /// Grant ids are recognised by prefix, the fixed ids by the switch below; every final
        /// action ends with Reset, while any other id only rewinds to the settlement step.
        /// </summary>
        private static void Apply(Kingdom kingdom, KingdomState state, Settlement settlement, string id)
        {
            // A null or empty id ends the council.
            if (string.IsNullOrEmpty(id))
            {
                Reset();
                return;
            }
            if (id.StartsWith(ClanPrefix, StringComparison.Ordinal))
            {
                // The clan is found by its stripped StringId; if no clan matches, the error is
                // logged and the council still ends.
                var clan = Clan.All.FirstOrDefault(c => c.StringId == id.Substring(ClanPrefix.Length));
                if (clan != null)
                {
                    FiefAuctionEngine.GrantSettlementTo(kingdom, state, settlement, clan, Localizer.Get("fief_council_grant_source"));
                }
                else
                {
                    RoundtableDiagnostics.LogError("[分封] 受封家族不存在：" + id);
                }
                Reset();
                return;
            }
            switch (id)
            {
                case "keep":
                    // Keeping changes nothing; the player only gets a notice.
                    RoundtableDiagnostics.Notify(string.Format(Localizer.Get("fief_council_keep_done"), settlement.Name));
                    Reset();
                    break;
                case "auction":
                    // The auction starts at once, with the duration shown earlier as
                    // AuctionDurationDays.
                    FiefAuctionEngine.StartAuctionNow(kingdom, state, settlement);
                    Reset();
                    break;
                case "claim":
                    // The claim cost is handed over and the council ends with Reset whatever
                    // TryPlayerClaim does.
                    FiefAuctionEngine.TryPlayerClaim(kingdom, state, settlement, ClaimInfluenceCost);
                    Reset();
                    break;
                default:
                    // Kingdom stays pending, so the next ProcessPending shows the settlement
                    // picker again.
                    _pendingSettlement = null;
                    break;
            }
        }

        /// <summary>
        /// Returns towns and castles owned by the ruling clan, most expensive first by
        /// EstimatePrice; a null kingdom or ruling clan yields an empty list.
        /// </summary>
        public static List<Settlement> CandidateSettlements(Kingdom kingdom)
        {
            var ruler = kingdom?.RulingClan;
            if (ruler == null)
            {
                return new List<Settlement>();
            }
            return Settlement.All
                .Where(s => s != null && (s.IsTown || s.IsCastle) && s.OwnerClan == ruler)
                .OrderByDescending(s => FiefAuctionEngine.EstimatePrice(s))
                .ToList();
        }

        /// <summary>
        /// Eligible clans have a leader, are not the ruling clan and hold fewer than five fiefs,
        /// with null Fiefs counted as zero. They are ordered by influence, and only the first eight
        /// are kept, so with twelve eligible clans the four with the least influence are left out.
        /// </summary>
        private static List<Clan> GrantCandidates(Kingdom kingdom)
        {
            if (kingdom?.Clans == null)
            {
                return new List<Clan>();
            }
            return kingdom.Clans
                .Where(c => c?.Leader != null && c != kingdom.RulingClan && (c.Fiefs?.Count ?? 0) < 5)
                .OrderByDescending(c => c.Influence)
                .Take(8)
                .ToList();
        }
    }
}
