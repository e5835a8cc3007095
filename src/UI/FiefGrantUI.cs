/*
 * Lets the player ruler pick how one auctioned fief is granted: keep it, put it up for auction, or
 * give it straight to one of up to eight other clans. TryShow only stores a closure, and
 * ProcessPending runs it once on a later call. The menu is built either for the M2 choice screen
 * or the stock multi-selection inquiry. Both encode the choice as a string id that OnChosen turns
 * into one FiefAuctionEngine.ApplyGrantMode call. Cancelling makes no engine call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalradiaRoundtable.Core;
using CalradiaRoundtable.Models;
using CalradiaRoundtable.UI.Gauntlet;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;

namespace CalradiaRoundtable.UI
{
    /// <summary>
    /// 分封自理选择窗：由下一帧触发。
    /// </summary>
    public static class FiefGrantUI
    {
        private const string IdKeep = "keep";
        private const string IdAuction = "auction";
        /// <summary>
        /// Clan options carry this prefix so a clan id cannot collide with IdKeep or IdAuction;
        /// OnChosen strips it again.
        /// </summary>
        private const string ClanPrefix = "clan:";

        /// <summary>
        /// Single slot, so a second TryShow before processing replaces the first.
        /// </summary>
        private static System.Action _pending;

        public static void ProcessPending()
        {
            var a = _pending;
            if (a == null) return;
            // Cleared before the call, so the action runs at most once even if it throws or queues
            // a new one.
            _pending = null;
            // A failure while building the menu drops only this request, and nothing is logged.
            try { a(); } catch { }
        }

        /// <summary>
        /// Captures the arguments now; the menu is built from them when ProcessPending runs.
        /// </summary>
        public static void TryShow(Kingdom kingdom, KingdomState state, FiefAuctionState auction)
            => _pending = () => ShowGrantMenu(kingdom, state, auction);

        private static void ShowGrantMenu(Kingdom kingdom, KingdomState state, FiefAuctionState auction)
        {
            if (M2Ui.Enabled)
            {
                // The auction texts get AuctionDurationDays here and in the standard-dialog path.
                var items = new List<M2ChoiceItem>
                {
                    new M2ChoiceItem(IdKeep, Localizer.Get("fief_grant_keep"), Localizer.Get("fief_grant_keep_hint"), true, null,
                        Localizer.Get("fief_grant_keep_detail")),
                    new M2ChoiceItem(IdAuction, Localizer.Get("fief_grant_auction"),
                        string.Format(Localizer.Get("fief_grant_auction_hint"), FiefAuctionEngine.AuctionDurationDays), true, null,
                        string.Format(Localizer.Get("fief_grant_auction_detail"), FiefAuctionEngine.AuctionDurationDays, auction.BasePrice)),
                };
                // Candidates come in CandidateClans order, so top contributors are listed first.
                foreach (var c in CandidateClans(kingdom, auction))
                {
                    // Only the single clan matching TopContributorClanId gets the top mark, even
                    // if other clans are in TopContributors.
                    bool isTop = c.StringId == auction.TopContributorClanId;
                    // A null Fiefs list counts as zero fiefs.
                    int fiefs = c.Fiefs != null ? c.Fiefs.Count : 0;
                    string prefix = isTop ? Localizer.Get("fief_grant_top_mark") : "";
                    items.Add(new M2ChoiceItem(ClanPrefix + c.StringId, Localizer.Get("fief_grant_to", c.Name.ToString()),
                        prefix + string.Format(Localizer.Get("fief_grant_clan_hint"), c.Influence), true, null,
                        prefix + string.Format(Localizer.Get("fief_grant_clan_detail"), c.Influence, fiefs)));
                }

                M2ChoiceScreen.Request(new M2ChoiceRequest
                {
                    Title = Localizer.Get("fief_grant_title"),
                    HeadLine = Localizer.Get("fief_grant_desc", auction.SettlementName, auction.BasePrice),
                    SubLine = Localizer.Get("ui_choice_hint_line"),
                    FootNote = Localizer.Get("fief_grant_footnote"),
                    Items = items,
                    MultiSelect = false,
                    PrimaryLabel = Localizer.Get("fief_grant_confirm"),
                    CancelLabel = Localizer.Get("fief_grant_later"),
                    LogTag = "[分封]",
                    OnConfirm = ids => OnChosen(kingdom, state, auction, ids[0]),
                    OnCancel = () => { },
                });
                return;
            }

            // The stock inquiry has one hint per row, so the detail texts go there and the shorter
            // clan text is used.
            var elements = new List<InquiryElement>();
            elements.Add(new InquiryElement(IdKeep, Localizer.Get("fief_grant_keep"), null, true,
                Localizer.Get("fief_grant_keep_detail")));
            elements.Add(new InquiryElement(IdAuction, Localizer.Get("fief_grant_auction"), null, true,
                string.Format(Localizer.Get("fief_grant_auction_detail"), FiefAuctionEngine.AuctionDurationDays, auction.BasePrice)));
            foreach (var c in CandidateClans(kingdom, auction))
            {
                bool isTop = c.StringId == auction.TopContributorClanId;
                int fiefs = c.Fiefs != null ? c.Fiefs.Count : 0;
                string hint = (isTop ? Localizer.Get("fief_grant_top_mark") : "") + string.Format(Localizer.Get("fief_grant_clan_short"), c.Influence, fiefs);
                // The identifier is the Clan object rather than a string, so the callback converts
                // it back to the prefixed id.
                elements.Add(new InquiryElement(c, Localizer.Get("fief_grant_to", c.Name.ToString()), null, true, hint));
            }

            MBInformationManager.ShowMultiSelectionInquiry(new MultiSelectionInquiryData(
                Localizer.Get("fief_grant_title"),
                Localizer.Get("fief_grant_desc", auction.SettlementName, auction.BasePrice),
                elements,
                true, 1, 1,
                Localizer.Get("fief_grant_confirm"),
                Localizer.Get("fief_grant_later"),
                sel =>
                {
                    // An empty selection is ignored.
                    if (sel == null || sel.Count == 0) return;
                    var obj = sel[0].Identifier;
                    // For example, a clan with StringId "abc" becomes "clan:abc", while "keep" and
                    // "auction" pass through as strings. Both paths then share OnChosen.
                    OnChosen(kingdom, state, auction, obj is Clan c ? ClanPrefix + c.StringId : obj as string);
                },
                sel => { },
                "", false),
                true, false);
        }

        private static void OnChosen(Kingdom kingdom, KingdomState state, FiefAuctionState auction, string id)
        {
            // Null or empty ids are ignored silently. Ids matching no known form are logged at the
            // end.
            if (string.IsNullOrEmpty(id)) return;
            if (id == IdKeep) { FiefAuctionEngine.ApplyGrantMode(kingdom, state, auction, FiefGrantMode.KeepByRuler); return; }
            if (id == IdAuction) { FiefAuctionEngine.ApplyGrantMode(kingdom, state, auction, FiefGrantMode.Auction); return; }

            if (id.StartsWith(ClanPrefix, StringComparison.Ordinal))
            {
                // Removes the prefix, so "clan:abc" is looked up as "abc". The search covers all
                // of Clan.All, not only this kingdom's clans.
                var clan = Clan.All.FirstOrDefault(c => c.StringId == id.Substring(ClanPrefix.Length));
                if (clan == null) { RoundtableDiagnostics.LogError("[分封] 受封家族不存在：" + id); return; }
                FiefAuctionEngine.ApplyGrantMode(kingdom, state, auction, FiefGrantMode.FreeGrant, clan);
                return;
            }
            RoundtableDiagnostics.LogError("[分封] 无法识别的分封选项：" + id);
        }

        /// <summary>
        /// Drops null clans, clans without a leader and the ruling clan. Clans are ranked by index
        /// in TopContributors, with unlisted clans scored 99, then by influence descending, and
        /// only the first eight are kept. For example, with TopContributors [B, A] and unlisted C
        /// (300 influence) and D (500), the order is B, A, D, C.
        /// </summary>
        private static List<Clan> CandidateClans(Kingdom kingdom, FiefAuctionState auction)
        {
            var ruler = kingdom?.RulingClan;
            var top = auction.TopContributors ?? new List<string>();
            return kingdom.Clans.Where(c => c?.Leader != null && c != ruler)
                .OrderBy(c => { int i = top.IndexOf(c.StringId); return i < 0 ? 99 : i; })
                .ThenByDescending(c => c.Influence)
                .Take(8).ToList();
        }
    }
}
