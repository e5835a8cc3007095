/*
 * Copies the crt_-prefixed entries of a module XML string table into the game's private static
 * text dictionary, which it reaches by reflection, picking the English or Chinese file on each
 * call. Sync is the only entry point. It lazily loads and caches each table, resolves the
 * dictionary field once, writes the entries, and then records one written key and value as a
 * sentinel. Later calls for the same language skip the work while that value is unchanged, and
 * reapply everything once it differs or the language changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using TaleWorlds.Localization;

namespace CalradiaRoundtable.Core
{
    /// <summary>
    /// Re-imposes this module's shipped strings onto the game's live text dictionary,
    /// using the English table or the Chinese table depending on the requested language.
    /// </summary>
    internal static class GameTextOverride
    {
        private static readonly string ZhTableFile = Path.Combine(
            "ModuleData", "Languages", "CNs", "crt_strings.xml");
        private static readonly string EnTableFile = Path.Combine(
            "ModuleData", "Languages", "EN", "crt_strings.xml");

        private const string GameTextDictionaryField = "_gameTextDictionary";

        /// <summary>
        /// Cached tables stay null while the file is missing or unreadable, so the load is retried
        /// on each Sync that needs them.
        /// </summary>
        private static Dictionary<string, string> _zhTable;
        private static Dictionary<string, string> _enTable;
        private static FieldInfo _dictField;
        /// <summary>
        /// Set when reflection fails or Sync throws, and never cleared, so every later Sync returns
        /// immediately.
        /// </summary>
        private static bool _unsupported;
        private static bool _installed;
        /// <summary>
        /// Language of the last applied table; a Sync for the other language fails the skip check
        /// below and rewrites every prefixed key.
        /// </summary>
        private static bool _installedEnglish;

        // The shipped keys all live under this prefix; only these are written into the game's table.
        private const string KeyPrefix = "crt_";

        // One applied entry is remembered at every Sync; once it has been overwritten by
        // someone else, the table is applied again.
        private static bool _hasSentinel;
        private static string _sentinelKey;
        private static string _sentinelValue;

        public static void Sync(bool english)
        {
            if (_unsupported)
            {
                return;
            }
            // Skips only when a table is installed, the language matches, and the sentinel entry
            // still holds the value this class wrote.
            if (_installed && _installedEnglish == english && SentinelStillApplied())
            {
                return;
            }
            try
            {
                var table = english ? EnsureEnTable() : EnsureZhTable();
                // A missing or empty table returns without setting _unsupported, so a later call
                // can still succeed once the file loads.
                if (table == null || table.Count == 0)
                {
                    return;
                }
                var dict = ResolveGameTextDictionary();
                if (dict == null)
                {
                    _unsupported = true;
                    return;
                }
                foreach (var kv in table)
                {
                    // Only our own keys.
                    if (kv.Key.StartsWith(KeyPrefix, StringComparison.Ordinal))
                    {
                        dict[kv.Key] = kv.Value;
                    }
                }
                // The sentinel is recorded only after all writes succeed; if a write throws,
                // _installed stays unchanged and _unsupported stops any retry.
                RememberSentinel(table);
                _installed = true;
                _installedEnglish = english;
            }
            catch
            {
                _unsupported = true;
            }
        }

        /// <summary>
        /// Picks the first prefixed key in the table's enumeration order. If no key has the prefix,
        /// _hasSentinel stays false and every Sync reapplies the table.
        /// </summary>
        private static void RememberSentinel(Dictionary<string, string> table)
        {
            _hasSentinel = false;
            foreach (var kv in table)
            {
                if (kv.Key.StartsWith(KeyPrefix, StringComparison.Ordinal))
                {
                    _sentinelKey = kv.Key;
                    _sentinelValue = kv.Value;
                    _hasSentinel = true;
                    return;
                }
            }
        }

        private static bool SentinelStillApplied()
        {
            if (!_hasSentinel)
            {
                return false;
            }
            var dict = ResolveGameTextDictionary();
            string current;
            // A missing key or any ordinal difference, such as another writer replacing the text,
            // counts as overwritten and triggers a full reapply.
            return dict != null
                && dict.TryGetValue(_sentinelKey, out current)
                && string.Equals(current, _sentinelValue, StringComparison.Ordinal);
        }

        private static Dictionary<string, string> ResolveGameTextDictionary()
        {
            if (_dictField == null)
            {
                // Once the field has been found, it is cached in _dictField and this lookup does
                // not run again. A missing type or field returns null, which makes Sync disable
                // the override.
                var type = typeof(TextObject).Assembly.GetType("TaleWorlds.Localization.LocalizedTextManager");
                if (type == null)
                {
                    return null;
                }
                _dictField = type.GetField(GameTextDictionaryField, BindingFlags.Static | BindingFlags.NonPublic);
                if (_dictField == null)
                {
                    return null;
                }
            }
            // The as cast yields null if the field holds some other type, and Sync treats that the
            // same as a missing field.
            return _dictField.GetValue(null) as Dictionary<string, string>;
        }

        private static Dictionary<string, string> EnsureZhTable()
        {
            if (_zhTable == null)
            {
                _zhTable = LoadTable(ZhTableFile);
            }
            return _zhTable;
        }

        private static Dictionary<string, string> EnsureEnTable()
        {
            if (_enTable == null)
            {
                _enTable = LoadTable(EnTableFile);
            }
            return _enTable;
        }

        private static Dictionary<string, string> LoadTable(string relativePath)
        {
            try
            {
                var root = FindModuleRoot();
                if (root == null)
                {
                    return null;
                }
                var path = Path.Combine(root, relativePath);
                if (!File.Exists(path))
                {
                    return null;
                }
                var doc = new XmlDocument();
                doc.Load(path);
                // The path is relative to the root element, whatever its name, so it expects root
                // > strings > string elements carrying id and text attributes.
                var nodes = doc.DocumentElement?.SelectNodes("strings/string");
                if (nodes == null)
                {
                    return null;
                }
                var table = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (XmlNode node in nodes)
                {
                    var id = node.Attributes?["id"]?.Value;
                    if (!string.IsNullOrEmpty(id))
                    {
                        // With duplicate ids the last one wins; a missing text attribute becomes
                        // an empty string, and entries without an id are dropped.
                        table[id] = node.Attributes?["text"]?.Value ?? "";
                    }
                }
                return table;
            }
            catch
            {
                // Any read or parse error yields null, which Sync treats as having no table.
                return null;
            }
        }

        /// <summary>
        /// Walks up from this assembly's directory, at most five levels, to the first
        /// directory that holds a ModuleData folder.
        /// </summary>
        private static string FindModuleRoot()
        {
            var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The loop checks the start directory and then up to four parents. For example, with
            // the assembly in R/bin/X, it tests R/bin/X, then R/bin, then R, and returns R if R
            // holds ModuleData.
            for (var i = 0; i < 5 && !string.IsNullOrEmpty(dir); i++)
            {
                if (Directory.Exists(Path.Combine(dir, "ModuleData")))
                {
                    return dir;
                }
                dir = Path.GetDirectoryName(dir);
            }
            return null;
        }
    }
}
