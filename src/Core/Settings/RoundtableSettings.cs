/*
 * Declares the mod's options for the MCM global settings panel. Each property with a setting
 * attribute becomes a toggle, slider or dropdown, grouped by SettingPropertyGroup and sorted by
 * Order within its group. Labels use {=key} localization strings with Chinese fallback text.
 * SettingsPersistence reads and writes these properties by name through reflection, so a
 * property's name is its key in crt_settings.txt, and renaming a property loses its stored value.
 * No option requires a restart.
 */
using System.Collections.Generic;
using MCM.Abstractions.Attributes;
using MCM.Abstractions.Attributes.v2;
using MCM.Abstractions.Base.Global;
using MCM.Common;
using TaleWorlds.Localization;

namespace CalradiaRoundtable.Core.Settings
{
    /// <summary>
    /// Mod 设置；自定义 Id 使设置文件有稳定落点。
    /// </summary>
    public class RoundtableSettings : AttributeGlobalSettings<RoundtableSettings>
    {
        /// <summary>
        /// Id, DisplayName, FolderName and SubFolder are get-only, so SettingsPersistence writes
        /// them to its file but skips them on load because they cannot be written.
        /// </summary>
        public override string Id => "RoundtableSettings_v1";
        public override string DisplayName
        {
            get
            {
                // Each time the title is read, this syncs the text overrides to whether English is
                // active before resolving the title, so the panel name follows the ModLanguage
                // choice.
                GameTextOverride.Sync(Localizer.IsEnglish);
                return new TextObject("{=crt_panel_title}卡拉迪亚圆桌会议").ToString();
            }
        }
        /// <summary>
        /// The folder name matches the CalradiaRoundtable directory that SettingsPersistence builds
        /// its file paths in.
        /// </summary>
        public override string FolderName => "CalradiaRoundtable";
        public override string SubFolder => "";

        /// <summary>
        /// Master switch, on by default. Per its hint, turning it off stops councils and daily
        /// state management.
        /// </summary>
        [SettingPropertyBool("{=crt_set_mod_enabled}启用模组", Order = 0,
            RequireRestart = false, HintText = "{=crt_hint_mod_enabled}关闭后 MOD 不再运行圆桌会议与每日状态管理。")]
        [SettingPropertyGroup("{=crt_grp_general}通用", GroupOrder = 0)]
        public bool ModEnabled { get; set; } = true;

        // 默认中文，可在面板里切到英文。设置写到我们自己的文件（SettingsPersistence）。
        public const string LanguageZh = "简体中文";
        /// <summary>
        /// These two strings are the only values SettingsPersistence accepts for ModLanguage. Any
        /// other stored text leaves the current selection unchanged.
        /// </summary>
        public const string LanguageEn = "English";
        /// <summary>
        /// Index 0 makes Chinese the default. The label is a literal bilingual string, not a
        /// {=key}, so it reads the same in both languages.
        /// </summary>
        [SettingPropertyDropdown("语言 / Language", Order = 1, RequireRestart = false,
            HintText = "{=crt_hint_mod_language}本 MOD 面板 / 界面 / 对话 / 播报的语言；改完立即生效，MCM 面板条目在下次打开时刷新。")]
        [SettingPropertyGroup("{=crt_grp_general}通用", GroupOrder = 0)]
        public Dropdown<string> ModLanguage { get; set; } = new Dropdown<string>(
            new List<string> { LanguageZh, LanguageEn }, 0);

        // ───── 战略落实开关与参数 ─────
        [SettingPropertyBool("{=crt_set_ai_targeting}AI 优先攻打决议目标", Order = 0,
            RequireRestart = false, HintText = "{=crt_hint_ai_targeting}开启后，持有进攻性决议的王国会让部队集中攻打决议指向的据点类型（村镇/城堡/城市/敌国），战略目的性更明确；关闭则恢复原生 AI 的平均进攻行为。")]
        [SettingPropertyGroup("{=crt_grp_strategy}战略落实", GroupOrder = 1)]
        public bool AiTargetingEnabled { get; set; } = true;

        /// <summary>
        /// Range is 1 to 20, default 10. The hint calls 1 close to native AI and 20 extreme focus
        /// on resolution targets.
        /// </summary>
        [SettingPropertyInteger("{=crt_set_target_boost}进攻专注度", 1, 20, "F0", Order = 1,
            RequireRestart = false, HintText = "{=crt_hint_target_boost}调高：部队更死磕决议指定的据点（进攻更果断、更快拿下目标），但过高可能忽视本土防御与后勤；调低：越接近原生 AI 的分散作战，攻防更均衡。1＝接近原生，20＝极度专注。")]
        [SettingPropertyGroup("{=crt_grp_strategy}战略落实", GroupOrder = 1)]
        public int ResolutionTargetBoost { get; set; } = 10;

        /// <summary>
        /// Per its hint, turning this off gives every kingdom neutral values, which allows
        /// comparison with behaviour before governments were added.
        /// </summary>
        [SettingPropertyBool("{=crt_set_enable_gov}启用国家政体", Order = 5, RequireRestart = false,
            HintText = "{=crt_hint_enable_gov}开启后，各国按其政体（专制 / 寡头 / 议院 / 联邦）议事与执行：提案者权重、支持度聚合、通过门槛、提案代价、不忠容忍、军队执行强度、三角指数权重都会不同；君主还可通过御前会议改革政体。关闭则一律取中立值（与加入政体系统前一致），便于对比差异。")]
        [SettingPropertyGroup("{=crt_grp_general}通用", GroupOrder = 0)]
        public bool EnableGovernment { get; set; } = true;

        /// <summary>
        /// Switches the council screens between custom-drawn UI and the native popups. It can serve
        /// as a fallback without reinstalling the mod.
        /// </summary>
        [SettingPropertyBool("{=crt_set_m2_ui}新版自绘界面", Order = 6, RequireRestart = false,
            HintText = "{=crt_hint_m2_ui}开启后，御前会议议事单等界面改用 MOD 自绘界面（单屏显示、不滚动）；关闭则回退原生弹窗（旧版观感）。若自绘界面出现异常，可用它一键对照，无需重装模组。")]
        [SettingPropertyGroup("{=crt_grp_general}通用", GroupOrder = 0)]
        public bool M2UiEnabled { get; set; } = true;

        /// <summary>
        /// Range is 1 to 5 years, default 1. This is the fallback interval for a standing council
        /// when no war has occurred. Per the hint, such a council sets direction only and does not
        /// declare war.
        /// </summary>
        [SettingPropertyInteger("{=crt_set_peace_interval}和平期议会间隔（年）", 1, 5, "F0", Order = 3,
            RequireRestart = false, HintText = "{=crt_hint_peace_interval}圆桌会议由战况驱动（宣战或被宣战后召开）。此值用于兜底：长期没有战事时，每隔这么多年仍召开一次常设会议，以免战略长期无法调整。常设会议只定决议方向，不会自动宣战——打不打始终由你或外交决定。")]
        [SettingPropertyGroup("{=crt_grp_general}通用", GroupOrder = 0)]
        public int PeaceCouncilIntervalYears { get; set; } = 1;

        /// <summary>
        /// This and ImpulseThreshold are the only members of the threshold group. Both use a 0 to
        /// 10 scale with a default of 5, the middle of the scale.
        /// </summary>
        [SettingPropertyInteger("{=crt_set_treason_threshold}叛国预警阈值", 0, 10, "F0", Order = 0,
            RequireRestart = false, HintText = "{=crt_hint_treason_threshold}家族不忠值达到此值触发叛国预警（0-10）。")]
        [SettingPropertyGroup("{=crt_grp_threshold}阈值", GroupOrder = 2)]
        public int TreasonThreshold { get; set; } = 5;

        /// <summary>
        /// Counterpart to TreasonThreshold for private-war impulse, with the same range and
        /// default.
        /// </summary>
        [SettingPropertyInteger("{=crt_set_impulse_threshold}私人行为冲动阈值", 0, 10, "F0", Order = 1,
            RequireRestart = false, HintText = "{=crt_hint_impulse_threshold}私人战争冲动值达到此值可能触发烧村/伏击/私盟（0-10）。")]
        [SettingPropertyGroup("{=crt_grp_threshold}阈值", GroupOrder = 2)]
        public int ImpulseThreshold { get; set; } = 5;

        /// <summary>
        /// The percentage options in this group use 100 as standard, 0 as off and 200 as double.
        /// For example, 50 halves the daily costs the hint lists.
        /// </summary>
        [SettingPropertyInteger("{=crt_set_mobilization_cost}动员代价强度", 0, 200, "F0", Order = 3,
            RequireRestart = false, HintText = "{=crt_hint_mobilization_cost}各档位的国耗强度百分比：**除建设外都收**（防御起即有，随档位递增），每日侵蚀城镇繁荣、忠诚与治安，并消耗各家族军费、加速封臣不满。100＝标准强度，0＝关闭代价。玩家与 AI 王国一视同仁。")]
        [SettingPropertyGroup("{=crt_grp_strategy}战略落实", GroupOrder = 1)]
        public int MobilizationCostScale { get; set; } = 100;

        /// <summary>
        /// Uses the same percentage scale as MobilizationCostScale, applied to the extra daily
        /// influence drain on clans.
        /// </summary>
        [SettingPropertyInteger("{=crt_set_influence_drain}影响力损耗强度", 0, 200, "F0", Order = 4,
            RequireRestart = false, HintText = "{=crt_hint_influence_drain}各档位额外消耗各家族影响力的强度百分比：**除建设外都收**（防御起即有，随档位递增），每日侵蚀家族影响力，让穷兵黩武也付出政治资本——影响力耗尽将难以招募领主、推动议会议题。100＝标准强度，0＝关闭影响力损耗。玩家与 AI 王国一视同仁。")]
        [SettingPropertyGroup("{=crt_grp_strategy}战略落实", GroupOrder = 1)]
        public int InfluenceDrainScale { get; set; } = 100;

        /// <summary>
        /// Scales the fixed per-tier proposal prices. At 50, a raid listed at 50 influence would
        /// cost 25 and a grand expedition listed at 150 would cost 75.
        /// </summary>
        [SettingPropertyInteger("{=crt_set_influence_cost}提案影响力强度", 0, 200, "F0", Order = 5,
            RequireRestart = false, HintText = "{=crt_hint_influence_cost}按档位固定的提案影响力代价的整体缩放：骚扰 30 / 袭击 50 / 远征 80 / 大远征 150（建设与防御为 0）。100＝标准，0＝完全免除提案影响力代价，200＝加倍。调低＝强行推进决议更便宜；调高＝更贵。")]
        [SettingPropertyGroup("{=crt_grp_strategy}战略落实", GroupOrder = 1)]
        public int InfluenceCostScale { get; set; } = 100;

        /// <summary>
        /// Setting 0 returns to fixed per-tier prices. Higher values widen the price gap between
        /// proposals that match national mood and those that go against it.
        /// </summary>
        [SettingPropertyInteger("{=crt_set_divergence_cost}逆势提案代价", 0, 200, "F0", Order = 7,
            RequireRestart = false, HintText = "{=crt_hint_divergence_cost}让提案代价随「国情契合度」浮动：顺着国情（如厌战时提建设）更便宜，逆着国情（如厌战时提大远征）更贵；国家精神越低，这个价差越极端。0＝关闭（回到按档位固定价），100＝标准，200＝加倍。")]
        [SettingPropertyGroup("{=crt_grp_strategy}战略落实", GroupOrder = 1)]
        public int DivergenceCostScale { get; set; } = 100;

        /// <summary>
        /// Per the hint, 0 to 50 gives no amplification, 100 doubles and 200 quadruples. It affects
        /// AI choices only, not pricing.
        /// </summary>
        [SettingPropertyInteger("{=crt_set_ai_spread}AI 决策极端度", 0, 200, "F0", Order = 8,
            RequireRestart = false, HintText = "{=crt_hint_ai_spread}把 AI 的性格偏好与国情倾向拉开多少倍：0~50＝不放大（很中庸，几乎只提建设），100＝×2（默认），200＝×4（各国敢提远征/大远征，战略性格分明）。仅影响 AI 的决策与提案，不影响提案代价的定价。")]
        [SettingPropertyGroup("{=crt_grp_strategy}战略落实", GroupOrder = 1)]
        public int AiDecisionSpread { get; set; } = 100;

        /// <summary>
        /// This has the widest range here, 0 to 400, default 200. The hint says it acts both on
        /// clan support leanings and on the weight of national mood in final scoring.
        /// </summary>
        [SettingPropertyInteger("{=crt_set_national_fit}国情参与定档", 0, 400, "F0", Order = 9,
            RequireRestart = false, HintText = "{=crt_hint_national_fit}国情（本我/自我/超我）能在多大程度上左右「定哪一档」。同时作用于两条通道：①改变各家族的支持倾向 ②放大国情在最终裁定打分中的权重。0＝关闭（决议实由势力最大那家的性格独断，远征/大远征几乎不会出现）；200＝默认（远征与大远征都有机会）；300~400＝国情近乎独断（会偏向最极端的那一档）。调高＝AI 更听国情。")]
        [SettingPropertyGroup("{=crt_grp_strategy}战略落实", GroupOrder = 1)]
        public int NationalFitInfluence { get; set; } = 200;

        /// <summary>
        /// Per the hint, expeditions may pay half and grand expeditions all of their influence cost
        /// in denars. With GoldPerInfluence at 1000, a fully substituted 150-influence grand
        /// expedition would cost 150000 denars.
        /// </summary>
        [SettingPropertyBool("{=crt_set_gold_substitute}允许用钱替代影响力", Order = 6,
            RequireRestart = false, HintText = "{=crt_hint_gold_substitute}开启后，远征可将 50%、大远征可将 100% 的影响力代价改用第纳尔支付；骚扰与袭击不可替代。关闭则一律只收影响力。")]
        [SettingPropertyGroup("{=crt_grp_strategy}战略落实", GroupOrder = 1)]
        public bool GoldSubstituteEnabled { get; set; } = true;

        /// <summary>
        /// Sets how many denars replace one influence point, from 100 to 10000. Per
        /// LobbyInfluencePerVote's hint, it also prices lobby votes.
        /// </summary>
        [SettingPropertyInteger("{=crt_set_gold_per_influence}影响力兑金比率", 100, 10000, "F0", Order = 10,
            RequireRestart = false, HintText = "{=crt_hint_gold_per_influence}用第纳尔替代 1 点影响力所需的金额。默认 1000（即 1000 第纳尔 = 1 影响力）。调低＝用钱替代更划算（钱多影响力少的家族更容易强推决议）；调高＝替代更贵。")]
        [SettingPropertyGroup("{=crt_grp_strategy}战略落实", GroupOrder = 1)]
        public int GoldPerInfluence { get; set; } = 1000;

        /// <summary>
        /// Scales only the daily accumulation of the four fatigue metrics. Per the hint, natural
        /// decay is unaffected, and 0 keeps national fatigue at zero.
        /// </summary>
        [SettingPropertyInteger("{=crt_set_national_fatigue}国民度累积速度", 0, 200, "F0", Order = 11,
            RequireRestart = false, HintText = "{=crt_hint_national_fatigue}国民度（战略疲劳）四项指标的每日累积速度整体缩放：战争疲劳、外交敌意、财政透支、民众厌战。100＝变更案 §四的标准速度；0＝关闭疲劳累积（国民度恒为 0，战争毫无长期代价）；200＝加倍（战争更快拖垮国家）。该缩放只作用于累积速率，自然衰减不受其影响。")]
        [SettingPropertyGroup("{=crt_grp_strategy}战略落实", GroupOrder = 1)]
        public int NationalFatigueScale { get; set; } = 100;

        /// <summary>
        /// A vote's influence can be paid entirely in denars. For example, 40 influence at 500
        /// denars each also costs 20000 denars.
        /// </summary>
        [SettingPropertyInteger("{=crt_set_lobby_influence}游说单票影响力", 0, 100, "F0", Order = 12,
            RequireRestart = false, HintText = "{=crt_hint_lobby_influence}游说拉票时每拉一票消耗多少家族影响力（默认 20）。该影响力 100% 可用第纳尔替代，单价＝「影响力兑金比率」（默认 1000），故单票默认 20000 第纳尔。调高＝游说更贵、更克制；调 0＝游说免费（仅作调试）。")]
        [SettingPropertyGroup("{=crt_grp_strategy}战略落实", GroupOrder = 1)]
        public int LobbyInfluencePerVote { get; set; } = 20;

        /// <summary>
        /// Per the hint, at standard strength cost grows by about one multiple per 400 influence,
        /// capped at six times. A clan with 800 influence would therefore pay roughly triple.
        /// </summary>
        [SettingPropertyInteger("{=crt_set_clan_weight_cost}家族体量影响", 0, 200, "F0", Order = 13,
            RequireRestart = false, HintText = "{=crt_hint_clan_weight_cost}提案代价随家族体量放大的强度：影响力越高、封地越多的家族，推动一次决议要付出越多。0＝不放大（回到按档位固定值）；100＝标准强度（约每 400 点影响力 +1 倍，封顶 6 倍）；200＝加倍。调高＝大族更不敢穷兵黩武，但你的家族体量大时同样更贵。")]
        [SettingPropertyGroup("{=crt_grp_strategy}战略落实", GroupOrder = 1)]
        public int ClanWeightCostScale { get; set; } = 100;

        /// <summary>
        /// When on, the council cutscene plays before the resolution screen for the player's
        /// council. When off, the game goes straight to the screen.
        /// </summary>
        [SettingPropertyBool("{=crt_set_council_cutscene}圆桌会议过场演出", Order = 2, RequireRestart = false,
            HintText = "{=crt_hint_council_cutscene}触发玩家圆桌会议时播放“建国议事”即时演算过场（贵族围桌议事）；关闭则不再播放，直接进入决议界面。")]
        [SettingPropertyGroup("{=crt_grp_strategy}战略落实", GroupOrder = 1)]
        public bool CouncilCutsceneEnabled { get; set; } = true;

        /// <summary>
        /// Has no initializer, so it is off by default. When on, index details and events are
        /// written to council_debug.log.
        /// </summary>
        [SettingPropertyBool("{=crt_set_verbose_log}详细日志", Order = 2, RequireRestart = false,
            HintText = "{=crt_hint_verbose_log}将三角指数明细与事件写入 council_debug.log。默认关闭，需要排查问题时再手动打开。")]
        [SettingPropertyGroup("{=crt_grp_general}通用", GroupOrder = 0)]
        public bool VerboseLogging { get; set; }

        /// <summary>
        /// The experimental switches from here on have no initializer, so they default to false and
        /// keep existing behaviour.
        /// </summary>
        [SettingPropertyBool("{=crt_set_decision_module}决策模块（实验）", Order = 14, RequireRestart = false,
            HintText = "{=crt_hint_decision_module}开启后，协防批准与「荣誉型」判定改走统一的决策模块：AI 会按家族性格区别对待（重道义者更愿驰援、精算计者更会算账），不再所有王国共用同一条写死的线。关闭＝保持既有行为（默认关闭，便于对照）。")]
        [SettingPropertyGroup("{=crt_grp_strategy}战略落实", GroupOrder = 1)]
        public bool DecisionModuleEnabled { get; set; }

        /// <summary>
        /// Per the hint, when this and DecisionModuleEnabled are both on, lord decisions follow
        /// only the five-trait path.
        /// </summary>
        [SettingPropertyBool("{=crt_set_trait_profile}五特质性格画像（实验）", Order = 18, RequireRestart = false,
            HintText = "{=crt_hint_trait_profile}开启后，领主决策改用「勇武／算计／荣誉／仁慈／慷慨」五项特质直算，不再把它们压成三维：不同性格的家族从此在提案、支持度、荣誉、参拍与协防判定上真正分开（此前仁慈／荣誉／慷慨会被平均掉，性格迥异的家族行为雷同）。本开关开启时，「决策模块（实验）」对领主决策线不再额外生效（两者同开＝仍只走五维）；国情相关计算在本开关的两种状态下都不变。关闭＝保持既有行为（默认关闭，便于对照）。")]
        [SettingPropertyGroup("{=crt_grp_strategy}战略落实", GroupOrder = 1)]
        public bool TraitProfileEnabled { get; set; }

        /// <summary>
        /// Gates the reworked fief-auction flow. FiefBidWealthPercent and FiefBidMinGold apply only
        /// while this is on.
        /// </summary>
        [SettingPropertyBool("{=crt_set_fief_auction_v2}分封角逐重构（实验）", Order = 15, RequireRestart = false,
            HintText = "{=crt_hint_fief_auction_v2}开启后，分封拍卖改走「桌上密封出价 + 桌下双向收买/私盟让位 + 君主决断」的新流程：各家按家族资金的 10% 各写各的报价（不再互相覆盖），中标款进君主口袋（不再蒸发），盟约与派系在桌下真的能换来让位。关闭＝保持既有行为（默认关闭，便于对照）。")]
        [SettingPropertyGroup("{=crt_grp_strategy}战略落实", GroupOrder = 1)]
        public bool FiefAuctionV2Enabled { get; set; }

        /// <summary>
        /// A sealed bid is clan gold multiplied by this percent. For example, 200000 gold at the
        /// default 10 gives a bid of 20000.
        /// </summary>
        [SettingPropertyInteger("{=crt_set_fief_bid_wealth}密封出价占家族资金（%）", 1, 50, "F0", Order = 16,
            RequireRestart = false, HintText = "{=crt_hint_fief_bid_wealth}仅「分封角逐重构」开启时生效。密封出价＝家族资金 × 该比例（默认 10，即一成家底），各家各写各的、互不覆盖。调高＝出价更贵、城池更易流向富家。")]
        [SettingPropertyGroup("{=crt_grp_strategy}战略落实", GroupOrder = 1)]
        public int FiefBidWealthPercent { get; set; } = 10;

        /// <summary>
        /// This is an absolute denar floor, and 0 means no floor. Per the hint, a clan with 150000
        /// gold bids 15000; under a 20000 floor it either abstains or borrows the 5000 gap.
        /// </summary>
        [SettingPropertyInteger("{=crt_set_fief_bid_min}参拍资格线（第纳尔）", 0, 1000000, "F0", Order = 17,
            RequireRestart = false, HintText = "{=crt_hint_fief_bid_min}仅「分封角逐重构」开启时生效。绝对金额线，0＝不设线（人人可参拍）。自有出价（资金×一成）够不着这条线时：不愿背债的（荣誉型）弃权，愿背债的申请军功贷款把出价补到线上。此处必须是绝对金额——若写成「资金的百分比」会退化成常量比较（出价本身就是资金的一成），与贫富无关。建议实测本国各家族资金分布后再填。")]
        [SettingPropertyGroup("{=crt_grp_strategy}战略落实", GroupOrder = 1)]
        public int FiefBidMinGold { get; set; }

        /// <summary>
        /// Per the hint, this also limits proposers to the ruler or vassals who are not
        /// mercenaries.
        /// </summary>
        [SettingPropertyBool("{=crt_set_clan_foundation}立族（实验）", Order = 19, RequireRestart = false,
            HintText = "{=crt_hint_clan_foundation}开启后，御前会议可提出「立族」议题：在王国中成立一个新家族并划拨一块封地，新家族此后像其它家族一样参与投票、结派与参拍；同时提案资格收口为「君主或封臣、且非雇佣军」的单一判定（此前雇佣军被误判为可提案）。关闭＝保持既有行为（默认关闭，便于对照）。")]
        [SettingPropertyGroup("{=crt_grp_strategy}战略落实", GroupOrder = 1)]
        public bool ClanFoundationEnabled { get; set; }
    }
}
