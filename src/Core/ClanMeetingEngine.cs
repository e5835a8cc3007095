/*
 * Works out how each clan member stands on a meeting agenda by comparing their trait profile
 * against two fixed agenda archetypes, then turns those stances into localized text or a
 * diagnostic log line. BuildAttendees gathers the lords other than the leader and the companions
 * through CollectAttendees, scores each one with ComputeStance, and sorts them by level.
 * DescribeStances and LogMeeting both consume that list. No state is kept between calls, and only
 * LogMeeting checks the Enabled switch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CalradiaRoundtable.Core.Settings;
using CalradiaRoundtable.Models;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Settlements;
using MCM.Abstractions.Base.Global;

namespace CalradiaRoundtable.Core
{
    /// <summary>
    /// 家族会议：参会者对议程的立场由本人特质投影（RoundtableEngine.GetHeroTraitProfile）得出。
    /// </summary>
    public static class ClanMeetingEngine
    {
        public const string AgendaPolitics = "politics";
        public const string AgendaFound = "found";

        /// <summary>
        /// Stances are plain strings; StanceLabel shows any value other than agree or oppose as
        /// hold.
        /// </summary>
        public const string StanceAgree = "agree";
        public const string StanceHold = "hold";
        public const string StanceOppose = "oppose";

        // 立场判定带（偏离中性的阈值）：轻微偏离视为"中立"。
        private const float StanceBand = 0.03f;

        /// <summary>家族会议是否启用（受 MCM 总开关 ClanFoundationEnabled 控制）。</summary>
        public static bool Enabled =>
            GlobalSettings<RoundtableSettings>.Instance?.ClanFoundationEnabled ?? false;

        /// <summary>
        /// 按议程的两组原型（支持 / 反对）对本人特质投影的点积差判定立场：
        ///   差值超出 ±0.03 ⇒ 同意 / 反对，其余为中立。
        /// </summary>
        public static string ComputeStance(Hero hero, string agenda)
        {
            TraitProfile heroProfile = RoundtableEngine.GetHeroTraitProfile(hero);

            TraitProfile supportProf, opposeProf;
            // 议程原型投影（特质向量，分量 0–1、归一化）。
            switch (agenda)
            {
                case AgendaFound:
                    supportProf = TraitProfile.Normalize(0.15f, 0.10f, 0.35f, 0.20f, 0.20f);
                    opposeProf = TraitProfile.Normalize(0.20f, 0.50f, 0.10f, 0.10f, 0.10f);
                    break;
                case AgendaPolitics:
                    supportProf = TraitProfile.Normalize(0.15f, 0.45f, 0.15f, 0.15f, 0.1f);
                    opposeProf = TraitProfile.Normalize(0.20f, 0.15f, 0.35f, 0.15f, 0.15f);
                    break;
                // Any unrecognised agenda, including null, uses the same archetypes as politics.
                default:
                    supportProf = TraitProfile.Normalize(0.15f, 0.45f, 0.15f, 0.15f, 0.1f);
                    opposeProf = TraitProfile.Normalize(0.20f, 0.15f, 0.35f, 0.15f, 0.15f);
                    break;
            }

            // 相对倾向 = 本人对「表态」的 Dot 分值 − 其对「非表态」的 Dot 分值。
            float relativeScore = heroProfile.Dot(supportProf) - heroProfile.Dot(opposeProf);

            // Both comparisons are strict, so a score of exactly 0.03 or -0.03 counts as hold.
            if (relativeScore > StanceBand) return StanceAgree;
            if (relativeScore < -StanceBand) return StanceOppose;
            return StanceHold;
        }

        /// <summary>将家族的领主（族长除外）与同伴分开收集。</summary>
        public static void CollectAttendees(Clan clan, out List<Hero> lords, out List<Hero> companions)
        {
            // The lists are created before the null check, so callers always receive two non-null
            // lists, both empty for a null clan.
            lords = new List<Hero>();
            companions = new List<Hero>();
            if (clan == null) return;
            // The leader is excluded from the lords by reference; companions are added without
            // that check.
            Hero leader = clan.Leader;
            foreach (Hero l in clan.AliveLords)
                if (l != null && l != leader) lords.Add(l);
            foreach (Hero c in clan.Companions)
                if (c != null) companions.Add(c);
        }

        /// <summary>参会者（领主或同伴）及其对议程的立场。</summary>
        public sealed class Attendee
        {
            /// <summary>
            /// Level is copied when the attendee is built and is used only for ordering.
            /// </summary>
            public Hero Hero;
            public bool IsCompanion;
            public int Level;
            public string Stance = StanceHold;
            /// <summary>
            /// Falls back to "?" when the hero or its name is null.
            /// </summary>
            public string Name => Hero?.Name?.ToString() ?? "?";
        }

        public static List<Attendee> BuildAttendees(Clan clan, string agenda)
        {
            List<Hero> lords, comps;
            CollectAttendees(clan, out lords, out comps);
            List<Attendee> all = new List<Attendee>();
            // Level is read without a null check because CollectAttendees has already dropped null
            // heroes.
            foreach (Hero l in lords) all.Add(new Attendee { Hero = l, IsCompanion = false, Level = l.Level, Stance = ComputeStance(l, agenda) });
            foreach (Hero c in comps) all.Add(new Attendee { Hero = c, IsCompanion = true, Level = c.Level, Stance = ComputeStance(c, agenda) });
            // LINQ OrderByDescending is stable, so at equal levels lords stay ahead of companions
            // and each group keeps its clan order.
            return all.OrderByDescending(a => a.Level).ToList();
        }

        public static string StanceLabel(string stance)
        {
            switch (stance)
            {
                case StanceAgree: return Localizer.Get("clan_stance_agree");
                case StanceOppose: return Localizer.Get("clan_stance_oppose");
                default: return Localizer.Get("clan_stance_hold");
            }
        }

        /// <summary>列出每位参会者对议程的立场。</summary>
        public static string DescribeStances(Clan clan, string agenda)
        {
            List<Attendee> att = BuildAttendees(clan, agenda);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Filtering the sorted list keeps the level order within each group.
            List<Attendee> lords = att.Where(a => !a.IsCompanion).ToList();
            List<Attendee> comps = att.Where(a => a.IsCompanion).ToList();
            if (lords.Count > 0)
            {
                sb.AppendLine(Localizer.Get("clan_meeting_lords_header"));
                foreach (var a in lords)
                    sb.AppendLine("  " + Localizer.Get("clan_meeting_stance_row", a.Name, StanceLabel(a.Stance)));
            }
            if (comps.Count > 0)
            {
                sb.AppendLine(Localizer.Get("clan_meeting_companions_header"));
                foreach (var a in comps)
                    sb.AppendLine("  " + Localizer.Get("clan_meeting_stance_row", a.Name, StanceLabel(a.Stance)));
            }
            // The empty-meeting message appears only when both groups are empty; the decree note
            // is always appended last, with no trailing newline.
            if (att.Count == 0) sb.AppendLine(Localizer.Get("clan_meeting_no_one"));
            sb.Append(Localizer.Get("clan_meeting_decree_note"));
            return sb.ToString();
        }

        /// <summary>家族概况：等级、影响力、封地数与参会领主/同伴人数。</summary>
        public static string DescribeClanStatus(Clan clan)
        {
            if (clan == null) return "";
            // A null Fiefs collection counts as zero fiefs.
            int fiefs = clan.Fiefs?.Count() ?? 0;
            // These counts exclude the leader, matching the attendee lists.
            CollectAttendees(clan, out List<Hero> lords, out List<Hero> comps);
            // The int cast truncates influence, so 152.9 is shown as 152.
            return Localizer.Get("clan_meeting_status", clan.Name, clan.Tier, (int)clan.Influence, fiefs, lords.Count, comps.Count);
        }

        /// <summary>记录一次家族会议的议程与参会者立场。</summary>
        public static void LogMeeting(Clan clan, string agenda)
        {
            // Logging is skipped entirely while the clan foundation switch is off or no setting
            // instance exists.
            if (!Enabled || clan == null) return;
            List<Attendee> att = BuildAttendees(clan, agenda);
            // Each entry is the name, a lord or companion marker and the localized stance, with
            // entries joined by " / ".
            string who = att.Count == 0 ? Localizer.Get("clan_meeting_no_one_short")
                : string.Join(" / ", att.Select(a => a.Name + "(" + (a.IsCompanion ? "伴" : "领") + "·" + StanceLabel(a.Stance) + ")"));
            RoundtableDiagnostics.LogError($"[家族会议] {clan.Name}｜议程 {AgendaName(agenda)}｜参会 {att.Count} 人：{who}");
        }

        public static string AgendaName(string agenda)
        {
            switch (agenda)
            {
                case AgendaFound: return Localizer.Get("clan_agenda_found");
                case AgendaPolitics: return Localizer.Get("clan_agenda_politics");
                // An unknown agenda shows its raw id, and a null agenda shows "?".
                default: return agenda ?? "?";
            }
        }
    }
}
