/*
 * Defers a fief-contest decision until ProcessPending runs it, then lists every contestant's
 * status, offers the player buyouts of rival claims they can afford, and may add an offer of gold
 * for withdrawing the player's own claim. The choices are shown on the M2 choice screen when
 * M2Ui.Enabled is set, or otherwise on the native multi-selection inquiry. Either path turns
 * selections into "accept:<price>" or "buy:<clanId>:<price>" strings for OnConfirm, which moves
 * gold, marks contestants withdrawn and then resolves the contest. Whenever there is no player
 * leader, no active player claim or nothing to offer, the contest resolves at once without any UI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CalradiaRoundtable.Core;
using CalradiaRoundtable.Models;
using CalradiaRoundtable.UI.Gauntlet;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;

namespace CalradiaRoundtable.UI
{
    // Player-facing offer to buy off rival claims to a contested fief,
    // or to accept payment for withdrawing the player's own claim.
    public static class FiefContestUI
    {
        // Choice identifiers: "accept:<price>" and "buy:<clanId>:<price>".
        private const string IdAcceptPrefix = "accept:";
        private const string IdBuyPrefix = "buy:";

        // The offer is shown deferred; the caller pumps it through
        // ProcessPending. One pending job at a time.
        private static Action _pending;

        public static void ProcessPending()
        {
            // The slot is cleared before the job runs, so a job that schedules a new one through
            // TryShow keeps it. A job that throws is not run again on the next call.
            Action action = _pending;
            if (action == null)
            {
                return;
            }
            _pending = null;
            try
            {
                action();
            }
            catch
            {
            }
        }

        public static void TryShow(Kingdom kingdom, KingdomState state, FiefAuctionState auction)
        {
            // This overwrites any job not yet processed, so only the last request before
            // ProcessPending is shown.
            _pending = () => Show(kingdom, state, auction, false);
        }

        public static void TryShowBackroom(Kingdom kingdom, KingdomState state, FiefAuctionState auction)
        {
            _pending = () => Show(kingdom, state, auction, true);
        }

        private static Clan BackroomBuyer(FiefAuctionState auction)
        {
            // Picks the active rival with the highest BidAmount, excluding the player's clan; for
            // bids of 300 and 500 the 500 bidder is chosen. A null auction counts as having no
            // contestants, and an unknown clan id gives null.
            Clan playerClan = Clan.PlayerClan;
            FiefContestant best = (auction?.Contestants ?? new List<FiefContestant>())
                .Where(x => !x.Withdrawn && x.ClanId != playerClan?.StringId)
                .OrderByDescending(x => x.BidAmount)
                .FirstOrDefault();
            if (best == null)
            {
                return null;
            }
            return FindClan(best.ClanId);
        }

        private static void Resolve(Kingdom kingdom, KingdomState state, FiefAuctionState auction)
        {
            // FiefAuctionEngine.V2Enabled picks the resolver; every exit path in this class that
            // ends the contest goes through here.
            if (FiefAuctionEngine.V2Enabled)
            {
                FiefAuctionEngine.ResolveBackroomV2(kingdom, state, auction);
                return;
            }
            FiefAuctionEngine.ResolveContest(kingdom, state, auction);
        }

        private static void Show(Kingdom kingdom, KingdomState state, FiefAuctionState auction, bool backroom = false)
        {
            if (auction != null)
            {
                // The flag is set before any early return, so the contest counts as asked even
                // when no UI appears.
                auction.PlayerRequestAsked = true;
            }
            Clan playerClan = Clan.PlayerClan;
            if (playerClan?.Leader == null)
            {
                Resolve(kingdom, state, auction);
                return;
            }
            // The player-claim check below reads auction.Contestants only after StartContest has
            // run on it.
            FiefAuctionEngine.StartContest(kingdom, auction);
            if (!auction.Contestants.Any(c => c.ClanId == playerClan.StringId && !c.Withdrawn))
            {
                Resolve(kingdom, state, auction);
                return;
            }

            StringBuilder overview = new StringBuilder();
            overview.Append(Localizer.Get("fief_contest_overview_head"));
            // first only turns false after a row is appended, so contestants whose clan cannot be
            // found add no stray " · " separator.
            bool first = true;
            foreach (FiefContestant contestant in auction.Contestants)
            {
                Clan clan = FindClan(contestant.ClanId);
                if (clan == null)
                {
                    continue;
                }
                // A withdrawn contestant shows its reason; an active one shows its buyout price if
                // it is above zero, and otherwise shows the firm status.
                string status = contestant.Withdrawn
                    ? string.Format(Localizer.Get("fief_contest_status_withdrawn"), contestant.WithdrawReason)
                    : contestant.BuyoutPrice > 0
                        ? string.Format(Localizer.Get("fief_contest_status_buyable"), contestant.BuyoutPrice)
                        : Localizer.Get("fief_contest_status_firm");
                if (!first)
                {
                    overview.Append(" · ");
                }
                // The player's own row uses a template without a clan name.
                overview.Append(clan == playerClan
                    ? string.Format(Localizer.Get("fief_contest_row_you"), status)
                    : string.Format(Localizer.Get("fief_contest_row_clan"), clan.Name, status));
                first = false;
            }
            overview.Append(Localizer.Get("fief_contest_overview_tail"));

            List<BuyoutOption> buyouts = new List<BuyoutOption>();
            foreach (FiefContestant contestant in auction.Contestants)
            {
                // Only active rivals with a positive price that the player can currently afford
                // become buy options; the player's own entry is excluded by the clan comparison.
                if (contestant.Withdrawn || contestant.BuyoutPrice <= 0)
                {
                    continue;
                }
                Clan clan = FindClan(contestant.ClanId);
                if (clan != null && clan != playerClan && FiefAuctionEngine.CanAfford(playerClan, contestant.BuyoutPrice))
                {
                    buyouts.Add(new BuyoutOption { ClanId = contestant.ClanId, Price = contestant.BuyoutPrice });
                }
            }

            // In normal mode the offerer is the first active contestant in list order. That may be
            // the player, and then no offer is made. In backroom mode it is the top rival bidder.
            FiefContestant leader = backroom ? null : auction.Contestants.FirstOrDefault(c => !c.Withdrawn);
            Clan offerer = backroom ? BackroomBuyer(auction) : leader != null ? FindClan(leader.ClanId) : null;
            BuyoutOption accept = null;
            if (offerer != null && offerer != playerClan)
            {
                // The offer is made only if it is positive and the offerer can afford it.
                int offer = backroom
                    ? FiefAuctionEngine.PlayerYieldOfferV2(auction)
                    : FiefAuctionEngine.BuyoutPriceOf(playerClan, auction, null);
                if (offer > 0 && FiefAuctionEngine.CanAfford(offerer, offer))
                {
                    // For an accept option ClanId holds the player's clan, but only Price goes
                    // into its encoded id.
                    accept = new BuyoutOption { ClanId = playerClan.StringId, Price = offer, IsAccepting = true };
                    overview.Append(string.Format(Localizer.Get("fief_contest_leader_offer"), offerer.Name, offer));
                }
            }

            // With no buyout and no offer there is nothing to choose, so the contest resolves
            // directly.
            if (buyouts.Count == 0 && accept == null)
            {
                Resolve(kingdom, state, auction);
                return;
            }

            // The M2 screen receives the encoded ids directly, for example "buy:<clanId>:500" or
            // "accept:800".
            if (M2Ui.Enabled)
            {
                List<M2ChoiceItem> items = new List<M2ChoiceItem>();
                foreach (BuyoutOption option in buyouts)
                {
                    Clan clan = FindClan(option.ClanId);
                    if (clan == null)
                    {
                        continue;
                    }
                    items.Add(new M2ChoiceItem(
                        string.Format("{0}{1}:{2}", IdBuyPrefix, option.ClanId, option.Price),
                        Localizer.Get("fief_contest_buy", clan.Name.ToString(), option.Price),
                        string.Format(Localizer.Get("fief_contest_price_hint"), option.Price),
                        true,
                        null,
                        string.Format(Localizer.Get("fief_contest_buy_detail"), option.Price, clan.Name, auction.SettlementName)));
                }
                if (accept != null)
                {
                    items.Add(new M2ChoiceItem(
                        string.Format("{0}{1}", IdAcceptPrefix, accept.Price),
                        Localizer.Get("fief_contest_accept", offerer.Name.ToString(), accept.Price),
                        string.Format(Localizer.Get("fief_contest_accept_hint"), accept.Price),
                        true,
                        null,
                        string.Format(Localizer.Get("fief_contest_accept_detail"), offerer.Name, accept.Price)));
                }
                // MultiSelect lets one confirm buy out several rivals and also accept the offer.
                M2ChoiceScreen.Request(new M2ChoiceRequest
                {
                    Title = Localizer.Get("fief_contest_title"),
                    HeadLine = string.Format(Localizer.Get("fief_contest_headline"), auction.SettlementName, auction.BasePrice),
                    SubLine = Localizer.Get("fief_contest_subline"),
                    FootNote = overview.ToString(),
                    Items = items,
                    MultiSelect = true,
                    PrimaryLabel = Localizer.Get("fief_contest_confirm"),
                    CancelLabel = Localizer.Get("fief_contest_skip"),
                    LogTag = "[分封]",
                    OnConfirm = ids => OnConfirm(kingdom, state, auction, ids, offerer),
                    OnCancel = () =>
                    {
                        // Skipping moves no gold; the contest resolves as it stands.
                        auction.PlayerRequestAsked = true;
                        Resolve(kingdom, state, auction);
                    }
                });
                return;
            }

            // The native inquiry keeps the BuyoutOption object itself as the identifier.
            // ToEncodedIds later turns it into the same strings the M2 path uses, so both paths
            // share OnConfirm.
            List<InquiryElement> elements = new List<InquiryElement>();
            foreach (BuyoutOption option in buyouts)
            {
                Clan clan = FindClan(option.ClanId);
                if (clan == null)
                {
                    continue;
                }
                elements.Add(new InquiryElement(
                    option,
                    Localizer.Get("fief_contest_buy", clan.Name.ToString(), option.Price),
                    null,
                    true,
                    Localizer.Get("fief_contest_buy_native_detail")));
            }
            if (accept != null)
            {
                elements.Add(new InquiryElement(
                    accept,
                    Localizer.Get("fief_contest_accept", offerer.Name.ToString(), accept.Price),
                    null,
                    true,
                    Localizer.Get("fief_contest_accept_native_detail")));
            }
            // Between 0 and all elements may be selected; confirming with nothing selected still
            // goes through OnConfirm and resolves.
            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(
                Localizer.Get("fief_contest_title"),
                overview.ToString(),
                elements,
                true,
                0,
                elements.Count,
                Localizer.Get("fief_contest_confirm"),
                Localizer.Get("fief_contest_skip"),
                selected => OnConfirm(kingdom, state, auction, ToEncodedIds(selected), offerer),
                selected =>
                {
                    auction.PlayerRequestAsked = true;
                    Resolve(kingdom, state, auction);
                },
                "",
                false), true, false);
        }

        private static List<string> ToEncodedIds(List<InquiryElement> selected)
        {
            // A null selection gives an empty list, and elements whose identifier is not a
            // BuyoutOption are dropped.
            List<string> ids = new List<string>();
            if (selected == null)
            {
                return ids;
            }
            foreach (InquiryElement element in selected)
            {
                BuyoutOption option = element.Identifier as BuyoutOption;
                if (option != null)
                {
                    ids.Add(option.IsAccepting
                        ? string.Format("{0}{1}", IdAcceptPrefix, option.Price)
                        : string.Format("{0}{1}:{2}", IdBuyPrefix, option.ClanId, option.Price));
                }
            }
            return ids;
        }

        /// <summary>buyer is the offerer the screen showed, so a buy earlier in this confirm does not change who pays.</summary>
        private static void OnConfirm(Kingdom kingdom, KingdomState state, FiefAuctionState auction, List<string> ids, Clan buyer)
        {
            // Ids are handled in list order. A buy made earlier in the list can reduce the
            // player's gold for later buys, but not the buyer's gold.
            Clan playerClan = Clan.PlayerClan;
            auction.PlayerRequestAsked = true;
            if (ids != null)
            {
                foreach (string id in ids)
                {
                    if (string.IsNullOrEmpty(id))
                    {
                        continue;
                    }
                    // Reaching the affordability checks for an accept id ends the loop, whether or
                    // not payment follows, so ids after it are never processed. Only an unparsable
                    // price skips it with continue.
                    if (id.StartsWith(IdAcceptPrefix, StringComparison.Ordinal))
                    {
                        int price;
                        // The price comes from the id itself, so the amount paid is the one the
                        // screen showed.
                        if (!int.TryParse(id.Substring(IdAcceptPrefix.Length), out price))
                        {
                            continue;
                        }
                        if (buyer?.Leader == null)
                        {
                            break;
                        }
                        // Affordability is checked again at confirm time against the buyer's
                        // current gold.
                        if (playerClan?.Leader == null || !FiefAuctionEngine.CanAfford(buyer, price))
                        {
                            break;
                        }
                        buyer.Leader.ChangeHeroGold(-price);
                        playerClan.Leader.ChangeHeroGold(price);
                        // The player's contestant entry is marked withdrawn with a reason naming
                        // the buyer and the price.
                        FiefContestant own = auction.Contestants.FirstOrDefault(c => c.ClanId == playerClan.StringId);
                        if (own != null)
                        {
                            own.Withdrawn = true;
                            own.WithdrawReason = string.Format(Localizer.Get("fief_contest_withdraw_took_bribe"), buyer.Name, price);
                        }
                        RoundtableDiagnostics.Log(string.Format("[分封] 你接受了 {0} 的 {1} 第纳尔，退出「{2}」角逐", buyer.Name, price, auction.SettlementName));
                        break;
                    }
                    if (id.StartsWith(IdBuyPrefix, StringComparison.Ordinal))
                    {
                        string rest = id.Substring(IdBuyPrefix.Length);
                        // LastIndexOf splits on the final colon, so "a:b:200" gives clan id "a:b"
                        // and price 200. A separator at position 0 means an empty clan id, and the
                        // id is skipped.
                        int separator = rest.LastIndexOf(':');
                        if (separator <= 0)
                        {
                            continue;
                        }
                        string clanId = rest.Substring(0, separator);
                        int price;
                        if (!int.TryParse(rest.Substring(separator + 1), out price))
                        {
                            continue;
                        }
                        Clan seller = FindClan(clanId);
                        // A rival that cannot be found, or has no leader, is skipped without
                        // charging the player.
                        if (seller?.Leader == null)
                        {
                            continue;
                        }
                        // Each buy checks the player's gold as it stands after earlier buys in
                        // this confirm, so later buys can fail once the gold runs out.
                        if (playerClan?.Leader == null || !FiefAuctionEngine.CanAfford(playerClan, price))
                        {
                            continue;
                        }
                        // Gold moves from the player's leader to the seller's leader, and then the
                        // rival's entry is withdrawn.
                        playerClan.Leader.ChangeHeroGold(-price);
                        seller.Leader.ChangeHeroGold(price);
                        FiefContestant rival = auction.Contestants.FirstOrDefault(c => c.ClanId == clanId);
                        if (rival != null)
                        {
                            rival.Withdrawn = true;
                            rival.WithdrawReason = string.Format(Localizer.Get("fief_contest_withdraw_bought"), price);
                        }
                        RoundtableDiagnostics.Log(string.Format("[分封] 你以 {0} 第纳尔收买 {1}，后者退出「{2}」角逐", price, seller.Name, auction.SettlementName));
                    }
                }
            }
            // Resolve always runs once every id has been handled, including when ids is null or
            // nothing succeeded.
            Resolve(kingdom, state, auction);
        }

        private static Clan FindClan(string clanId)
        {
            if (!string.IsNullOrEmpty(clanId))
            {
                // This scans Clan.All in a line and returns the first matching StringId; a null or
                // empty id gives null without scanning.
                return Clan.All.FirstOrDefault(c => c.StringId == clanId);
            }
            return null;
        }

        /// <summary>
        /// One selectable row: with IsAccepting false it buys out ClanId's claim, and with
        /// IsAccepting true it takes the offerer's gold for the player's withdrawal.
        /// </summary>
        private sealed class BuyoutOption
        {
            public string ClanId;
            public int Price;
            public bool IsAccepting;
        }
    }
}
