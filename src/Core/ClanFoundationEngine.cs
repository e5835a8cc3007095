/*
 * Carries out the realm's half of founding a clan. It checks that an approved motion can still be
 * paid for, then founds the clan, moves the members, grants the fief and charges the cost, undoing
 * every step if any one throws. ProduceAiMotions runs once per kingdom meeting: it files motions
 * for AI clans through ClanMotionRegistry.Create and then, unless the player rules, has the AI
 * ruler decide every pending motion in DecideByAiRuler, which calls Found on approval. Each
 * founding leaves a ClanFoundationRecord. After a load, the three Heal methods walk those records
 * to restore blank clan and hero names and the player's knowledge of heroes who were made lords.
 * The two cost routes are shared by the proposal, the ruling and Found: split off one of at least
 * MinOwnFiefsToSplit own fiefs, or have the source leader pay SupportGold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalradiaRoundtable.Models;
using CalradiaRoundtable.UI;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Localization;

namespace CalradiaRoundtable.Core
{
    /// <summary>
    /// Clan foundation, the realm's half: a clan meeting files a motion, the ruler approves it,
    /// and this engine founds the new clan in the kingdom, moves the motion's members into it,
    /// grants the fief and charges the cost (the source clan's fief, or 50000 denars of its
    /// leader's gold).
    /// 立族的国事一半：家族会议产出动议 → 君主批准 → 本引擎建族、迁人、授地、收立族钱。
    /// </summary>
    public static class ClanFoundationEngine
    {
        /// <summary>钱轨立族钱：主家族长向新族输纳 50000 第纳尔。</summary>
        private const int SupportGold = 50000;
        /// <summary>地轨门槛：自有封地不足 3 块不拆（拆分后须留一块）。</summary>
        private const int MinOwnFiefsToSplit = 3;
        /// <summary>新族起步等级。</summary>
        private const int NewClanTier = 1;
        /// <summary>Heroes of this age or older count as adults in AdultCountAtFounding.</summary>
        private const float AdultAge = 18f;

        // ---- 代价轨 ----------------------------------------------------------------

        /// <summary>家族自己名下的城镇 / 城堡（地轨可拆的封地）。</summary>
        public static List<Settlement> SourceOwnFiefs(Clan clan)
        {
            // Only towns and castles count, and null entries are dropped. A clan holding two
            // castles and several other settlements has two fiefs here, which is below
            // MinOwnFiefsToSplit.
            return clan.Settlements.Where(s => s != null && (s.IsTown || s.IsCastle)).ToList();
        }

        /// <summary>主家族长付得起 50000 立族钱（钱轨）。来源家族已不存在 ⇒ 付不起。</summary>
        public static bool SourceCanAffordSupport(Clan src)
        {
            // Only the leader's own purse is checked, not any other clan gold. A leader holding
            // exactly 50000 qualifies, and a clan with no leader gives false.
            return src?.Leader != null && src.Leader.Gold >= SupportGold;
        }

        // ---- 随迁集合 --------------------------------------------------------------

        /// <summary>
        /// 所选同伴本人，及其同族配偶与子女，一并迁入新族。族长本人留在主家。
        /// The chosen companions come first, highest level first, so the first member of the set
        /// is the one who leads the new clan.
        /// </summary>
        public static List<Hero> BuildMigrateSetForCompanions(List<Hero> companions)
        {
            var set = new List<Hero>();
            // Sorting by Level comes before de-duplication. With chosen companions at levels 12
            // and 20, the level-20 one is set[0]. A companion listed twice is added once.
            foreach (Hero c in companions.OrderByDescending(h => h.Level))
                if (c != null && !set.Contains(c)) set.Add(c);
            // Loops over a copy because kin are appended to set inside the loop. Only the chosen
            // companions' own spouse and children are gathered, never kin of kin.
            foreach (Hero c in set.ToList())
            {
                Clan clan = c.Clan;
                var kin = new List<Hero> { c.Spouse };
                kin.AddRange(c.Children);
                // A spouse or child joins only if it is non-null, alive, in the same clan as the
                // companion, not that clan's leader, and not already in the set. A companion with
                // no spouse adds only its children.
                foreach (Hero k in kin)
                    if (k != null && k.IsAlive && k.Clan == clan && k != clan?.Leader && !set.Contains(k)) set.Add(k);
            }
            // Chosen companions come first in level order, followed by their kin in the order they
            // were found.
            return set;
        }

        // ---- 建族 ------------------------------------------------------------------

        /// <summary>
        /// 执行建族：在本国新建家族，由动议的首位随迁者领族，迁入动议成员，授封地；钱轨由主家族长
        /// 向新族输纳 50000。地轨的封地须仍在主家名下。任一步失败 ⇒ 整段回滚并返回 false。
        /// </summary>
        public static bool Found(Kingdom kingdom, ClanMotionRecord motion, Settlement settlement, bool costPaidInGold)
        {
            string head = $"[立族·执行] 动议 {motion.Id}";
            // The source clan is looked up again from its stored id, so every check below sees the
            // current game state rather than the state when the motion was filed.
            Clan source = ClanMotionRegistry.ResolveClan(motion.SourceClanId);
            if (source == null)
            {
                RoundtableDiagnostics.LogError(head + "：来源家族已不存在，未建族");
                return false;
            }
            if (settlement == null)
            {
                RoundtableDiagnostics.LogError(head + $"：封地 {motion.GrantedSettlementId} 不存在，未建族");
                return false;
            }
            // 地轨：封地须出自主家自有封地
            if (!costPaidInGold && settlement.OwnerClan != source)
            {
                RoundtableDiagnostics.LogError(head + $"：地轨封地「{settlement.Name}」已不在 {source.Name} 名下，未建族");
                return false;
            }
            // Every failing check before the try block returns before anything has changed, so
            // there is nothing to roll back.
            if (costPaidInGold && !SourceCanAffordSupport(source))
            {
                RoundtableDiagnostics.LogError(head + $"：钱轨 {source.Name} 付不起 {SupportGold} 立族钱，未建族");
                return false;
            }

            // Members who died or left the source clan since the motion was filed are dropped.
            var members = new List<Hero>();
            // Kept members stay in their filed order, and members[0] becomes the leader. If the
            // first filed member has died or left, the next surviving one leads instead.
            foreach (string id in motion.MemberIds)
            {
                Hero h = ClanMotionRegistry.ResolveHero(id);
                if (h != null && h.Clan == source && h != source.Leader) members.Add(h);
            }
            if (members.Count == 0)
            {
                RoundtableDiagnostics.LogError(head + $"：随迁者已不在 {source.Name}，未建族");
                return false;
            }
            Hero leader = members[0];

            // 每做一步记一笔撤销；失败时倒序撤回。
            var undo = new List<Action>();
            // Each change inside the try is paired with an undo delegate, and the catch runs them
            // from last to first. Later changes are therefore reversed before earlier ones, and
            // the clan itself is destroyed last.
            try
            {
                // The string id is "crt_found_" followed by the motion id; a motion with id M7
                // gives crt_found_M7.
                Clan newClan = Clan.CreateClan("crt_found_" + motion.Id);
                // Registered first, so on rollback it runs last, after every hero has been moved
                // back and the fief returned.
                undo.Add(() => DestroyClanAction.Apply(newClan));
                newClan.Name = ClanNameFor(leader);
                newClan.Culture = source.Culture;
                newClan.Tier = NewClanTier;
                // Name, culture, tier and kingdom have no undo of their own, because destroying
                // the clan on rollback discards them.
                newClan.Kingdom = kingdom;

                var migrated = new List<string>();
                var injected = new List<string>();
                // Counted over the moving members and stored in the record. A hero aged exactly 18
                // counts as an adult.
                int adults = 0;
                foreach (Hero hero in members)
                {
                    // Each hero's own old clan is captured in the closure. After the filter above,
                    // that clan is always the source clan.
                    Clan oldClan = hero.Clan;
                    undo.Add(() => hero.Clan = oldClan);
                    hero.Clan = newClan;
                    // 同伴迁入新族后以领主身份立足
                    if (hero.IsWanderer)
                    {
                        bool wasKnown = hero.IsKnownToPlayer;
                        // The undo sets the wanderer flag back to true and restores the earlier
                        // known-to-player value.
                        undo.Add(() => { hero.IsWanderer = true; hero.IsKnownToPlayer = wasKnown; });
                        hero.IsWanderer = false;
                        hero.IsKnownToPlayer = true;
                        // Only former wanderers are listed as injected, so InjectedNpcIds is
                        // always a subset of MigratedMemberIds.
                        injected.Add(hero.StringId);
                    }
                    // Every moved hero is listed, wanderer or not, including the leader.
                    migrated.Add(hero.StringId);
                    if (hero.Age >= AdultAge) adults++;
                }
                // Set after the loop, when the leader's Clan already points to newClan. It has no
                // separate undo because the clan is destroyed on rollback.
                newClan.Leader = leader;

                // 撤销先于执行登记：授地中途失败也能把地交还原主
                Hero oldOwner = settlement.OwnerClan?.Leader;
                // The previous owner is the current owner clan's leader. On the fief route this is
                // the source leader; on the gold route it is whoever holds the chosen fief.
                undo.Add(() => ChangeOwnerOfSettlementAction.ApplyByDefault(oldOwner, settlement));
                // The fief goes to the leader hero, whose Clan is already newClan at this point.
                ChangeOwnerOfSettlementAction.ApplyByDefault(leader, settlement);

                if (costPaidInGold)
                {
                    // On the gold route, the source leader pays 50000 and the new leader receives
                    // the same 50000, so no gold is created or lost. Each transfer's undo is
                    // recorded right after that transfer.
                    Hero payer = source.Leader;
                    payer.ChangeHeroGold(-SupportGold);
                    undo.Add(() => payer.ChangeHeroGold(SupportGold));
                    leader.ChangeHeroGold(SupportGold);
                    undo.Add(() => leader.ChangeHeroGold(-SupportGold));
                }

                // The record is added after every state change has succeeded; the load-time heal
                // methods below read these records.
                ClanFoundationRegistry.Add(new ClanFoundationRecord
                {
                    NewClanId = newClan.StringId,
                    SourceClanId = source.StringId,
                    LeaderHeroId = leader.StringId,
                    MigratedMemberIds = migrated,
                    InjectedNpcIds = injected,
                    GrantedSettlementId = settlement.StringId,
                    FoundedDay = RoundtableEngine.CurrentDay,
                    Tier = newClan.Tier,
                    MotionId = motion.Id,
                    AdultCountAtFounding = adults,
                });

                RoundtableDiagnostics.LogError(
                    head + $"：新族 {newClan.Name}（{newClan.StringId}）已立于 {kingdom.Name}｜族长 {leader.Name}" +
                    $"｜出自 {source.Name}｜随迁 {migrated.Count} 人（成年 {adults}）｜授封地 {settlement.Name}" +
                    (costPaidInGold ? $"｜钱轨：{source.Leader?.Name} 输纳 {SupportGold}" : "｜地轨：主家出地"));
                return true;
            }
            catch (Exception ex)
            {
                // Undo steps run newest first. A step that throws is logged and the loop
                // continues, so one failed undo does not stop the rest.
                for (int i = undo.Count - 1; i >= 0; i--)
                {
                    try { undo[i](); }
                    catch (Exception rex) { RoundtableDiagnostics.LogError(head + $"：回滚第 {i + 1} 步异常：{rex.GetType().Name}: {rex.Message}"); }
                }
                // The count is every recorded undo step, including any that failed during
                // rollback.
                RoundtableDiagnostics.LogError(head + $"：建族异常，已回滚 {undo.Count} 步：{ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }

        // ---- AI 提议与裁决 ---------------------------------------------------------

        /// <summary>
        /// 本国 AI 家族按家族会议的规矩产出立族动议；AI 君主随即裁决本国待批动议（含玩家家族的）。
        /// 读档重开的会议既不产出新动议，也不裁决（读档会议不收费）。
        /// </summary>
        public static void ProduceAiMotions(Kingdom kingdom, bool isReload)
        {
            // Both early returns happen before any motion is filed or ruled on.
            if (!ClanMeetingEngine.Enabled) return;
            if (isReload)
            {
                RoundtableDiagnostics.Log($"[立族·AI 提议] {kingdom.Name} 读档重开的会议：不产出新动议、不裁决待批动议");
                return;
            }
            // One day value is used for every motion filed and every ruling made in this pass.
            int today = RoundtableEngine.CurrentDay;

            foreach (Clan clan in kingdom.Clans)
            {
                if (clan == null || clan == Clan.PlayerClan || clan.Leader == null) continue;
                // 雇佣军服务期内不得提立族动议（立族须先入国）
                if (clan.IsUnderMercenaryService) continue;
                // 已有待批动议的家族不重复提
                if (ClanMotionRegistry.PendingFor(kingdom).Any(m => m.SourceClanId == clan.StringId)) continue;
                // 族长决断：族长本人对立族议程须「赞成」
                if (ClanMeetingEngine.ComputeStance(clan.Leader, ClanMeetingEngine.AgendaFound) != ClanMeetingEngine.StanceAgree) continue;
                // 随迁以等级最高的同伴为首；族中没有同伴 ⇒ 无人可指派
                Hero pick = clan.Companions.Where(h => h != null).OrderByDescending(h => h.Level).FirstOrDefault();
                if (pick == null) continue;

                // The fief route is chosen when the clan owns at least three towns or castles. It
                // offers the one with the lowest estimate, so a clan with three keeps two. With
                // fewer fiefs the gold route applies, and it needs 50000 in the leader's purse.
                var own = SourceOwnFiefs(clan);
                // An empty offeredId marks a gold-route motion; both the log below and
                // DecideByAiRuler read it that way.
                string offeredId = "";
                if (own.Count >= MinOwnFiefsToSplit)
                {
                    // 地轨：家主拟拆评估价最低的一块自家封地
                    offeredId = own.OrderBy(s => FiefAuctionEngine.EstimatePrice(s)).First().StringId;
                }
                else if (!SourceCanAffordSupport(clan))
                {
                    // 地不够、钱也不够 ⇒ 动议批不下来，不提
                    RoundtableDiagnostics.Log($"[立族·AI 提议] {clan.Name} 自有封地 {own.Count} 块、付不起 {SupportGold} 立族钱：不提动议");
                    continue;
                }

                // Only the single highest-level companion is chosen, together with that
                // companion's spouse and children.
                var migrate = BuildMigrateSetForCompanions(new List<Hero> { pick });
                // A null record from Create skips both the meeting log and the motion log for this
                // clan.
                var rec = ClanMotionRegistry.Create(clan, clan.Leader, migrate, today, offeredId);
                if (rec == null) continue;
                ClanMeetingEngine.LogMeeting(clan, ClanMeetingEngine.AgendaFound);
                RoundtableDiagnostics.LogError(
                    $"[立族·AI 提议] 动议已产出：{rec.Id}｜来源 {clan.Name}｜提议者 {clan.Leader.Name}" +
                    $"｜随迁 {migrate.Count} 人：{string.Join(",", migrate.Select(m => m.Name?.ToString()))}" +
                    (string.IsNullOrEmpty(offeredId)
                        ? $"｜代价轨 **钱轨**（主家出 {SupportGold} 立族钱，封地请君主划）"
                        : $"｜代价轨 **地轨**（家主拟拆自家封地「{own.First(s => s.StringId == offeredId).Name}」）") +
                    $"｜提案日 {today}");
            }

            // 玩家为君主 ⇒ 待批动议留给御前会议（ClanMotionUI）
            if (RoundtableEngine.IsPlayerRuler(kingdom)) return;
            // Reached only when the player does not rule. A kingdom without a leader leaves its
            // pending motions undecided.
            Hero ruler = kingdom.Leader;
            if (ruler == null) return;
            // Rules on every pending motion, including those filed by the player's clan and those
            // filed earlier in this same pass, which are decided on their filing day.
            foreach (ClanMotionRecord m in ClanMotionRegistry.PendingFor(kingdom))
                DecideByAiRuler(kingdom, ruler, m, today);
        }

        /// <summary>
        /// AI 君主裁决：君主对立族议程「反对」⇒ 否决；否则批准，能准拆主家提议的封地就准拆（地轨），
        /// 不能则主家付得起时由君主从名下划评估价最低的一块（钱轨）；两样都不成 ⇒ 搁置（仍待批）。
        /// </summary>
        private static void DecideByAiRuler(Kingdom kingdom, Hero ruler, ClanMotionRecord m, int today)
        {
            // If the source clan no longer resolves, its name shows as "?" in logs and notices.
            Clan src = ClanMotionRegistry.ResolveClan(m.SourceClanId);
            string srcName = src?.Name?.ToString() ?? "?";

            // Only an outright oppose vetoes; any other stance leads on to approval.
            if (ClanMeetingEngine.ComputeStance(ruler, ClanMeetingEngine.AgendaFound) == ClanMeetingEngine.StanceOppose)
            {
                ClanMotionRegistry.Decide(m, false, null, today, false);
                RoundtableDiagnostics.LogError(
                    $"[立族·AI 裁决] {kingdom.Name} 君主 {ruler.Name} 否决：动议 {m.Id}｜来源 {srcName}｜裁决日 {today}" +
                    "｜动议作废（家族会议可再次提出）");
                // The player is notified only about motions their own clan filed.
                if (m.IsFromPlayerClan) RoundtableDiagnostics.Notify(Localizer.Get("motion_done_rejected", srcName));
                return;
            }

            Settlement settlement = null;
            bool costPaidInGold = false;
            // The fief route is tried first: the offered fief must still be among the source's own
            // towns and castles. If it was lost, or none was offered, the gold route is tried
            // next.
            if (!string.IsNullOrEmpty(m.OfferedSettlementId))
                settlement = SourceOwnFiefs(src).FirstOrDefault(s => s.StringId == m.OfferedSettlementId);
            if (settlement == null && SourceCanAffordSupport(src))
            {
                // 候选按评估价降序，末位即最低
                settlement = FiefCouncilUI.CandidateSettlements(kingdom).LastOrDefault();
                // costPaidInGold becomes true only when a candidate exists. An empty candidate
                // list leaves settlement null, so the motion is shelved rather than approved.
                costPaidInGold = settlement != null;
            }
            // A shelved motion is not decided, so it stays pending and is ruled on again the next
            // time this runs. Meanwhile its clan files no new motion.
            if (settlement == null)
            {
                RoundtableDiagnostics.Log(
                    $"[立族·AI 裁决] {kingdom.Name} 动议 {m.Id} 搁置：主家 {srcName} 拆不出提议的封地、" +
                    $"付不起 {SupportGold} 立族钱，或君主名下无城镇 / 城堡可划");
                return;
            }

            ClanMotionRegistry.Decide(m, true, settlement.StringId, today, costPaidInGold);
            RoundtableDiagnostics.LogError(
                $"[立族·AI 裁决] {kingdom.Name} 君主 {ruler.Name} 批准：动议 {m.Id}｜来源 {srcName}" +
                $"｜随迁 {m.MemberIds.Count} 人｜授封地 {settlement.Name}" +
                (costPaidInGold
                    ? $"｜**钱轨**：主家出 {SupportGold} 立族钱（封地取自君主名下）"
                    : "｜**地轨**：主家出地（拆自家封地）、不出钱") +
                $"｜裁决日 {today}｜**执行建族**");

            // Found's result matters only for the player's notice; for motions from AI clans the
            // method ends here either way.
            bool ok = Found(kingdom, m, settlement, costPaidInGold);
            if (!m.IsFromPlayerClan) return;
            if (!ok) RoundtableDiagnostics.Notify(Localizer.Get("motion_exec_failed"));
            else if (costPaidInGold) RoundtableDiagnostics.Notify(Localizer.Get("motion_done_approved_gold", srcName, settlement.Name?.ToString() ?? "?", SupportGold));
            else RoundtableDiagnostics.Notify(Localizer.Get("motion_done_approved_fief", srcName, settlement.Name?.ToString() ?? "?"));
        }

        // ---- 读档修补 --------------------------------------------------------------

        /// <summary>读档后族名变空白的新族：按领族者重新命名。</summary>
        public static void HealBlankClanNames()
        {
            int healed = 0;
            // Only recorded clans are checked. A clan that no longer resolves, or that already has
            // a non-blank name, is left alone.
            foreach (ClanFoundationRecord r in ClanFoundationRegistry.All)
            {
                Clan clan = ClanMotionRegistry.ResolveClan(r.NewClanId);
                if (clan == null || !IsBlank(clan.Name)) continue;
                // Prefers the clan's present leader, so a clan whose leadership has passed is
                // named after its current leader. Only when there is no leader does it fall back
                // to the founding leader's id.
                Hero leader = clan.Leader ?? ClanMotionRegistry.ResolveHero(r.LeaderHeroId);
                // When no usable name text exists, the clan stays blank rather than getting a bare
                // suffix such as "House ".
                if (NameText(leader) == null) continue;
                clan.Name = ClanNameFor(leader);
                healed++;
            }
            if (healed > 0) RoundtableDiagnostics.LogError($"[立族·读档] 已修补 {healed} 个空白族名");
        }

        /// <summary>读档后名字变空白的立族英雄（领族者、随迁者、注入者）：取回其名。</summary>
        public static void HealBlankHeroNames()
        {
            int healed = 0;
            foreach (ClanFoundationRecord r in ClanFoundationRegistry.All)
            {
                // The leader is also a migrated member, and injected ids are a subset of migrated
                // ones. Distinct keeps any hero from being healed or counted twice.
                var ids = new List<string> { r.LeaderHeroId };
                ids.AddRange(r.MigratedMemberIds);
                ids.AddRange(r.InjectedNpcIds);
                foreach (string id in ids.Distinct())
                {
                    Hero h = ClanMotionRegistry.ResolveHero(id);
                    if (h == null || !IsBlank(h.Name)) continue;
                    // Because Name is blank here, NameText falls through to the first name or the
                    // template's name.
                    string name = NameText(h);
                    if (name == null) continue;
                    h.Name = new TextObject(name);
                    healed++;
                }
            }
            if (healed > 0) RoundtableDiagnostics.LogError($"[立族·读档] 已修补 {healed} 个空白英雄名");
        }

        /// <summary>读档后立族时注入为领主的同伴重新为玩家所知。</summary>
        public static void HealInjectedNpcKnowledge()
        {
            int healed = 0;
            foreach (ClanFoundationRecord r in ClanFoundationRegistry.All)
                foreach (string id in r.InjectedNpcIds)
                {
                    Hero h = ClanMotionRegistry.ResolveHero(id);
                    // Heroes already known are skipped, so the logged count covers only heroes
                    // actually changed.
                    if (h == null || h.IsKnownToPlayer) continue;
                    h.IsKnownToPlayer = true;
                    healed++;
                }
            if (healed > 0) RoundtableDiagnostics.LogError($"[立族·读档] 已恢复 {healed} 名注入英雄的玩家可知状态");
        }

        // ---- 名字 ------------------------------------------------------------------

        /// <summary>新族以领族者命名：「{族长}家族」（English: "House {leader}"）。</summary>
        private static TextObject ClanNameFor(Hero leader) => new TextObject(Localizer.Pick(NameText(leader) + "家族", "House " + NameText(leader)));

        /// <summary>
        /// Null, empty and whitespace-only text all count as blank.
        /// </summary>
        private static bool IsBlank(TextObject text) => text == null || string.IsNullOrWhiteSpace(text.ToString());

        /// <summary>First non-blank of the hero's name, first name and template name; null when all are blank.</summary>
        private static string NameText(Hero hero)
        {
            if (hero == null) return null;
            // Tried in the order Name, FirstName, template name. A missing template gives null,
            // which IsBlank treats as blank.
            foreach (TextObject t in new[] { hero.Name, hero.FirstName, hero.Template?.Name })
                if (!IsBlank(t)) return t.ToString();
            return null;
        }
    }
}
