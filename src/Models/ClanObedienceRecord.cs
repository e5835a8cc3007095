/*
 * Per-clan obedience data: a disloyalty score, a list of violations, an impulse value and a
 * cooldown counter. ViolationEntry stores a violation's reason as a localization key plus encoded
 * arguments, so its text can be rebuilt later in either language. Create joins the arguments with
 * a separator character and also caches a rendering made with english set to false.
 * ResolveDescription splits the arguments again, decodes each one by its one-letter prefix (t:
 * literal text, k: localization key, g: government type number), then formats the key in the
 * current language.
 */
using System.Collections.Generic;
using CalradiaRoundtable.Core;
using TaleWorlds.CampaignSystem;
using TaleWorlds.SaveSystem;

namespace CalradiaRoundtable.Models
{
    public class ClanObedienceRecord
    {
        [SaveableProperty(1)] public string ClanId { get; set; }
        [SaveableProperty(2)] public float DisloyaltyScore { get; set; }
        [SaveableProperty(3)] public List<ViolationEntry> Violations { get; set; } = new List<ViolationEntry>();
        [SaveableProperty(4)] public float PersonalImpulseValue { get; set; }
        [SaveableProperty(5)] public int PrivateActionCooldown { get; set; }
    }

    public class ViolationEntry
    {
        [SaveableProperty(1)] public string Description { get; set; }
        [SaveableProperty(2)] public float Severity { get; set; }

        [SaveableProperty(3)] public string ReasonKey { get; set; }
        [SaveableProperty(4)] public string ReasonArgs { get; set; }

        /// <summary>
        /// ASCII unit separator; an argument containing this character would split into extra parts
        /// when resolved.
        /// </summary>
        private const char ArgSeparator = '\u001F';

        public static string Text(string value) => "t:" + value;
        public static string Key(string key) => "k:" + key;
        /// <summary>
        /// Encodes the enum's integer value, so a type whose value is 2 becomes "g:2";
        /// GovernmentNone's -1 resolves to the Neutral profile.
        /// </summary>
        public static string Government(GovernmentType type) => "g:" + ((int)type).ToString();
        public static string GovernmentNone() => "g:-1";

        public static ViolationEntry Create(string reasonKey, float severity, params string[] args)
        {
            var entry = new ViolationEntry
            {
                ReasonKey = reasonKey,
                ReasonArgs = args == null || args.Length == 0 ? null : string.Join(ArgSeparator.ToString(), args),
                Severity = severity
            };
            // The cached Description is returned later only for entries that have no ReasonKey.
            entry.Description = entry.ResolveDescription(false);
            return entry;
        }

        public string ResolveDescription() => ResolveDescription(Localizer.IsEnglish);

        private string ResolveDescription(bool english)
        {
            // Entries without a ReasonKey fall back to the stored Description, or to empty text if
            // that is null.
            if (string.IsNullOrEmpty(ReasonKey)) return Description ?? "";
            if (string.IsNullOrEmpty(ReasonArgs)) return Localizer.GetIn(english, ReasonKey);
            var parts = ReasonArgs.Split(ArgSeparator);
            var resolved = new object[parts.Length];
            for (var i = 0; i < parts.Length; i++) resolved[i] = ResolveArg(parts[i], english);
            return Localizer.GetIn(english, ReasonKey, resolved);
        }

        private static string ResolveArg(string arg, bool english)
        {
            if (string.IsNullOrEmpty(arg)) return "";
            // A prefix needs a letter, a colon and at least one more character; "k:" alone, an
            // unknown letter, or a "g:" that fails to parse falls through and returns the argument
            // unchanged.
            if (arg.Length > 2 && arg[1] == ':')
            {
                switch (arg[0])
                {
                    case 'k':
                        return Localizer.GetIn(english, arg.Substring(2));
                    case 'g':
                        if (int.TryParse(arg.Substring(2), out var gi))
                        {
                            // A negative value (from GovernmentNone) picks Neutral; other values
                            // go through ByType, which also yields Neutral for a value that
                            // matches no listed profile.
                            var gp = gi < 0 ? GovernmentTypes.Neutral : GovernmentTypes.ByType((GovernmentType)gi);
                            // English text is used only when it is requested and NameEn is
                            // non-empty; otherwise Name is used.
                            return (english && !string.IsNullOrEmpty(gp.NameEn)) ? gp.NameEn : gp.Name;
                        }
                        break;
                    case 't':
                        return arg.Substring(2);
                }
            }
            return arg;
        }
    }
}
