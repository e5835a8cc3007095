/*
 * Saves each kingdom's council state into the campaign save and runs a daily loop that convenes
 * councils and advances fief auctions. On save, SyncData builds snapshots from
 * RoundtableEngine.States under fixed keys. On load, it reads them into local collections and
 * writes them back through GetOrCreateState, matching kingdoms by StringId. Each daily tick first
 * takes the war and capture diffs, then visits every kingdom: it may trigger one council and
 * always advances that kingdom's state. The first tick handled by this instance repairs names,
 * drops capture events and convenes Reload councils only where no resolution was restored.
 * Exceptions in sync or tick are logged rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Settlements;
using MCM.Abstractions.Base.Global;
using CalradiaRoundtable.Core.Settings;
using CalradiaRoundtable.Models;

namespace CalradiaRoundtable.Core
{
    public class RoundtableBehavior : CampaignBehaviorBase
    {
    // ---- Save/Load ------------------------------------------------------
    // Store as string keys pointing at state lists/dictionaries.

    private const string SaveKey = "calradia_roundtable_states_v1";
    /// <summary>
    /// Each key names one save entry, and loading reads the same string, so renaming a key leaves
    /// the entry already in older saves unread.
    /// </summary>
    private const string SpiritKey = "calradia_roundtable_spirit_v1";
    private const string SocialKey = "calradia_roundtable_social_v1";
    private const string ClanMotionKey = "calradia_roundtable_clanmotion_v1";
    private const string ClanFoundKey = "calradia_roundtable_clanfound_v1";

    /// <summary>
    /// Non-serialized listeners are not kept in the save, so this method must add them again each
    /// session.
    /// </summary>
    public override void RegisterEvents()
    {
        CampaignEvents.DailyTickEvent.AddNonSerializedListener(this, OnDailyTick);

        // 每场会战结束时交给战功追踪器记录
        CampaignEvents.MapEventEnded.AddNonSerializedListener(this, WarMeritTracker.OnMapEventEnded);
    }

    /// <summary>
    /// One method serves both directions and branches on IsSaving. Every key written on the save
    /// side has a matching read on the load side.
    /// </summary>
    public override void SyncData(IDataStore dataStore)
    {
        try
        {
            if (dataStore.IsSaving)
            {
                // Save all states as plain snapshot fields
                var snapshot = BuildSnapshot();
                // Kingdom, spirit and social entries are written only when at least one kingdom
                // state produced a snapshot. With no states, those keys are simply absent from the
                // save.
                if (snapshot.Count > 0)
                {
                    dataStore.SyncData(SaveKey, ref snapshot);
                    // 国家精神与持久政治状态（政体/私盟/派系）随存档写出
                    var spirit = new Dictionary<string, float>();
                    // Keyed by KingdomId, so if two states share an id, the one enumerated last
                    // wins.
                    foreach (var kvp in RoundtableEngine.States)
                    {
                        var st = kvp.Value;
                        if (st != null && !string.IsNullOrEmpty(st.KingdomId))
                            spirit[st.KingdomId] = st.NationalSpirit;
                    }
                    dataStore.SyncData(SpiritKey, ref spirit);
                    var social = BuildSocialSnapshot();
                    dataStore.SyncData(SocialKey, ref social);
                    RoundtableDiagnostics.LogError($"[存档] 已持久化 {snapshot.Count} 个王国的关键状态");
                }

                // 立族动议与立族记录不论有无王国状态都写出
                var motion = ClanMotionRegistry.Snapshot();
                // Clan motion and foundation entries are written outside the count check, so they
                // persist even in a save with no kingdom states.
                dataStore.SyncData(ClanMotionKey, ref motion);
                var founded = ClanFoundationRegistry.Snapshot();
                dataStore.SyncData(ClanFoundKey, ref founded);
            }
            else
            {
                // Load into a fresh local list; do not touch engine state until we have it
                var loaded = new List<RoundtableSaveState>();
                // The local list is replaced by whatever the store holds for this key. The null
                // check below covers the case where nothing usable comes back.
                dataStore.SyncData(SaveKey, ref loaded);
                if (loaded != null && loaded.Count > 0)
                {
                    int applied = ApplySnapshot(loaded);
                    RoundtableDiagnostics.LogError($"[存档] 已恢复 {applied} 个王国的关键状态");
                }

                // 国家精神 + 政治状态恢复
                var spirit = new Dictionary<string, float>();
                dataStore.SyncData(SpiritKey, ref spirit);
                if (spirit != null && spirit.Count > 0)
                {
                    // Runs after ApplySnapshot. Both go through GetOrCreateState, so a kingdom's
                    // spirit lands on the same state object as its restored indices.
                    ApplySpiritSnapshot(spirit);
                }
                var social = new List<KingdomSocialSnapshot>();
                dataStore.SyncData(SocialKey, ref social);
                if (social != null && social.Count > 0)
                {
                    ApplySocialSnapshot(social);
                }

                // 立族动议与立族记录恢复
                var motion = new List<ClanMotionRecord>();
                dataStore.SyncData(ClanMotionKey, ref motion);
                // The registry receives the read list even when it is empty or null, so the
                // registry itself decides what an absent entry means.
                ClanMotionRegistry.ApplySnapshot(motion);
                if (motion != null && motion.Count > 0)
                    RoundtableDiagnostics.LogError($"[存档] 已恢复 {motion.Count} 条立族动议");
                var founded = new List<ClanFoundationRecord>();
                dataStore.SyncData(ClanFoundKey, ref founded);
                ClanFoundationRegistry.ApplySnapshot(founded);
                if (founded != null && founded.Count > 0)
                    RoundtableDiagnostics.LogError($"[存档] 已恢复 {founded.Count} 条立族记录");
            }
        }
        catch (Exception ex)
        {
            // One catch covers the whole method, so an exception partway through leaves every
            // later key unsynced for this pass.
            RoundtableDiagnostics.LogError("[存档] SyncData 异常：" + ex.GetType().Name + ": " + ex.Message);
        }
    }
    /// <summary>
    /// 只写入开会判断与审计所必需的字段，而不是直接保存完整 KingdomState：
    /// 战争疲劳等国家指数、会议日、服从记录、借贷与当前决议。
    /// </summary>
    private static List<RoundtableSaveState> BuildSnapshot()
    {
        // Each kingdom with a null state or an empty KingdomId produces no snapshot and is
        // silently left out of the save.
        var list = new List<RoundtableSaveState>();
        foreach (var kvp in RoundtableEngine.States)
        {
            var st = kvp.Value;
            if (st == null || string.IsNullOrEmpty(st.KingdomId)) { continue; }
            var snap = new RoundtableSaveState
            {
                KingdomId              = st.KingdomId,
                WarFatigue             = st.WarFatigue,
                DiplomaticEnmity       = st.DiplomaticEnmity,
                FiscalOverdraft        = st.FiscalOverdraft,
                PublicWeariness        = st.PublicWeariness,
                CouncilDay             = st.CouncilDay,
                ObedienceRecords       = st.ObedienceRecords ?? new List<Models.ClanObedienceRecord>(),
                Loans                  = new List<RoundtableLoanSnapshot>()
            };
            foreach (var r in (st.ActiveLoans ?? new List<FiefLoanRecord>()))
            {
                // Null loan entries are dropped here, so a reload yields a list without them.
                if (r == null) { continue; }
                snap.Loans.Add(new RoundtableLoanSnapshot
                {
                    ClanId         = r.ClanId,
                    SettlementId   = r.SettlementId,
                    LoanAmount     = r.LoanAmount,
                    RepaidAmount   = r.RepaidAmount,
                    StartDay       = r.StartDay,
                    TermDays       = r.TermDays,
                    InterestRate   = r.InterestRate
                });
            }

            // Only the level, the target ids, the start day and the passed score are kept.
            // Per-clan support is not saved and comes back empty on load.
            var res = st.CurrentResolution;
            if (res != null)
            {
                snap.HasResolution        = true;
                snap.ResolutionLevel      = (int)res.Level;
                // Targets are stored by StringId because the game objects themselves are
                // re-resolved on load. A missing target becomes a null id.
                snap.TargetKingdomId      = res.TargetKingdom?.StringId;
                snap.TargetSettlementId   = res.TargetSettlement?.StringId;
                snap.ResolutionStartDay   = res.StartDay;
                snap.ResolutionPassedScore = res.PassedScore;
            }

            list.Add(snap);
        }
        return list;
    }

    private static int ApplySnapshot(List<RoundtableSaveState> loaded)
    {
        int applied = 0;
        foreach (var snap in loaded)
        {
            if (snap == null || string.IsNullOrEmpty(snap.KingdomId)) { continue; }
            // Snapshots whose kingdom no longer exists are skipped and not counted in the returned
            // total.
            var kingdom = DraftGenerator.FindKingdom(snap.KingdomId);
            if (kingdom == null) { continue; }

            var st = RoundtableEngine.GetOrCreateState(kingdom);
            applied++;
            st.WarFatigue              = snap.WarFatigue;
            st.DiplomaticEnmity        = snap.DiplomaticEnmity;
            st.FiscalOverdraft         = snap.FiscalOverdraft;
            st.PublicWeariness         = snap.PublicWeariness;
            st.CouncilDay              = snap.CouncilDay;
            st.ObedienceRecords        = snap.ObedienceRecords ?? new List<Models.ClanObedienceRecord>();
            // Loans are replaced outright, not merged, so any loans already on the state are
            // discarded.
            st.ActiveLoans             = new List<FiefLoanRecord>();
            foreach (var r in (snap.Loans ?? new List<RoundtableLoanSnapshot>()))
            {
                if (r == null) { continue; }
                st.ActiveLoans.Add(new FiefLoanRecord
                {
                    ClanId         = r.ClanId,
                    SettlementId   = r.SettlementId,
                    LoanAmount     = r.LoanAmount,
                    RepaidAmount   = r.RepaidAmount,
                    StartDay       = r.StartDay,
                    TermDays       = r.TermDays,
                    InterestRate   = r.InterestRate
                });
            }

            if (snap.HasResolution)
            {
                // TargetKingdom and TargetSettlement can come back null if the saved id no longer
                // resolves, or if it was null when saved.
                st.CurrentResolution = new StrategicResolution
                {
                    Level           = (MobilizationLevel)snap.ResolutionLevel,
                    TargetKingdom   = DraftGenerator.FindKingdom(snap.TargetKingdomId),
                    TargetSettlement = FindSettlement(snap.TargetSettlementId),
                    StartDay        = snap.ResolutionStartDay,
                    PassedScore     = snap.ResolutionPassedScore,
                    ClanSupport     = new Dictionary<string, float>()
                };
                // This flag tells OnDailyTick to skip the Reload council on the first tick, so the
                // restored resolution is not replaced.
                st.ResolutionRestored = true;
            }
        }
        return applied;
    }

    /// <summary>
    /// Settlement is not directly keyed by stringId in the API, so we resolve it in a
    /// way that tolerates the case when it's missing (town got captured/abandoned).
    /// If the target is gone, returns null — consumers must treat null as "no specific target".
    /// </summary>
    private static Settlement FindSettlement(string id)
    {
        if (string.IsNullOrEmpty(id)) { return null; }
        // Linear scan over every settlement. A null or empty id returns null without scanning.
        return Settlement.All.FirstOrDefault(s => s.StringId == id);
    }

    private static void ApplySpiritSnapshot(Dictionary<string, float> spirit)
    {
        int applied = 0;
        foreach (var kvp in spirit)
        {
            var kingdom = DraftGenerator.FindKingdom(kvp.Key);
            if (kingdom == null) { continue; }
            var st = RoundtableEngine.GetOrCreateState(kingdom);
            st.NationalSpirit = kvp.Value;
            // Marks the spirit value as already set for this kingdom, alongside the loaded number.
            st.NationalSpiritInitialized = true;
            applied++;
        }
        // The count covers only keys whose kingdom still resolves. Entries for vanished kingdoms
        // are ignored.
        RoundtableDiagnostics.LogError($"[存档] 已恢复 {applied} 个王国的国家精神");
    }

    /// <summary>
    /// 把每个王国的政体、私盟与派系写进存档；政体为空时记为 -1。
    /// 各列表保存顺序，让读档后的列表与存档前一致。
    /// </summary>
    private static List<KingdomSocialSnapshot> BuildSocialSnapshot()
    {
        var list = new List<KingdomSocialSnapshot>();
        foreach (var kvp in RoundtableEngine.States)
        {
            var st = kvp.Value;
            if (st == null || string.IsNullOrEmpty(st.KingdomId)) { continue; }
            // Pacts and Factions are copied into new lists, so later changes to the live lists do
            // not alter the snapshot. The elements themselves are shared, not copied.
            list.Add(new KingdomSocialSnapshot
            {
                KingdomId  = st.KingdomId,
                Government = st.Government == null ? -1 : (int)st.Government.Value,
                Pacts      = st.Pacts != null ? new List<ClanPactRecord>(st.Pacts) : new List<ClanPactRecord>(),
                Factions   = st.Factions != null ? new List<ClanFaction>(st.Factions) : new List<ClanFaction>()
            });
        }
        return list;
    }

    private static void ApplySocialSnapshot(List<KingdomSocialSnapshot> social)
    {
        int applied = 0;
        foreach (var item in social)
        {
            if (item == null || string.IsNullOrEmpty(item.KingdomId)) { continue; }
            var kingdom = DraftGenerator.FindKingdom(item.KingdomId);
            if (kingdom == null) { continue; }
            var st = RoundtableEngine.GetOrCreateState(kingdom);
            // Only stored values 0 to 3 map back to a GovernmentType. For example, -1 (saved for a
            // null government) or 7 restores as null.
            st.Government = (item.Government >= 0 && item.Government <= 3)
                ? (GovernmentType?)(GovernmentType)item.Government
                : null;
            // Missing lists become empty lists, so consumers never see null Pacts or Factions
            // after a load.
            st.Pacts  = item.Pacts ?? new List<ClanPactRecord>();
            st.Factions = item.Factions ?? new List<ClanFaction>();
            applied++;
        }
        RoundtableDiagnostics.LogError($"[存档] 已恢复 {applied} 个王国的政治生态（政体/私盟/派系）");
    }

    // ---- 每日主循环 -----------------------------------------------------
    

    private bool _firstTickAfterLoad = true;

    private void OnDailyTick()
    {
        try
        {
            // Only an explicit false stops the tick. If the settings instance is null, `null ==
            // false` evaluates to false, so the tick proceeds.
            if (GlobalSettings<RoundtableSettings>.Instance?.ModEnabled == false) return;

            // 战争快照 diff（追踪诸侯战争变化并记录）
            RoundtableWarTracker.TakeDiff(out var newlyOpened, out var newlyEnded);
            LogWarChanges(newlyOpened, newlyEnded);

            bool firstTick = _firstTickAfterLoad;
            int now = RoundtableEngine.CurrentDay;

            if (firstTick)
            {
                // 读档后：修补空白族名
                ClanFoundationEngine.HealBlankClanNames();
                // 修补空白英雄名与注入的 NPC 知识
                ClanFoundationEngine.HealBlankHeroNames();
                ClanFoundationEngine.HealInjectedNpcKnowledge();
            }

            // On the first tick this consumes pending capture events without scheduling them, and
            // skips auction processing for that day.
            TickFiefAuctions(firstTick);

            foreach (var kingdom in Kingdom.All)
            {
                var state = RoundtableEngine.GetOrCreateState(kingdom);

                // The branches form an else-if chain, so a kingdom convenes at most one council
                // per day. Priority is reload, then war opened, then target lost, then expired
                // expedition, then peacetime.
                if (firstTick)
                {
                    RoundtableEngine.RefreshNationalIndices(kingdom, state);
                    // 关键状态已从存档恢复（CurrentResolution 仍在）→ 不触发新议案
                    if (!state.ResolutionRestored)
                        RoundtableEngine.TriggerCouncil(kingdom, RoundtableReason.Reload, false, false);
                }
                else if (newlyOpened.TryGetValue(kingdom.StringId, out var enemies) && enemies.Count > 0)
                {
                    // Null enemies are dropped. For example, enemies [A, null] give
                    // PreferredTargetIds [A's id].
                    state.PreferredTargetIds = enemies
                        .Select(k => k?.StringId)
                        .Where(id => id != null)
                        .ToList();
                    RoundtableEngine.TriggerCouncil(kingdom, RoundtableReason.WarOpened, true, true);
                }
                else if (RoundtableEngine.IsResolutionTargetLost(kingdom, state) && (now - state.CouncilDay) >= 3)
                {
                    RoundtableEngine.TriggerCouncil(kingdom, RoundtableReason.TargetLost, true, true);
                }
                else if (RoundtableEngine.IsGreatExpeditionExpired(state))
                {
                    RoundtableEngine.TriggerCouncil(kingdom, RoundtableReason.GreatExpeditionExpired, true, true);
                }
                else if (RoundtableEngine.IsPeacetimeCouncilDue(state))
                {
                    RoundtableEngine.TriggerCouncil(kingdom, RoundtableReason.Peacetime, true, true);
                }

                // 每日推进国家状态
                StateManager.DailyUpdate(kingdom);
            }

            // The flag is cleared only after every kingdom succeeds. If an exception escapes
            // earlier, the next tick repeats the first-tick repairs and reload councils.
            if (firstTick) _firstTickAfterLoad = false;
        }
        catch (Exception ex)
        {
            RoundtableDiagnostics.LogError("[每日Tick] 异常：" + ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace);
        }
    }

    private static void TickFiefAuctions(bool silent)
    {
        var captures = new List<FiefAuctionEngine.CaptureEvent>();
        // The diff always runs, so captures made during a silent tick are consumed and never
        // scheduled later.
        FiefAuctionEngine.TakeDiff(captures);

        if (silent)
        {
            return;
        }

        foreach (var evt in captures)
        {
            // Each capture has its own try, so one scheduling failure does not stop the remaining
            // captures.
            try
            {
                var capState = RoundtableEngine.GetOrCreateState(evt.NewOwner);
                FiefAuctionEngine.ScheduleFiefDistribution(evt.NewOwner, capState, evt.Settlement);
            }
            catch (Exception ex)
            {
                RoundtableDiagnostics.LogError("[分封] 排期异常：" + ex.Message);
            }
        }

        int today = RoundtableEngine.CurrentDay;
        foreach (var kingdom in Kingdom.All)
        {
            var state = RoundtableEngine.GetOrCreateState(kingdom);
            // Errors are isolated per kingdom, so one kingdom's failure leaves the others' daily
            // auction work intact.
            try
            {
                TickFiefAuctionsForKingdom(kingdom, state, today);
            }
            catch (Exception ex)
            {
                RoundtableDiagnostics.LogError(
                    $"[分封] {kingdom?.Name} 每日分封处理异常：{ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    private static void TickFiefAuctionsForKingdom(
        Kingdom kingdom, KingdomState state, int today)
    {
        // Crown ownership is reasserted before any auction is examined, including for kingdoms
        // with no auctions.
        FiefAuctionEngine.ReassertCrownOwnership(kingdom, state);
        // With no active auctions, only loan repayments run for the day.
        if (state?.ActiveAuctions == null || state.ActiveAuctions.Count == 0)
        {
            FiefAuctionEngine.TickLoanRepayments(kingdom, state);
            return;
        }

        // Iterates a copied list, so the calls below can change ActiveAuctions without breaking
        // enumeration.
        var active = state.ActiveAuctions.Values.ToList();
        foreach (var record in active)
        {
            if (record.Finalized)
                continue;
            // When V2 is enabled, TickAuctionV2 handles each unfinalized record alone, bypassing
            // the start-day check and the steps below.
            if (FiefAuctionEngine.V2Enabled)
            {
                FiefAuctionEngine.TickAuctionV2(kingdom, state, record, today);
                continue;
            }
            if (today < record.AuctionStartDay)
                continue;

            // The grant mode is decided first. A player ruler is asked through the UI; otherwise
            // the mode is decided without the player.
            if (!record.GrantDecided)
            {
                if (RoundtableEngine.IsPlayerRuler(kingdom))
                    UiPort.RequestFiefGrant(kingdom, state, record);
                else
                    FiefAuctionEngine.DecideGrantMode(kingdom, state, record);
            }
            else if (record.GrantMode == FiefGrantMode.KeepByRuler)
            {
                // A ruler-kept fief can still be contested while the request window is open and
                // unhandled.
                if (!record.RequestHandled && FiefAuctionEngine.IsRequestOpen(record))
                {
                    // The player gets the contest prompt only once, and only as a proposer who is
                    // not the ruler. Every other case resolves the contest directly.
                    if (!RoundtableEngine.IsPlayerRuler(kingdom)
                        && RoundtableEngine.IsPlayerProposer(kingdom)
                        && !record.PlayerRequestAsked)
                    {
                        UiPort.RequestFiefContest(kingdom, state, record);
                    }
                    else
                    {
                        FiefAuctionEngine.ResolveContest(kingdom, state, record);
                    }
                }
            }
            else
            {
                // Any other grant mode runs as an auction: bidding continues each day until
                // AuctionEndDay, then the auction is finalized.
                if (today >= record.AuctionEndDay)
                {
                    FiefAuctionEngine.FinalizeAuction(kingdom, state, record);
                }
                else
                {
                    AuctionAI.RunBidding(kingdom, state, record);
                    // PlayerNotified limits the auction notice to a single prompt per record.
                    if (!record.PlayerNotified)
                        UiPort.NotifyFiefAuction(kingdom, state, record);
                }
            }
        }

        // Loan repayments run after auction handling, once per kingdom per day.
        FiefAuctionEngine.TickLoanRepayments(kingdom, state);
    }

    // ---- 战争变化记录 -------------------------------------------------------

    private static void LogWarChanges(
        Dictionary<string, List<Kingdom>> opened, Dictionary<string, List<Kingdom>> ended)
    {
        // Returns without logging on quiet days. Otherwise all changes go into one line, each
        // opener or ender paired with its kingdom list.
        if (opened.Count == 0 && ended.Count == 0) { return; }
        var sb = new System.Text.StringBuilder();
        sb.Append($"[战况] 年{CampaignTime.Now.GetYear} 纪元第{RoundtableEngine.CurrentDay}天");
        foreach (var k in opened)
        {
            // Unnamed kingdoms show as "?" so that one missing name does not break the log line.
            var targets = string.Join("、", k.Value.Select(x => x.Name?.ToString() ?? "?"));
            sb.Append($" | 新战线 {KingdomName(k.Key)} → {targets}");
        }
        foreach (var k in ended)
        {
            var targets = string.Join("、", k.Value.Select(x => x.Name?.ToString() ?? "?"));
            sb.Append($" | 战事结束 {KingdomName(k.Key)} ↔ {targets}");
        }
        RoundtableDiagnostics.LogError(sb.ToString());
    }

    /// <summary>
    /// Falls back to the raw id when no kingdom with that StringId exists or its name is null.
    /// </summary>
    private static string KingdomName(string id) =>
        Kingdom.All.FirstOrDefault(k => k.StringId == id)?.Name?.ToString() ?? id;

}
}
