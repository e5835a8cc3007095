/*
 * Stores RoundtableSettings as key=value text files in the mod's ModSettings folder. Load fills
 * the live MCM instance by reflection, reading settings.txt first and letting crt_settings.txt
 * override it, then records a snapshot. Tick compares a fresh snapshot with that baseline and
 * rewrites crt_settings.txt only when something has changed. Load should run before the first
 * Tick. With no baseline, Tick treats the settings as changed and writes at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using MCM.Abstractions.Base.Global;
using MCM.Common;

namespace CalradiaRoundtable.Core.Settings
{
    /// <summary>
    /// 设置持久化：启动时读取本 mod 在 Documents ModSettings 目录下的 settings.txt 与 crt_settings.txt，
    /// 按属性写回内存；设置发生变化时整文写回 crt_settings.txt。
    /// </summary>
    public static class SettingsPersistence
    {
        // crt_settings.txt 与 settings.txt 同目录（都在本 mod 的 Documents ModSettings 下）；普通文件、字段不含换行，可整文重写。
        private static readonly string FilePath = BuildPath("crt_settings.txt");
        /// <summary>
        /// This file is only read, as a fallback, and is never written here.
        /// </summary>
        private static readonly string LegacyMcmFilePath = BuildPath("settings.txt");

        /// <summary>
        /// Holds the last loaded or successfully saved state. It stays null until Load succeeds.
        /// </summary>
        private static Dictionary<string, object> _snapshot;

        private static string BuildPath(string fileName)
        {
            // SpecialFolder.Personal resolves to the user's Documents folder on Windows.
            var docs = System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.Personal);
            return System.IO.Path.Combine(docs, "Mount and Blade II Bannerlord",
                "Configs", "ModSettings", "CalradiaRoundtable", fileName);
        }

        public static void Load()
        {
            var inst = GlobalSettings<RoundtableSettings>.Instance;
            // If MCM has not created the instance yet, nothing is loaded and _snapshot stays null.
            if (inst == null) return;
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            // 旧 settings.txt 先读作兜底，crt_ 文件里的值覆盖之。
            ReadInto(LegacyMcmFilePath, values);
            ReadInto(FilePath, values);
            foreach (var kv in values)
            {
                // Keys must match public property names exactly, and unknown keys are skipped.
                // Get-only members such as Id fail CanWrite and are also skipped.
                var prop = typeof(RoundtableSettings).GetProperty(kv.Key,
                    BindingFlags.Instance | BindingFlags.Public);
                if (prop == null || !prop.CanWrite) continue;
                if (TrySetDropdown(prop, inst, kv.Value)) continue;
                // Convert.ChangeType parses text such as "true" or "10". Text that cannot be
                // parsed throws, and the in-memory value is kept; for example,
                // "ResolutionTargetBoost=abc" leaves 10. No range check happens here, so a value
                // such as 50 is stored even though the slider stops at 20.
                try { prop.SetValue(inst, Convert.ChangeType(kv.Value, prop.PropertyType)); }
                catch { }
            }
            // Taking the baseline after applying file values keeps the first Tick from rewriting
            // settings that have not changed.
            _snapshot = Snapshot(inst);
        }

        // 仅当设置发生变化才落盘。比对规范化后的快照而非 Dropdown 本身——Dropdown<string> 无值相等，直接 Equals 会每次都重写。
        public static void Tick()
        {
            var inst = GlobalSettings<RoundtableSettings>.Instance;
            if (inst == null) return;
            var now = Snapshot(inst);
            // The baseline moves forward only when Save succeeds, so a failed write is tried again
            // on the next Tick.
            if (!DictEquals(now, _snapshot) && Save(inst))
            {
                _snapshot = now;
            }
        }


        /// <summary>文件里记录的模组语言；供诊断「我们管的文件里语言是不是想要的」。</summary>
        public static string PeekModLanguage()
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            // Reads only crt_settings.txt, not the fallback file. It returns a placeholder text
            // when no ModLanguage line exists.
            ReadInto(FilePath, values);
            string v;
            return values.TryGetValue("ModLanguage", out v) ? v : "(未记录)";
        }

        private static void ReadInto(string path, Dictionary<string, string> values)
        {
            if (!File.Exists(path)) return;
            try
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    // Lines are split at the first '=', so "A=b=c" gives key "A" and value "b=c".
                    // Lines without '=' are skipped, and a later duplicate key overwrites an
                    // earlier one.
                    if (string.IsNullOrWhiteSpace(line) || !line.Contains("=")) continue;
                    int i = line.IndexOf('=');
                    values[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                }
            }
            catch { } // 读不到即沿用默认值
        }

        // 下拉：语言下拉特例处理，只改选中项。
        private static bool TrySetDropdown(PropertyInfo prop, object inst, string val)
        {
            // Returning true for ModLanguage keeps the generic conversion away from it, since a
            // plain string cannot be converted to a Dropdown.
            if (prop.Name != nameof(RoundtableSettings.ModLanguage)) return false;
            var dd = prop.GetValue(inst) as Dropdown<string>;
            if (dd == null) return true; // 异常态：保持内存里已有的默认下拉
            if (val == RoundtableSettings.LanguageZh || val == RoundtableSettings.LanguageEn)
                dd.SelectedValue = val;
            return true; // 语言下拉固定处理，未知值忽略
        }

        private static bool Save(RoundtableSettings inst)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                var lines = new List<string>();
                // Writes every readable public instance property, inherited ones included, with
                // each dropdown reduced to its selected text. The whole file is replaced.
                foreach (var prop in typeof(RoundtableSettings).GetProperties(
                    BindingFlags.Instance | BindingFlags.Public))
                {
                    if (!prop.CanRead) continue;
                    lines.Add(prop.Name + "=" + Normalize(prop.GetValue(inst)));
                }
                File.WriteAllLines(FilePath, lines);
                return true;
            }
            catch { return false; } // 落盘失败不影响本次会话，下次再试
        }

        // Dropdown → 当前选中项的纯文本；其它值原样返回。
        private static object Normalize(object value)
        {
            var dd = value as Dropdown<string>;
            return dd != null ? dd.SelectedValue : value;
        }

        // 属性名 → 规范化值（Normalize 把 Dropdown 折成选中文本）；供变更检测比对。
        private static Dictionary<string, object> Snapshot(RoundtableSettings inst)
        {
            var d = new Dictionary<string, object>();
            foreach (var prop in typeof(RoundtableSettings).GetProperties(
                BindingFlags.Instance | BindingFlags.Public))
            {
                if (!prop.CanRead) continue;
                d[prop.Name] = Normalize(prop.GetValue(inst));
            }
            return d;
        }

        // 同键（均为同一 typeof(RoundtableSettings) 的属性名，恒共享键集）下逐值 Equals。
        private static bool DictEquals(Dictionary<string, object> a, Dictionary<string, object> b)
        {
            // A null baseline never equals a fresh snapshot, which forces a save.
            if (a == null || b == null) return a == b;
            if (a.Count != b.Count) return false;
            foreach (var kv in a)
            {
                object bv;
                if (!b.TryGetValue(kv.Key, out bv) || !Equals(kv.Value, bv)) return false;
            }
            return true;
        }
    }
}
