/*
 * Runs kingdom-level politics: one KingdomState per kingdom is kept in the static States map, and
 * the other methods read or change those states. Clan relations turn into private pacts and
 * factions through TryFormPacts and UpdateFactions. The player versions first ask a BlockReason
 * method for a localized refusal and act only when it returns null. Factions can hold a timed
 * attack or defend directive that sets party initiative and may send idle parties marching.
 * TriggerCouncil refreshes three 0–100 national indices from relations, wealth, wars, fief
 * security, loyalty, culture and influence spread, then drafts a resolution whose level and target
 * later gate peace talks and scale AI targeting. Council windows open only on the campaign map;
 * otherwise a pending flag and a shown-council key let ProcessPendingPlayerCouncil open them
 * later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalradiaRoundtable.Core.Settings;
using CalradiaRoundtable.Models;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;

namespace CalradiaRoundtable.Core
{
    /// <summary>
    /// Every member is static. Shared state lives in States, _playerCouncilShownKey, _councilSeq
    /// and _pendingManualCouncil, and stays until ClearStates or ResetPlayerCouncilShown resets
    /// part of it.
    /// </summary>
    public static class RoundtableEngine
    {

        /// <summary>
        /// Averaging three 0–1 traits pulls the result toward 0.5, so the deviation from 0.5 is
        /// stretched by about √3. Example: honor 1.0, mercy 0.5 and generosity 0.75 average 0.75,
        /// and 0.5 + 0.25 × 1.732 = 0.933.
        /// </summary>
        private const float SuperEgoSpreadCompensation = 1.732f;

        // ---- 派系关系阈值 ----
        private const int RivalRelation = -20;          // <= 此关系视为互为死敌
        private const int BloodFeudRelation = -50;      // 宿怨关系线
        private const int FactionRelation = 40;         // >= 此关系才愿同派
        private const int FactionBreakRelation = 15;    // < 与首领此关系则脱离派系
        /// <summary>
        /// Checked before a clan joins, both in UpdateFactions and in PlayerFactionBlockReason. New
        /// factions start with two members, so these paths keep every faction at four members or
        /// fewer.
        /// </summary>
        private const int MaxFactionSize = 4;           // 每派成员上限

        // ---- 私盟 ----
        private const int ProactivePactRelation = 30;   // >= 此关系自发结盟
        /// <summary>
        /// Used both for spontaneous pacts and for pacts the player pays for. HasPact treats a
        /// record as live while today − StartDay &lt; DurationDays, so a pact started on day 10
        /// lapses on day 100.
        /// </summary>
        private const int ProactivePactDurationDays = 90; // 私盟有效期（日）

        // ---- 玩家亲自缔盟的代价与门槛 ----
        public const int PlayerPactInfluenceCost = 100;
        /// <summary>
        /// Checked against the clan's Gold in PlayerPactBlockReason, but taken from the leader
        /// hero's gold in PlayerForgePact.
        /// </summary>
        public const int PlayerPactGoldCost = 20000;
        public const int PlayerPactMinRelation = 0;      // < 0 不可缔盟
        /// <summary>
        /// Applied as a negative relation change between the two clan leaders in PlayerBreakPact.
        /// </summary>
        private const int BreakPactRelationPenalty = 10;  // 撕毁盟约的关系惩罚

        // ---- 派系训示 ----
        // 训示只有两种：进攻（提高进攻性）或防守（提高回避性）。
        public const int DirectiveDurationDays = 90;                                   // 训示有效期（日）
        /// <summary>
        /// Compared with the player clan's relation to the faction's leader clan: a relation of 9
        /// is declined and 10 is obeyed.
        /// </summary>
        public const int DirectiveObeyRelation = 10;                                   // 派首与宗主关系 >= 此值才奉令
        /// <summary>
        /// Longer than one in-game day of 24 hours, so when UpdateDirectives reapplies it each day
        /// the initiative does not lapse between refreshes.
        /// </summary>
        private const float DirectiveInitiativeHours = 30f;                            // 行动性调整的持续时长（小时）
        private const float AggressiveAttackInitiative = 2f;                            // 进攻训示：提高进攻性
        /// <summary>
        /// ApplyDirective picks one pair per directive. Aggressive sets attack 2 and avoid 0.5;
        /// defensive swaps the two values.
        /// </summary>
        private const float AggressiveAvoidInitiative = 0.5f;
        private const float DefensiveAttackInitiative = 0.5f;                           // 防守训示：降低进攻性
        private const float DefensiveAvoidInitiative = 2f;                               // 防守训示：提高回避性

        // ---- 朝廷三项指数（0–100）----
        private const float EconomicMassReference = 12_000_000f;
        /// <summary>
        /// Relation bounds that CalculateIdIndex maps linearly onto 0–100: −100 gives 0, 0 gives 50
        /// and 100 gives 100. RelationMax also serves as the plain ×100 factor in the culture,
        /// governance and weariness formulas.
        /// </summary>
        private const float RelationMin = -100f;
        private const float RelationMax = 100f;
        /// <summary>
        /// Each war adds 33.3 to expansion pressure. Two wars give 66.7, and four or more clamp to
        /// 100.
        /// </summary>
        private const float WarsForFullPressure = 3f;   // 3 国全开战 = 扩张压力满格
        /// <summary>
        /// Each group of three weights sums to 1, so a weighted score stays within 0–100 as long as
        /// its inputs do.
        /// </summary>
        private const float TreasuryWeight = 0.4f;      // 经济×0.4 + 治安×0.2 + 扩张×0.4
        private const float SecurityWeight = 0.2f;      //
        private const float ExpansionWeight = 0.4f;     //
        private const float LoyaltyWeight = 0.4f;       // 忠诚×0.4 + 文化×0.35 + 治理×0.25
        private const float CultureWeight = 0.35f;      //
        private const float GovernanceWeight = 0.25f;   //

        // 统一的硬封锁哨兵分值。
        public const float PeaceVetoScore = -100_000f;

        // ---- 游戏日（动员时长 / 和平会议周期）----
        private const int DaysPerYear = 84;                        // CampaignTime.Now.ToDays 的每年日数（非 365）
        public const int GreatExpeditionMaxDurationYears = 3;       // 大北伐动员时长上限（年）
        /// <summary>
        /// Equals 84 × 3. It is a literal, so it only matches GreatExpeditionMaxDurationYears and
        /// DaysPerYear while both keep their current values.
        /// </summary>
        private const int GreatExpeditionMaxDurationDays = 252;     // 把以上年限算成 Now.ToDays 的天数
        /// <summary>
        /// Used when the MCM settings instance is absent; PeacetimeIntervalDays also raises any
        /// value below 1 up to 1.
        /// </summary>
        private const int DefaultPeaceCouncilIntervalYears = 1;     // 和平年度常规会议间隔（年）

        // ---- 战略冷却 / 加成系数 ----
        public const int TargetLostCooldownDays = 3;                 // 目标丧失后的冷却天数
        /// <summary>
        /// Used when the MCM settings instance is missing. The government's ArmyBoostScale then
        /// scales whichever boost value is used.
        /// </summary>
        public const int DefaultResolutionTargetBoost = 10;          // ResolutionTargetBoost 设置的缺省值
        /// <summary>
        /// A resolution that names one settlement doubles the boost for that settlement only; for
        /// example, 10 becomes 20.
        /// </summary>
        private const float FocusedTargetMultiplier = 2f;             // 决议指定据点的额外加成倍数
        /// <summary>
        /// Maps the leader's traits onto the three national-index axes. Valor feeds the Id weight,
        /// Calculating the Ego weight, and the stretched average of Honor, Mercy and Generosity the
        /// Super weight. CalculateClanSupport uses the normalized result to blend the kingdom's
        /// indices.
        /// </summary>
        public static IndexWeights GetClanTraitWeights(Clan clan)
        {
            Hero leader = clan.Leader;

            // 无族长 = 无“人格偏置”，退化为平权 3 轴均值，避免除零。
            if (leader == null) return IndexWeights.Normalize(1f, 1f, 1f);

            float valor       = NormalizeTraitLevel(leader.GetTraitLevel(DefaultTraits.Valor));
            float calculating = NormalizeTraitLevel(leader.GetTraitLevel(DefaultTraits.Calculating));

            // 超我 = 仁/义/德 三项简单均值再线性拉开，补偿 𝝈/√N。
            float honor      = NormalizeTraitLevel(leader.GetTraitLevel(DefaultTraits.Honor));
            float mercy      = NormalizeTraitLevel(leader.GetTraitLevel(DefaultTraits.Mercy));
            float generosity = NormalizeTraitLevel(leader.GetTraitLevel(DefaultTraits.Generosity));
            float superRaw   = (honor + mercy + generosity) / 3f;
            // The clamp is needed because the stretch can overshoot. An average of 1.0 gives 0.5 +
            // 0.5 × 1.732 = 1.366, clamped to 1; an average of 0 gives −0.366, clamped to 0.
            float super      = Clamp0To1(0.5f + (superRaw - 0.5f) * SuperEgoSpreadCompensation);

            return IndexWeights.Normalize(valor, calculating, super);
        }

        /// <summary>族长 5 项原始特质（Valor/Calculating/Honor/Mercy/Generosity）归一（0–1）。</summary>
        public static TraitProfile GetClanTraitProfile(Clan clan)
        {
            // A null clan or a missing leader yields equal 1s for all five traits instead of a
            // real profile.
            if (clan?.Leader == null) return TraitProfile.Normalize(1f, 1f, 1f, 1f, 1f);

            // Raw levels run from −2 to +2; each is mapped to 0–1 by NormalizeTraitLevel before
            // TraitProfile.Normalize.
            RawTraitLevels(clan, out int v, out int cu, out int h, out int m, out int g);
            return TraitProfile.Normalize(
                NormalizeTraitLevel(v),
                NormalizeTraitLevel(cu),
                NormalizeTraitLevel(h),
                NormalizeTraitLevel(m),
                NormalizeTraitLevel(g));
        }

        /// <summary>一人之 5 项特质归一（0–1）。</summary>
        public static TraitProfile GetHeroTraitProfile(Hero hero)
        {
            // A null hero gets the same flat profile as a leaderless clan.
            if (hero == null) return TraitProfile.Normalize(1f, 1f, 1f, 1f, 1f);
            return TraitProfile.Normalize(
                NormalizeTraitLevel(hero.GetTraitLevel(DefaultTraits.Valor)),
                NormalizeTraitLevel(hero.GetTraitLevel(DefaultTraits.Calculating)),
                NormalizeTraitLevel(hero.GetTraitLevel(DefaultTraits.Honor)),
                NormalizeTraitLevel(hero.GetTraitLevel(DefaultTraits.Mercy)),
                NormalizeTraitLevel(hero.GetTraitLevel(DefaultTraits.Generosity)));
        }

        /// <summary>
        /// Shared by GetClanTraitProfile and GetClanRawTraitText. A null clan or leader yields
        /// zeros, so the text reads 0/0/0/0/0.
        /// </summary>
        private static void RawTraitLevels(Clan clan, out int valor, out int calculating, out int honor, out int mercy, out int generosity)
        {
            Hero leader = clan?.Leader;
            if (leader == null) { valor = calculating = honor = mercy = generosity = 0; return; }
            valor       = leader.GetTraitLevel(DefaultTraits.Valor);
            calculating = leader.GetTraitLevel(DefaultTraits.Calculating);
            honor       = leader.GetTraitLevel(DefaultTraits.Honor);
            mercy       = leader.GetTraitLevel(DefaultTraits.Mercy);
            generosity  = leader.GetTraitLevel(DefaultTraits.Generosity);
        }

        /// <summary>族长原始特质一行：`武/谋/义/仁/德`。</summary>
        public static string GetClanRawTraitText(Clan clan)
        {
            RawTraitLevels(clan, out int v, out int cu, out int h, out int m, out int g);
            return $"{v}/{cu}/{h}/{m}/{g}";
        }

        /// <summary>族长对赐赏的倾向：1=慷慨（或无族长） / -1=吝啬且精于算计 / 0=中平。</summary>
        public static int RulerGrantPreference(Clan ruler)
        {
            Hero leader = ruler?.Leader;
            if (leader == null) return 1;
            // Generosity is tested first, so a generous leader returns 1 whatever Calculating is.
            // Levels of (−1 generosity, 2 calculating) give −1, while (−1, 0) or (0, 2) give 0.
            int gen  = leader.GetTraitLevel(DefaultTraits.Generosity);
            int calc = leader.GetTraitLevel(DefaultTraits.Calculating);
            if (gen >= 1) return 1;
            if (gen <= -1 && calc >= 1) return -1;
            return 0;
        }
        public static bool AreRivals(Clan a, Clan b)
        {
            // A clan is never its own rival, and a null input is never a rival. A relation of −20
            // counts as rivals; −19 does not.
            if (a == null || b == null || a == b) return false;
            return a.GetRelationWithClan(b) <= RivalRelation;
        }
        public static bool HasFaction(KingdomState state, Clan clan)
        {
            if (state?.Factions == null || clan == null) return false;
            // Membership is matched by StringId across every faction in the state, skipping null
            // factions and null member lists.
            return state.Factions.Any(f => f?.MemberClanIds != null && f.MemberClanIds.Contains(clan.StringId));
        }
        public static bool SameFaction(KingdomState state, Clan a, Clan b)
        {
            // True only when a single faction lists both ids; a clan paired with itself returns
            // false.
            if (state?.Factions == null || a == null || b == null || a == b) return false;
            return state.Factions.Any(f => f?.MemberClanIds != null && f.MemberClanIds.Contains(a.StringId) && f.MemberClanIds.Contains(b.StringId));
        }
        /// <summary>
        /// 王国未处战争时，关系达到门槛（关系 ≥ ProactivePactRelation；联邦政体为 FactionBreakRelation）
        /// 且尚无盟约的两家族自发缔结私盟。
        /// </summary>
        public static void TryFormPacts(Kingdom kingdom, KingdomState state)
        {
            if (kingdom == null || state == null) return;
            // 战争期间不缔盟
            if (StrategicCulture.IsKingdomAtWar(kingdom)) return;
            // Created lazily so the Add below has a list even when the state has never held a
            // pact.
            state.Pacts ??= new List<ClanPactRecord>();
            // Leaderless clans are left out. The ruling clan is not excluded, so it can hold pacts
            // too.
            var members = kingdom.Clans
                .Where(c => c?.Leader != null)
                .ToList();

            // 联邦政体的缔盟门槛较低
            int pactMinRelation = GetGovernment(kingdom).Type == GovernmentType.Federation
                ? FactionBreakRelation : ProactivePactRelation;
            for (int i = 0; i < members.Count; i++)
            {
                // j starts at i + 1, so each unordered pair is examined once per call; five
                // eligible clans give ten pairs.
                for (int j = i + 1; j < members.Count; j++)
                {
                    Clan a = members[i];
                    Clan b = members[j];
                    // HasPact ignores expired records, which stay in the list. A pair whose pact
                    // has lapsed therefore gets a fresh record if their relation still meets the
                    // threshold.
                    if (a == b || HasPact(state, a, b)) continue;

                    int relationAb = a.GetRelationWithClan(b);
                    // A relation equal to the threshold counts: 30 forms a pact (15 under a
                    // federation), and 29 does not.
                    if (relationAb < pactMinRelation) continue;

                    // ClanA is always the clan earlier in kingdom.Clans. HasPact and
                    // PlayerBreakPact check both orders, so the order carries no meaning.
                    state.Pacts.Add(new ClanPactRecord
                    {
                        ClanAId = a.StringId,
                        ClanBId = b.StringId,
                        StartDay = CurrentDay,
                        DurationDays = ProactivePactDurationDays
                    });
                    RoundtableDiagnostics.Log(
                        $"[私盟] {a.Name} 与 {b.Name} 缔结盟约（关系 {relationAb}）");
                    // If the player is involved, a personal notice names the other clan. Other
                    // pacts in the player's kingdom get a realm notice, and pacts in foreign
                    // kingdoms are only logged.
                    if (a == Clan.PlayerClan || b == Clan.PlayerClan)
                    {
                        RoundtableDiagnostics.Notify(Localizer.Get("notify_pact_formed_player",
                            a == Clan.PlayerClan ? b.Name : a.Name));
                    }
                    else if (kingdom == Clan.PlayerClan?.Kingdom)
                    {
                        RoundtableDiagnostics.Notify(Localizer.Get("notify_pact_formed_realm", a.Name, b.Name));
                    }
                }
            }
        }

        /// <summary>
        /// 派系维护，依关系重排：
        ///   1) 清理无效派系（成员不足 2 / 首领已覆灭且无人继任）
        ///   2) 分化：与首领关系破裂的成员退出
        ///   3) 结盟：无派家族加入关系亲睦的派系，或与另一无派家族另立新派
        /// </summary>
        public static void UpdateFactions(Kingdom kingdom, KingdomState state)
        {
            if (kingdom == null || state == null) return;
            state.Factions ??= new List<ClanFaction>();

            // Drops null factions and factions with fewer than two members first. Later steps rely
            // on every remaining faction having a non-null member list.
            state.Factions.RemoveAll(f => f == null || f.MemberClanIds == null || f.MemberClanIds.Count < 2);

            // 1) 清理 + 分化
            foreach (ClanFaction faction in state.Factions.ToList())
            {
                // The loop runs over a copy, so factions can be removed from state.Factions inside
                // it. A leader id that no longer resolves in Clan.All triggers succession.
                Clan leader = Clan.All.FirstOrDefault(c => c.StringId == faction.LeaderClanId);
                if (leader == null)
                {
                    RefreshFactionLeader(faction); // 首领已覆灭 -> 影响力最高的成员继任
                    // If no member resolves either, RefreshFactionLeader keeps the old id, this
                    // lookup fails again and the faction is dissolved.
                    leader = Clan.All.FirstOrDefault(c => c.StringId == faction.LeaderClanId);
                    if (leader == null) { state.Factions.Remove(faction); RoundtableDiagnostics.Log("[派系] 一派因领袖覆灭而解散"); continue; }
                }

                // 2) 分化：与首领关系破裂者退出
                foreach (string id in faction.MemberClanIds.ToList())
                {
                    // The leader is never tested against itself.
                    if (id == faction.LeaderClanId) continue;
                    Clan member = Clan.All.FirstOrDefault(c => c.StringId == id);
                    // Ids that no longer resolve to a clan are dropped without a log; iterating
                    // the ToList copy keeps this removal safe.
                    if (member == null) { faction.MemberClanIds.Remove(id); continue; }
                    // Example: a member with relation 14 to the leader leaves, while one at 15
                    // stays.
                    if (member.GetRelationWithClan(leader) < FactionBreakRelation)
                    {
                        faction.MemberClanIds.Remove(id);
                        RoundtableDiagnostics.Log(
                            $"[派系] {member.Name} 退出以 {leader.Name} 为首的派系（关系恶化）");
                    }
                }
                // Dissolves a faction left with only its leader; the leftover member is not moved
                // anywhere else.
                if (faction.MemberClanIds.Count < 2)
                {
                    state.Factions.Remove(faction);
                    RoundtableDiagnostics.Log(
                        $"[派系] 以 {ClanNameOf(faction.LeaderClanId)} 为首的派系因内部分裂而解散");
                }
            }

            // 3) 结盟：无派家族入派或另立新派
            foreach (Clan clan in kingdom.Clans)
            {
                // The ruling clan never joins or founds a faction. HasFaction is re-read on each
                // pass, so a clan paired earlier in this loop is skipped when its turn comes.
                if (clan?.Leader == null || clan == kingdom.RulingClan) continue;
                if (HasFaction(state, clan)) continue;

                // 找第一个可加入的派系（未满员 + 与首领关系未破裂 + 至少一成员关系 >= FactionRelation）
                ClanFaction joinable = state.Factions.FirstOrDefault(f =>
                {
                    // Factions are tried in list order and the first match wins, so older factions
                    // fill first. The leader test uses 15 (FactionBreakRelation), while the
                    // affinity test needs 40 with any member, the leader included.
                    if (f.MemberClanIds.Count >= MaxFactionSize) return false;
                    Clan leaderClan = Clan.All.FirstOrDefault(c => c.StringId == f.LeaderClanId);
                    if (leaderClan == null) return false;
                    if (clan.GetRelationWithClan(leaderClan) < FactionBreakRelation) return false;
                    return f.MemberClanIds.Any(id =>
                    {
                        Clan other = Clan.All.FirstOrDefault(c => c.StringId == id);
                        return other != null && clan.GetRelationWithClan(other) >= FactionRelation;
                    });
                });
                if (joinable != null)
                {
                    // 入派后按影响力重定首领
                    string leaderNameBefore = ClanNameOf(joinable.LeaderClanId);
                    joinable.MemberClanIds.Add(clan.StringId);
                    // Recomputing the leader after the add lets a newcomer with more influence
                    // take over. leaderNameBefore is read first so the message still names the
                    // previous head.
                    RefreshFactionLeader(joinable);
                    bool newLeader = joinable.LeaderClanId == clan.StringId;
                    RoundtableDiagnostics.Log(newLeader
                        ? $"[派系] {clan.Name} 加入以 {leaderNameBefore} 为首的派系，并凭影响力成为新首领"
                        : $"[派系] {clan.Name} 加入以 {leaderNameBefore} 为首的派系");
                    if (kingdom == Clan.PlayerClan?.Kingdom)
                        RoundtableDiagnostics.Notify(Localizer.Get(
                            newLeader ? "notify_faction_join_new_leader" : "notify_faction_join",
                            clan.Name, leaderNameBefore));
                    continue;
                }

                // 新开一派：与一个亲睦的无派家族结派，影响力较高者为首领
                Clan companion = kingdom.Clans.FirstOrDefault(c =>
                    c?.Leader != null && c != clan && c != kingdom.RulingClan && !HasFaction(state, c)
                    && clan.GetRelationWithClan(c) >= FactionRelation);
                if (companion != null)
                {
                    // Ties in influence go to the clan being processed; for example, 250 against
                    // 250 makes it the leader.
                    Clan leader    = clan.Influence >= companion.Influence ? clan : companion;
                    Clan secondary = leader == clan ? companion : clan;
                    state.Factions.Add(new ClanFaction
                    {
                        LeaderClanId = leader.StringId,
                        MemberClanIds = new List<string> { leader.StringId, secondary.StringId },
                        StartDay = CurrentDay
                    });
                    RoundtableDiagnostics.Log($"[派系] {leader.Name} 与 {secondary.Name} 结为新派系");
                    if (kingdom == Clan.PlayerClan?.Kingdom)
                    {
                        RoundtableDiagnostics.Notify(Localizer.Get("notify_faction_realm_new", leader.Name, secondary.Name));
                    }
                }
            }
        }

        /// <summary>以影响力最高的在世成员为派系首领。</summary>
        private static void RefreshFactionLeader(ClanFaction faction)
        {
            if (faction?.MemberClanIds == null) return;
            // Starts from the current leader id, so if no member resolves, the leader id is left
            // unchanged.
            string best = faction.LeaderClanId;
            // Starting at −1 lets a member with zero influence win. A clan below −1 can never beat
            // this floor, and if every member is below it, the previous leader id is kept.
            float bestInfluence = -1f;
            foreach (string id in faction.MemberClanIds)
            {
                Clan c = Clan.All.FirstOrDefault(x => x.StringId == id);
                if (c == null) continue;
                // Strict > keeps the earliest listed member on ties; with influences 300 and 300
                // the first one leads.
                if (c.Influence > bestInfluence) { bestInfluence = c.Influence; best = c.StringId; }
            }
            faction.LeaderClanId = best;
        }

        /// <summary>按 Id 取家族名；找不到时返回「未知家族」。</summary>
        private static string ClanNameOf(string clanId)
        {
            Clan c = Clan.All.FirstOrDefault(x => x.StringId == clanId);
            return c?.Name?.ToString() ?? Localizer.Get("clan_name_unknown");
        }

        public static bool HasPact(KingdomState state, Clan a, Clan b)
        {
            if (state?.Pacts == null || a == null || b == null || a == b) return false;
            // A pact is live while today − StartDay < DurationDays, matched in either id order.
            // Expired records stay stored but are ignored here.
            int today = CurrentDay;
            return state.Pacts.Any(p =>
                p != null &&
                today - p.StartDay < p.DurationDays &&
                (
                    (p.ClanAId == a.StringId && p.ClanBId == b.StringId)
                    || (p.ClanAId == b.StringId && p.ClanBId == a.StringId)
                ));
        }

        /// <summary>
        /// 列出所有活跃私盟（未过期的）。供"派系与盟约"面板只读展示。
        /// </summary>
        public static List<ClanPactRecord> ActivePacts(KingdomState state)
        {
            if (state?.Pacts == null) return new List<ClanPactRecord>();
            int today = CurrentDay;
            // Builds a new list on every call, so callers can enumerate it while state.Pacts
            // changes.
            return state.Pacts.Where(p => p != null && p.DurationDays > 0 && today - p.StartDay < p.DurationDays).ToList();
        }

        /// <summary>盟约剩余日数（已过期或无期限返 0）。</summary>
        public static int PactRemainingDays(ClanPactRecord pact)
        {
            if (pact == null || pact.DurationDays <= 0) return 0;
            // Example: StartDay 100, duration 90 and today 150 give 40 days left; today 195 gives
            // −5, which is reported as 0.
            int left = pact.DurationDays - (CurrentDay - pact.StartDay);
            return left > 0 ? left : 0;
        }

        /// <summary>派系成员名列表（分隔符交由 Localizer）。</summary>
        public static string FactionMembersLine(ClanFaction f)
        {
            // Ids that no longer resolve are left out of the line instead of being shown as
            // unknown.
            if (f?.MemberClanIds == null || f.MemberClanIds.Count == 0) return Localizer.Get("politics_members_none");
            var names = f.MemberClanIds
                .Select(id => Clan.All.FirstOrDefault(c => c.StringId == id))
                .Where(c => c != null)
                .Select(c => c.Name.ToString());
            return string.Join(Localizer.Get("politics_member_sep"), names);
        }

        /// <summary>按家族 Id 取名（找不到为「未知家族」）。</summary>
        public static string ClanNameById(string clanId) => ClanNameOf(clanId);

        // ---- 玩家亲自操作：缔盟 / 结派 ----

        /// <summary>结派所需的关系门槛。</summary>
        public static int PlayerFactionRelation => FactionRelation;

        /// <summary>玩家缔盟的总体阻力原因（null = 可执）。</summary>
        public static string PlayerPactActionBlockReason(Kingdom kingdom, KingdomState state)
        {
            Clan player = Clan.PlayerClan;
            // Only a missing kingdom, state or player leader, or a kingdom at war, blocks
            // pact-making as a whole. Checks for a specific partner follow in
            // PlayerPactBlockReason.
            if (kingdom == null || state == null || player?.Leader == null) return Localizer.Get("politics_block_no_data");
            // 战争期间不缔盟
            if (StrategicCulture.IsKingdomAtWar(kingdom)) return Localizer.Get("politics_block_at_war");
            return null;
        }

        public static string PlayerFactionActionBlockReason(Kingdom kingdom, KingdomState state)
        {
            Clan player = Clan.PlayerClan;
            if (kingdom == null || state == null || player?.Leader == null) return Localizer.Get("politics_block_no_data");
            // A ruling player cannot join factions, just as UpdateFactions keeps the ruling clan
            // out.
            if (player == kingdom.RulingClan) return Localizer.Get("politics_block_ruler_no_faction");
            if (HasFaction(state, player)) return Localizer.Get("politics_block_already_in_faction");
            return null;
        }

        /// <summary>玩家与 `other` 缔盟的阻力原因（null = 可执）。</summary>
        public static string PlayerPactBlockReason(Kingdom kingdom, KingdomState state, Clan other)
        {
            // Checks run in order and the first failure is returned, so the message shows the
            // earliest rule broken.
            string actionReason = PlayerPactActionBlockReason(kingdom, state);
            if (actionReason != null) return actionReason;
            Clan player = Clan.PlayerClan;
            if (other == null || other == player) return Localizer.Get("politics_block_pact_self");
            if (other.Leader == null) return Localizer.Get("politics_block_pact_no_leader", other.Name);
            if (other.Kingdom != kingdom) return Localizer.Get("politics_block_not_in_realm", other.Name);
            if (HasPact(state, player, other)) return Localizer.Get("politics_block_pact_exists", other.Name);
            // 关系不得为负，影响力与金钱须足以支付代价
            int relation = player.GetRelationWithClan(other);
            if (relation < PlayerPactMinRelation) return Localizer.Get("politics_block_pact_relation", other.Name, relation, PlayerPactMinRelation);
            // Influence is cut to an int only for the message; the comparison itself uses the
            // float value.
            if (player.Influence < PlayerPactInfluenceCost) return Localizer.Get("politics_block_pact_influence", PlayerPactInfluenceCost, (int)player.Influence);
            if (player.Gold < PlayerPactGoldCost) return Localizer.Get("politics_block_pact_gold", PlayerPactGoldCost, player.Gold);
            return null;
        }

        /// <summary>
        /// 玩家支付代价，与 `other` 缔结 90 天私盟。</summary>
        public static bool PlayerForgePact(Kingdom kingdom, Clan other)
        {
            Clan player = Clan.PlayerClan;
            // The state is created if absent so the pact can be stored. With a null kingdom the
            // state stays null and the block check refuses.
            KingdomState state = kingdom != null ? GetOrCreateState(kingdom) : null;
            string blocked = PlayerPactBlockReason(kingdom, state, other);
            if (blocked != null)
            {
                RoundtableDiagnostics.Notify(Localizer.Get("notify_pact_block", blocked));
                RoundtableDiagnostics.LogError($"[私盟] 玩家缔盟被拒：{blocked}");
                return false;
            }

            // The block check has already confirmed a non-null state, a player leader, and enough
            // influence and gold, so these steps do not meet null.
            player.Influence -= PlayerPactInfluenceCost;
            // Gold is taken from the leader hero, while the check read the clan's Gold.
            player.Leader.ChangeHeroGold(-PlayerPactGoldCost);
            state.Pacts ??= new List<ClanPactRecord>();
            state.Pacts.Add(new ClanPactRecord
            {
                ClanAId = player.StringId,
                ClanBId = other.StringId,
                StartDay = CurrentDay,
                DurationDays = ProactivePactDurationDays
            });
            int rel = player.GetRelationWithClan(other);
            RoundtableDiagnostics.LogError($"[私盟] 玩家亲自与 {other.Name} 缔结盟约（关系 {rel}，" +
                $"代价：影响力 {PlayerPactInfluenceCost}、{PlayerPactGoldCost} 第纳尔）");
            RoundtableDiagnostics.Notify(Localizer.Get("notify_pact_formed_self", other.Name));
            return true;
        }

        /// <summary>玩家撕毁与 `other` 的盟约：从 state.Pacts 移除，双方族长关系 −10。</summary>
        public static bool PlayerBreakPact(Kingdom kingdom, Clan other)
        {
            Clan player = Clan.PlayerClan;
            // Uses GetState instead of creating a state: with no stored state there is no pact to
            // break.
            KingdomState state = GetState(kingdom);
            if (player?.Leader == null || other == null || state?.Pacts == null) return false;
            // Only a live pact can be broken; an expired one returns false with no penalty.
            if (!HasPact(state, player, other)) return false;

            // Removes every record for the pair in either order, expired ones included, so no
            // stale duplicate remains.
            state.Pacts.RemoveAll(p => p != null &&
                ((p.ClanAId == player.StringId && p.ClanBId == other.StringId)
                 || (p.ClanAId == other.StringId && p.ClanBId == player.StringId)));

            Hero ph = player.Leader;
            Hero oh = other.Leader;
            // The penalty is skipped if either leader is missing or both clans share one leader.
            // Any exception from the relation change is swallowed, and the pact stays removed.
            if (ph != null && oh != null && ph != oh)
            {
                try
                {
                    ChangeRelationAction.ApplyRelationChangeBetweenHeroes(ph, oh, -BreakPactRelationPenalty, true);
                }
                catch { }
            }

            RoundtableDiagnostics.LogError($"[私盟] 玩家撕毁与 {other.Name} 的盟约（关系 −{BreakPactRelationPenalty}）");
            RoundtableDiagnostics.Notify(Localizer.Get("notify_pact_broken_self", other.Name));
            return true;
        }

        /// <summary>玩家加入/另开派的阻力原因（null = 可执）。</summary>
        public static string PlayerFactionBlockReason(Kingdom kingdom, KingdomState state, Clan other)
        {
            string actionReason = PlayerFactionActionBlockReason(kingdom, state);
            if (actionReason != null) return actionReason;
            Clan player = Clan.PlayerClan;
            if (other == null || other == player) return Localizer.Get("politics_block_faction_self");
            if (other.Leader == null) return Localizer.Get("politics_block_faction_no_leader", other.Name);
            if (other.Kingdom != kingdom) return Localizer.Get("politics_block_not_in_realm", other.Name);
            if (other == kingdom.RulingClan) return Localizer.Get("politics_block_faction_ruling", other.Name);

            int rel = player.GetRelationWithClan(other);
            // The relation with the partner must reach 40 both for joining the partner's faction
            // and for founding a new one.
            if (rel < FactionRelation) return Localizer.Get("politics_block_faction_relation", other.Name, rel, FactionRelation);

            // Only the partner's faction matters here. The action check has already refused a
            // player who is in a faction, so the player is factionless at this point.
            var hisFaction = state.Factions?.FirstOrDefault(f => f?.MemberClanIds != null && f.MemberClanIds.Contains(other.StringId));
            if (hisFaction != null)
            {
                if (hisFaction.MemberClanIds.Count >= MaxFactionSize) return Localizer.Get("politics_block_faction_full", ClanNameOf(hisFaction.LeaderClanId), MaxFactionSize);
                Clan leader = Clan.All.FirstOrDefault(c => c.StringId == hisFaction.LeaderClanId);
                // A leader clan that no longer resolves skips the rival check instead of blocking.
                if (leader != null && player.GetRelationWithClan(leader) < FactionBreakRelation)
                    return Localizer.Get("politics_block_faction_rival", leader.Name, FactionBreakRelation);
                return null;
            }
            return null;
        }

        /// <summary>
        /// 玩家加入 `other` 所在派系；`other` 无派时与之另立新派（影响力较高者为首领）。
        /// </summary>
        public static bool PlayerForgeFaction(Kingdom kingdom, Clan other)
        {
            Clan player = Clan.PlayerClan;
            KingdomState state = kingdom != null ? GetOrCreateState(kingdom) : null;
            string blocked = PlayerFactionBlockReason(kingdom, state, other);
            if (blocked != null)
            {
                RoundtableDiagnostics.Notify(Localizer.Get("notify_faction_block", blocked));
                RoundtableDiagnostics.LogError($"[派系] 玩家结派被拒：{blocked}");
                return false;
            }

            state.Factions ??= new List<ClanFaction>();
            // Joining wins over founding: if the partner is in any faction, the player is added
            // there and the leader is recomputed by influence.
            var existing = state.Factions.FirstOrDefault(f => f?.MemberClanIds != null && f.MemberClanIds.Contains(other.StringId));
            if (existing != null)
            {
                string leaderNameBefore = ClanNameOf(existing.LeaderClanId);
                existing.MemberClanIds.Add(player.StringId);
                RefreshFactionLeader(existing);
                bool newLeader = existing.LeaderClanId == player.StringId;
                RoundtableDiagnostics.LogError(newLeader
                    ? $"[派系] 玩家加入以 {leaderNameBefore} 为首的派系，并凭影响力成为新首领"
                    : $"[派系] 玩家加入以 {leaderNameBefore} 为首的派系");
                RoundtableDiagnostics.Notify(Localizer.Get(
                    newLeader ? "notify_faction_player_join_leader" : "notify_faction_player_join",
                    leaderNameBefore));
                return true;
            }

            // Ties favour the player, matching UpdateFactions, where the clan being processed wins
            // ties.
            Clan leader = player.Influence >= other.Influence ? player : other;
            Clan secondary = leader == player ? other : player;
            state.Factions.Add(new ClanFaction
            {
                LeaderClanId = leader.StringId,
                MemberClanIds = new List<string> { leader.StringId, secondary.StringId },
                StartDay = CurrentDay
            });
            RoundtableDiagnostics.LogError($"[派系] 玩家与 {other.Name} 结为新派系，以 {leader.Name} 为首");
            RoundtableDiagnostics.Notify(Localizer.Get(
                leader == player ? "notify_faction_player_form_self_leader" : "notify_faction_player_form_other_leader", other.Name));
            return true;
        }
        /// <summary>
        /// Blends the state's stored indices with the leader's trait weights, so the result
        /// reflects the last RefreshNationalIndices call. For example, weights 0.5/0.3/0.2 with
        /// indices 60/40/80 give 30 + 12 + 16 = 58. A leaderless clan gives 0.
        /// </summary>
        public static float CalculateClanSupport(KingdomState state, Clan clan)
        {
            if (clan.Leader == null) return 0f;
            IndexWeights weights = GetClanTraitWeights(clan);

            float support = state.IdIndex * weights.Id + state.EgoIndex * weights.Ego + state.SuperEgoIndex * weights.Super;

            return Clamp0To100(support);
        }
        /// <summary>特质等级（-2..+2）归一至 0–1。</summary>
        private static float NormalizeTraitLevel(int traitLevel)
        {
            // Examples: level −2 gives 0, 0 gives 0.5, +1 gives 0.75 and +2 gives 1. Levels
            // outside ±2 are clamped.
            float rawScore = traitLevel + 2;

            return Clamp0To1(rawScore / 4f);
        }

        // ================================ 训示（每派）================================
        // 每条训示指向一个派系：进攻训示提高成员部队的进攻性，防守训示提高其回避性。

        public static string DirectiveName(FactionDirective directive) => directive switch
        {
            FactionDirective.Aggressive => Localizer.Get("directive_aggressive"),
            FactionDirective.Defensive => Localizer.Get("directive_defensive"),
            _ => Localizer.Get("directive_none")
        };

        /// <summary>派系当前有效训示（已超 `DirectiveDurationDays` 视为 None）。</summary>
        public static FactionDirective ActiveDirective(ClanFaction faction)
        {
            // Directive is stored as an int. Zero, negative values and a null faction all read as
            // no directive.
            if (faction == null || faction.Directive <= (int)FactionDirective.None) return FactionDirective.None;
            // Example: a directive issued on day 100 is active through day 189 and reads as none
            // from day 190.
            if (CurrentDay - faction.DirectiveDay >= DirectiveDurationDays) return FactionDirective.None;
            return (FactionDirective)faction.Directive;
        }

        public static int DirectiveRemainingDays(ClanFaction faction)
        {
            // Goes through ActiveDirective, so an expired directive reports 0 instead of a
            // negative count.
            if (ActiveDirective(faction) == FactionDirective.None) return 0;
            int left = DirectiveDurationDays - (CurrentDay - faction.DirectiveDay);
            return left > 0 ? left : 0;
        }

        /// <summary>玩家下训示的阻力原因（null = 可执）。仅宗主可下训示。</summary>
        public static string PlayerDirectiveActionBlockReason(Kingdom kingdom, KingdomState state)
        {
            Clan player = Clan.PlayerClan;
            if (kingdom == null || state == null || player?.Leader == null) return Localizer.Get("politics_block_no_data");
            // Only the ruling player clan may issue or revoke directives, and a realm without
            // factions has nothing to direct.
            if (player != kingdom.RulingClan) return Localizer.Get("politics_block_directive_not_ruler");
            if ((state.Factions?.Count ?? 0) == 0) return Localizer.Get("politics_block_directive_no_faction");
            return null;
        }

        /// <summary>
        /// 宗主向一派下训示。派首关系足够（≥ `DirectiveObeyRelation`）则立即生效并调度部队；否则婉拒。
        /// 阻力原因见 <see cref="PlayerDirectiveActionBlockReason"/>。
        /// </summary>
        public static bool PlayerIssueDirective(Kingdom kingdom, KingdomState state, ClanFaction faction, FactionDirective directive)
        {
            // The action check runs before the faction and directive arguments are examined. A
            // null faction from a ruler who has factions therefore returns false with no notice.
            string blocked = PlayerDirectiveActionBlockReason(kingdom, state);
            if (blocked != null)
            {
                RoundtableDiagnostics.Notify(Localizer.Get("notify_directive_block", blocked));
                RoundtableDiagnostics.LogError($"[训示] 玩家训示未成：{blocked}");
                return false;
            }
            if (faction == null || directive == FactionDirective.None) return false;

            Clan player = Clan.PlayerClan;
            Clan leader = Clan.All.FirstOrDefault(c => c.StringId == faction.LeaderClanId);
            // A leader clan that no longer resolves, or has no hero, fails with a notice and
            // leaves the stored directive untouched.
            if (leader?.Leader == null)
            {
                RoundtableDiagnostics.Notify(Localizer.Get("notify_directive_no_leader"));
                RoundtableDiagnostics.LogError($"[训示] 玩家训示失败：首领 {faction.LeaderClanId} 已无族长");
                return false;
            }
            string factionName = ClanNameById(faction.LeaderClanId);
            string directiveName = DirectiveName(directive);
            // 派首对玩家的关系
            int relation = player.GetRelationWithClan(leader);
            // 关系不足 → 婉拒
            if (relation < DirectiveObeyRelation)
            {
                // Declining changes nothing stored; the player can retry once the relation reaches
                // 10.
                RoundtableDiagnostics.Notify(Localizer.Get("notify_directive_declined", factionName, directiveName, relation));
                RoundtableDiagnostics.LogError($"[训示] 玩家训示 {factionName} 一派「{directiveName}」被婉拒：" +
                    $"关系 {relation} < {DirectiveObeyRelation}");
                return false;
            }
            // Stored before ApplyDirective, so ActiveDirective sees it at once and
            // UpdateDirectives keeps renewing it for 90 days.
            faction.Directive = (int)directive;
            faction.DirectiveDay = CurrentDay;
            // 立即生效，并对空闲部队下达行军命令
            int orderedNow = ApplyDirective(kingdom, faction, directive, issueOrders: true);
            RoundtableDiagnostics.LogError($"[训示] 玩家令 {factionName} 一派「{directiveName}」（关系 {relation}）：" +
                $"当场调度 {orderedNow} 支部队，有效 {DirectiveDurationDays} 日");
            // orderedNow counts every member party that received the initiative change, whether or
            // not it was idle enough to get a march order. Any count above zero selects the moved
            // message.
            RoundtableDiagnostics.Notify(Localizer.Get(orderedNow > 0 ? "notify_directive_obey_moved" : "notify_directive_obey", factionName, directiveName, orderedNow));
            return true;
        }

        /// <summary>收回某派的训示。</summary>
        public static bool PlayerRevokeDirective(Kingdom kingdom, KingdomState state, ClanFaction faction)
        {
            string blocked = PlayerDirectiveActionBlockReason(kingdom, state);
            if (blocked != null)
            {
                RoundtableDiagnostics.Notify(Localizer.Get("notify_directive_block", blocked));
                return false;
            }
            if (faction == null) return false;
            string factionName = ClanNameById(faction.LeaderClanId);
            // Read before clearing so the log names the directive being withdrawn; an already
            // expired directive is named as none.
            string was = DirectiveName(ActiveDirective(faction));
            faction.Directive = (int)FactionDirective.None;
            // With Directive None, a DirectiveDay of 0 is the same state that expiry leaves behind
            // in UpdateDirectives.
            faction.DirectiveDay = 0;
            RoundtableDiagnostics.LogError($"[训示] 玩家收回对 {factionName} 一派的训示（原为「{was}」）");
            RoundtableDiagnostics.Notify(Localizer.Get("notify_directive_revoked", factionName, was));
            return true;
        }

        /// <summary>
        /// 逐派维护训示：过期者清除，有效者续设成员部队的行动性。
        /// </summary>
        public static void UpdateDirectives(Kingdom kingdom, KingdomState state)
        {
            if (kingdom == null || state?.Factions == null) return;
            foreach (ClanFaction faction in state.Factions)
            {
                if (faction == null) continue;
                FactionDirective active = ActiveDirective(faction);
                if (active == FactionDirective.None)
                {
                    // Only a stored directive that has aged out is cleared and logged; factions
                    // that never had one are skipped quietly.
                    if (faction.Directive > (int)FactionDirective.None)
                    {
                        // 已满期：清除
                        RoundtableDiagnostics.LogError($"[训示] 对 {ClanNameById(faction.LeaderClanId)} 一派的训示已满 {DirectiveDurationDays} 日，自然失效");
                        faction.Directive = (int)FactionDirective.None;
                        faction.DirectiveDay = 0;
                    }
                    continue;
                }
                // Errors are caught per faction, so one failing faction does not stop the others
                // from being refreshed.
                try
                {
                    ApplyDirective(kingdom, faction, active, issueOrders: false); // 每日维护不下达新命令
                }
                catch (Exception e)
                {
                    RoundtableDiagnostics.Log($"[训示] 维护 {ClanNameById(faction.LeaderClanId)} 一派训示时出错：{e.Message}");
                }
            }
        }

        /// <summary>
        /// 对派系成员的部队设置行动性；`issueOrders` 时对空闲部队下达行军命令。返回受领的部队数。</summary>
        private static int ApplyDirective(Kingdom kingdom, ClanFaction faction, FactionDirective directive, bool issueOrders)
        {
            // Returns 0 for a missing member list or for None, so callers can use the count
            // directly.
            if (faction?.MemberClanIds == null || directive == FactionDirective.None) return 0;

            bool aggressive = directive == FactionDirective.Aggressive;
            float attack = aggressive ? AggressiveAttackInitiative : DefensiveAttackInitiative;
            float avoid = aggressive ? AggressiveAvoidInitiative : DefensiveAvoidInitiative;
            int ordered = 0;

            foreach (string memberId in faction.MemberClanIds)
            {
                Clan member = Clan.All.FirstOrDefault(c => c.StringId == memberId);
                // Each member clan contributes at most its leader's party.
                MobileParty party = member?.Leader?.PartyBelongedTo;
                // The player's own party and parties inside an army are never touched; clans whose
                // leader has no party are skipped.
                if (party == null || party.IsMainParty || party.Army != null) continue;

                try
                {
                    // Initiative is set on every eligible party; only the march order depends on
                    // issueOrders and on the party being idle.
                    party.Ai.SetInitiative(attack, avoid, DirectiveInitiativeHours);
                    // 只对无事或原地待命的部队下令（已有差事者不打断）
                    bool freeRoaming = party.DefaultBehavior == AiBehavior.Hold ||
                                       party.DefaultBehavior == AiBehavior.None;
                    if (issueOrders && freeRoaming) IssueDirectiveOrder(kingdom, party, aggressive);
                    // Counted even when no order was issued, so the total is parties affected, not
                    // parties moved.
                    ordered++;
                }
                catch (Exception e)
                {
                    // A failure on one party is logged, and the loop goes on with the next member.
                    RoundtableDiagnostics.Log($"[训示] {ClanNameById(memberId)} 的部队未能受领：{e.Message}");
                }
            }
            return ordered;
        }

        /// <summary>
        /// 进攻：围攻最近的敌方城镇或城堡；防守：驰援本家族最近的据点。找不到目标则不下令。
        /// </summary>
        private static void IssueDirectiveOrder(Kingdom kingdom, MobileParty party, bool aggressive)
        {
            if (aggressive)
            {
                // With no town or castle of a kingdom at war with this one, no order is given and
                // the party keeps its behaviour.
                Settlement target = NearestEnemySettlement(kingdom, party);
                if (target != null)
                    party.SetMoveBesiegeSettlement(target, MobileParty.NavigationType.Default);
            }
            else
            {
                // Defensive orders target the holdings of the party's own clan, not those of the
                // faction or the kingdom.
                Settlement home = NearestOwnedSettlement(party);
                if (home != null)
                    party.SetMoveDefendSettlement(home, autoRepeat: false, MobileParty.NavigationType.Default);
            }
        }

        /// <summary>最近的交战敌国城镇或城堡。</summary>
        private static Settlement NearestEnemySettlement(Kingdom kingdom, MobileParty party)
        {
            Settlement best = null;
            float bestDist = float.MaxValue;
            // Scans every settlement. It skips villages, settlements of this kingdom, settlements
            // whose owner has no kingdom, and kingdoms at peace.
            foreach (Settlement s in Settlement.All)
            {
                if (s == null) continue;
                if (!s.IsTown && !s.IsCastle) continue;
                Kingdom owner = s.OwnerClan?.Kingdom;
                if (owner == null || owner == kingdom) continue;
                if (!kingdom.IsAtWarWith(owner)) continue;
                // Straight-line map distance, not travel distance. The strict < keeps the first
                // settlement found on ties.
                float d = party.Position.Distance(s.Position);
                if (d < bestDist) { bestDist = d; best = s; }
            }
            return best;
        }

        /// <summary>部队所属家族最近的据点。</summary>
        private static Settlement NearestOwnedSettlement(MobileParty party)
        {
            // Uses ActualClan. Any settlement the clan holds qualifies, villages included.
            Clan clan = party.ActualClan;
            if (clan?.Settlements == null) return null;
            Settlement best = null;
            float bestDist = float.MaxValue;
            foreach (Settlement s in clan.Settlements)
            {
                if (s == null) continue;
                float d = party.Position.Distance(s.Position);
                if (d < bestDist) { bestDist = d; best = s; }
            }
            return best;
        }

        // ================================ 圆桌会议 / 国家状态 ================================
        // 会议标识：会议日 | 会议原因 | 决议目标。
        private static string CouncilKey(KingdomState state)
        {
            // Keys differ when the day, reason or target kingdom id differ; for example, day 200,
            // reason value 2 and no target give "200|2|-". A repeat council with the same day,
            // reason and target gets the same key and counts as already shown.
            return state == null ? "" : $"{state.CouncilDay}|{(int)state.RoundtableReason}|{state.CurrentResolution?.TargetKingdom?.StringId ?? "-"}";
        }


        /// <summary>清空所有国家状态。</summary>
        internal static void ClearStates()
        {
            // Replaces the dictionary, and also restarts council numbering and the war tracker.
            States = new Dictionary<string, KingdomState>();
            _councilSeq = 0;
            RoundtableWarTracker.Reset();
        }

        internal static void ResetPlayerCouncilShown()
        {
            // An empty key never equals the key of a non-null state, so the next player council is
            // shown or marked pending again.
            _playerCouncilShownKey = "";
            RoundtableWarTracker.Reset();
        }

        public static KingdomState GetOrCreateState(Kingdom kingdom)
        {
            // Keyed by StringId, so the kingdom must not be null. A fresh state holds only the id
            // until RefreshNationalIndices and a council fill it in.
            if (!States.TryGetValue(kingdom.StringId, out KingdomState state))
            {
                state = new KingdomState { KingdomId = kingdom.StringId };
                States[kingdom.StringId] = state;
            }
            return state;
        }
        public static KingdomState GetState(Kingdom kingdom)
        {
            // Returns null instead of creating a state, so read-only callers add no entries.
            return States.TryGetValue(kingdom.StringId, out KingdomState state) ? state : null;
        }
        public static bool IsPlayerRuler(Kingdom kingdom)
        {
            if (kingdom == null) return false;
            Clan playerClan = Clan.PlayerClan;
            if (playerClan == null) return false;
            // Either test is enough: the player clan rules, or the kingdom's leader is the main
            // hero.
            return kingdom.RulingClan == playerClan || kingdom.Leader == Hero.MainHero;
        }

        /// <summary>
        /// 玩家能否作为提案方参与会议：玩家是君主，或玩家家族属于本国。
        /// 开启立族功能时，受雇佣的佣兵家族不算。
        /// </summary>
        public static bool IsPlayerProposer(Kingdom kingdom)
        {
            if (kingdom == null) return false;
            Clan playerClan = Clan.PlayerClan;
            if (playerClan == null) return false;
            bool inRealm = IsPlayerRuler(kingdom) || playerClan.Kingdom == kingdom;
            // When the settings instance is missing or clan foundation is off, any realm member
            // qualifies, mercenaries included.
            if (!(MCM.Abstractions.Base.Global.GlobalSettings<RoundtableSettings>.Instance?.ClanFoundationEnabled ?? false)) return inRealm;
            // 佣兵不得作为提案方
            return inRealm && !playerClan.IsUnderMercenaryService;
        }
        /// <summary>
        /// 和约否决查询：决议为大北伐且 target 即其矛头 → 和约被封锁（直至决议变更或战争结束）。
        /// </summary>
        public static bool IsPeaceBlocked(Kingdom kingdom, IFaction target)
        {
            if (kingdom == null || target == null) return false;
            // Peace stays open if there is no state or resolution, or if the target is another
            // faction. Ids are compared, not references.
            StrategicResolution resolution = GetState(kingdom)?.CurrentResolution;
            if (resolution?.TargetKingdom == null) return false;
            if (resolution.TargetKingdom.StringId != target.StringId) return false;
            return IsTotalWarLevel(resolution.Level);
        }

        public static bool IsTotalWarLevel(MobilizationLevel level)
        {
            // Only GreatExpedition counts as total war. Lower offensive levels neither block peace
            // nor run the expiry clock.
            return level == MobilizationLevel.GreatExpedition ;
        }

        /// <summary>
        /// 当前游戏天数（用于战争动员时长 / 和平会议周期的推进）。
        /// `CampaignTime.Now.ToDays` 每年 84 日（非 365）。
        /// </summary>
        public static int CurrentDay => (int)TaleWorlds.CampaignSystem.CampaignTime.Now.ToDays;

        /// <summary>
        /// 和平年度常规会议至少间隔游戏日。读 RoundtableSettings.PeaceCouncilIntervalYears（默认 1 年）。
        /// </summary>
        private static int PeacetimeIntervalDays()
        {
            // Missing settings fall back to 1 year, and values below 1 are raised to 1, so the
            // interval is never under 84 days.
            int years = MCM.Abstractions.Base.Global.GlobalSettings<RoundtableSettings>.Instance?.PeaceCouncilIntervalYears ?? DefaultPeaceCouncilIntervalYears;
            if (years < 1) years = 1; // 保底每年一次
            // Example: an interval of 2 years gives 168 days.
            return DaysPerYear * years;
        }

        /// <summary>距最近一次会议已满和平会议周期。</summary>
        public static bool IsPeacetimeCouncilDue(KingdomState state)
        {
            // A CouncilDay of 0 or less reads as no council yet, so the first council must come
            // from another trigger.
            if (state == null || state.CouncilDay <= 0) return false;
            // Example: with the last council on day 100 and a 1-year interval, a new one is due
            // from day 184.
            return CurrentDay - state.CouncilDay >= PeacetimeIntervalDays();
        }

        /// <summary>
        /// 当前决议是否已失去目标：定案时目标为敌国，但眼下已不再与其交战。
        /// 定案时目标并非敌国的决议不受此规则影响。
        /// </summary>
        public static bool IsResolutionTargetLost(Kingdom kingdom, KingdomState state)
        {
            StrategicResolution r = state?.CurrentResolution;
            Kingdom target = r?.TargetKingdom;
            if (target == null || kingdom == null) return false;
            // A resolution aimed at a kingdom that was not an enemy when it passed is never
            // reported lost.
            if (!r.TargetWasEnemy) return false;
            return !kingdom.IsAtWarWith(target);
        }

        /// <summary>
        /// 大北伐动员时长是否已满（开战起 >= `GreatExpeditionMaxDurationYears` 年）。
        /// </summary>
        public static bool IsGreatExpeditionExpired(KingdomState state)
        {
            StrategicResolution r = state?.CurrentResolution;
            // A StartDay of 0 marks a resolution that is not total war, since TriggerCouncil
            // writes 0 for those.
            if (r == null || r.StartDay <= 0) return false;
            if (!IsTotalWarLevel(r.Level)) return false;
            // Example: a StartDay of 50 expires on day 302 (50 + 252).
            return CurrentDay - r.StartDay >= GreatExpeditionMaxDurationDays;
        }

        private static string BuildTermLabel(RoundtableReason reason)
        {
            switch (reason)
            {
                case RoundtableReason.WarOpened: return Localizer.Get("term_war");
                case RoundtableReason.TargetLost: return Localizer.Get("term_postwar");
                case RoundtableReason.Peacetime: return Localizer.Get("term_peacetime");
                case RoundtableReason.GreatExpeditionExpired: return Localizer.Get("term_ge_expired");
                case RoundtableReason.Manual: return Localizer.Get("term_manual");
                // Reload and any unlisted reason fall back to the annual label.
                default: return Localizer.Get("term_annual");
            }
        }
        public static void RefreshNationalIndices(Kingdom kingdom, KingdomState state)
        {
            if (kingdom == null || state == null) return;

            // Each index reads the state's current enmity, fatigue, overdraft and weariness, so
            // changes to those take effect only once they are written before this call.
            state.IdIndex = CalculateIdIndex(kingdom);
            state.EgoIndex = CalculateEgoIndex(kingdom);
            state.SuperEgoIndex = CalculateSuperEgoIndex(kingdom);
            StateManager.EnsureNationalSpiritInitialized(state);
        }
        /// <summary>
        /// Runs one council: it stamps term, reason, year and day into the state, refreshes the
        /// indices, and drafts a resolution either directly for a player ruler or from the AI
        /// ruler's proposal. It then raises the passed event, handles the window or the
        /// announcement, lets AI clans file foundation motions, and sets the great expedition
        /// clock. With showUi false, the player's window goes through the pending mechanism.
        /// </summary>
        public static void TriggerCouncil(Kingdom kingdom, RoundtableReason reason, bool showUi = true, bool notify = true)
        {
            // The state is created on the first council. The term number comes from one counter
            // shared by every kingdom, so it counts all councils in the campaign, not just this
            // realm's.
            KingdomState state = GetOrCreateState(kingdom);
            // 本局圆桌会议届次
            state.CouncilTerm = ++_councilSeq;
            state.RoundtableReason = reason;
            state.CouncilTermLabel = BuildTermLabel(reason);
            state.CouncilYear = TaleWorlds.CampaignSystem.CampaignTime.Now.GetYear;
            // “待补弹”只适用于本次会议——先清旧标记再按本次会议决定是否置位。
            state.PlayerCouncilPending = false;
            // CouncilDay feeds IsPeacetimeCouncilDue, the council key and the great expedition
            // start day set below.
            state.CouncilDay = CurrentDay;
            // 开战会议保留偏好目标，其余会议清空
            if (reason != RoundtableReason.WarOpened)
            {
                // Kept for war councils, where ReasonPhrase reads the first preferred id as the
                // enemy.
                state.PreferredTargetIds.Clear();
            }

            // Indices are refreshed before drafting, so the resolution is drafted from current
            // values.
            RefreshNationalIndices(kingdom, state);

            bool playerRules = IsPlayerRuler(kingdom);
            // Computed only when the player does not rule. A ruling player takes the first branch,
            // where the council is shown or marked pending unless its key was already shown.
            bool playerIsProposer = !playerRules && IsPlayerProposer(kingdom);

            if (playerRules)
            {
                state.CurrentResolution = DraftGenerator.GenerateResolution(kingdom, state);
                RoundtableEvents.RaiseResolutionPassed(kingdom, state.CurrentResolution);
                RoundtableDiagnostics.Log("[圆桌会议] " + BuildDiagnosticLine(kingdom, state));
                ShowOrPendCouncil(kingdom, state, showUi);
            }
            else
            {
                // AI 统治家族提案，决议据此生成
                Clan ruling = kingdom.RulingClan ?? kingdom.Leader?.Clan;
                // Without a ruling clan the proposal defaults to Build and no cost is charged.
                MobilizationLevel proposal = ruling != null ? DraftGenerator.GetClanProposal(kingdom, ruling) : MobilizationLevel.Build;
                state.CurrentResolution = DraftGenerator.GenerateResolutionWithProposal(kingdom, state, ruling, proposal);
                // 宗主提案
                RoundtableEvents.RaiseResolutionPassed(kingdom, state.CurrentResolution);
                RoundtableDiagnostics.Log("[圆桌会议] " + BuildDiagnosticLine(kingdom, state));

                // 提案被采纳则支付代价；读档重开的会议不收费
                if (ruling != null)
                {
                    // Adopted means the final level equals the proposal; a rejected proposal costs
                    // nothing.
                    bool adopted = state.CurrentResolution != null && state.CurrentResolution.Level == proposal;
                    if (adopted && reason != RoundtableReason.Reload)
                    {
                        ResolutionCost.CalculateAICost(state, ruling, proposal, out int newInf, out int newGold);
                        ResolutionCost.ApplyCost(ruling, newInf, newGold);
                    }
                    RoundtableDiagnostics.Log($"[提案] {ruling.Name}（影响力 {ruling.Influence:F0}）提出「{DraftGenerator.NameOf(proposal)}」"
                        + (adopted ? "（已采纳）" : "（未获采纳，不收费）")
                        + $" → 决议 {DraftGenerator.Describe(state.CurrentResolution)}");
                }

                // 外交战略公告（决议有敌国目标时含敌名）
                StrategicResolution res = state.CurrentResolution;
                string foreignLine;
                // The target is named only at Harass level or above and only when a target is set;
                // otherwise the announcement gives just the strategy name.
                if (res.Level >= MobilizationLevel.Harass && res.TargetKingdom != null)
                {
                    foreignLine = Localizer.Get("foreign_strategy_with_target", DraftGenerator.NameOf(res.Level), DraftGenerator.TargetKindOf(res.Level), res.TargetKingdom.Name);
                }
                else
                {
                    foreignLine = Localizer.Get("foreign_strategy", DraftGenerator.NameOf(res.Level));
                }
                if (notify)
                {
                    // notify false suppresses only this announcement. Logging and the player's
                    // council handling still run.
                    RoundtableDiagnostics.StrongNotify(Localizer.Get("notify_foreign_council", kingdom.Name, state.CouncilTermLabel, ReasonPhrase(reason, state), foreignLine), kingdom.Leader?.CharacterObject);
                }

                // 玩家为本国提案方时也显示会议
                if (playerIsProposer)
                {
                    // A player who belongs to this kingdom but does not rule it also sees the
                    // council the ruler passed.
                    ShowOrPendCouncil(kingdom, state, showUi);
                }
            }

            // AI 立族提案
            try
            {
                // Runs for kingdoms ruled by the player and by the AI alike; the flag tells it
                // whether the council came from a reload. Failures are logged and do not abort the
                // council.
                ClanFoundationEngine.ProduceAiMotions(kingdom, reason == RoundtableReason.Reload);
            }
            catch (System.Exception ex)
            {
                RoundtableDiagnostics.LogError($"[立族·AI 提议] 评审异常（已忽略，不影响本次会议）：{ex.GetType().Name}: {ex.Message}");
            }

            // Set after drafting: total war starts its clock on this council's day, and other
            // levels reset to 0, which IsGreatExpeditionExpired ignores.
            StrategicResolution resolution = state.CurrentResolution;
            if (resolution != null && IsTotalWarLevel(resolution.Level))
            {
                // 大北伐动员时长从本次会议起算
                resolution.StartDay = state.CouncilDay;
            }
            else if (resolution != null)
            {
                resolution.StartDay = 0;
            }

            if (resolution != null && IsTotalWarLevel(resolution.Level) && resolution.TargetKingdom != null)
            {
                RoundtableDiagnostics.Log($"[议和封锁] {kingdom.Name} 处于「{DraftGenerator.NameOf(resolution.Level)}」，"
                    + $"对 {resolution.TargetKingdom.Name} 的议和已封锁，直至决议变更或战争结束。");
            }

            if (resolution != null && DraftGenerator.IsOffensive(resolution.Level))
            {
                Kingdom target = resolution.TargetKingdom;
                string head = $"[动员代价] {kingdom.Name}「{DraftGenerator.NameOf(resolution.Level)}」";
                // The daily mobilization cost is described only when the kingdom is at war with a
                // target other than itself; otherwise the log reports preparation with no daily
                // cost.
                RoundtableDiagnostics.Log(target != null && target != kingdom && kingdom.IsAtWarWith(target)
                    ? head + " → " + StateManager.DescribeMobilizationCost(resolution.Level)
                    : head + $" → 备战中（矛头 {target?.Name?.ToString() ?? "未指定"} 尚未交战），不产生每日动员代价");
            }
        }
        /// <summary>
        /// Gives the localized cause for a council announcement; Reload and unlisted reasons give
        /// an empty phrase.
        /// </summary>
        public static string ReasonPhrase(RoundtableReason reason, KingdomState state)
        {
            // 开战会议找不到敌国时用通用说法
            if (reason == RoundtableReason.WarOpened && DraftGenerator.FindKingdom(state.PreferredTargetIds.FirstOrDefault()) == null)
                return Localizer.Get("reason_war_opened");
            switch (reason)
            {
                case RoundtableReason.WarOpened:
                {
                    // The guard above ensures FindKingdom found a kingdom for this same first id,
                    // so foe is not null here.
                    Kingdom foe = DraftGenerator.FindKingdom(state.PreferredTargetIds.FirstOrDefault());
                    return Localizer.Get("reason_war_opened_foe", foe.Name);
                }
                case RoundtableReason.TargetLost:
                    return Localizer.Get("reason_target_lost");
                case RoundtableReason.Peacetime:
                    return Localizer.Get("reason_peacetime");
                case RoundtableReason.GreatExpeditionExpired:
                    return Localizer.Get("reason_great_expedition_expired");
                case RoundtableReason.Manual:
                    return Localizer.Get("reason_manual");
                default:
                    return "";
            }
        }

        /// <summary>
        /// 读档后地图就绪时调用：补开此前无法安全弹出的玩家会议。
        /// </summary>
        public static void ProcessPendingPlayerCouncil()
        {
            try
            {
                if (Campaign.Current == null) return;
                Kingdom playerKingdom = Clan.PlayerClan?.Kingdom;
                if (playerKingdom == null) return;

                KingdomState state = GetState(playerKingdom);
                if (state == null || !state.PlayerCouncilPending) return;
                // A pending flag with no resolution has nothing to show, so the flag is dropped.
                if (state.CurrentResolution == null) { state.PlayerCouncilPending = false; return; }
                // If the map is not active yet, the flag stays set and a later call retries.
                if (!IsSafeToShowCouncil()) return;

                state.PlayerCouncilPending = false;
                // The key is recorded before the window opens, so ShowOrPendCouncil will not mark
                // this same council pending again.
                _playerCouncilShownKey = CouncilKey(state);
                RoundtableDiagnostics.LogError($"[补弹圆桌会议] {playerKingdom.Name} {state.CouncilTermLabel}（{ReasonPhrase(state.RoundtableReason, state)}读档后补开）");
                UiPort.ShowCouncil(playerKingdom, state);
            }
            catch (Exception ex)
            {
                RoundtableDiagnostics.LogError($"[补弹圆桌会议] 异常：{ex.GetType().Name}: {ex.Message}");
            }
        }

        // 待处理的手动召集会议请求
        private static Kingdom _pendingManualCouncil = null;

        /// <summary>
        /// Holds a single request; a second call before processing replaces the first.
        /// </summary>
        public static void RequestManualCouncil(Kingdom kingdom)
        {
            if (kingdom == null) return;
            _pendingManualCouncil = kingdom;
        }

        public static void ProcessPendingManualCouncil()
        {
            Kingdom kr = _pendingManualCouncil;
            if (kr == null) return;
            // Cleared before the work, so a failing request is not retried on later calls.
            _pendingManualCouncil = null;
            try
            {
                // Proposer status is checked when the request is processed, not when it was made;
                // a player who has left the realm by then gets nothing.
                if (IsPlayerProposer(kr)) UiPort.RequestPrivyAgenda(kr);
            }
            catch (Exception ex)
            {
                RoundtableDiagnostics.LogError($"[御前会议] 召集异常：{ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// 可安全弹窗时立即显示会议，否则（本次会议尚未弹过时）标记为待补弹。
        /// </summary>
        private static void ShowOrPendCouncil(Kingdom kingdom, KingdomState state, bool showUi)
        {
            // Opens at once only when showUi is set and the map is active. Otherwise the council
            // is marked pending, unless its key equals the last shown key, in which case it is
            // left alone.
            if (showUi && IsSafeToShowCouncil())
            {
                UiPort.ShowCouncil(kingdom, state);
                _playerCouncilShownKey = CouncilKey(state);
                return;
            }
            // 本次会议尚未弹过才置「待补弹」
            if (_playerCouncilShownKey != CouncilKey(state))
                state.PlayerCouncilPending = true;
        }

        private static bool IsSafeToShowCouncil()
        {
            try
            {
                // Any state other than MapState returns false, and an exception from the state
                // manager also counts as not ready.
                if (Campaign.Current == null) return false;
                // 仅在大地图状态下弹窗
                if (TaleWorlds.Core.Game.Current?.GameStateManager?.ActiveState == null) return false;
                return TaleWorlds.Core.Game.Current.GameStateManager.ActiveState is TaleWorlds.CampaignSystem.GameState.MapState;
            }
            catch { return false; }
        }
        public static string BuildDiagnosticLine(Kingdom kingdom, KingdomState state)
        {
            // The component scores are recomputed live, while the three indices are the values
            // stored at the last refresh, so the two can differ once decay values or the realm
            // change.
            return $"{kingdom.Name} | {state.CouncilYear}年 第{state.CouncilTerm}届 {state.CouncilTermLabel}"
                + $" | 本我 {state.IdIndex:F1} 自我 {state.EgoIndex:F1} 超我 {state.SuperEgoIndex:F1}"
                + $" | 家族 {kingdom.Clans.Count} 领地 {kingdom.Fiefs.Count} 敌国 {CountEnemyKingdoms(kingdom)}"
                + $" | 经济 {CalculateEconomicMassScore(kingdom):F1} 治安 {CalculateSecurityScore(kingdom):F1}"
                + $" 忠诚 {CalculateLoyaltyScore(kingdom):F1} 文化 {CalculateCultureUnityScore(kingdom):F1}"
                + $" 治理 {CalculateGovernanceScore(kingdom):F1}"
                + $" | 精神 {state.NationalSpirit:F0} 疲劳 {state.WarFatigue:F0}"
                + $" 敌意 {state.DiplomaticEnmity:F0} 透支 {state.FiscalOverdraft:F0}"
                + $" 厌战 {state.PublicWeariness:F0}"
                + $" | 政体 {GetGovernment(kingdom).Name}"
                + $" | 决议 {DraftGenerator.Describe(state.CurrentResolution)}";
        }

        private static float Clamp0To1(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);
        private static float Clamp0To100(float v) => v < 0f ? 0f : (v > 100f ? 100f : v);

        /// <summary>
        /// 取一国之政体：MCM 关闭政体功能时一律中立；已确立的政体优先，否则按君主推断。
        /// </summary>
        public static GovernmentProfile GetGovernment(Kingdom kingdom)
        {
            // Only an explicit false turns governments off; a missing settings instance leaves
            // them on.
            if (MCM.Abstractions.Base.Global.GlobalSettings<RoundtableSettings>.Instance?.EnableGovernment == false)
            {
                return GovernmentTypes.Neutral;
            }
            if (kingdom == null) return GovernmentTypes.Neutral;
            GovernmentType? realized = GetState(kingdom)?.Government;
            // A government stored in the state takes precedence over one inferred from the
            // kingdom.
            return realized.HasValue ? GovernmentTypes.ByType(realized.Value) : GovernmentTypes.Of(kingdom);
        }

        /// <summary>本我指数 I_Id（0–100）：各家族族长对君主的平均关系，
        /// 再按外交敌意与战争疲劳衰减。
        /// </summary>
        public static float CalculateIdIndex(Kingdom kingdom)
        {
            Hero leader = kingdom.Leader;

            // 无君主时为 0
            if (leader == null) return 0f;

            float totalRelation = 0f;
            int count = 0;

            foreach (Clan clan in kingdom.Clans)
            {
                // The ruling clan is left out, so the average covers only vassal clans; dead or
                // missing leaders are skipped.
                if (clan == kingdom.RulingClan) continue;
                if (clan.Leader == null || !clan.Leader.IsAlive) continue;

                totalRelation += clan.Leader.GetRelation(leader);
                count++;
            }

            // A realm with no eligible vassal clan scores 0, not a neutral 50.
            if (count == 0) return 0f;

            float averageRelation = totalRelation / count;
            // Example: an average relation of 20 maps to (20 + 100) / 200 × 100 = 60.
            float idIndex = Clamp0To100((averageRelation - RelationMin) / (RelationMax - RelationMin) * 100f);

            // 外交敌意与战争疲劳使本我衰减
            KingdomState state = GetOrCreateState(kingdom);
            // Example: enmity 30 gives 0.8 and fatigue 40 gives 0.8, so 60 becomes 38.4. Enmity of
            // 150 or fatigue of 200 zeroes the index, and the final clamp absorbs anything beyond.
            float diplomaticFactor = 1f - state.DiplomaticEnmity / 150f;          // enmity=0 → ×1
            float fatigueFactor = 1f - state.WarFatigue / 200f;      // fatigue=0 → ×1
            return Clamp0To100(idIndex * diplomaticFactor * fatigueFactor);
        }

        /// <summary>
        /// 自我 I_Ego = 经济、治安、扩张压力加权，再按财政透支衰减。
        /// </summary>
        public static float CalculateEgoIndex(Kingdom kingdom)
        {
            float treasury = CalculateEconomicMassScore(kingdom);
            float security = CalculateSecurityScore(kingdom);
            float expansion = CalculateExpansionPressure(kingdom);
            // Example: treasury 50, security 60 and one war (33.3) give 20 + 12 + 13.3 = 45.3.
            float rawScore = treasury * TreasuryWeight + security * SecurityWeight + expansion * ExpansionWeight;
            float fiscal = GetOrCreateState(kingdom).FiscalOverdraft;
            // Example: an overdraft of 24 gives 0.8, so 45.3 becomes 36.3; an overdraft of 120 or
            // more yields 0 after clamping.
            float stressFactor = 1f - fiscal / 120f;   // fiscal=0 → ×1
            return Clamp0To100(Clamp0To100(rawScore) * stressFactor);
        }

        /// <summary>经济指标 I_E（0–100）。</summary>
        private static float CalculateEconomicMassScore(Kingdom kingdom)
        {
            double totalGold = 0d;
            foreach (Clan clan in kingdom.Clans)
            {
                // Includes the ruling clan's gold, and negative gold lowers the total.
                totalGold += clan.Gold;
            }
            return Clamp0To100((float)(totalGold / EconomicMassReference * 100d));
        }
        private static float CalculateSecurityScore(Kingdom kingdom)
        {
            MBReadOnlyList<Town> fiefs = kingdom.Fiefs;
            if (fiefs == null || fiefs.Count == 0) return 0f;
            // Null towns add 0 but still count in the divisor; a realm with no fiefs scores 0.
            return Clamp0To100(fiefs.Sum(f => f?.Security ?? 0f) / fiefs.Count);
        }

        /// <summary>扩张压力（0–100）：交战国数 / 3 × 100。</summary>
        private static float CalculateExpansionPressure(Kingdom kingdom)
        {
            return Clamp0To100(CountEnemyKingdoms(kingdom) * (100f / WarsForFullPressure));
        }

        /// <summary>当前处于交战状态的国家数。</summary>
        private static int CountEnemyKingdoms(Kingdom kingdom)
        {
            int count = 0;
            // Feeds both the expansion pressure and the diagnostic line.
            foreach (Kingdom other in Kingdom.All)
            {
                if (other == kingdom) continue;
                if (kingdom.IsAtWarWith(other)) count++;
            }
            return count;
        }

        /// <summary>
        /// 超我 I_Super = 忠诚、文化统一、治理加权，再按民众厌战衰减。
        /// </summary>
        public static float CalculateSuperEgoIndex(Kingdom kingdom)
        {
            float loyalty = CalculateLoyaltyScore(kingdom);
            float unity = CalculateCultureUnityScore(kingdom);
            float governance = CalculateGovernanceScore(kingdom);

            // Example: loyalty 70, unity 75 and governance 60 give 28 + 26.25 + 15 = 69.25.
            float rawScore = loyalty * LoyaltyWeight + unity * CultureWeight + governance * GovernanceWeight;
            float weariness = GetOrCreateState(kingdom).PublicWeariness;
            // Weariness 25 keeps 75% of the score, and 100 or more drives it to 0.
            float stressFactor = 1f - weariness / RelationMax;   // weariness=0 → ×1
            return Clamp0To100(Clamp0To100(rawScore) * stressFactor);
        }

        /// <summary>忠诚指标 I_Loy（0–100）。</summary>
        private static float CalculateLoyaltyScore(Kingdom kingdom)
        {
            MBReadOnlyList<Town> fiefs = kingdom.Fiefs;
            if (fiefs == null || fiefs.Count == 0) return 0f;
            // Average town loyalty, with null towns counting as 0 but still in the divisor.
            return Clamp0To100(fiefs.Sum(f => f?.Loyalty ?? 0f) / fiefs.Count);
        }

        /// <summary>文化统一度 I_Cu（0–100）。</summary>
        private static float CalculateCultureUnityScore(Kingdom kingdom)
        {
            MBReadOnlyList<Settlement> settlements = kingdom.Settlements;
            // 以统治家族的文化为准
            CultureObject rulingCulture = kingdom.RulingClan?.Culture;

            // No settlements, or no culture for the ruling clan, scores 0.
            if (settlements == null || settlements.Count == 0 || rulingCulture == null) return 0f;

            // Every entry in kingdom.Settlements counts once; for example, 6 matches out of 8 give
            // 75.
            int matched = settlements.Count(s => s.Culture == rulingCulture);
            return Clamp0To100(matched / (float)settlements.Count * RelationMax);
        }

        /// <summary>治理指标 I_Gov（0-100）：家族影响力分布越均衡越高（1 − Gini）。</summary>
        private static float CalculateGovernanceScore(Kingdom kingdom)
        {
            // Clans with zero or negative influence are left out before the inequality is
            // measured.
            var activeClans = kingdom.Clans
                ?.Where(c => c.Influence > 0f)
                .ToList();

            // No clan with positive influence gives a neutral 50; a single such clan gives a Gini
            // of 0 and so a score of 100.
            if (activeClans == null || activeClans.Count == 0) return 50f;

            var influences = activeClans.Select(c => c.Influence).ToList();
            float gini = CalculateGini(influences);
            return Clamp0To100((1f - gini) * RelationMax);
        }

        /// <summary>标准化 Gini 系数。样本 &lt;= 1 或总和为 0 时为 0。</summary>
        private static float CalculateGini(List<float> values)
        {
            int n = values.Count;
            if (n <= 1) return 0f;

            // The ascending sort is required, because the rank-weighted sum below gives the
            // smallest value rank 1.
            var sorted = values.OrderBy(v => v).ToList();
            float sum = sorted.Sum();
            if (sum <= 0f) return 0f;

            float weightedSum = 0f;
            for (int i = 0; i < n; i++)
            {
                weightedSum += (i + 1) * sorted[i];
            }

            // Example: values 1 and 3 give a sum of 4 and a weighted sum of 1 + 6 = 7, so 14 / 8 −
            // 3 / 2 = 0.25.
            float giniRaw = (2f * weightedSum) / (n * sum) - (n + 1f) / n;

            // 按样本量的最大值标准化
            float maxGini = (n - 1f) / n;
            // With n = 2 the maximum is 0.5, so 0.25 normalizes to 0.5 and governance scores 50.
            if (maxGini <= 0f) return 0f;

            return Clamp0To1(giniRaw / maxGini);
        }
        /// <summary>
        /// 决议目标加成：提高 AI 对决议所指敌国据点的选择权重，按政体的 ArmyBoostScale 缩放；
        /// 决议指定了据点时，该据点得额外倍数。
        /// </summary>
        public static float GetResolutionTargetBoost(IFaction attacker, Settlement settlement, TaleWorlds.CampaignSystem.Army.ArmyTypes missionType)
        {
            // Returns a multiplier on AI target scores, where 1 means unchanged; attackers that
            // are not kingdoms get no boost.
            if (!(attacker is Kingdom kingdom)) return 1f;
            // MCM 关闭 AI 目标引导 = 无加成
            if (MCM.Abstractions.Base.Global.GlobalSettings<RoundtableSettings>.Instance != null
                && !MCM.Abstractions.Base.Global.GlobalSettings<RoundtableSettings>.Instance.AiTargetingEnabled) return 1f;
            StrategicResolution resolution = GetState(kingdom)?.CurrentResolution;
            if (resolution == null || resolution.TargetKingdom == null) return 1f;
            // No boost without a target kingdom or below Harass, and only for settlements whose
            // map faction is the targeted kingdom.
            if (resolution.Level < MobilizationLevel.Harass) return 1f;
            if (resolution.TargetKingdom != settlement.MapFaction) return 1f;

            float boost = MCM.Abstractions.Base.Global.GlobalSettings<RoundtableSettings>.Instance?.ResolutionTargetBoost ?? DefaultResolutionTargetBoost;
            // Example: a boost of 10 with an ArmyBoostScale of 1.5 gives 15.
            boost *= GetGovernment(kingdom).ArmyBoostScale;
            // With a focused settlement, that settlement gets 30 in the example. Other settlements
            // of the target kingdom get 15 only if level and mission kind match, and 1 otherwise;
            // the preferred-target factor is not applied.
            if (resolution.TargetSettlement != null)
            {
                return settlement == resolution.TargetSettlement
                    ? boost * FocusedTargetMultiplier
                    : (KindMatches(resolution.Level, settlement, missionType) ? boost : 1f);
            }

            // Without a focused settlement, the result is multiplied by the preferred-target
            // factor, so even a settlement whose kind does not match can end up away from 1.
            float preferredBoost = StrategicCultureFactory.PreferredTargetBoost(kingdom, settlement);
            return (KindMatches(resolution.Level, settlement, missionType) ? boost : 1f) * preferredBoost;
        }

        /// <summary>
        /// 动员强度与目标种类对齐：
        /// 骚扰 Harass 劫掠村落，突袭 Raid 围攻城堡，远征 Expedition 围攻城镇，大北伐 GreatExpedition 不限。
        /// </summary>
        private static bool KindMatches(MobilizationLevel level, Settlement settlement, TaleWorlds.CampaignSystem.Army.ArmyTypes missionType)
        {
            if (settlement == null) return false;
            switch (level)
            {
                case MobilizationLevel.Harass:
                    return missionType == TaleWorlds.CampaignSystem.Army.ArmyTypes.Raider && settlement.IsVillage;
                case MobilizationLevel.Raid:
                    return missionType == TaleWorlds.CampaignSystem.Army.ArmyTypes.Besieger && settlement.IsCastle;
                case MobilizationLevel.Expedition:
                    return missionType == TaleWorlds.CampaignSystem.Army.ArmyTypes.Besieger && settlement.IsTown;
                case MobilizationLevel.GreatExpedition:
                    return true;
                // Levels not listed, such as Build, never match.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Keyed by kingdom StringId and replaced as a whole by ClearStates.
        /// </summary>
        internal static Dictionary<string, KingdomState> States { get; private set; } = new Dictionary<string, KingdomState>();
        /// <summary>
        /// Holds the CouncilKey of the last council window opened for the player; ShowOrPendCouncil
        /// compares against it.
        /// </summary>
        private static string _playerCouncilShownKey = ""; // 已弹出过的会议标识
        /// <summary>
        /// Shared by all kingdoms; incremented once per TriggerCouncil and reset by ClearStates.
        /// </summary>
        private static int _councilSeq = 0; // 本局圆桌会议总次数
    }
}
