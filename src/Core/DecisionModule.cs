/*
 * Picks the best option for a decision maker by scoring each candidate as the dot product of the
 * maker's vector with the candidate's. It has two parallel overloads, one for IndexWeights and one
 * for TraitProfile. The constants give neutral baselines and a ratio for moving trait scores onto
 * the shared scale.
 */
using System;
using System.Collections.Generic;
using CalradiaRoundtable.Models;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.GameComponents;
using TaleWorlds.CampaignSystem.Settlements;

namespace CalradiaRoundtable.Core
{
    /// <summary>
    /// 决策模块：以决策者与候选项向量的点积（Dot）为效用，从候选项中选出效用最高者。
    /// </summary>
    public static class DecisionModule
    {
        /// <summary>中性基准值（1/3）。</summary>
        public const float NeutralBase = 0.33333334f;

        /// <summary>特质向量 Dot 效用的中性基准值。</summary>
        public const float TraitNeutralBase = 0.2f;

        /// <summary>特质标度到共享标度的换算比（NeutralBase / TraitNeutralBase）。</summary>
        public const float TraitToSharedScale = 1.6666667f;

        /// <summary>决策者对候选项的效用 = 两向量的点积。</summary>
        public static float Score(IndexWeights maker, IndexWeights option)
            => maker.Dot(option);

        public static float Score(TraitProfile maker, TraitProfile option)
            => maker.Dot(option);

        /// <summary>返回效用最高的候选项；无候选项时返回 fallback，bestScore 为 -1。</summary>
        public static T PickBest<T>(IndexWeights maker, IEnumerable<T> candidates,
                                    Func<T, IndexWeights> profileOf, T fallback, out float bestScore)
        {
            T best = fallback;
            bestScore = -1f;
            // A null candidate sequence or selector, or an empty sequence, returns the fallback
            // with a score of -1.
            if (candidates == null || profileOf == null) return best;
            foreach (T c in candidates)
            {
                float s = Score(maker, profileOf(c));
                // The comparison is strict, so ties keep the earlier candidate; scores of 0.2, 0.4
                // and 0.4 pick the second one. If every score is at most -1, the fallback is kept.
                if (s > bestScore) { bestScore = s; best = c; }
            }
            return best;
        }

        public static T PickBest<T>(TraitProfile maker, IEnumerable<T> candidates,
                                    Func<T, TraitProfile> profileOf, T fallback, out float bestScore)
        {
            T best = fallback;
            bestScore = -1f;
            if (candidates == null || profileOf == null) return best;
            foreach (T c in candidates)
            {
                float s = Score(maker, profileOf(c));
                if (s > bestScore) { bestScore = s; best = c; }
            }
            return best;
        }
    }
}
