/*
 * Keeps a static in-memory list of clan foundation records. Records can be looked up by new clan
 * id, copied out, or replaced as a whole.
 */
using System.Collections.Generic;
using CalradiaRoundtable.Models;
using TaleWorlds.Localization;
using TaleWorlds.CampaignSystem;

namespace CalradiaRoundtable.Core
{
    /// <summary>自立家族记录注册表：按新家族 Id 查找记录。</summary>
    public static class ClanFoundationRegistry
    {
        private static readonly List<ClanFoundationRecord> Records = new List<ClanFoundationRecord>();

        /// <summary>
        /// This is the live list, not a copy, so later Add or Clear calls show through it; Snapshot
        /// returns a separate copy.
        /// </summary>
        public static IReadOnlyList<ClanFoundationRecord> All => Records;

        public static void Add(ClanFoundationRecord record)
        {
            if (record != null) Records.Add(record);
        }

        public static ClanFoundationRecord FindByClan(string clanId)
        {
            if (string.IsNullOrEmpty(clanId)) return null;
            // The linear scan returns the first match, so if two records share a NewClanId the one
            // added earlier wins.
            foreach (ClanFoundationRecord r in Records)
                if (r != null && r.NewClanId == clanId) return r;
            return null;
        }

        public static List<ClanFoundationRecord> Snapshot() => new List<ClanFoundationRecord>(Records);

        public static void ApplySnapshot(List<ClanFoundationRecord> list)
        {
            // The registry is cleared before the null check, so a null list leaves it empty.
            Records.Clear();
            if (list != null)
                foreach (ClanFoundationRecord r in list)
                    if (r != null) Records.Add(r);
        }

        public static void Clear() => Records.Clear();
    }
}
