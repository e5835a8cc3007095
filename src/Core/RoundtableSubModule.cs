/*
 * Serves as the mod's entry point in the game. On load it applies all Harmony patches, and if the
 * bulk pass throws it patches each patch class on its own. Before the first menu it loads saved
 * settings and syncs the text override to the chosen language. At each campaign start it clears
 * session-level static state, adds the council and observer behaviours and registers the dialogue
 * options. Every application tick then drains the pending UI requests in a fixed order. Failures
 * at each stage are caught and logged, so the game keeps starting.
 */
using System;
using System.Linq;
using System.Reflection;
using CalradiaRoundtable.Core.Settings;
using CalradiaRoundtable.UI;
using CalradiaRoundtable.UI.Gauntlet;
using HarmonyLib;
using MCM.Abstractions.Base.Global;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;

namespace CalradiaRoundtable.Core
{
    public class RoundtableSubModule : MBSubModuleBase
    {
        /// <summary>
        /// Shared by the bulk PatchAll and the per-class retry in TryPatchIndividually.
        /// </summary>
        private Harmony _harmony;

        /// <summary>
        /// The dialogue state that both player lines lead to, so choosing either option ends the
        /// conversation.
        /// </summary>
        private const string CloseWindowToken = "close_window";

        protected override void OnSubModuleLoad()
        {
            try
            {
                Log("== OnSubModuleLoad 开始 ==");
                _harmony = new Harmony("CalradiaRoundtable");
                Log("Harmony 实例创建成功（0Harmony 已加载）");

                // PatchAll applies every patch class in the assembly in one pass. If it throws,
                // the catch retries the classes one by one so that a single failing patch does not
                // take the others down with it.
                _harmony.PatchAll();
                Log("Harmony PatchAll 成功：全部 Patch 已应用");
            }
            catch (Exception ex)
            {
                // 关键：绝不抬升，否则整个子模块不加载。
                Log("OnSubModuleLoad 异常（已跳过，不影响游戏启动）：" + ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace);

                // 逐个重试，最大化可用功能
                try { TryPatchIndividually(); } catch (Exception ex2) { Log("TryPatchIndividually 异常: " + ex2.Message); }
            }
        }

        // 在此同步本地化覆盖轨，使启动菜单即按存档指定语言渲染。
        protected override void OnBeforeInitialModuleScreenSetAsRoot()
        {
            base.OnBeforeInitialModuleScreenSetAsRoot();
            try
            {
                // Loads the saved settings first, then syncs the text override to
                // Localizer.IsEnglish. The log line records the saved value and the MCM dropdown
                // value, or "(未就绪)" when the settings instance or its field is null.
                SettingsPersistence.Load();
                var s = GlobalSettings<RoundtableSettings>.Instance;
                var md = s?.ModLanguage;
                bool en = Localizer.IsEnglish;
                GameTextOverride.Sync(en);
                Log("语言轨同步：存档=" + SettingsPersistence.PeekModLanguage()
                    + " / MCM下拉=" + (md == null ? "(未就绪)" : md.SelectedValue)
                    + " → 面板文案按（" + (en ? "English" : "简体中文") + "）覆盖");
            }
            catch (Exception ex)
            {
                Log("语言轨同步失败（面板将跟随游戏语言，其余功能不受影响）：" + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private void TryPatchIndividually()
        {
            Type[] patchTypes;
            try
            {
                // Picks only classes that carry the HarmonyPatch attribute directly, since inherit
                // is false. Sorting by name makes the retry order and the log order the same on
                // every run.
                patchTypes = Assembly.GetExecutingAssembly().GetTypes()
                    .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Any())
                    .OrderBy(t => t.Name)
                    .ToArray();
                Log($"反射扫描到 {patchTypes.Length} 个 Patch 类，逐个重试");
            }
            catch (Exception ex)
            {
                Log("扫描 Patch 类失败: " + ex.GetType().Name + ": " + ex.Message);
                return;
            }

            // Each class is patched inside its own try, so a failure logs FAIL and the loop moves
            // on to the next class.
            foreach (var t in patchTypes)
            {
                try
                {
                    _harmony.CreateClassProcessor(t).Patch();
                    Log("  OK   " + t.Name);
                }
                catch (Exception ex)
                {
                    Log("  FAIL " + t.Name + ": " + ex.Message);
                }
            }
        }

        protected override void OnGameStart(Game game, IGameStarter gameStarter)
        {
            try
            {
                // Only campaign games get the behaviours and dialogue lines; other game types pass
                // through untouched.
                if (game.GameType is Campaign)
                {
                    var starter = (CampaignGameStarter)gameStarter;
                    UiPort.Register(new UiPortHost());
                    // 会话级状态清零
                    RoundtableEngine.ClearStates(); FiefAuctionEngine.Reset();
                    WarMeritTracker.Reset(); StateManager.ResetFatigueCache();
                    ClanMotionRegistry.Clear(); ClanFoundationRegistry.Clear();
                    starter.AddBehavior(new RoundtableBehavior());
                    starter.AddBehavior(new RoundtableObserver());
                    RegisterConversationLines(starter);
                    // Settings are loaded again here at each campaign start, in addition to the
                    // load in the before-menu hook.
                    CalradiaRoundtable.Core.Settings.SettingsPersistence.Load();
                    RoundtableDiagnostics.LogAndNotify(Localizer.Get("loaded"));
                    // 诊断：确认行为实际被注册，否则其日终议事永不执行
                    RoundtableDiagnostics.LogError($"[OnGameStart] 已触发，王国数={Kingdom.All.Count}");
                }
            }
            catch (Exception ex)
            {
                RoundtableDiagnostics.LogError("[OnGameStart] 异常：" + ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        public override void OnNewGameCreated(Game game, object initializerObject)
        {
            base.OnNewGameCreated(game, initializerObject);
            // This hook runs only for a newly created game, so loading an existing save does not
            // reset the player-council flag.
            try { if (game.GameType is Campaign) RoundtableEngine.ResetPlayerCouncilShown(); }
            catch (Exception ex)
            {
                RoundtableDiagnostics.LogError("[OnNewGameCreated] 异常：" + ex.Message);
            }
        }

        // 每帧：处理本轮登记的「待弹窗」
        protected override void OnApplicationTick(float dt)
        {
            base.OnApplicationTick(dt);
            // BeginFrame is called before all the pending handlers each frame. M2ChoiceScreen's
            // own ProcessPending and handoff come near the end, after every other UI has had its
            // turn in the same frame.
            M2ChoiceScreen.BeginFrame();
            RoundtableUI.ProcessPendingInquiry();
            FiefAuctionUI.ProcessPending();
            FiefGrantUI.ProcessPending();
            FiefContestUI.ProcessPending();
            RoundtableEngine.ProcessPendingPlayerCouncil();
            RoundtableEngine.ProcessPendingManualCouncil();   // 御前会议：临时召开
            DefenseRequestUI.ProcessPending();
            PrivyCouncilUI.ProcessPending();
            ClanMeetingUI.ProcessPending();
            ClanMotionUI.ProcessPending();
            FiefCouncilUI.ProcessPending();
            DefenseCouncilUI.ProcessPending();
            FiefExpediteUI.ProcessPending();
            GovernmentUI.ProcessPending();
            PoliticalEcologyUI.ProcessPending();
            M2CouncilSelectScreen.ProcessPending();
            M2CouncilSelectScreen.ProcessPendingHandoff();
            M2ChoiceScreen.ProcessPending();
            M2ChoiceScreen.ProcessPendingHandoff();
            // Settings persistence ticks last, after every UI handler has run for this frame.
            SettingsPersistence.Tick();
        }

        // 英雄交谈主选项：御前会议 / 召集家族会议（中英各一行）
        private static void RegisterConversationLines(CampaignGameStarter starter)
        {
            // Each option is registered twice, once with Chinese text and once with English. The
            // language test in each condition shows only the line that matches the current
            // language.
            AddPrivyLine(starter, "calradia_roundtable_privycouncil_zh", "hero_main_options",
                Localizer.GetIn(false, "privycouncil_option"), false);
            AddPrivyLine(starter, "calradia_roundtable_privycouncil_en", "hero_main_options",
                Localizer.GetIn(true, "privycouncil_option"), true);

            AddClanMeetingLine(starter, "calradia_roundtable_clanmeeting_zh", "hero_main_options",
                Localizer.GetIn(false, "clan_meeting_dialog"), false);
            AddClanMeetingLine(starter, "calradia_roundtable_clanmeeting_en", "hero_main_options",
                Localizer.GetIn(true, "clan_meeting_dialog"), true);
        }

        /// <summary>
        /// 按语言注册：仅当运行时语言与本行语言一致时显示。
        /// </summary>
        private static void AddPrivyLine(CampaignGameStarter starter, string lineId, string token,
                                         string text, bool english)
        {
            // The language test comes first in the &&, so the line for the other language never
            // reaches PrivyCouncilCondition and logs nothing.
            starter.AddPlayerLine(lineId, token, CloseWindowToken, text,
                () => Localizer.IsEnglish == english && PrivyCouncilCondition(token), PrivyCouncilConsequence, 200);
        }

        /// <summary>
        /// The option shows only when the other hero leads a clan in the player's kingdom, the
        /// player's clan or the hero's clan is the ruling clan, and the player is the proposer.
        /// Example: the player rules and the hero leads a vassal clan of the same kingdom; if the
        /// player is proposer the option is shown, otherwise it is hidden.
        /// </summary>
        private static bool PrivyCouncilCondition(string token)
        {
            var h = Hero.OneToOneConversationHero;
            var pc = Clan.PlayerClan;
            if (h == null || h == Hero.MainHero) return false;
            if (pc?.Kingdom == null) return false;
            var hc = h.Clan;
            if (hc == null) return false;
            bool isLeader = hc.Leader == h;
            bool sameKingdom = hc.Kingdom == pc.Kingdom;
            bool playerIsRuler = pc == pc.Kingdom.RulingClan;
            bool heroIsRuler = hc == pc.Kingdom.RulingClan;
            bool isProp = RoundtableEngine.IsPlayerProposer(pc.Kingdom);
            bool ok = isLeader && sameKingdom && (playerIsRuler || heroIsRuler) && isProp;
            // Only same-kingdom clan leaders are logged, whether the option is shown or not; all
            // other heroes are rejected without a log line.
            if (isLeader && sameKingdom)
                RoundtableDiagnostics.LogError($"[御前会议] 对话判定(token={token})：对方={h.Name}"
                    + $" 我方是君主={playerIsRuler} 对方是统治家族={heroIsRuler} → {(ok ? "显示" : "不显示")}");
            return ok;
        }

        private static void MarkLeavingEncounter()
        {
            // Sets LeaveEncounter only while an encounter is active; with no encounter, nothing
            // changes.
            if (PlayerEncounter.Current != null) PlayerEncounter.LeaveEncounter = true;
        }

        private static void PrivyCouncilConsequence()
        {
            // The kingdom is read before the encounter is flagged and may be null if the player
            // has no kingdom; it is passed to the council request as is.
            try { var k = Clan.PlayerClan?.Kingdom; MarkLeavingEncounter(); RoundtableEngine.RequestManualCouncil(k); }
            catch (Exception ex) { RoundtableDiagnostics.LogError("[御前会议] 召集入口异常：" + ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace); }
        }

        private static void AddClanMeetingLine(CampaignGameStarter starter, string lineId, string token,
                                               string text, bool english)
        {
            starter.AddPlayerLine(lineId, token, CloseWindowToken, text,
                () => Localizer.IsEnglish == english && ClanMeetingCondition(), ClanMeetingConsequence, 200);
        }

        private static bool ClanMeetingCondition()
        {
            // Nothing shows while clan meetings are disabled. Otherwise any living lord or
            // companion of the player's clan qualifies, and no kingdom is required.
            if (!ClanMeetingEngine.Enabled) return false;
            var h = Hero.OneToOneConversationHero;
            if (h == null || h == Hero.MainHero) return false;
            var pc = Clan.PlayerClan;
            if (pc == null) return false;
            bool isFamilyLord = pc.AliveLords != null && pc.AliveLords.Contains(h);
            bool isFamilyCompanion = pc.Companions != null && pc.Companions.Contains(h);
            bool ok = isFamilyLord || isFamilyCompanion;   // 家族领主 + Clan 同伴
            // This test is the same as ok, so only shown options are logged, each with its reason.
            if (isFamilyLord || isFamilyCompanion)
                RoundtableDiagnostics.LogError($"[家族会议] 对话判定(token=hero_main_options)：对方={h.Name} "
                    + $"领主={isFamilyLord} 同伴={isFamilyCompanion} → 显示");
            return ok;
        }

        private static void ClanMeetingConsequence()
        {
            // Follows the same order as the privy council entry, but the request goes through
            // UiPort instead of the engine.
            try { var k = Clan.PlayerClan?.Kingdom; MarkLeavingEncounter(); UiPort.RequestClanMeeting(k); }
            catch (Exception ex) { RoundtableDiagnostics.LogError("[家族会议] 召集入口异常：" + ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace); }
        }

        /// <summary>
        /// Appends a timestamped line to the log file in the directory of the mod's assembly. Any
        /// I/O error is swallowed, so logging cannot stop loading.
        /// </summary>
        private static void Log(string msg)
        {
            try
            {
                string dir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                // CreateDirectory does nothing when the directory already exists.
                System.IO.Directory.CreateDirectory(dir);
                System.IO.File.AppendAllText(System.IO.Path.Combine(dir, RoundtableConstants.LogFileName), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}\n");
            }
            catch { }
        }
    }
}
