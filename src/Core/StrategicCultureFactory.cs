/*
 * Maps each kingdom to a fixed strategic profile and turns that profile into numeric weights and
 * yes/no tests for diplomacy and targeting. Get looks up the kingdom's StringId in a private table
 * of eight preset profiles and falls back to a freshly built default profile, and every other
 * method starts from that lookup. PeaceWeight and WarAppetiteWeight add a government delta from
 * RoundtableEngine to the profile's base values. IsPreferredType and PreferredTargetBoost match a
 * settlement's kind against the profile's preferred target. IsAdjacent and MinFiefsPeacePenalty
 * read the kingdoms' fiefs directly. The only state is the readonly lookup table, which no method
 * here modifies, so calls can come in any order.
 */
using System.Collections.Generic;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;

// 文化战略倾向模块 —— 让各王国的"宣战 / 结盟"在算分与候选范围上
// 表现出不同风格，而不是各国都按同一个贪婪逻辑开战。
namespace CalradiaRoundtable.Core
{
    /// <summary>
    /// 文化战略档案（每个王国一份）。
    /// 这里集中保存了"各文化在战略上会做什么 / 不会做什么"的全部参数。
    /// 其它模块（模型、计算、AI 增派等等）只要查这里即可。
    /// </summary>
    public static class StrategicCultureFactory
    {
        /// <summary>
        /// Multiplier that PreferredTargetBoost returns for a settlement of the profile's preferred
        /// type; any other settlement gets 1.0, so a matching target weighs 25% more.
        /// </summary>
        public const float PreferredTypeBoost = 1.25f;
        /// <summary>
        /// Largest distance, in map position units, between the nearest pair of settlements for
        /// IsAdjacent to treat two kingdoms as bordering; the test is inclusive, so a distance of
        /// exactly 120 still counts.
        /// </summary>
        public const float AdjacencyDistance = 120f;

        /// <summary>
        /// 工厂入口：按 kingdom.StringId 查表，
        /// 没命中（自定义模组王国等）时返回中性档案。
        /// </summary>
        public static StrategicCulture Get(Kingdom kingdom)
        {
            // A null kingdom yields a null id, so it falls through to the default profile instead
            // of throwing.
            var id = kingdom?.StringId;
            // Lookup is by exact, case-sensitive StringId against the eight preset keys; an
            // unlisted or empty id gets Neutral.
            if (!string.IsNullOrEmpty(id) && Table.TryGetValue(id, out var sc))
                return sc;
            return Neutral;
        }

        /// <summary>
        /// Builds a new default-constructed profile on every read, so whatever a caller does with
        /// one returned neutral profile does not carry over to the next call.
        /// </summary>
        public static StrategicCulture Neutral => new StrategicCulture();

        // ——————————————————————————————————————————————————————————————
        // 引擎风格钩子
        // ——————————————————————————————————————————————————————————————

        public static float PeaceWeight(Kingdom kingdom, int warDurationDays)
        {
            var sc = Get(kingdom);
            // Start from the profile's base peace modifier, e.g. -100 for khuzait or +300 for
            // aserai; higher totals mean a stronger willingness to make peace.
            float w = sc.PeaceScoreModifier;
            // 政体对停战分的修正。
            w += RoundtableEngine.GetGovernment(kingdom).PeaceScoreDelta;
            // 连续激战：交战期越长，停战意愿越强。
            if (sc.MaxWarDurationDays > 0 && warDurationDays > sc.PeakFightingDays)
            {
                // The bonus applies only when the profile sets a positive MaxWarDurationDays and
                // the war has run past PeakFightingDays; profiles with both at 0 (battania, the
                // southern and western empires, vlandia, aserai) never receive it.
                int over = warDurationDays - sc.PeakFightingDays;
                // Example for khuzait (peak 60): a 75-day war gives over = 15 and adds 30, so the
                // -100 base becomes -70 before the government delta; MaxWarDurationDays itself is
                // only tested for being positive here.
                w += over * 2;   // 超出峰值后每天抬一点停战分
            }
            return w;
        }

        public static float WarAppetiteWeight(Kingdom kingdom)
        {
            var sc = Get(kingdom);
            // Appetite is the profile multiplier plus the government's WarAppetiteDelta.
            float w = sc.WarAppetiteMultiplier + RoundtableEngine.GetGovernment(kingdom).WarAppetiteDelta;
            // Negative sums are floored at 0, so the result is never negative.
            if (w < 0f) w = 0f;   // 政体可把意愿压到 ~0，AI 便几乎不发起战争
            // First-strike profiles get 15% more; in the preset table only khuzait sets
            // IsFirstStrike, so with a zero government delta khuzait scores 1.0 × 1.15 = 1.15
            // while western_empire stays at 1.2.
            return w * (sc.IsFirstStrike ? 1.15f : 1.0f);
        }

        public static bool IsPreferredType(Kingdom kingdom, Settlement settlement)
        {
            // A null settlement never matches, which also makes PreferredTargetBoost return 1.0
            // for it.
            if (settlement == null) return false;

            string pt = Get(kingdom).PreferredTargetType;
            // The preferred type is compared as an exact string; null, an unknown value or a
            // different capitalisation falls to default and matches nothing.
            switch (pt)
            {
                case "Town":   return settlement.IsTown;
                case "Castle": return settlement.IsCastle;
                case "Village": return settlement.IsVillage;
                default:       return false;
            }
        }

        /// <summary>
        /// 候选优先加权：如果某个 AI 候选目标符合本国的偏好类型
        /// （例如"城镇"），则返回大于 1 的权重激励值。
        /// </summary>
        public static float PreferredTargetBoost(Kingdom kingdom, Settlement settlement)
        {
            // Neutral factor 1.0 when the settlement does not match, so callers can multiply by
            // the result unconditionally.
            if (!IsPreferredType(kingdom, settlement)) return 1.0f;
            return PreferredTypeBoost;
        }

        /// <summary>
        /// 边境接触判定：两个王国在地图上是否"相邻"。
        /// 取双方所有封地之间的最近距离，不高于阈值即视为接壤。
        /// </summary>
        public static bool IsAdjacent(Kingdom a, Kingdom b)
        {
            // Null kingdoms and a kingdom compared with itself are never adjacent.
            if (a == null || b == null || a == b) return false;
            if (a.Fiefs == null || b.Fiefs == null) return false;
            // Stays float.MaxValue if either side has no usable settlement, which then fails the
            // threshold test and reports not adjacent.
            float minDist = float.MaxValue;
            // Checks every pair of fiefs, so cost grows with the product of both kingdoms' fief
            // counts; the result is the same whichever kingdom is passed first.
            foreach (var fa in a.Fiefs)
            {
                var sa = fa?.Settlement;
                // Fiefs without a settlement are skipped rather than ending the scan.
                if (sa == null) continue;
                foreach (var fb in b.Fiefs)
                {
                    var sb = fb?.Settlement;
                    if (sb == null) continue;
                    float d = sa.GetPosition2D.Distance(sb.GetPosition2D);
                    if (d < minDist) minDist = d;
                }
            }
            // Example: if the closest pair of settlements is 100 apart the kingdoms border; at 130
            // they do not.
            return minDist <= AdjacencyDistance;
        }

        /// <summary>
        /// 封地数下限惩罚（StrategicCulture.MinFiefsToPeace）。
        /// 统计文化与本国不同的封地数，低于门限时返回 -200，否则为 0。
        /// </summary>
        public static float MinFiefsPeacePenalty(Kingdom kingdom, Kingdom enemy)
        {
            // A null kingdom or a null fief list means no penalty.
            if (kingdom?.Fiefs == null) return 0f;
            var sc = Get(kingdom);
            // A threshold of zero or below turns the check off.
            if (sc.MinFiefsToPeace <= 0) return 0f;
            int occupied = 0;
            foreach (var f in kingdom.Fiefs)
            {
                var s = f?.Settlement;
                // Counts fiefs whose settlement culture differs from the kingdom's own, i.e. held
                // foreign fiefs; if either culture is null the fief is not counted.
                if (s?.Culture != null && kingdom.Culture != null && s.Culture != kingdom.Culture)
                    occupied++;
            }
            // Example: with MinFiefsToPeace = 2 and only one foreign fief the result is -200; with
            // two or more it is 0.
            if (occupied < sc.MinFiefsToPeace) return -200f;
            return 0f;
        }

        // ——————————————————————————————————————————————————————————————
        // 八王国档案
        //  khuzait · battania · southern_empire · northern_empire · western_empire · vlandia · sturgia · aserai
        // ——————————————————————————————————————————————————————————————
        private static readonly Dictionary<string, StrategicCulture> Table
            = new Dictionary<string, StrategicCulture>
        {
            // 库赛特 "khuzait" —— 先发制人、偏好袭击村庄
            ["khuzait"] = new StrategicCulture
            {
                KingdomId           = "khuzait",
                DisplayName         = "库赛特",
                CanDeclareWar       = true,
                CanRaidVillages     = true,
                PreferredTargetType = "Village",
                WarAppetiteMultiplier = 1.0f,
                ArmySizeMultiplier    = 1.0f,
                PeaceScoreModifier    = -100,
                MaxWarDurationDays    = 90,
                PeakFightingDays      = 60,
                IsFirstStrike         = true
            },

            // 巴旦尼亚 "battania" —— 不主动宣战，偏好袭击接壤王国的城堡
            ["battania"] = new StrategicCulture
            {
                KingdomId           = "battania",
                DisplayName         = "巴旦尼亚",
                CanDeclareWar       = false,     // 永远不主动冲突
                CanRaidVillages     = false,
                PreferredTargetType = "Castle",
                MustTargetAdjacent  = true,      // 优先袭击接壤王国的城堡
                WarAppetiteMultiplier = 0.5f,
                ArmySizeMultiplier    = 1.3f,
                PeaceScoreModifier    = +200,    // 强烈倡导休战
                MaxWarDurationDays    = 0,       // 不主动参战，不适用上限
                PeakFightingDays      = 0,
                // 战时民心流失 ≈ 普通国家的 4/5
                DisloyaltyAccumulationRate = 0.8f
            },

            // 南帝国 "southern_empire" —— 去其城，不掠村
            ["southern_empire"] = new StrategicCulture
            {
                KingdomId           = "southern_empire",
                DisplayName         = "南帝国",
                CanDeclareWar       = true,
                CanRaidVillages     = false,
                PreferredTargetType = "Town",
                WarAppetiteMultiplier = 1.0f,
                ArmySizeMultiplier    = 1.0f,
                PeaceScoreModifier    = -200,
                MaxWarDurationDays    = 0,
                PeakFightingDays      = 0
            },

            // 北帝国 "northern_empire" —— 偏好城堡，不掠村
            ["northern_empire"] = new StrategicCulture
            {
                KingdomId           = "northern_empire",
                DisplayName         = "北帝国",
                CanDeclareWar       = true,
                CanRaidVillages     = false,
                PreferredTargetType = "Castle",
                WarAppetiteMultiplier = 1.0f,
                ArmySizeMultiplier    = 1.0f,
                PeaceScoreModifier    = +100,
                MaxWarDurationDays    = 120,
                PeakFightingDays      = 60,
            },

            // 西帝国 "western_empire" —— 贪婪、偏好城镇、不掠村
            ["western_empire"] = new StrategicCulture
            {
                KingdomId           = "western_empire",
                DisplayName         = "西帝国",
                CanDeclareWar       = true,
                CanRaidVillages     = false,
                PreferredTargetType = "Town",
                WarAppetiteMultiplier = 1.2f,
                ArmySizeMultiplier    = 1.5f,
                PeaceScoreModifier    = -500,
                MaxWarDurationDays    = 0,
                PeakFightingDays      = 0
            },

            // 瓦兰迪亚 "vlandia" —— 偏好城堡、可掠村
            ["vlandia"] = new StrategicCulture
            {
                KingdomId           = "vlandia",
                DisplayName         = "瓦兰迪亚",
                CanDeclareWar       = true,
                CanRaidVillages     = true,
                PreferredTargetType = "Castle",
                MustTargetAdjacent  = true,      // 优先袭击相邻王国的城堡
                WarAppetiteMultiplier = 1.0f,
                ArmySizeMultiplier    = 1.0f,
                PeaceScoreModifier    = -50,
                MaxWarDurationDays    = 0,
                PeakFightingDays      = 0
            },

            // 斯特吉亚 "sturgia" —— 强夺城镇，好战
            ["sturgia"] = new StrategicCulture
            {
                KingdomId           = "sturgia",
                DisplayName         = "斯特吉亚",
                CanDeclareWar       = true,
                CanRaidVillages     = true,
                PreferredTargetType = "Town",
                WarAppetiteMultiplier = 1.1f,
                ArmySizeMultiplier    = 1.5f,
                PeaceScoreModifier    = -300,
                MaxWarDurationDays    = 180,
                PeakFightingDays      = 90,
            },

            // 阿塞莱 "aserai" —— 偏好村庄，倾向谈判
            ["aserai"] = new StrategicCulture
            {
                KingdomId           = "aserai",
                DisplayName         = "阿塞莱",
                CanDeclareWar       = true,
                CanRaidVillages     = false,
                PreferredTargetType = "Village",
                WarAppetiteMultiplier = 1.0f,
                ArmySizeMultiplier    = 1.0f,
                PeaceScoreModifier    = +300,    // 倾向谈判
                MaxWarDurationDays    = 0,
                PeakFightingDays      = 0
            }
        };
    }
}
