/*
 * Holds every clan motion in a static list and moves each through one lifecycle. Create adds a
 * pending record, Decide settles it once as approved or rejected, and PendingFor filters pending
 * motions by the kingdom the source clan belongs to at call time. Records refer to clans and
 * heroes by string id, and ResolveClan and ResolveHero map those ids back to live objects. A
 * private counter, raised by ApplySnapshot and reset by Clear, keeps new motion ids from
 * repeating.
 */
using System.Collections.Generic;
using CalradiaRoundtable.Models;
using TaleWorlds.CampaignSystem;

namespace CalradiaRoundtable.Core
{
    /// <summary>家族自立动议注册表：记录待决、已通过与已驳回的动议。</summary>
    public static class ClanMotionRegistry
    {
        private static readonly List<ClanMotionRecord> Motions = new List<ClanMotionRecord>();

        public static IReadOnlyList<ClanMotionRecord> All => Motions;

        public static List<ClanMotionRecord> PendingFor(Kingdom kingdom)
        {
            List<ClanMotionRecord> result = new List<ClanMotionRecord>();
            if (kingdom == null) return result;
            foreach (ClanMotionRecord m in Motions)
            {
                // Kingdom membership is checked at call time, so a source clan that has changed
                // kingdom or can no longer be resolved drops out of the result.
                if (m == null || !m.IsPending) continue;
                Clan source = ResolveClan(m.SourceClanId);
                if (source != null && source.Kingdom == kingdom) result.Add(m);
            }
            return result;
        }

        /// <summary>
        /// Builds the full filtered list just to test whether it is empty.
        /// </summary>
        public static bool HasPending(Kingdom kingdom) => PendingFor(kingdom).Count > 0;

        public static ClanMotionRecord Find(string motionId)
        {
            if (string.IsNullOrEmpty(motionId)) return null;
            foreach (ClanMotionRecord m in Motions)
                if (m != null && m.Id == motionId) return m;
            return null;
        }

        // offeredSettlementId 非空 ⇒ 该动议附带许诺的封地。
        public static ClanMotionRecord Create(Clan source, Hero proposer, List<Hero> members, int day, string offeredSettlementId = "")
        {
            // Nothing is recorded and the counter is not advanced when the source is null or no
            // members are given.
            if (source == null || members == null || members.Count == 0) return null;
            // The id joins the source clan id, the day and the incremented counter; for example,
            // clan "c1" on day 120 with the counter at 4 gives "c1_120_5". The counter advances
            // even if the record is then dropped for lacking member ids. With no promised
            // settlement, the cost starts out marked as paid.
            ClanMotionRecord record = new ClanMotionRecord
            {
                Id = source.StringId + "_" + day + "_" + (++_seq),
                SourceClanId = source.StringId ?? "",
                ProposerHeroId = proposer?.StringId ?? "",
                ProposedDay = day,
                Status = ClanMotionStatus.Pending,
                OfferedSettlementId = offeredSettlementId ?? "",
                CostPaidInGold = string.IsNullOrEmpty(offeredSettlementId)   // 无许诺封地 ⇒ 视为已缴
            };
            // Null heroes and heroes with a null StringId are skipped.
            foreach (Hero m in members)
                if (m?.StringId != null) record.MemberIds.Add(m.StringId);
            if (record.MemberIds.Count == 0) return null;
            Motions.Add(record);
            return record;
        }

        // costPaidInGold：是否已缴清费用；仅在通过时记为已缴。
        public static void Decide(ClanMotionRecord motion, bool approved, string settlementId, int day, bool costPaidInGold = false)
        {
            // A motion that is no longer pending is left untouched, so each motion can be decided
            // only once.
            if (motion == null || !motion.IsPending) return;
            motion.Status = approved ? ClanMotionStatus.Approved : ClanMotionStatus.Rejected;
            motion.DecidedDay = day;
            // A rejection always clears the granted settlement.
            motion.GrantedSettlementId = approved ? (settlementId ?? "") : "";
            // This overwrites the value set in Create, so a rejected motion always ends up unpaid.
            motion.CostPaidInGold = approved && costPaidInGold;
        }

        public static List<ClanMotionRecord> Snapshot() => new List<ClanMotionRecord>(Motions);

        /// <summary>
        /// Replaces every motion, dropping null entries. A null list leaves the registry empty.
        /// The counter moves past the highest loaded id, so new ids do not repeat loaded ones.
        /// </summary>
        public static void ApplySnapshot(List<ClanMotionRecord> list)
        {
            Motions.Clear();
            if (list != null)
                foreach (ClanMotionRecord m in list)
                    if (m != null)
                    {
                        Motions.Add(m);
                        // The counter is read from the text after the last underscore, so
                        // "c1_120_7" yields 7. A null id, a missing underscore or a non-numeric
                        // suffix fails the parse and is ignored. The counter is only raised, never
                        // lowered, here.
                        if (int.TryParse(m.Id?.Substring(m.Id.LastIndexOf('_') + 1), out int n) && n > _seq) _seq = n;
                    }
        }

        public static void Clear()
        {
            Motions.Clear();
            // Resetting the counter lets ids start again from 1.
            _seq = 0;
        }

        public static Clan ResolveClan(string clanId)
        {
            if (string.IsNullOrEmpty(clanId)) return null;
            // Kingdom clans are searched first, then Clan.All, which also covers clans outside any
            // kingdom; the first StringId match wins.
            foreach (Kingdom k in Kingdom.All)
                foreach (Clan clan in k.Clans)
                    if (clan != null && clan.StringId == clanId) return clan;
            foreach (Clan clan in Clan.All)
                if (clan != null && clan.StringId == clanId) return clan;
            return null;
        }

        public static Hero ResolveHero(string heroId)
        {
            if (string.IsNullOrEmpty(heroId)) return null;
            // Only living heroes are searched, so a dead hero's id resolves to null.
            foreach (Hero hero in Hero.AllAliveHeroes)
                if (hero != null && hero.StringId == heroId) return hero;
            return null;
        }

        /// <summary>
        /// Shared by Create, ApplySnapshot and Clear.
        /// </summary>
        private static int _seq;
    }
}
