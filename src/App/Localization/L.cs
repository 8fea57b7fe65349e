/*
 * Holds two string tables, English and German, loaded from embedded resources when the class is
 * first used, and resolves keys against whichever language Init selected. Until Init runs,
 * Language is "en", so lookups already work without it. Get tries German only while German is
 * active, then English, and the formatting overload fills in arguments using the current culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Resources;

namespace PvsRamHealthCheck.App.Localization {
    // Runtime strings come from embedded per-culture resources (en default, de); fallback to English.
    // A key missing from both renders as "[key]".
    public static class L {
        public static string Language { get; private set; } = "en";

        private static readonly Dictionary<string, string> En = Load("PvsRamHealthCheck.App.Strings.en.resources");
        private static readonly Dictionary<string, string> De = Load("PvsRamHealthCheck.App.Strings.de.resources");

        public static void Init(string forced = null) {
            // Anything other than a case-insensitive "de", including null or "DE-at", selects
            // English.
            Language = (forced != null && forced.Equals("de", StringComparison.OrdinalIgnoreCase)) ? "de" : "en";
        }

        public static string Get(string key) {
            string v;
            if (Language == "de" && De.TryGetValue(key, out v)) return v;
            if (En.TryGetValue(key, out v)) return v;
            return "[" + key + "]";
        }

        public static string Get(string key, params object[] args) {
            string f = Get(key);
            // A malformed format string or too few arguments returns the unformatted text instead
            // of throwing; for example "{1}" with one argument comes back unchanged.
            try { return string.Format(CultureInfo.CurrentCulture, f, args); }
            catch (FormatException) { return f; }
        }

        private static Dictionary<string, string> Load(string logicalName) {
            var dict = new Dictionary<string, string>(StringComparer.Ordinal);
            using (Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(logicalName)) {
                // A missing resource yields an empty table, so every lookup falls through to the
                // next language or to the bracketed key.
                if (s == null) return dict;
                using (var reader = new ResourceReader(s)) {
                    foreach (System.Collections.DictionaryEntry e in reader) {
                        string val = e.Value as string;
                        // Only string values are kept; entries of any other type are skipped.
                        if (val != null) dict[(string)e.Key] = val;
                    }
                }
            }
            return dict;
        }
    }
}
