/*
 * Writes timestamped lines to two log files in the folder of the executing assembly, and shows
 * messages in the game's message feed. Log is gated by the settings, while LogObserve and LogError
 * always write. Every file write takes one shared lock and swallows failures, so logging never
 * throws into the caller. The two switch-once methods each record a setting's state on their first
 * call only.
 */
using System;
using System.IO;
using System.Reflection;
using TaleWorlds.Core;
using TaleWorlds.Library;
using MCM.Abstractions.Base.Global;
using CalradiaRoundtable.Core.Settings;

namespace CalradiaRoundtable.Core
{
    public static class RoundtableDiagnostics
    {
        /// <summary>
        /// One lock guards both files, so appends from different threads never interleave lines.
        /// </summary>
        private static readonly object Sync = new object();

        // ---- 两份日志：调试日志受 VerboseLogging 开关控制；
        // 旁观日志 council_observe.log 永远写入，与调试开关无关。

        private static string Dir
        {
            get
            {
                string? dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // GetDirectoryName gives null for a root path, and Location is empty for
                // assemblies loaded from bytes. Either case falls back to "." (the current working
                // directory).
                return string.IsNullOrEmpty(dir) ? "." : dir;
            }
        }
        private static string LogPath     => Path.Combine(Dir, RoundtableConstants.LogFileName);
        private static string ObservePath => Path.Combine(Dir, RoundtableConstants.ObserveLogFileName);

        private static void WriteTo(string path, string message)
        {
            try
            {
                lock (Sync)
                {
                    // AppendAllText creates the file if it is missing. Each entry gets a local
                    // time prefix to the second and ends with a newline.
                    File.AppendAllText(path,
                        $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
                }
            }
            catch { }
        }

        /// <summary>
        /// Debug logging. Skipped when the VerboseLogging setting is off.
        /// </summary>
        public static void Log(string message)
        {
            // Comparing with false means a null Instance, such as settings not yet loaded, still
            // logs. Only an explicit off suppresses output.
            if (GlobalSettings<RoundtableSettings>.Instance?.VerboseLogging == false)
                return;

            WriteTo(LogPath, message);
        }

        /// <summary>
        /// 旁观日志 — 永远写，与调试开关脱钩。不做滚动折叠或去重。
        /// </summary>
        public static void LogObserve(string message)
        {
            WriteTo(ObservePath, message);
        }

        // Always writes to the debug log, regardless of VerboseLogging
        public static void LogError(string message) => WriteTo(LogPath, message);

        /// <summary>Shows a message in the game's message feed.</summary>
        public static void Notify(string message)
        {
            try
            {
                InformationManager.DisplayMessage(new InformationMessage(message));
            }
            catch { }
        }

        /// <summary>
        /// 强提示：以暖金色滚动文字显示关键信息，不弹模态窗 — 玩家不被中断。
        /// character 参数当前不用。
        /// </summary>
        public static void StrongNotify(string message, BasicCharacterObject? character = null)
        {
            try
            {
                // 暖金色滚动文字 — 显眼但不抢屏
                InformationManager.DisplayMessage(new InformationMessage(
                    message,
                    new Color(1f, 0.85f, 0.35f, 1f)));
            }
            catch
            {
                // Falls back to an uncoloured message. Notify swallows its own failure, so nothing
                // escapes.
                Notify(message);  // 失败回退到普通推送
            }
        }

        public static void LogAndNotify(string message)
        {
            Log(message);
            Notify(message);
        }

        /// <summary>决策模块开关状态告知 — 全局只写一次，标明协防批准与荣誉判定走哪条轨。</summary>
        private static bool _decisionSwitchLogged;
        public static void LogDecisionModuleSwitchOnce()
        {
            if (_decisionSwitchLogged) return;
            // The flag is set even when Log is suppressed. A later change to VerboseLogging
            // therefore never brings this message back.
            _decisionSwitchLogged = true;
            // With "== true", missing settings are reported as the disabled branch.
            Log(GlobalSettings<RoundtableSettings>.Instance?.DecisionModuleEnabled == true
                ? "[决策模块] 开关=启用｜协防批准与荣誉判定走新轨：门槛随君主性格浮动（逐条依据见 [决策·协防] / [决策·荣誉]）"
                : "[决策模块] 开关=停用｜协防批准与荣誉判定走旧轨：全部 AI 君主共用同一门槛，不随性格变化");
        }

        /// <summary>性格画像开关状态告知 — 全局只写一次，标明领主决策走五维轨还是三维旧轨。</summary>
        private static bool _traitProfileSwitchLogged;
        public static void LogTraitProfileSwitchOnce()
        {
            if (_traitProfileSwitchLogged) return;
            _traitProfileSwitchLogged = true;
            Log(GlobalSettings<RoundtableSettings>.Instance?.TraitProfileEnabled == true
                ? "[性格画像] 五维开关=启用｜领主决策线走五维轨：提案/支持度/荣誉/参拍/协防按「勇武·算计·荣誉·仁慈·慷慨」五项直算，不再三合一取平均（逐条依据见 [族性] / [决策·荣誉] / [决策·参拍] / [决策·协防]）"
                : "[性格画像] 五维开关=停用｜领主决策线走三维旧轨：仁慈/荣誉/慷慨被平均为「超我」，三者分布不同的家族仍会判成同一档");
        }
    }
}
