/*
 * Chooses a kingdom's strategic resolution, which is a MobilizationLevel with an optional target
 * kingdom or settlement, and supplies the targeting and text helpers around it. Adjudicate scores
 * each level the kingdom's culture allows in two parts: the kingdom's spread Id/Ego/SuperEgo
 * vector is dotted with a fixed per-level profile, and that fit is combined with an
 * influence-weighted clan support score from BuildClanSupport and RecalculatePassedScore. Caller
 * proposals pin their clans' support to the government's proposer value for the matching level and
 * to zero for other levels, and other clans' support is scaled by their relation to the first
 * proposer. If the best level falls below the pass threshold, the result falls back to Build,
 * while GeneratePlayerResolution skips that comparison and keeps the player's level. Automatic
 * targets come from FindWeakestEnemy, which looks only at kingdoms at war and treats fewest fiefs
 * as weakest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalradiaRoundtable.Core.Settings;
using CalradiaRoundtable.Models;
using MCM.Abstractions.Base.Global;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Library;

namespace CalradiaRoundtable.Core
{
    public static class DraftGenerator
    {
        /// <summary>
        /// Adjudicate uses this threshold when the government's own PassThreshold is zero or
        /// negative.
        /// </summary>
        public const float PassThreshold = 12f;

        /// <summary>
        /// This is the multiplier for a clan that is a rival of the first proposer. The rival check
        /// runs before the faction, pact and unaligned checks, so a rival in the same faction still
        /// gets 0.6.
        /// </summary>
        private const float RivalSupportPenalty = 0.6f;
        private const float PactSupportBonus = 1.25f;
        private const float FactionSupportBonus = 1.3f;
        /// <summary>
        /// This penalty applies to clans with no rivalry, faction or pact link to the first
        /// proposer, and only when the government sets UnalignedHalved.
        /// </summary>
        private const float UnalignedSupportPenalty = 0.5f;

        /// <summary>
        /// This is AI adjudication with no proposals. Every clan's support comes from
        /// CalculateClanSupportForDraft, and no relation modifiers apply because BuildClanSupport
        /// finds no proposer.
        /// </summary>
        public static StrategicResolution GenerateResolution(Kingdom kingdom, KingdomState state)
        {
            return Adjudicate(kingdom, state, null);
        }

        /// <summary>
        /// This is the single-proposer variant; a null proposer makes it behave like
        /// GenerateResolution.
        /// </summary>
        public static StrategicResolution GenerateResolutionWithProposal(
            Kingdom kingdom, KingdomState state, Clan proposer, MobilizationLevel proposal)
        {
            return Adjudicate(kingdom, state, proposer == null
                ? null
                : new Dictionary<Clan, MobilizationLevel> { { proposer, proposal } });
        }

        public static StrategicResolution GenerateResolutionWithPlayerProposal(
            Kingdom kingdom, KingdomState state,
            Clan monarch, MobilizationLevel monarchProposal,
            Clan playerClan, MobilizationLevel playerProposal,
            List<Clan> lobbiedClans = null)
        {
            // Insertion order decides clashes. If the player clan is the monarch, or the monarch
            // is among the lobbied clans, the later assignment replaces the monarch's proposal
            // with playerProposal.
            var proposals = new Dictionary<Clan, MobilizationLevel>();
            if (monarch != null) proposals[monarch] = monarchProposal;
            if (playerClan != null) proposals[playerClan] = playerProposal;
            if (lobbiedClans != null)
            {
                foreach (var clan in lobbiedClans)
                {
                    if (clan != null) proposals[clan] = playerProposal;
                }
            }

            return Adjudicate(kingdom, state, proposals);
        }

        /// <summary>
        /// Builds the player's resolution directly, without Adjudicate's level comparison or
        /// threshold check. The returned level is the requested one unless the downgrade below
        /// applies, and PassedScore is still computed for display.
        /// </summary>
        public static StrategicResolution GeneratePlayerResolution(
            Kingdom kingdom, KingdomState state, Clan proposer, MobilizationLevel level,
            Settlement targetSettlement = null, Kingdom targetKingdom = null,
            List<Clan> lobbiedClans = null)
        {
            // An offensive level needs a target. Without one chosen or an enemy to name, the
            // player's choice is quietly downgraded to Build.
            if (targetSettlement == null && targetKingdom == null && !IsFeasible(kingdom, state, level))
                level = MobilizationLevel.Build;

            var resolution = new StrategicResolution { Level = level };

            if (IsOffensive(level))
            {
                // An explicit settlement decides the target kingdom through its map faction. Only
                // when that faction is not a Kingdom do the explicit kingdom and then the weakest
                // at-war enemy fill in, so the target need not be at war with us; TargetWasEnemy
                // records whether it is.
                if (targetSettlement != null)
                {
                    resolution.TargetSettlement = targetSettlement;
                    resolution.TargetKingdom = targetSettlement.MapFaction as Kingdom
                                               ?? targetKingdom
                                               ?? FindWeakestEnemy(kingdom, state);
                }
                else
                {
                    resolution.TargetKingdom = targetKingdom ?? FindWeakestEnemy(kingdom, state);
                }

                resolution.TargetWasEnemy = resolution.TargetKingdom != null &&
                                            kingdom.IsAtWarWith(resolution.TargetKingdom);
            }

            // Lobbied clans are pinned to the same level as the proposer. With no proposer,
            // whichever key the dictionary yields first becomes the reference clan for relation
            // modifiers in BuildClanSupport.
            var proposals = proposer == null
                ? new Dictionary<Clan, MobilizationLevel>()
                : new Dictionary<Clan, MobilizationLevel> { { proposer, level } };
            if (lobbiedClans != null)
            {
                foreach (var clan in lobbiedClans)
                {
                    if (clan != null)
                        proposals[clan] = level;
                }
            }

            // Support must be built before the score, because RecalculatePassedScore reads only
            // ClanSupport.
            resolution.ClanSupport = BuildClanSupport(kingdom, state, level, proposals);
            resolution.PassedScore = RecalculatePassedScore(kingdom, resolution);

            return resolution;
        }

        private static StrategicResolution Adjudicate(Kingdom kingdom, KingdomState state,
            Dictionary<Clan, MobilizationLevel> proposals)
        {
            // Spread sharpens the normalized indices by DecisionSpreadFactor before the dot
            // products, so each alignment here is measured on the spread vector, unlike in
            // NationalAlignment.
            var normalized = IndexWeights.Normalize(state.IdIndex, state.EgoIndex, state.SuperEgoIndex)
                                          .Spread(DecisionSpreadFactor);
            // Offensive levels are skipped outright when no at-war enemy exists, because they
            // would have no target.
            bool enemyFound = FindWeakestEnemy(kingdom, state) != null;

            var available = GetAvailableResolutions(kingdom);
            // This call only writes diagnostics; its per-clan picks do not feed the result.
            LogClanTraitProfile(kingdom);
            StrategicResolution best = null;
            // Starting below zero lets the first scored level win even when its weighted fit is
            // zero.
            float bestFit = -1f;
            foreach (var pair in DraftNationalProfiles)
            {
                if (IsOffensive(pair.Key) && !enemyFound)
                    continue;
                if (!available.Contains(pair.Key))
                    continue;

                float alignment = normalized.Dot(pair.Value);

                Kingdom target = IsOffensive(pair.Key)
                    ? FindWeakestEnemy(kingdom, state)
                    : null;
                var resolution = new StrategicResolution
                {
                    Level = pair.Key,
                    TargetKingdom = target,
                    TargetWasEnemy = target != null && kingdom.IsAtWarWith(target)
                };
                resolution.ClanSupport = BuildClanSupport(kingdom, state, pair.Key, proposals);
                resolution.PassedScore = RecalculatePassedScore(kingdom, resolution);

                // Dividing by one third makes 1/3 the neutral alignment. Example with the default
                // NationalFitInfluence of 200 (FitPower 4): alignment 0.4 gives fit 1.2, 1.2^4 ≈
                // 2.07, and a PassedScore of 50 halves that to about 1.04. A higher power widens
                // the gap between well-aligned and poorly aligned levels.
                float fit = alignment / (1f / 3f);
                float fitWeighted = (FitPower <= 0f ? 1f : (float)Math.Pow(fit, FitPower))
                                    * (resolution.PassedScore / 100f);
                RoundtableDiagnostics.Log($"[裁定] {kingdom.Name} {pair.Key}：契合 {alignment:F3}"
                    + $" 支持 {resolution.PassedScore:F1} → 分 {fitWeighted:F3}");
                // The comparison is strict, so on a tie the level met earlier in dictionary order
                // is kept.
                if (fitWeighted > bestFit)
                {
                    bestFit = fitWeighted;
                    best = resolution;
                }
            }

            // The threshold tests PassedScore alone, not the weighted fit, so the best-fitting
            // level can still fail on support.
            float threshold = RoundtableEngine.GetGovernment(kingdom).PassThreshold;
            if (threshold <= 0f) threshold = PassThreshold;

            // On failure, the Build fallback carries the winner's support score so callers can
            // report how close it came; with no candidate at all it reports 0.
            if (best == null || best.PassedScore < threshold)
                return BuildFallbackResolution(best?.PassedScore ?? 0f);

            return best;
        }

        /// <summary>
        /// Logs each clan's personally favoured level, a tally of those favourites and up to six
        /// sample lines. With trait profiles enabled, it also logs each clan's raw trait text, the
        /// number of distinct texts and the level the clan's three-index weights would map to, for
        /// comparison. Nothing is returned or stored.
        /// </summary>
        private static void LogClanTraitProfile(Kingdom kingdom)
        {
            if (kingdom?.Clans == null)
                return;

            RoundtableDiagnostics.LogTraitProfileSwitchOnce();
            bool useTraits = GlobalSettings<RoundtableSettings>.Instance?.TraitProfileEnabled ?? false;
            var levelCounts = new Dictionary<MobilizationLevel, int>();
            var samples = new List<string>();
            var traitLines = new List<string>();
            var distinct = new HashSet<string>();
            foreach (var clan in kingdom.Clans)
            {
                MobilizationLevel best;
                string line;
                if (useTraits)
                {
                    var traits = RoundtableEngine.GetClanTraitProfile(clan);
                    var spreadProfile = traits.Spread(DecisionSpreadFactor);
                    best = DecisionModule.PickBest(spreadProfile, DraftTraitProfiles.Keys,
                        k => DraftTraitProfiles[k], MobilizationLevel.Build, out _);
                    string raw = RoundtableEngine.GetClanRawTraitText(clan);
                    traitLines.Add($"{clan.Name}({raw})");
                    distinct.Add(raw);
                    var mapped = DecisionModule.PickBest(
                        RoundtableEngine.GetClanTraitWeights(clan).Spread(DecisionSpreadFactor),
                        DraftNationalProfiles.Keys,
                        k => DraftNationalProfiles[k], MobilizationLevel.Build, out _);
                    line = $"{clan.Name}({spreadProfile.Valor:F2}/{spreadProfile.Calculating:F2}/{spreadProfile.Honor:F2}/{spreadProfile.Mercy:F2}/{spreadProfile.Generosity:F2})→{best}"
                        + $"（三维→{mapped}）";
                }
                else
                {
                    var w = RoundtableEngine.GetClanTraitWeights(clan).Spread(DecisionSpreadFactor);
                    best = DecisionModule.PickBest(w, DraftNationalProfiles.Keys,
                        k => DraftNationalProfiles[k], MobilizationLevel.Build, out _);
                    line = $"{clan.Name}({w.Id:F2}/{w.Ego:F2}/{w.Super:F2})→{best}";
                }
                // TryGetValue leaves c at 0 on a level's first occurrence, so its tally starts at
                // 1.
                levelCounts.TryGetValue(best, out int c);
                levelCounts[best] = c + 1;
                if (samples.Count < 6) samples.Add(line);
            }

            string dist = string.Join(" ", levelCounts.Select(kv => $"{kv.Key}×{kv.Value}"));
            RoundtableDiagnostics.Log($"[族性] {kingdom.Name} 各族个人最优档分布：{dist}");
            RoundtableDiagnostics.Log($"[族性] {kingdom.Name} 权重样本"
                + $"（{(useTraits ? "勇武/算计/荣誉/仁慈/慷慨" : "本我/自我/超我")} → 最优档）："
                + string.Join(" | ", samples));
            if (useTraits)
            {
                RoundtableDiagnostics.Log($"[族性] {kingdom.Name} 画像唯一数={distinct.Count}/{traitLines.Count}"
                    + $"，原始档位向量（勇/算/荣/仁/慷）：{string.Join(" | ", traitLines)}");
            }
        }

        /// <summary>
        /// Returns each clan's support for one level, keyed by the clan's StringId.
        /// </summary>
        private static Dictionary<string, float> BuildClanSupport(Kingdom kingdom, KingdomState state,
            MobilizationLevel level, Dictionary<Clan, MobilizationLevel> proposals)
        {
            var map = new Dictionary<string, float>();
            // The first key the proposals dictionary yields is the lead proposer for relation
            // modifiers. Other proposers are adjusted against it like ordinary clans.
            Clan proposer = proposals != null && proposals.Count > 0
                ? proposals.Keys.FirstOrDefault()
                : null;
            var government = RoundtableEngine.GetGovernment(kingdom);

            foreach (var clan in kingdom.Clans)
            {
                float support;
                if (proposals != null && proposals.TryGetValue(clan, out var proposal))
                {
                    // A proposer backs only its own level: it gets the full
                    // government.ProposerSupport when the level matches and 0 otherwise, bypassing
                    // the trait and national-fit formula.
                    support = level == proposal ? government.ProposerSupport : 0f;
                }
                else
                {
                    support = CalculateClanSupportForDraft(state, clan, level);
                }

                // Zero support stays zero, and the lead proposer is never scaled against itself.
                // Only the first matching branch applies, in the order rival, same faction, pact,
                // unaligned; for example, a supporting clan at 40 that is in a pact with the
                // proposer gets 40 × government.PactBonus.
                if (proposer != null && clan != proposer && support > 0f)
                {
                    if (RoundtableEngine.AreRivals(clan, proposer))
                        support *= RivalSupportPenalty;
                    else if (RoundtableEngine.SameFaction(state, clan, proposer))
                        support *= government.FactionBonus;
                    else if (RoundtableEngine.HasPact(state, clan, proposer))
                        support *= government.PactBonus;
                    else if (government.UnalignedHalved)
                        support *= UnalignedSupportPenalty;
                }

                map[clan.StringId] = support;
            }

            return map;
        }

        /// <summary>
        /// Returns the influence-weighted mean of ClanSupport over the kingdom's current clans. A
        /// clan missing from the map counts as 0 support but still adds weight, and a kingdom with
        /// no clans scores 0. Example with InfluencePower 1: influences 100 and -5 (treated as 1)
        /// with supports 80 and 0 give 8000 / 101 ≈ 79.2; with InfluencePower 0.5 the weights
        /// become 10 and 1, giving 800 / 11 ≈ 72.7.
        /// </summary>
        public static float RecalculatePassedScore(Kingdom kingdom, StrategicResolution resolution)
        {
            float passed = 0f;
            float total = 0f;
            var government = RoundtableEngine.GetGovernment(kingdom);

            foreach (var clan in kingdom.Clans)
            {
                // Non-positive influence becomes 1, so every clan keeps a positive weight and
                // Math.Pow never receives a negative base.
                float influence = clan.Influence > 0f ? clan.Influence : 1f;
                // Exponents within 0.001 of 1 skip Math.Pow and use the influence directly.
                float weight = government.InfluencePower >= 0.999f && government.InfluencePower <= 1.001f
                    ? influence
                    : (float)Math.Pow(influence, government.InfluencePower);
                float support;
                if (resolution.ClanSupport.TryGetValue(clan.StringId, out var clanSupport))
                    support = clanSupport;
                else
                    support = 0f;

                passed += support * weight;
                total += weight;
            }

            return total > 0f ? passed / total : 0f;
        }

        public static StrategicResolution BuildFallbackResolution(float passedScore)
        {
            // The returned Build resolution has no target kingdom and carries the supplied score
            // unchanged.
            return new StrategicResolution
            {
                Level = MobilizationLevel.Build,
                TargetKingdom = null,
                PassedScore = passedScore
            };
        }

        /// <summary>
        /// Both properties come from one setting: the default 200 gives NationalFitWeight 2, used
        /// for per-clan support, and FitPower 4, used as Adjudicate's exponent.
        /// </summary>
        private static float NationalFitWeight =>
            (GlobalSettings<RoundtableSettings>.Instance?.NationalFitInfluence ?? 200) / 100f;

        private static float FitPower =>
            (GlobalSettings<RoundtableSettings>.Instance?.NationalFitInfluence ?? 200) / 50f;

        /// <summary>
        /// Unlike Adjudicate, this does not spread the kingdom vector. A null state returns 1/3,
        /// the value that makes fitMod in CalculateClanSupportForDraft exactly 1.
        /// </summary>
        public static float NationalAlignment(KingdomState state, MobilizationLevel level)
        {
            if (state == null) return 1f / 3f;
            var normalized = IndexWeights.Normalize(state.IdIndex, state.EgoIndex, state.SuperEgoIndex);
            return normalized.Dot(DraftNationalProfiles[level]);
        }

        /// <summary>
        /// Computes support as base clan support × the clan's intent for this level × a
        /// national-fit modifier. With trait profiles enabled, intent is the five-trait score
        /// scaled by TraitToSharedScale; otherwise it is the dot product of the clan's spread
        /// three-index weights with the level's national profile.
        /// </summary>
        public static float CalculateClanSupportForDraft(KingdomState state, Clan clan, MobilizationLevel level)
        {
            float baseSupport = RoundtableEngine.CalculateClanSupport(state, clan);
            float intent;
            if (GlobalSettings<RoundtableSettings>.Instance?.TraitProfileEnabled ?? false)
            {
                var clanTraits = RoundtableEngine.GetClanTraitProfile(clan).Spread(DecisionSpreadFactor);
                intent = DecisionModule.Score(clanTraits, DraftTraitProfiles[level])
                         * DecisionModule.TraitToSharedScale;
            }
            else
            {
                var clanTraitsW = RoundtableEngine.GetClanTraitWeights(clan);
                clanTraitsW = clanTraitsW.Spread(DecisionSpreadFactor);
                intent = clanTraitsW.Dot(DraftNationalProfiles[level]);
            }

            float align = NationalAlignment(state, level);
            // Example with NationalFitWeight 2: alignment 0.4 gives 1 + 2 × 0.0667 × 3 = 1.4,
            // alignment 0.2 gives 0.2, and alignment 0.15 gives -0.1, which is raised to the 0.2
            // floor. The modifier has no upper cap.
            float fitMod = 1f + NationalFitWeight * (align - (1f / 3f)) * 3f;
            if (fitMod < 0.2f) fitMod = 0.2f;

            return baseSupport * intent * fitMod;
        }

        /// <summary>
        /// Returns a clan's own preferred level. Offensive levels are removed in defensive mood,
        /// and levels outside the kingdom's available list are removed. The clan's spread profile
        /// then picks from the rest, with Build passed as PickBest's default; a null kingdom skips
        /// the availability filter.
        /// </summary>
        public static MobilizationLevel GetClanProposal(Kingdom kingdom, Clan clan)
        {
            bool defensive = IsDefensiveMood(kingdom, RoundtableEngine.GetState(kingdom));
            var available = kingdom != null ? GetAvailableResolutions(kingdom) : null;
            var candidates = DraftNationalProfiles.Keys.Where(k =>
                (!defensive || !IsOffensive(k)) &&
                (available == null || available.Contains(k)));
            if (GlobalSettings<RoundtableSettings>.Instance?.TraitProfileEnabled ?? false)
            {
                var traits = RoundtableEngine.GetClanTraitProfile(clan);
                return DecisionModule.PickBest(traits.Spread(DecisionSpreadFactor), candidates,
                    k => DraftTraitProfiles[k], MobilizationLevel.Build, out _);
            }
            var w = RoundtableEngine.GetClanTraitWeights(clan);
            return DecisionModule.PickBest(w.Spread(DecisionSpreadFactor), candidates,
                k => DraftNationalProfiles[k], MobilizationLevel.Build, out _);
        }

        /// <summary>
        /// Returns every clan other than the player's that has a leader and whose own proposal
        /// differs from level. Each call reruns GetClanProposal for each clan.
        /// </summary>
        public static List<Clan> GetOpposingClans(Kingdom kingdom, MobilizationLevel level)
        {
            var player = Clan.PlayerClan;
            return kingdom.Clans
                .Where(c => c != player && c.Leader != null && GetClanProposal(kingdom, c) != level)
                .ToList();
        }

        /// <summary>
        /// Takes proposals from the maxCount most influential clans. Offensive proposals get the
        /// weakest at-war enemy as target, which is null when FindWeakestEnemy finds none.
        /// </summary>
        public static List<RoundtableProposal> BuildProposals(Kingdom kingdom, KingdomState state, int maxCount = 3)
        {
            var proposals = new List<RoundtableProposal>();
            var clans = kingdom.Clans.OrderByDescending(c => c.Influence).Take(maxCount);
            foreach (var clan in clans)
            {
                var level = GetClanProposal(kingdom, clan);
                proposals.Add(new RoundtableProposal
                {
                    ClanId = clan.StringId,
                    Level = level,
                    TargetKingdom = IsOffensive(level) ? FindWeakestEnemy(kingdom, state) : null
                });
            }
            return proposals;
        }

        /// <summary>
        /// Tries the state's preferred target ids first, keeping only kingdoms at war with us, and
        /// then falls back to all kingdoms at war. It returns the one with the fewest fiefs, or
        /// null when no kingdom is at war, so a preferred enemy wins even if a non-preferred one is
        /// weaker.
        /// </summary>
        private static Kingdom FindWeakestEnemy(Kingdom kingdom, KingdomState state = null)
        {
            var preferred = PreferredEnemyKingdoms(kingdom, state);
            if (preferred.Count > 0)
                return WeakestOf(preferred);

            var enemies = Kingdom.All
                .Where(k => k != kingdom && kingdom.IsAtWarWith(k))
                .ToList();
            if (enemies.Count > 0)
                return WeakestOf(enemies);
            return null;
        }

        /// <summary>
        /// The result follows the order of PreferredTargetIds. Unknown ids, our own kingdom and
        /// kingdoms not at war with us are dropped.
        /// </summary>
        private static List<Kingdom> PreferredEnemyKingdoms(Kingdom kingdom, KingdomState state)
        {
            var result = new List<Kingdom>();
            var ids = state?.PreferredTargetIds;
            if (kingdom == null || ids == null || ids.Count == 0)
                return result;

            foreach (var id in ids)
            {
                var candidate = FindKingdom(id);
                if (candidate != null && candidate != kingdom && kingdom.IsAtWarWith(candidate))
                    result.Add(candidate);
            }
            return result;
        }

        public static Kingdom FindKingdom(string id)
        {
            // Searches Kingdom.All linearly by StringId; a null or empty id returns null without
            // searching.
            return string.IsNullOrEmpty(id) ? null : Kingdom.All.FirstOrDefault(k => k.StringId == id);
        }

        /// <summary>
        /// Strict less-than keeps the earliest candidate when fief counts are equal. A null Fiefs
        /// list counts as zero fiefs, and an empty candidate list returns null.
        /// </summary>
        private static Kingdom WeakestOf(List<Kingdom> candidates)
        {
            Kingdom weakest = null;
            int min = int.MaxValue;
            foreach (var candidate in candidates)
            {
                int fiefs = candidate.Fiefs != null ? candidate.Fiefs.Count : 0;
                if (fiefs < min)
                {
                    min = fiefs;
                    weakest = candidate;
                }
            }
            return weakest;
        }

        /// <summary>
        /// Build and Defend are always offered. The four offensive levels need a culture that may
        /// declare war or a war already under way, and Harass also needs CanRaidVillages.
        /// </summary>
        public static List<MobilizationLevel> GetAvailableResolutions(Kingdom kingdom)
        {
            var culture = StrategicCultureFactory.Get(kingdom);
            var available = new List<MobilizationLevel>
            {
                MobilizationLevel.Build,
                MobilizationLevel.Defend
            };
            bool atWar = StrategicCulture.IsKingdomAtWar(kingdom);
            if (culture.CanDeclareWar || atWar)
            {
                if (culture.CanRaidVillages) available.Add(MobilizationLevel.Harass);
                available.Add(MobilizationLevel.Raid);
                available.Add(MobilizationLevel.Expedition);
                available.Add(MobilizationLevel.GreatExpedition);
            }
            return available;
        }

        /// <summary>
        /// Depends on MobilizationLevel's numeric order: Harass and every level valued above it
        /// count as offensive.
        /// </summary>
        public static bool IsOffensive(MobilizationLevel level)
        {
            return level >= MobilizationLevel.Harass;
        }

        /// <summary>
        /// Divides AiDecisionSpread by 50 and clamps the result to 1..4. The default 100 gives 2, a
        /// setting of 25 is raised to 1, and 300 is capped at 4.
        /// </summary>
        internal static float DecisionSpreadFactor
        {
            get
            {
                float raw = (GlobalSettings<RoundtableSettings>.Instance?.AiDecisionSpread ?? 100) / 50f;
                if (raw < 1f) raw = 1f;
                if (raw > 4f) raw = 4f;
                return raw;
            }
        }

        /// <summary>
        /// A lost target forces defensive mood even during a war. Otherwise the kingdom is
        /// defensive exactly when it is not at war, and a null kingdom is never defensive.
        /// </summary>
        public static bool IsDefensiveMood(Kingdom kingdom, KingdomState state)
        {
            if (state != null && state.RoundtableReason == RoundtableReason.TargetLost)
                return true;

            if (kingdom == null)
                return false;

            return !StrategicCulture.IsKingdomAtWar(kingdom);
        }

        /// <summary>
        /// An offensive level is feasible only when FindWeakestEnemy returns a kingdom at war with
        /// us.
        /// </summary>
        public static bool IsFeasible(Kingdom kingdom, KingdomState state, MobilizationLevel level)
        {
            if (!IsOffensive(level))
                return true;

            return FindWeakestEnemy(kingdom, state) != null;
        }

        public static Kingdom GetTargetFor(Kingdom kingdom, KingdomState state, MobilizationLevel level)
        {
            if (!IsOffensive(level))
                return null;

            return FindWeakestEnemy(kingdom, state);
        }

        /// <summary>
        /// Lists enemy settlements of the level's kind for the player to pick from. GreatExpedition
        /// returns an empty list, because its target kind is a whole kingdom.
        /// </summary>
        public static List<Settlement> GetTargetCandidates(
            Kingdom kingdom, KingdomState state, MobilizationLevel level, int maxCount = 12)
        {
            var result = new List<Settlement>();
            if (kingdom == null || !IsOffensive(level))
                return result;

            if (level == MobilizationLevel.GreatExpedition)
                return result;

            var enemyKingdoms = PreferredEnemyKingdoms(kingdom, state);
            if (enemyKingdoms.Count == 0)
            {
                enemyKingdoms = Kingdom.All
                    .Where(k => k != kingdom && kingdom.IsAtWarWith(k))
                    .ToList();
            }
            if (enemyKingdoms.Count == 0)
            {
                // 无交战国时，退回到全部其他政体。
                enemyKingdoms = Kingdom.All.Where(k => k != kingdom).ToList();
            }

            if (enemyKingdoms.Count == 0)
                return result;

            var culture = StrategicCultureFactory.Get(kingdom);
            // Adjacency narrows the kingdom list only when at least one candidate is adjacent;
            // otherwise the unfiltered list is kept.
            if (culture.MustTargetAdjacent)
            {
                var adjacent = enemyKingdoms.Where(e => StrategicCultureFactory.IsAdjacent(kingdom, e)).ToList();
                if (adjacent.Count > 0)
                    enemyKingdoms = adjacent;
            }

            var enemySet = new HashSet<Kingdom>(enemyKingdoms);
            foreach (var settlement in Settlement.All)
            {
                if (settlement?.MapFaction == null)
                    continue;
                var owner = settlement.MapFaction as Kingdom;
                if (owner == null || !enemySet.Contains(owner))
                    continue;
                if (!IsSettlementMatchingKind(settlement, level))
                    continue;
                result.Add(settlement);
            }

            if (result.Count == 0)
                return result;

            // Sorts settlements of the preferred type first, then by distance from the kingdom
            // center, and cuts the list to maxCount.
            Vec2 origin = GetKingdomCenter(kingdom);
            return result
                .OrderBy(s => StrategicCultureFactory.IsPreferredType(kingdom, s) ? 0 : 1)
                .ThenBy(s => s.GetPosition2D.Distance(origin))
                .Take(maxCount)
                .ToList();
        }

        /// <summary>
        /// Uses the same fallback chain and adjacency rule as GetTargetCandidates, sorted by fief
        /// count ascending. OrderBy is stable, so kingdoms with equal counts keep their earlier
        /// order.
        /// </summary>
        public static List<Kingdom> GetTargetKingdomCandidates(Kingdom kingdom, KingdomState state)
        {
            var result = new List<Kingdom>();
            if (kingdom == null)
                return result;

            var preferred = PreferredEnemyKingdoms(kingdom, state);
            if (preferred.Count == 0)
            {
                preferred = Kingdom.All.Where(k => k != kingdom && kingdom.IsAtWarWith(k)).ToList();
            }
            if (preferred.Count == 0)
            {
                preferred = Kingdom.All.Where(k => k != kingdom).ToList();
            }

            var culture = StrategicCultureFactory.Get(kingdom);
            if (culture.MustTargetAdjacent)
            {
                var adjacent = preferred.Where(k => StrategicCultureFactory.IsAdjacent(kingdom, k)).ToList();
                if (adjacent.Count > 0)
                    preferred = adjacent;
            }

            return preferred
                .OrderBy(k => k.Fiefs != null ? k.Fiefs.Count : 0)
                .ToList();
        }

        /// <summary>
        /// Harass targets villages, Raid targets castles and both expedition levels target towns;
        /// any other level matches nothing.
        /// </summary>
        public static bool IsSettlementMatchingKind(Settlement settlement, MobilizationLevel level)
        {
            if (settlement == null)
                return false;

            switch (level)
            {
                case MobilizationLevel.Harass:
                    return settlement.IsVillage;
                case MobilizationLevel.Raid:
                    return settlement.IsCastle;
                case MobilizationLevel.Expedition:
                    return settlement.IsTown;
                case MobilizationLevel.GreatExpedition:
                    return settlement.IsTown;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns the mean position of the kingdom's fief settlements. With none, it falls back to
        /// the main hero's party, then the hero's current settlement, then the zero vector, so it
        /// uses the player's position even for an AI kingdom.
        /// </summary>
        private static Vec2 GetKingdomCenter(Kingdom kingdom)
        {
            Vec2 center = new Vec2();
            int count = 0;
            if (kingdom?.Fiefs != null)
            {
                foreach (var fief in kingdom.Fiefs)
                {
                    var settlement = fief?.Settlement;
                    if (settlement == null)
                        continue;
                    center += settlement.GetPosition2D;
                    count++;
                }
            }

            if (count > 0)
                return center / count;

            var hero = Hero.MainHero;
            if (hero?.PartyBelongedTo != null)
                return hero.PartyBelongedTo.GetPosition2D;
            if (hero?.CurrentSettlement != null)
                return hero.CurrentSettlement.GetPosition2D;

            return new Vec2();
        }

        /// <summary>
        /// Applies Adjudicate's alignment scoring without support, availability or a threshold. The
        /// state must not be null, because its indices are read before any check.
        /// </summary>
        public static MobilizationLevel GetNationalTendency(KingdomState state)
        {
            var normalized = IndexWeights.Normalize(state.IdIndex, state.EgoIndex, state.SuperEgoIndex)
                                          .Spread(DecisionSpreadFactor);
            bool defensive = IsDefensiveMood(FindKingdom(state?.KingdomId), state);
            var candidates = DraftNationalProfiles.Keys.Where(l => !defensive || !IsOffensive(l));
            return DecisionModule.PickBest(normalized, candidates, k => DraftNationalProfiles[k],
                MobilizationLevel.Build, out _);
        }

        /// <summary>
        /// A settlement is shown only when the resolution also has a target kingdom. Non-offensive
        /// levels, or a missing target kingdom, use the plain text with just the level name and
        /// score.
        /// </summary>
        public static string Describe(StrategicResolution resolution)
        {
            if (resolution == null) return Localizer.Get("resolution_none");
            string name = NameOf(resolution.Level);
            if (IsOffensive(resolution.Level) && resolution.TargetKingdom != null)
            {
                var kind = TargetKindOf(resolution.Level);
                if (resolution.TargetSettlement != null)
                    return Localizer.Get("resolution_desc_with_target",
                        name, kind, resolution.TargetSettlement.Name, resolution.TargetKingdom.Name, resolution.PassedScore);
                return Localizer.Get("resolution_desc_kingdom",
                    name, kind, resolution.TargetKingdom.Name, resolution.PassedScore);
            }
            return Localizer.Get("resolution_desc_plain", name, resolution.PassedScore);
        }

        /// <summary>
        /// Returns locale-independent identifiers; TargetKindOf returns the display text for the
        /// same levels.
        /// </summary>
        public static string TargetKindIdOf(MobilizationLevel level)
        {
            switch (level)
            {
                case MobilizationLevel.Harass: return "village";
                case MobilizationLevel.Raid: return "castle";
                case MobilizationLevel.Expedition: return "city";
                case MobilizationLevel.GreatExpedition: return "kingdom";
                default: return "";
            }
        }

        public static string TargetKindOf(MobilizationLevel level)
        {
            switch (level)
            {
                case MobilizationLevel.Harass: return Localizer.Get("target_kind_village");
                case MobilizationLevel.Raid: return Localizer.Get("target_kind_castle");
                case MobilizationLevel.Expedition: return Localizer.Get("target_kind_city");
                case MobilizationLevel.GreatExpedition: return Localizer.Get("target_kind_kingdom");
                default: return "";
            }
        }

        /// <summary>
        /// Shows the level name, followed by the target kingdom in parentheses when there is one.
        /// </summary>
        public static string Describe(RoundtableProposal proposal)
        {
            if (proposal == null) return Localizer.Get("resolution_proposal_none");
            string name = proposal.TargetKingdom != null ? proposal.TargetKingdom.Name.ToString() : "";
            return string.IsNullOrEmpty(name)
                ? NameOf(proposal.Level)
                : $"{NameOf(proposal.Level)}({name})";
        }

        /// <summary>
        /// Bias falls from 400 for Build to -100 for Expedition. GreatExpedition and any unlisted
        /// level get the default 0.
        /// </summary>
        public static float PeaceBias(MobilizationLevel level)
        {
            switch (level)
            {
                case MobilizationLevel.Build: return 400f;
                case MobilizationLevel.Defend: return 300f;
                case MobilizationLevel.Harass: return 200f;
                case MobilizationLevel.Raid: return 50f;
                case MobilizationLevel.Expedition: return -100f;
                default: return 0f;
            }
        }

        public static string WarDesireText(MobilizationLevel level)
        {
            switch (level)
            {
                case MobilizationLevel.Build: return Localizer.Get("level_desire_build");
                case MobilizationLevel.Defend: return Localizer.Get("level_desire_defend");
                case MobilizationLevel.Harass: return Localizer.Get("level_desire_harass");
                case MobilizationLevel.Raid: return Localizer.Get("level_desire_raid");
                case MobilizationLevel.Expedition: return Localizer.Get("level_desire_expedition");
                case MobilizationLevel.GreatExpedition: return Localizer.Get("level_desire_great_expedition");
                default: return "";
            }
        }

        /// <summary>
        /// Unlisted levels show their enum name rather than an empty string.
        /// </summary>
        public static string NameOf(MobilizationLevel level)
        {
            switch (level)
            {
                case MobilizationLevel.Build: return Localizer.Get("level_build");
                case MobilizationLevel.Defend: return Localizer.Get("level_defend");
                case MobilizationLevel.Harass: return Localizer.Get("level_harass");
                case MobilizationLevel.Raid: return Localizer.Get("level_raid");
                case MobilizationLevel.Expedition: return Localizer.Get("level_expedition");
                case MobilizationLevel.GreatExpedition: return Localizer.Get("level_great_expedition");
                default: return level.ToString();
            }
        }

        /// <summary>
        /// Gives the Id/Ego/SuperEgo mix for each level, in the same argument order Adjudicate uses
        /// when passing the kingdom's indices to Normalize. Build, Defend and Raid lean on Ego,
        /// Harass on Id, and the two expedition levels on SuperEgo.
        /// </summary>
        private static readonly Dictionary<MobilizationLevel, IndexWeights> DraftNationalProfiles = new Dictionary<MobilizationLevel, IndexWeights>
        {
            { MobilizationLevel.Build, IndexWeights.Normalize(0.15f, 0.55f, 0.3f) },
            { MobilizationLevel.Defend, IndexWeights.Normalize(0.25f, 0.5f, 0.25f) },
            { MobilizationLevel.Harass, IndexWeights.Normalize(0.55f, 0.3f, 0.15f) },
            { MobilizationLevel.Raid, IndexWeights.Normalize(0.3f, 0.55f, 0.15f) },
            { MobilizationLevel.Expedition, IndexWeights.Normalize(0.25f, 0.25f, 0.5f) },
            { MobilizationLevel.GreatExpedition, IndexWeights.Normalize(0.15f, 0.2f, 0.65f) }
        };

        /// <summary>
        /// Holds the five-weight counterparts used instead of the national profiles when trait
        /// profiles are enabled. Both tables must contain every level, because the lookups use the
        /// indexer directly.
        /// </summary>
        private static readonly Dictionary<MobilizationLevel, TraitProfile> DraftTraitProfiles = new Dictionary<MobilizationLevel, TraitProfile>
        {
            { MobilizationLevel.Build, TraitProfile.Normalize(0.15f, 0.55f, 0.1f, 0.1f, 0.1f) },
            { MobilizationLevel.Defend, TraitProfile.Normalize(0.25f, 0.5f, 0.1f, 0.1f, 0.05f) },
            { MobilizationLevel.Harass, TraitProfile.Normalize(0.55f, 0.3f, 0.05f, 0.05f, 0.05f) },
            { MobilizationLevel.Raid, TraitProfile.Normalize(0.3f, 0.55f, 0.05f, 0.05f, 0.05f) },
            { MobilizationLevel.Expedition, TraitProfile.Normalize(0.25f, 0.25f, 0.25f, 0.15f, 0.1f) },
            { MobilizationLevel.GreatExpedition, TraitProfile.Normalize(0.15f, 0.2f, 0.3f, 0.2f, 0.15f) }
        };
    }
}
