/*
 * Records which clans fought in settlement-linked map events and turns that into siege merit
 * rankings and short-term loyalty credit. OnMapEventEnded runs the recording inside a try/catch;
 * it stores per-settlement attacker merit in SiegeMerits and each clan's latest fighting day in
 * LastFoughtDay. RankByMerit, RankMeritClans and HasActiveLoyaltyCredit only read those two
 * dictionaries. Both are static and not saved with the game, so Reset has to run when a new
 * campaign starts, or data from an earlier game carries into the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalradiaRoundtable.Core;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.MapEvents;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;

namespace CalradiaRoundtable.Core
{
    // ── 战功追踪 ────────────────────────────────────────────────
    // 地图事件结束时遍历双方 MapEventSide.Parties，记录参战宗族：
    //   - ContributionToBattle > 0 或 ParticipatingTroopCount ≥ 1 即视为参战；
    //   - 攻方宗族按 贡献×1000 + 参战兵数 计入该据点的战功表（SiegeMerits）；
    //   - 参战的非统治宗族记下参战日（忠诚信用）并减轻不忠。
    internal static class WarMeritTracker
    {
        /// <summary>
        /// Amount of disloyalty removed from each participating non-ruling clan per qualifying
        /// event.
        /// </summary>
        private const float SiegeParticipationRelief = 1.0f;
        private const int MinParticipatingTroops = 1;   // 参与部队 ≥1 即计为参战

        // 参战后忠诚信用保留的天数。
        private const int LoyaltyCreditDays = 60;

        // 据点 StringId -> (宗族 StringId -> 加权战功)
        private static readonly Dictionary<string, Dictionary<string, int>> SiegeMerits
            = new Dictionary<string, Dictionary<string, int>>();

        // 宗族 StringId -> 最近一次参战日
        private static readonly Dictionary<string, int> LastFoughtDay
            = new Dictionary<string, int>();

        // 静态字段不随存档持久化 → 每局显式清空
        public static void Reset() { SiegeMerits.Clear(); LastFoughtDay.Clear(); }

        // 宗族最近 LoyaltyCreditDays 天内是否参战过。
        public static bool HasActiveLoyaltyCredit(Clan clan)
        {
            if (clan == null) return false;
            if (!LastFoughtDay.TryGetValue(clan.StringId, out int d)) return false;
            // Inclusive window: a clan that fought on day 100 keeps its credit through day 160 and
            // loses it on day 161.
            return RoundtableEngine.CurrentDay - d <= LoyaltyCreditDays;
        }

        public static void OnMapEventEnded(MapEvent mapEvent)
        {
            // Errors are logged and swallowed, so one bad event never propagates to the caller.
            try { HandleMapEventEnded(mapEvent); }
            catch (Exception ex)
            {
                RoundtableDiagnostics.LogError(
                    "[战功] 结算异常：" + ex.GetType().Name + ": " + ex.Message);
            }
        }

        // 某据点战功表内本王国宗族按战功降序（至多 5 个）。
        public static List<string> RankByMerit(Kingdom kingdom, Settlement settlement)
        {
            var ranked = new List<string>();
            if (kingdom == null || settlement == null) return ranked;
            if (!SiegeMerits.TryGetValue(settlement.StringId, out var merits) || merits.Count == 0)
                return ranked;

            // Only this kingdom's clans that have a leader can rank; merit stored for other
            // kingdoms' clans is ignored.
            var valid = new HashSet<string>(
                kingdom.Clans.Where(c => c?.Leader != null).Select(c => c.StringId));
            return merits.Where(kv => kv.Value > 0 && valid.Contains(kv.Key))
                .OrderByDescending(kv => kv.Value)
                .Select(kv => kv.Key)
                .Take(5)
                .ToList();
        }

        // 所有据点战功累加后降序（至多 5 个）；无战功记录时按影响力降序。
        public static List<string> RankMeritClans(Kingdom kingdom)
        {
            var ranked = new List<string>();
            if (kingdom == null) return ranked;

            var eligible = new HashSet<string>(
                kingdom.Clans.Where(c => c?.Leader != null).Select(c => c.StringId));
            var scoreByClan = new Dictionary<string, int>();
            // Sums each clan's merit over every settlement, e.g. 3005 at one and 2000 at another
            // gives 5005.
            foreach (var merits in SiegeMerits.Values)
            {
                foreach (var e in merits)
                {
                    if (e.Value <= 0 || !eligible.Contains(e.Key)) continue;
                    scoreByClan[e.Key] = scoreByClan.TryGetValue(e.Key, out int old)
                        ? old + e.Value : e.Value;
                }
            }

            if (scoreByClan.Count > 0)
            {
                return scoreByClan.OrderByDescending(kv => kv.Value)
                    .Select(kv => kv.Key).Take(5).ToList();
            }

            // Reached only when no eligible clan has positive merit anywhere.
            return kingdom.Clans
                .Where(c => c?.Leader != null)
                .OrderByDescending(c => c.Influence)
                .Take(5)
                .Select(c => c.StringId)
                .ToList();
        }

        private static void HandleMapEventEnded(MapEvent e)
        {
            var place = e?.MapEventSettlement;
            // Events without a settlement, such as field battles, record nothing.
            if (place == null) return;

            var clans = new Dictionary<string, Clan>();   // clanId -> Clan
            var merits = new Dictionary<string, int>();   // clanId -> 累计加权功绩（仅攻方）
            CollectSide(e?.AttackerSide, clans, merits);
            // Defenders are registered for loyalty credit and disloyalty relief but earn no siege
            // merit.
            CollectSide(e?.DefenderSide, clans, null);
            if (clans.Count == 0) return;

            // Replaces the settlement's whole table, so merit from an earlier fight there is
            // dropped; an event with no qualifying attacker leaves the old table untouched.
            if (merits.Count > 0)
                SiegeMerits[place.StringId] = merits;
            var placeName = place.Name?.ToString() ?? place.StringId;
            int d = RoundtableEngine.CurrentDay;
            foreach (var clan in clans.Values)
            {
                // Ruling clans receive neither loyalty credit nor disloyalty relief.
                if (ReferenceEquals(clan, clan.Kingdom?.RulingClan)) continue;
                LastFoughtDay[clan.StringId] = d;
                StateManager.ReduceDisloyalty(
                    RoundtableEngine.GetState(clan.Kingdom), clan,
                    SiegeParticipationRelief, "violation_merit_siege", placeName);
            }
        }

        // 收集一方的参战宗族；merits 为 null 时只登记宗族，不计战功。
        private static void CollectSide(
            MapEventSide side, Dictionary<string, Clan> clans, Dictionary<string, int> merits)
        {
            if (side?.Parties == null) return;
            foreach (var part in side.Parties)
            {
                var clan = ResolveClan(part?.Party);
                if (clan?.Kingdom == null) continue;
                int contribution = part.ContributionToBattle;
                int troops = part.ParticipatingTroopCount;
                // A party is skipped only when it both contributed nothing and fielded no troops.
                if (contribution <= 0 && troops < MinParticipatingTroops)
                {
                    continue;
                }
                // Keyed by StringId, so a clan with several parties is registered once.
                clans[clan.StringId] = clan;
                if (merits != null)
                {
                    // Contribution outweighs troop count: contribution 3 with 5 troops gives 3005,
                    // and the weights of several parties from one clan add up.
                    int weight = Math.Max(contribution, 0) * 1000
                        + Math.Max(troops, 0);
                    merits[clan.StringId] = merits.TryGetValue(clan.StringId, out int old)
                        ? old + weight : weight;
                }
            }
        }

        // 部队所属宗族：优先 MobileParty.ActualClan，否则取所有者的宗族。
        private static Clan ResolveClan(PartyBase party)
        {
            if (party == null) return null;
            var mobile = party.MobileParty;
            // Prefers the party's actual clan; otherwise uses the owner's clan, or null if there
            // is no owner.
            if (mobile?.ActualClan != null) return mobile.ActualClan;
            return party.Owner?.Clan;
        }
    }
}
