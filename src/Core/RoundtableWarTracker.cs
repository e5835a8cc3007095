/*
 * Snapshot maps each kingdom id to the ids of the kingdoms it is at war with. TakeDiff compares a
 * fresh snapshot with the stored one to list, per kingdom, the wars opened and ended, then stores
 * the fresh snapshot. The stored snapshot is shared by all callers, so each TakeDiff call consumes
 * the changes since the previous call, whoever made it. Reset makes the next call only record a
 * baseline.
 */
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;

namespace CalradiaRoundtable.Core
{
    /// <summary>
    /// 王国间战争发起与结束的差分检测工具。
    /// </summary>
    public static class RoundtableWarTracker
    {
        /// <summary>
        /// Null means there is no baseline, in which case TakeDiff returns two empty results.
        /// </summary>
        private static Dictionary<string, HashSet<string>> _prev;

        private static readonly HashSet<string> EmptySet = new HashSet<string>();

        public static void Reset() => _prev = null;

        /// <summary>
        /// 取与上一次快照的差分（不做任何区分）：key 王国本周期内
        /// 新进入交战的国家 / 新脱离交战的国家（干涉侧的归属由调用方判定）。
        /// </summary>
        public static void TakeDiff(out Dictionary<string, List<Kingdom>> opened,
                                    out Dictionary<string, List<Kingdom>> ended)
        {
            opened = new Dictionary<string, List<Kingdom>>();
            ended = new Dictionary<string, List<Kingdom>>();
            var cur = Snapshot();
            if (_prev == null) { _prev = cur; return; }   // 首次只建档，不算变化
            var byId = Kingdom.All.ToDictionary(k => k.StringId, k => k);
            foreach (var kv in cur)
            {
                // A kingdom new since the last snapshot uses the shared EmptySet, so all of its
                // wars count as opened; EmptySet is only read, never added to.
                var prev = _prev.TryGetValue(kv.Key, out var p) ? p : EmptySet;
                if (!byId.TryGetValue(kv.Key, out var a)) continue;
                // Enemies that no longer exist are dropped, and a key kingdom that no longer
                // exists is skipped entirely, so its ended wars are not reported.
                foreach (var b in kv.Value.Except(prev))
                    if (byId.TryGetValue(b, out var bo)) Add(opened, kv.Key, a, bo);
                foreach (var b in prev.Except(kv.Value))
                    if (byId.TryGetValue(b, out var bo)) Add(ended, kv.Key, a, bo);
            }
            _prev = cur;
        }

        public static Dictionary<string, HashSet<string>> Snapshot()
        {
            var cur = new Dictionary<string, HashSet<string>>();
            var kings = Kingdom.All.ToList();
            foreach (var k in kings)
            {
                var set = new HashSet<string>();
                foreach (var o in kings)
                    if (o != k && k.IsAtWarWith(o)) set.Add(o.StringId);
                cur[k.StringId] = set;
            }
            return cur;
        }

        private static void Add(Dictionary<string, List<Kingdom>> dict, string key, Kingdom kingdom, Kingdom enemy)
        {
            if (!dict.TryGetValue(key, out var list)) { list = new List<Kingdom>(); dict[key] = list; }
            // Contains keeps each enemy at most once per key. A key is created only when its first
            // enemy is added, so kingdoms with no change have no entry.
            if (!list.Contains(enemy)) list.Add(enemy);
        }
    }
}
