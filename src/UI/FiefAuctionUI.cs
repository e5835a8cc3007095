/*
 * Drives the player's side of a fief auction: a notice when an auction opens, a bid entry dialog,
 * and a loan offer when the bid is more than the clan's gold. Each dialog is built with the M2
 * choice screen when M2Ui.Enabled is set, and with the native inquiry boxes otherwise.
 * TryNotifyPlayer filters out cases that don't apply, then queues either an info-only notice or
 * ShowBidding through a single pending-action slot. Nothing appears until some caller runs
 * ProcessPending. Confirmed bids, with or without a loan, all go through PlacePlayerBid, which
 * picks sealed or open bidding from FiefAuctionEngine.V2Enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalradiaRoundtable.Core;
using CalradiaRoundtable.Models;
using CalradiaRoundtable.UI.Gauntlet;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Library;

namespace CalradiaRoundtable.UI
{
    /// <summary>领地拍卖玩家界面：通知 → 竞标文本框 → 贷款申请（双页 UI）。</summary>
    public static class FiefAuctionUI
    {
        /// <summary>
        /// Holds at most one deferred dialog action. A second ShowNextFrame before ProcessPending
        /// runs overwrites the first, so only the latest request is ever shown.
        /// </summary>
        private static Action _pending;

        /// <summary>
        /// Only stores the action and runs nothing. The dialog opens on the next ProcessPending
        /// call.
        /// </summary>
        private static void ShowNextFrame(Action action)
        {
            _pending = action;
        }

        /// <summary>执行下一帧待处理的界面动作。</summary>
        public static void ProcessPending()
        {
            if (_pending == null)
            {
                return;
            }

            // The slot is cleared before invoking. If the action queues another one through
            // ShowNextFrame, that new action stays for the following call instead of being wiped
            // afterwards.
            Action a = _pending;
            _pending = null;
            try
            {
                a?.Invoke();
            }
            catch (Exception ex)
            {
                // Only the message is logged and the exception is swallowed, so a failing dialog
                // is dropped and later calls go on normally.
                RoundtableDiagnostics.LogError("[分封UI] 异常：" + ex.Message);
            }
        }

        public static void TryNotifyPlayer(Kingdom kingdom, KingdomState state, FiefAuctionState auction)
        {
            Clan player = Clan.PlayerClan;
            // The player is notified only if there is a player clan and an unfinalized auction,
            // the clan belongs to this kingdom, and RoundtableEngine reports the player as
            // proposer. Otherwise the method returns without touching the auction.
            if (player == null || auction == null || auction.Finalized)
            {
                return;
            }

            if (kingdom == null || player.Kingdom != kingdom)
            {
                return;
            }

            if (!RoundtableEngine.IsPlayerProposer(kingdom))
            {
                return;
            }

            // The notified flag is set before the fief-count check, so a player over the cap is
            // flagged as notified as well and receives only the info notice.
            auction.PlayerNotified = true;
            // A null Fiefs collection counts as zero. A clan with MaxFiefsForBid fiefs or more
            // gets a single-OK notice and no bid dialog.
            int fiefs = player.Fiefs?.Count() ?? 0;
            if (fiefs >= FiefAuctionEngine.MaxFiefsForBid)
            {
                // 已达 5 城：玩家不可竞标
                if (M2Ui.Enabled)
                {
                    ShowNextFrame(() =>
                    {
                        M2ChoiceRequest req = new M2ChoiceRequest
                        {
                            Title = Localizer.Get("fief_grant_title"),
                            HeadLine = Localizer.Get("fief_auction_notice_head", auction.SettlementName, auction.BasePrice),
                            SubLine = Localizer.Get("fief_auction_notice_sub", fiefs, FiefAuctionEngine.MaxFiefsForBid),
                            FootNote = Localizer.Get("fief_auction_notice_foot"),
                            Items = new List<M2ChoiceItem>
                            {
                                new M2ChoiceItem(
                                    "ok",
                                    Localizer.Get("fief_auction_ok"),
                                    Localizer.Get("fief_auction_not_bid"),
                                    true,
                                    null,
                                    Localizer.Get("fief_auction_not_bid_detail", FiefAuctionEngine.MaxFiefsForBid))
                            },
                            MultiSelect = false,
                            PrimaryLabel = Localizer.Get("fief_auction_ok"),
                            ShowCancel = false,
                            LogTag = "[分封]",
                            OnConfirm = _ => { }
                        };
                        M2ChoiceScreen.Request(req);
                    });
                    return;
                }

                ShowNextFrame(() =>
                {
                    InformationManager.ShowInquiry(new InquiryData(
                        Localizer.Get("fief_grant_title"),
                        Localizer.Get("fief_auction_notice_native", auction.SettlementName, auction.BasePrice, FiefAuctionEngine.MaxFiefsForBid),
                        true,
                        false,
                        Localizer.Get("fief_auction_ok"),
                        null,
                        () => { },
                        null), true);
                });
                return;
            }

            ShowNextFrame(() =>
            {
                // The bid dialog itself is deferred, so it opens on the next ProcessPending call
                // and not inside this call.
                ShowBidding(kingdom, state, auction, player);
            });
        }

        /// <summary>弹出竞标文本框（数值 + 确认/取消）。</summary>
        public static void ShowBidding(Kingdom kingdom, KingdomState state, FiefAuctionState auction, Clan playerClan)
        {
            // A clan over the disloyalty threshold is logged and told why in a message, and no bid
            // dialog opens at all.
            if (StateManager.IsDisloyalToClaim(state, playerClan))
            {
                float d = StateManager.GetDisloyalty(state, playerClan);
                RoundtableDiagnostics.Log($"[分封] 玩家竞标「{auction.SettlementName}」被拒：不忠 {d:0.0} ≥ {StateManager.DisloyaltyFiefThreshold:0.0}，已失竞标资格");
                InformationManager.DisplayMessage(new InformationMessage(Localizer.Get(
                    "fief_notify_bid_blocked_disloyal",
                    d.ToString("0.0"))));
                return;
            }

            // Gold is read once here. The preview and the native prompt use this snapshot even if
            // the clan's gold changes while the dialog is open.
            int wealth = playerClan.Gold;
            if (M2Ui.Enabled)
            {
                bool sealedBids = FiefAuctionEngine.V2Enabled;
                // With sealed bids the floor is 1. In open bidding the floor is one above the
                // standing bid, so a current bid of 3000 gives a minimum of 3001.
                int minBid = sealedBids ? 1 : (auction.CurrentBid + 1);
                // With sealed bids the suggestion is wealth times BidWealthRatio, truncated and at
                // least 1. For example, 20000 gold with a ratio of 0.25 suggests 5000. In open
                // bidding the suggestion is just the minimum.
                int suggestBid = sealedBids
                    ? Math.Max(1, (int)(wealth * FiefAuctionEngine.BidWealthRatio))
                    : minBid;
                M2ChoiceRequest req = new M2ChoiceRequest
                {
                    Title = Localizer.Get("fief_auction_bid_title"),
                    HeadLine = Localizer.Get("fief_auction_bid_head", auction.SettlementName, auction.BasePrice, auction.CurrentBid, ClanName(auction.CurrentBidderClanId), wealth),
                    SubLine = Localizer.Get("fief_auction_bid_sub", auction.CurrentBid),
                    FootNote = Localizer.Get("fief_auction_bid_foot"),
                    MultiSelect = false,
                    PrimaryLabel = Localizer.Get("fief_auction_bid_confirm"),
                    CancelLabel = Localizer.Get("fief_auction_bid_cancel"),
                    LogTag = "[分封]",
                    NumberInput = new M2NumberInputSpec
                    {
                        Min = minBid,
                        Max = 99999999,
                        Initial = suggestBid,
                        UnitLabel = Localizer.Get("unit_denars"),
                        StepSmall = 100,
                        StepLarge = 1000,
                        Preview = v =>
                        {
                            // A positive gap means the typed amount needs a loan. With a wealth of
                            // 8000 and a typed amount of 10000, the preview shows a loan of 2000
                            // with the engine's rate and term.
                            int gap = v - wealth;
                            if (gap > 0)
                            {
                                return Localizer.Get(
                                    "fief_auction_preview_loan",
                                    v,
                                    gap,
                                    FiefAuctionEngine.LoanInterestRate.ToString("P0"),
                                    FiefAuctionEngine.LoanTermDays);
                            }

                            return Localizer.Get("fief_auction_preview_ok", v);
                        },
                        OnConfirm = v =>
                        {
                            // Affordability is checked again at confirm time through CanAfford. If
                            // it fails, the loan dialog is queued with ShowNextFrame instead of
                            // opening from this callback, so it shows only on a later
                            // ProcessPending.
                            if (FiefAuctionEngine.CanAfford(playerClan, v))
                            {
                                PlacePlayerBid(auction, playerClan, v);
                                InformationManager.DisplayMessage(new InformationMessage(Localizer.Get("fief_auction_bid_done", auction.SettlementName, v)));
                            }
                            else
                            {
                                ShowNextFrame(() => ShowLoanApplication(kingdom, state, auction, playerClan, v));
                            }
                        }
                    },
                    OnCancel = () => { }
                };
                M2ChoiceScreen.Request(req);
                return;
            }

            string text = Localizer.Get(
                "fief_auction_bid_native",
                auction.SettlementName,
                auction.BasePrice,
                auction.CurrentBid,
                ClanName(auction.CurrentBidderClanId),
                wealth);

            InformationManager.ShowTextInquiry(new TextInquiryData(
                Localizer.Get("fief_auction_bid_title"),
                text,
                true,
                true,
                Localizer.Get("fief_auction_bid_confirm"),
                Localizer.Get("fief_auction_bid_cancel"),
                input =>
                {
                    // The native text box has no numeric bounds, so these checks enforce them by
                    // hand. Text that doesn't parse, a non-positive sealed bid, or an open bid not
                    // above CurrentBid closes the dialog silently with no bid placed.
                    if (!int.TryParse(input?.Trim(), out int amount))
                    {
                        return;
                    }

                    bool sealedBids = FiefAuctionEngine.V2Enabled;
                    if (sealedBids ? amount <= 0 : amount <= auction.CurrentBid)
                    {
                        return;
                    }

                    if (FiefAuctionEngine.CanAfford(playerClan, amount))
                    {
                        PlacePlayerBid(auction, playerClan, amount);
                        InformationManager.DisplayMessage(new InformationMessage(Localizer.Get("fief_auction_bid_done", auction.SettlementName, amount)));
                    }
                    else
                    {
                        ShowNextFrame(() => ShowLoanApplication(kingdom, state, auction, playerClan, amount));
                    }
                },
                () => { }));
        }

        /// <summary>资金不足时申请贷款（5% 周息）。</summary>
        public static void ShowLoanApplication(Kingdom kingdom, KingdomState state, FiefAuctionState auction, Clan playerClan, int targetBid)
        {
            // The gap is computed from current gold, not from the snapshot the bid dialog showed.
            // If gold now covers the bid, it is placed directly with no loan prompt and no
            // confirmation message.
            int gap = targetBid - playerClan.Gold;
            if (gap <= 0)
            {
                PlacePlayerBid(auction, playerClan, targetBid);
                return;
            }

            // The rate is formatted as a whole-number percent with "P0". The same string is used
            // in both dialog variants.
            int days = FiefAuctionEngine.LoanTermDays;
            string rate = FiefAuctionEngine.LoanInterestRate.ToString("P0");
            if (M2Ui.Enabled)
            {
                M2ChoiceRequest req = new M2ChoiceRequest
                {
                    Title = Localizer.Get("fief_auction_loan_title"),
                    HeadLine = Localizer.Get("fief_auction_loan_head", targetBid, gap),
                    SubLine = Localizer.Get("fief_auction_loan_sub", rate, days),
                    FootNote = Localizer.Get("fief_auction_loan_foot"),
                    Items = new List<M2ChoiceItem>
                    {
                        new M2ChoiceItem(
                            "ok",
                            Localizer.Get("fief_auction_loan_apply"),
                            Localizer.Get("fief_auction_loan_hint", gap),
                            true,
                            null,
                            Localizer.Get("fief_auction_loan_detail", gap, rate, days))
                    },
                    MultiSelect = false,
                    PrimaryLabel = Localizer.Get("fief_auction_loan_confirm"),
                    CancelLabel = Localizer.Get("fief_auction_loan_cancel"),
                    LogTag = "[分封]",
                    OnConfirm = _ =>
                    {
                        // The bid is placed only when ApplyFiefLoan returns true, and then it is
                        // flagged as loan-funded. The gap used here is fixed when the dialog is
                        // built, not when it is confirmed.
                        if (FiefAuctionEngine.ApplyFiefLoan(state, playerClan, auction, gap))
                        {
                            PlacePlayerBid(auction, playerClan, targetBid, true);
                        }
                    },
                    OnCancel = () => { }
                };
                M2ChoiceScreen.Request(req);
                return;
            }

            InformationManager.ShowInquiry(new InquiryData(
                Localizer.Get("fief_auction_loan_title"),
                Localizer.Get("fief_auction_loan_native", targetBid, gap, rate, days),
                true,
                true,
                Localizer.Get("fief_auction_loan_confirm"),
                Localizer.Get("fief_auction_loan_cancel"),
                () =>
                {
                    if (FiefAuctionEngine.ApplyFiefLoan(state, playerClan, auction, gap))
                    {
                        PlacePlayerBid(auction, playerClan, targetBid, true);
                    }
                },
                () => { }), true);
        }

        /// <summary>
        /// fromLoan only reaches the sealed-bid path. The open-bid PlaceBid call takes no loan
        /// flag.
        /// </summary>
        private static void PlacePlayerBid(FiefAuctionState auction, Clan clan, int amount, bool fromLoan = false)
        {
            if (FiefAuctionEngine.V2Enabled)
            {
                FiefAuctionEngine.PlaceSealedBid(auction, clan, amount, fromLoan);
            }
            else
            {
                FiefAuctionEngine.PlaceBid(auction, clan, amount);
            }
        }

        private static string ClanName(string clanId)
        {
            // An empty id means nobody has bid yet, so a localized placeholder is shown instead of
            // a name.
            if (string.IsNullOrEmpty(clanId))
            {
                return Localizer.Get("fief_auction_no_bid");
            }

            // The clan is found by StringId in Clan.All. An id that matches no clan is shown as
            // the raw id rather than failing.
            Clan clan = Clan.All.FirstOrDefault(x => x.StringId == clanId);
            return clan != null ? clan.Name.ToString() : clanId;
        }
    }
}
