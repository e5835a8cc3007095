/*
 * Shared UI constants: two Favor cut-offs that split stances into three tiers, a summary proposal
 * count, and marker strings fetched through Localizer on every property read.
 */
using CalradiaRoundtable.Core;

namespace CalradiaRoundtable.UI
{
    public static class RoundtableUIConstants
    {
        // 态度门槛——GOOD/NEUTRAL/OPPOSE 三档统一用 Favor。
        // Favor ≥ 50 = GOOD；20 ≤ Favor < 50 = NEUTRAL；Favor < 20 = OPPOSE。
        public const float SupportThreshold = 50f;
        public const float NeutralStanceThreshold = 20f;
        public const int SummaryProposalCount = 3;

        // 「· 支持/反对：<主公> · <配方>」样式——支持：提案区与到场名方共用。
        public static string SupportPrefix => Localizer.Get("support_prefix");
        public static string OpposePrefix  => Localizer.Get("oppose_prefix");
        // 「· 游说计数」主公计划国策标记。
        public static string LobbiedMark => Localizer.Get("lobbied_mark");
    }
}
