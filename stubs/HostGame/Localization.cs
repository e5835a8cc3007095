// Stand-in for the host game: TaleWorlds.Localization. A text "{=id}fallback" resolves id through
// LocalizedTextManager's dictionary and fills the {VARS} set on it.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TaleWorlds.Localization
{
    public class TextObject
    {
        private static readonly Regex IdPrefix = new Regex(@"^\{=([^}]*)\}");
        private static readonly Regex Variable = new Regex(@"\{([A-Z_][A-Z0-9_]*)\}");
        private readonly string _raw;
        private readonly Dictionary<string, object> _vars = new Dictionary<string, object>();

        public static readonly TextObject Empty = new TextObject("");

        public TextObject(string value = "") { _raw = value ?? ""; }
        public TextObject(string value, Dictionary<string, object> attributes) : this(value)
        {
            if (attributes != null) foreach (var kv in attributes) _vars[kv.Key] = kv.Value;
        }

        public TextObject SetTextVariable(string tag, string value) { _vars[tag] = value; return this; }
        public TextObject SetTextVariable(string tag, TextObject value) { _vars[tag] = value; return this; }
        public TextObject SetTextVariable(string tag, int value) { _vars[tag] = value; return this; }
        public TextObject SetTextVariable(string tag, float value) { _vars[tag] = value; return this; }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool HasSameValue(TextObject to) => ToString() == to.ToString();

        public override string ToString()
        {
            string text = _raw;
            var m = IdPrefix.Match(text);
            if (m.Success)
            {
                text = text.Substring(m.Length);
                if (LocalizedTextManager.TryGet(m.Groups[1].Value, out var localized)) text = localized;
            }
            return Variable.Replace(text, v => _vars.TryGetValue(v.Groups[1].Value, out var o) ? o?.ToString() ?? "" : v.Value);
        }
    }

    public static class LocalizedTextManager
    {
        /// <summary>
        /// Nothing fills this dictionary, so TryGet always fails and every {=id} text shows its own
        /// fallback, unlike the host, which loads translated texts for the chosen language.
        /// </summary>
        private static readonly Dictionary<string, string> _gameTextDictionary = new Dictionary<string, string>();

        internal static bool TryGet(string id, out string text) => _gameTextDictionary.TryGetValue(id, out text);
    }
}
