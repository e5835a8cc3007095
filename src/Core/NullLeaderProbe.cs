/*
 * Once a day, lists clans and kingdoms whose leader is missing or dead, plus the mod's
 * resolutions, pacts and factions that still point at them, and writes the list to the observe log
 * without changing anything. Clans are scanned first, so the leaderless set is complete before
 * each kingdom's pacts and factions are checked against it.
 */
using System.Collections.Generic;
using System.Text;
using TaleWorlds.CampaignSystem;
using CalradiaRoundtable.Models;

namespace CalradiaRoundtable.Core
{
    /// <summary>
    /// 无首领/空缺后果探针：每日扫描各王国与家族的首领是否缺失或已亡，
    /// 以及本 MOD 仍指向它们的决议、私盟与派系。只写旁观日志，不改任何状态。
    /// </summary>
    public static class NullLeaderProbe
    {
        public static void DailyScan()
        {
            var sb = new StringBuilder();
            var leaderless = new HashSet<string>();
            foreach (var c in Clan.All)
            {
                // A clan counts as leaderless when its leader is null or dead; its id is then used
                // by the pact and faction checks below.
                if (c.Leader != null && !c.Leader.IsDead) continue;
                leaderless.Add(c.StringId);
                sb.AppendLine($"  [无首领] 家族 {c.Name}（{c.StringId}）首领{(c.Leader == null ? "为空" : $" {c.Leader.Name} 已亡")}，所属 {c.Kingdom?.Name?.ToString() ?? "无王国"}");
            }
            foreach (var k in Kingdom.All)
            {
                var st = RoundtableEngine.GetState(k);
                if (k.RulingClan == null || k.Leader == null || k.Leader.IsDead)
                {
                    sb.AppendLine($"  [无君主] 王国 {k.Name}（{k.StringId}）统治家族 {k.RulingClan?.Name?.ToString() ?? "空"}，君主{(k.Leader == null ? "为空" : $" {k.Leader.Name} 已亡")}"
                        + (st?.CurrentResolution != null ? $"｜现行决议 {DraftGenerator.NameOf(st.CurrentResolution.Level)} 仍由其执行" : ""));
                }
                var target = st?.CurrentResolution?.TargetKingdom;
                // A resolution is flagged when its target kingdom has no living ruler, whether or
                // not this kingdom has one.
                if (target != null && (target.RulingClan == null || target.Leader == null || target.Leader.IsDead))
                    sb.AppendLine($"  [决议指向无君主] {k.Name} 的决议目标 {target.Name} 无在世君主");
                // A kingdom without mod state has no pacts or factions to check, and null lists
                // are treated as empty.
                if (st == null) continue;
                foreach (var p in st.Pacts ?? new List<ClanPactRecord>())
                    if (leaderless.Contains(p.ClanAId) || leaderless.Contains(p.ClanBId))
                        sb.AppendLine($"  [私盟指向无首领] {k.Name}：{p.ClanAId} ⇄ {p.ClanBId}（第{p.StartDay}天缔结）");
                foreach (var f in st.Factions ?? new List<ClanFaction>())
                    if (leaderless.Contains(f.LeaderClanId))
                        sb.AppendLine($"  [派系首领无首领] {k.Name}：派系首领家族 {f.LeaderClanId}，成员 {f.MemberClanIds?.Count ?? 0} 家");
            }
            // Nothing found writes nothing.
            if (sb.Length == 0) return;
            RoundtableDiagnostics.LogObserve($"[探针·无首领] 纪元第{RoundtableEngine.CurrentDay}天\n" + sb);
        }
    }
}
