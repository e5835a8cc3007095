/*
 * Lets the player switch a kingdom's government type through a two-step dialog, and charges for
 * it. A menu click stores the kingdom through Request. A later ProcessPending call opens a list of
 * every government profile with the current one disabled. Picking one opens a confirmation dialog
 * that states the cost and whether it can be paid. Each dialog uses the M2 choice screen when
 * M2Ui.Enabled is set, and the native multi-selection inquiry otherwise. Apply charges the player
 * clan, stores the new type in the kingdom's state and adds a disloyalty shock to every other
 * clan. The two static fields tie the steps together, and the exit paths end in Reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalradiaRoundtable.Core;
using CalradiaRoundtable.Models;
using CalradiaRoundtable.UI.Gauntlet;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Localization;

namespace CalradiaRoundtable.UI
{
    /// <summary>
    /// 宏观政体选择界面。换政体要付钱、付影响力，还会引发一轮不忠震荡。
    /// </summary>
    public static class GovernmentUI
    {
        /// <summary>改行政体的政治资本代价。</summary>
        public const int ReformInfluenceCost = 200;

        /// <summary>改行政体的财政代价（第纳尔，从玩家家族首领身上扣除）。</summary>
        public const int ReformGoldCost = 50000;

        /// <summary>与统治家族关系为负的家族承受的不忠震荡。</summary>
        private const float ReformShockDisliked = 1.5f;

        /// <summary>其余家族承受的不忠震荡，小得多。</summary>
        private const float ReformShockNeutral = 0.5f;

        /// <summary>
        /// Kingdom waiting for a dialog. A later Request overwrites it, so only the latest click
        /// counts.
        /// </summary>
        private static Kingdom _pending;
        /// <summary>
        /// Stays true from the moment a flow opens until Reset runs. While it is set,
        /// ProcessPending does nothing, so this class runs one flow at a time.
        /// </summary>
        private static bool _showing;

        /// <summary>据点菜单点击后登记一次性请求。</summary>
        public static void Request(Kingdom kingdom)
        {
            // Only records the kingdom. Nothing opens until ProcessPending runs.
            _pending = kingdom;
        }

        /// <summary>
        /// 消费待办请求并弹出界面；任何异常都 Reset，避免 _pending 永久卡死导致后续点击再也弹不出界面。
        /// </summary>
        public static void ProcessPending()
        {
            if (_showing || _pending == null) return;

            var kingdom = _pending;
            // Set before ShowList so a repeated ProcessPending during the dialog cannot open a
            // second one. _pending stays set here and is only cleared by Reset.
            _showing = true;
            try
            {
                ShowList(kingdom);
            }
            catch (Exception e)
            {
                RoundtableDiagnostics.LogError("[政体] 界面异常：" + e.GetType().Name + ": " + e.Message);
                Reset();
            }
        }

        /// <summary>合法收尾：清掉标志和待办。</summary>
        private static void Reset()
        {
            _showing = false;
            _pending = null;
        }

        private static void ShowList(Kingdom kingdom)
        {
            // GetGovernment gives the kingdom's effective profile. Its Type decides which list
            // entry is marked and disabled.
            var current = RoundtableEngine.GetGovernment(kingdom);

            var desc = string.Format(Localizer.Get("gov_desc"), kingdom.Name,
                Localizer.Pick(current.Name, current.NameEn), ReformInfluenceCost, ReformGoldCost);

            if (M2Ui.Enabled)
            {
                var m2Items = new List<M2ChoiceItem>();
                foreach (GovernmentProfile gp in GovernmentTypes.All)
                {
                    // The current type is shown but cannot be picked, so a confirmed choice always
                    // names a different type.
                    bool isCurrent = gp.Type == current.Type;
                    // The id is the enum name, which OnConfirm turns back into a GovernmentType
                    // with Enum.TryParse.
                    m2Items.Add(new M2ChoiceItem(
                        gp.Type.ToString(),
                        Localizer.Pick(gp.Name, gp.NameEn) + (isCurrent ? Localizer.Get("gov_current_mark") : ""),
                        isCurrent ? Localizer.Get("gov_state_current") : Localizer.Get("gov_state_changeable"),
                        enabled: !isCurrent,
                        disabledReason: isCurrent ? Localizer.Get("gov_current_reason") : null,
                        detail: Localizer.Pick(gp.Summary, gp.SummaryEn)));
                }

                M2ChoiceScreen.Request(new M2ChoiceRequest
                {
                    Title = Localizer.Get("gov_title"),
                    HeadLine = desc,
                    SubLine = Localizer.Get("ui_choice_hint_line"),
                    FootNote = Localizer.Get("ui_choice_footnote"),
                    Items = m2Items,
                    MultiSelect = false,
                    PrimaryLabel = Localizer.Get("gov_confirm"),
                    CancelLabel = Localizer.Get("gov_cancel"),
                    LogTag = "[政体]",
                    OnConfirm = ids =>
                    {
                        try
                        {
                            // MultiSelect is false, so only ids[0] is read. An id that does not
                            // parse ends the flow instead of reaching Confirm.
                            if (!Enum.TryParse(ids[0], out GovernmentType target))
                            {
                                RoundtableDiagnostics.LogError("[政体] 无法识别的政体标识：" + ids[0]);
                                Reset();
                                return;
                            }
                            // Confirm opens the second dialog. _showing stays true and the flow
                            // continues there.
                            Confirm(kingdom, target);
                        }
                        catch (Exception e)
                        {
                            RoundtableDiagnostics.LogError("[政体] 选择异常：" + e.GetType().Name + ": " + e.Message);
                            Reset();
                        }
                    },
                    OnCancel = Reset,
                });
                return;
            }

            var elements = new List<InquiryElement>();
            foreach (GovernmentProfile gp in GovernmentTypes.All)
            {
                bool isCurrent = gp.Type == current.Type;
                elements.Add(new InquiryElement(
                    gp.Type,
                    Localizer.Pick(gp.Name, gp.NameEn) + (isCurrent ? Localizer.Get("gov_current_mark") : ""),
                    null, !isCurrent, Localizer.Pick(gp.Summary, gp.SummaryEn)));
            }

            // Native path. The two 1 arguments require exactly one pick, and each element's
            // identifier is the boxed GovernmentType rather than a string.
            var data = new MultiSelectionInquiryData(
                Localizer.Get("gov_title"),
                desc,
                elements,
                true, 1, 1,
                Localizer.Get("gov_confirm"), Localizer.Get("gov_cancel"),
                selected =>
                {
                    try
                    {
                        // Identifier is typed as object, so the pattern match both checks it and
                        // unboxes the GovernmentType.
                        if (selected == null || selected.Count == 0 || !(selected[0].Identifier is GovernmentType target))
                            return;  // 未选中，不消费 pending。
                        Confirm(kingdom, target);
                    }
                    catch (Exception e)
                    {
                        RoundtableDiagnostics.LogError("[政体] 选择异常：" + e.GetType().Name + ": " + e.Message);
                        Reset();
                    }
                },
                selected => { Reset(); },
                "");

            // Pausing keeps the campaign from advancing while the player chooses.
            MBInformationManager.ShowMultiSelectionInquiry(data, pauseGameActiveState: true);
        }

        /// <summary>
        /// 在真改之前先讲清代价。
        /// </summary>
        private static void Confirm(Kingdom kingdom, GovernmentType target)
        {
            // Costs always fall on the player clan and its leader, whatever kingdom is passed in.
            // If there is no leader to pay, the flow ends.
            var playerClan = Clan.PlayerClan;
            if (playerClan?.Leader == null)
            {
                Reset();
                return;
            }

            var profile = GovernmentTypes.ByType(target);
            // Both costs must be covered: with 200 influence and 49,999 denars the check fails.
            // This is only a preview, because Apply checks again.
            bool canAfford = playerClan.Influence >= ReformInfluenceCost && playerClan.Gold >= ReformGoldCost;

            // When the player can afford it, the detail is the profile summary plus the shock
            // warning. Otherwise it is the failure text filled with both costs.
            string cautious = canAfford
                ? Localizer.Pick(profile.Summary, profile.SummaryEn)
                  + " " + Localizer.Get("gov_reform_shock")
                : string.Format(Localizer.Get("gov_afford_fail"), ReformInfluenceCost, ReformGoldCost);

            if (M2Ui.Enabled)
            {
                // The confirmation holds a single "ok" item that is enabled only when both costs
                // can be paid, so an unaffordable reform cannot be confirmed here.
                M2ChoiceScreen.Request(new M2ChoiceRequest
                {
                    Title = Localizer.Get("gov_confirm_title"),
                    HeadLine = string.Format(Localizer.Get("gov_confirm_desc"),
                        Localizer.Pick(profile.Name, profile.NameEn),
                        Localizer.Pick(profile.Summary, profile.SummaryEn)),
                    SubLine = Localizer.Get("ui_choice_hint_line"),
                    FootNote = Localizer.Get("ui_choice_footnote"),
                    Items = new List<M2ChoiceItem>
                    {
                        new M2ChoiceItem(
                            "ok",
                            string.Format(Localizer.Get("gov_apply"), Localizer.Pick(profile.Name, profile.NameEn)),
                            canAfford
                                ? string.Format(Localizer.Get("gov_pay_line"), ReformInfluenceCost, ReformGoldCost)
                                : Localizer.Get("gov_pay_short"),
                            enabled: canAfford,
                            disabledReason: canAfford ? null : cautious,
                            detail: cautious),
                    },
                    MultiSelect = false,
                    PrimaryLabel = Localizer.Get("gov_apply_yes"),
                    CancelLabel = Localizer.Get("gov_cancel"),
                    LogTag = "[政体]",
                    OnConfirm = _ =>
                    {
                        // Reset sits in finally, so the flow ends whether Apply succeeds, returns
                        // early or throws.
                        try { Apply(kingdom, target); }
                        catch (Exception e) { RoundtableDiagnostics.LogError("[政体] 改革异常：" + e.GetType().Name + ": " + e.Message); }
                        finally { Reset(); }
                    },
                    OnCancel = Reset,
                });
                return;
            }

            // The native inquiry gets the same single item, with canAfford as its enabled flag and
            // cautious as its hint.
            var confirm = new List<InquiryElement>
            {
                new InquiryElement(
                    "ok",
                    string.Format(Localizer.Get("gov_apply"), Localizer.Pick(profile.Name, profile.NameEn)),
                    null, canAfford, cautious),
            };

            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(
                Localizer.Get("gov_confirm_title"),
                string.Format(Localizer.Get("gov_confirm_desc"),
                    Localizer.Pick(profile.Name, profile.NameEn),
                    Localizer.Pick(profile.Summary, profile.SummaryEn)),
                confirm,
                true, 1, 1,
                Localizer.Get("gov_apply_yes"), Localizer.Get("gov_cancel"),
                sel =>
                {
                    try { Apply(kingdom, target); }
                    catch (Exception e) { RoundtableDiagnostics.LogError("[政体] 改革异常：" + e.GetType().Name + ": " + e.Message); }
                    finally { Reset(); }
                },
                sel => { Reset(); },
                ""), pauseGameActiveState: true);
        }

        /// <summary>
        /// 切换政体时扣费，并给每个非统治家族记一笔不忠震荡。
        /// </summary>
        public static void Apply(Kingdom kingdom, GovernmentType target)
        {
            // Apply is public and repeats its own guards, so it does not depend on Confirm having
            // checked anything.
            if (kingdom == null) return;

            var playerClan = Clan.PlayerClan;
            if (playerClan?.Leader == null) return;

            // Checked again at the moment of payment. On failure the player is only notified and
            // nothing is charged.
            if (playerClan.Influence < ReformInfluenceCost || playerClan.Gold < ReformGoldCost)
            {
                RoundtableDiagnostics.Notify(Localizer.Get("gov_cannot_afford"));
                return;
            }

            var state = RoundtableEngine.GetOrCreateState(kingdom);
            // before is the effective profile, used only for the log line. prevType is the raw
            // stored value and can be null.
            var before = RoundtableEngine.GetGovernment(kingdom);
            var prevType = state.Government;
            var profile = GovernmentTypes.ByType(target);

            // Gold is taken from the leader through ChangeHeroGold and influence from the clan
            // itself. Both were checked just above.
            playerClan.Leader.ChangeHeroGold(-ReformGoldCost);
            playerClan.Influence -= ReformInfluenceCost;

            // The new type is stored only after both costs are taken.
            state.Government = target;

            // The record list can be null at this point, so it is created before any record is
            // added.
            if (state.ObedienceRecords == null)
                state.ObedienceRecords = new List<ClanObedienceRecord>();
            foreach (var clan in kingdom.Clans)
            {
                // The ruling clan and leaderless clans get no shock.
                if (clan?.Leader == null || clan == kingdom.RulingClan) continue;
                // Records are matched by clan StringId, so repeated reforms add to the same clan's
                // record.
                var rec = state.ObedienceRecords.FirstOrDefault(r => r.ClanId == clan.StringId);
                if (rec == null)
                {
                    rec = new ClanObedienceRecord { ClanId = clan.StringId };
                    state.ObedienceRecords.Add(rec);
                }
                // 与统治家族关系为负的家族震荡更大。
                float shock = (kingdom.RulingClan != null && clan.GetRelationWithClan(kingdom.RulingClan) < 0)
                    ? ReformShockDisliked
                    : ReformShockNeutral;
                // The score is capped at 10. A disliking clan at 9.2 becomes min(10, 10.7) = 10,
                // and a neutral clan at 3 becomes 3.5.
                rec.DisloyaltyScore = Math.Min(10f, rec.DisloyaltyScore + shock);
                // Each shock is also logged as a violation with its amount and the old and new
                // government. GovernmentNone is used when no type was stored before.
                rec.Violations.Add(ViolationEntry.Create("violation_reform", shock,
                    prevType.HasValue ? ViolationEntry.Government(prevType.Value) : ViolationEntry.GovernmentNone(),
                    ViolationEntry.Government(target)));
            }

            // The log uses the unlocalized names, while the player sees the localized notice
            // below.
            RoundtableDiagnostics.Log($"[政体] {kingdom.Name} 的政体由「{before.Name}」改为「{profile.Name}」"
                                      + $"（代价：影响力 {ReformInfluenceCost}、{ReformGoldCost} 第纳尔；引发一轮不忠震荡）");
            RoundtableDiagnostics.Notify(string.Format(Localizer.Get("gov_reform_done"),
                Localizer.Pick(profile.Name, profile.NameEn)));
        }
    }
}
