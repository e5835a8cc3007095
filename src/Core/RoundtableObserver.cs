/*
 * Once per campaign day, rebuilds a map from each kingdom id to the ids of the kingdoms it is at
 * war with. It compares that map with the previous day's to log declarations and peace, then
 * writes one status line per kingdom with its resolution, enemies and army strength. The whole
 * report goes to the observe log in a single call, and the null-leader probe then runs on the same
 * tick. The previous map lives only in memory because SyncData stores nothing, so comparison
 * restarts with each session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TaleWorlds.CampaignSystem;
using CalradiaRoundtable.Models;

namespace CalradiaRoundtable.Core
{
    /// <summary>
    /// 滚动观测器。
    /// 每日重新全量读取王国间战争表 / 决议 / 军队规模，
    /// 以「连续两次读取之差」报告宣战（新进入交战）与议和（脱离交战）。
    /// </summary>
    public class RoundtableObserver : CampaignBehaviorBase
    {
        /// <summary>
        /// Counts the ticks seen by this instance, starting from zero each session. The diff
        /// section is skipped while it equals 1, because no earlier map exists yet.
        /// </summary>
        private int _day;

        /// <summary>
        /// Holds the previous tick's war map, from kingdom id to enemy ids. It is replaced
        /// wholesale by the new map at the end of each tick.
        /// </summary>
        private Dictionary<string, HashSet<string>> _prevWars = new Dictionary<string, HashSet<string>>();

        public override void RegisterEvents()
        {
            CampaignEvents.DailyTickEvent.AddNonSerializedListener(this, OnDailyTick);
        }

        /// <summary>
        /// Nothing is saved, so the first tick after loading a save reports no declarations or
        /// peace.
        /// </summary>
        public override void SyncData(IDataStore dataStore) { }

        private void OnDailyTick()
        {
            // 观测器极薄，异常也绝不抬上去。
            try { DailyTickCore(); }
            catch (Exception ex) { RoundtableDiagnostics.LogError($"[观测] 每日 tick 异常：{ex.GetType().Name}: {ex.Message}"); }
        }

        private void DailyTickCore()
        {
            _day++;
            int year = CampaignTime.Now.GetYear;
            Kingdom playerKingdom = Clan.PlayerClan?.Kingdom;

            var cur = new Dictionary<string, HashSet<string>>();
            foreach (var k in Kingdom.All)
            {
                var set = new HashSet<string>();
                foreach (var o in Kingdom.All)
                    if (o != k && k.IsAtWarWith(o)) set.Add(o.StringId);
                cur[k.StringId] = set;
            }

            var sb = new StringBuilder();
            sb.AppendLine($"[观测] 会话第{_day}天 年{year}（纪元第{RoundtableEngine.CurrentDay}天）");
            if (_day > 1)
            {
                var byId = Kingdom.All.ToDictionary(k => k.StringId, k => k);
                foreach (var kv in cur)
                {
                    string a = kv.Key;
                    // A kingdom absent from yesterday's map gets an empty set, so every war it is
                    // in counts as newly declared.
                    HashSet<string> prev = _prevWars.TryGetValue(a, out var p) ? p : new HashSet<string>();
                    if (!byId.TryGetValue(a, out var ka)) continue;
                    var res = RoundtableEngine.GetState(ka)?.CurrentResolution;
                    // 所有 id 转换都 TryGetValue：战争后果（王国灭亡）可能让对方不在册。
                    foreach (var b in kv.Value.Except(prev))
                    {
                        if (!byId.TryGetValue(b, out var kb)) continue;
                        // The [MOD目标] tag applies only to the player's kingdom, and only when the
                        // other kingdom is the target of its current resolution.
                        bool target = ka == playerKingdom && res?.TargetKingdom != null && res.TargetKingdom.StringId == b;
                        sb.AppendLine($"  [宣战] {ka.Name} → {kb.Name}{(target ? " [MOD目标]" : "")}");
                    }
                    // Ids in yesterday's set but not today's are ended wars. If the other kingdom
                    // is gone, the TryGetValue below skips it, so a war that ended with that
                    // kingdom's destruction is not logged.
                    foreach (var b in prev.Except(kv.Value))
                    {
                        if (!byId.TryGetValue(b, out var kb)) continue;
                        bool target = ka == playerKingdom && res?.TargetKingdom != null && res.TargetKingdom.StringId == b;
                        sb.AppendLine($"  [议和] {ka.Name} ↔ {kb.Name}{(target ? " [MOD目标]" : "")}");
                    }
                }
            }
            _prevWars = cur;

            foreach (var k in Kingdom.All)
            {
                var r = RoundtableEngine.GetState(k)?.CurrentResolution;
                var enemies = Kingdom.All.Where(o => o != k && k.IsAtWarWith(o)).Select(o => o.Name.ToString()).ToList();
                int warCount = enemies.Count;
                // Troops sums the healthy members of every party in every army, so parties outside
                // armies are not counted. Example: two armies with 3 and 2 parties give parties =
                // 5.
                int armies = k.Armies?.Count ?? 0, parties = 0, troops = 0;
                if (k.Armies != null)
                    foreach (var ar in k.Armies)
                        if (ar.Parties != null) { parties += ar.Parties.Count; foreach (var pp in ar.Parties) troops += pp.Party.NumberOfHealthyMembers; }
                string rs = r != null ? $"{Describe(r.Level)}→{r.TargetKingdom?.Name}" : "无";
                sb.Append($"  {k.Name} | 决议 {rs} | 交战 {warCount}[{string.Join(",", enemies)}]" +
                         $" | 军团 {armies}支/队 {parties}/兵 {troops}");
                // Checks war with the resolution target directly, independent of the diff above,
                // so the current state is reported even on the first tick.
                if (k == playerKingdom && r != null && r.TargetKingdom != null)
                {
                    bool at = k.IsAtWarWith(r.TargetKingdom);
                    sb.Append($" | [MOD] 对目标宣战={(at ? "是" : "否")}");
                }
                sb.AppendLine();
            }
            RoundtableDiagnostics.LogObserve(sb.ToString());
            // 无首领/空缺后果探针：复用观测器每日 tick，仅审计日志。
            NullLeaderProbe.DailyScan();
        }

        /// <summary>
        /// Maps each mobilization level to its localized label; any other value falls back to the
        /// enum name.
        /// </summary>
        private static string Describe(MobilizationLevel l) => l switch
        {
            MobilizationLevel.Build => Localizer.Get("level_build"),
            MobilizationLevel.Defend => Localizer.Get("level_defend"),
            MobilizationLevel.Harass => Localizer.Get("level_harass"),
            MobilizationLevel.Raid => Localizer.Get("level_raid"),
            MobilizationLevel.Expedition => Localizer.Get("level_expedition"),
            MobilizationLevel.GreatExpedition => Localizer.Get("level_great_expedition"),
            _ => l.ToString()
        };
    }
}
