/*
 * Translates the mod's English UI text into one active language, chosen by Load from a config
 * override or from the game's own language setting. Load merges embedded deflate-compressed JSON
 * tables and an optional loose JSON file into one exact-match dictionary. BuildTemplates then
 * turns keys with {n} placeholders into regexes and buckets long keys by their opening characters.
 * L and its overloads answer from a two-generation cache and otherwise run Translate, whose
 * fallback TranslatePiece splits the text by a chain of depth-limited, recursive heuristics and
 * returns the input when nothing matches. Until Load has run (Init calls it, and AddActive calls
 * it if needed), L returns its input. The same state also fills the game's localization tables,
 * picks a system font and records untranslated lines to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Entities;
using Logger = Jotunn.Logger;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Localization for the whole mod.
    ///
    ///   * Nothing is loaded until the active language needs it; an English player never
    ///     builds a lookup table.
    ///   * L() memoises its results, so a string is normally seen by the lookup machinery once.
    ///
    /// Lookup order: exact table -> templates built from every "{0}" key -> a multi-line message
    /// line by line -> trimmed, tagged, prefixed, suffixed and split fragments -> give up and show English.
    /// </summary>
    public static class FefLoc
    {
        /// <summary>Code, Valheim language name, endonym.</summary>
        public static readonly string[][] Languages = new string[][]
        {
            new[] { "en",      "English",              "English" },
            new[] { "fr",      "French",               "Français" },
            new[] { "it",      "Italian",              "Italiano" },
            new[] { "de",      "German",               "Deutsch" },
            new[] { "es",      "Spanish",              "Español (España)" },
            new[] { "es-419",  "",                     "Español (Latinoamérica)" },
            new[] { "ru",      "Russian",              "Русский" },
            new[] { "pt-BR",   "Portuguese_Brazilian", "Português (Brasil)" },
            new[] { "pl",      "Polish",               "Polski" },
            new[] { "zh-Hans", "Chinese",              "简体中文" },
            new[] { "zh-Hant", "Chinese_Trad",         "繁體中文" },
            new[] { "ja",      "Japanese",             "日本語" },
            new[] { "ko",      "Korean",               "한국어" },
        };

        /// <summary>
        /// Active language code, set only by Load; while it is "en", every L overload returns its
        /// argument untouched.
        /// </summary>
        public static string Code { get; private set; } = "en";

        // English -> translated, exact
        private static Dictionary<string, string> s_exact = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Memo of L results keyed by the input string; with s_cacheOld it forms the two
        /// generations that CachePut rotates.
        /// </summary>
        private static Dictionary<string, string> s_cache = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Previous generation; a hit here is copied back into s_cache by L, so strings still in
        /// use survive the next rotation.
        /// </summary>
        private static Dictionary<string, string> s_cacheOld = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// One compiled placeholder key: Key is the English template, and Target is the translation
        /// whose {n} slots are refilled from Rx's named groups.
        /// </summary>
        private sealed class Tpl
        {
            public string Key, Target;
            /// <summary>
            /// Anchored regex with one named group "pN" per placeholder, built in BuildTemplates.
            /// </summary>
            public Regex Rx;
            public string Longest;      // longest run of literal text in Key, for a cheap prefilter
            /// <summary>
            /// Total length of the key's literal text; templates with more literal text are tried
            /// first, and keys with under two literal characters are never built.
            /// </summary>
            public int LiteralLen;
        }

        /// <summary>
        /// Templates whose key opens with at least PrefixLen literal characters, keyed by those
        /// characters, so that MatchTemplate only tries the ones sharing the input's opening.
        /// </summary>
        private static readonly Dictionary<string, List<Tpl>> s_tplByPrefix = new Dictionary<string, List<Tpl>>(StringComparer.Ordinal);
        /// <summary>
        /// Scanned for every lookup that misses the prefix buckets, so only the Longest prefilter
        /// keeps it cheap.
        /// </summary>
        private static readonly List<Tpl> s_tplLoose = new List<Tpl>();                 // templates with no usable literal prefix
        /// <summary>
        /// Exact keys of 12 or more characters without a newline, bucketed by their first SegKey
        /// characters and sorted longest first, for the known-sentence step of TranslatePiece.
        /// </summary>
        private static readonly Dictionary<string, List<string>> s_byPrefix = new Dictionary<string, List<string>>(StringComparer.Ordinal);

        /// <summary>
        /// Matches "{digits}"; its capture group makes Split return the placeholder numbers between
        /// the literals.
        /// </summary>
        private static readonly Regex s_placeholder = new Regex(@"\{(\d+)\}", RegexOptions.Compiled);

        /// <summary>
        /// Entry count at which CachePut starts a new generation.
        /// </summary>
        private const int CacheCap = 6000;
        /// <summary>
        /// Bucket length for s_byPrefix; TranslatePiece only tries the known-sentence step on
        /// strings longer than this.
        /// </summary>
        private const int SegKey = 8;
        /// <summary>
        /// Number of opening literal characters used to bucket templates and to pick a bucket for
        /// an input.
        /// </summary>
        private const int PrefixLen = 4;

        /// <summary>
        /// False until Load has run; L returns its input while it is false.
        /// </summary>
        private static bool s_ready;

        public static bool IsEnglish => Code == "en";

        // ---------------------------------------------------------------------
        // configuration
        // ---------------------------------------------------------------------
        public static ConfigEntry<string> LanguageOverride;     // "Auto" or a language code
        /// <summary>
        /// Read on each NeedsSystemFont call; an unreadable entry counts as "Auto".
        /// </summary>
        public static ConfigEntry<string> SystemFontMode;       // "Auto" | "On" | "Off"
        /// <summary>
        /// Checked both in L and again in NoteMissing before anything is recorded.
        /// </summary>
        public static ConfigEntry<bool> LogMissing;             // write untranslated strings to disk

        /// <summary>
        /// Binds the three entries under the "1 Language" section, then loads the tables; a binding
        /// failure is only logged, and Load then treats the null override as "Auto".
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            try
            {
                // The accepted override values are "Auto" plus every code in Languages, "en" and
                // "es-419" included.
                var codes = new List<string> { "Auto" };
                foreach (string[] l in Languages) codes.Add(l[0]);
                LanguageOverride = cfg.Bind("1 Language", "Language", "Auto",
                    new ConfigDescription("Language for the mod's text. Auto follows Valheim's own language setting. " +
                    "Codes: en, fr, it, de, es (Spain), es-419 (Latin America), ru, pt-BR, pl, zh-Hans, zh-Hant, ja, ko. " +
                    "Restart the game after changing it.", new AcceptableValueList<string>(codes.ToArray())));
                SystemFontMode = cfg.Bind("1 Language", "SystemFont", "Auto",
                    new ConfigDescription("Use a system font for the mod's windows. Auto turns it on for Russian, " +
                    "Chinese, Japanese and Korean, whose letters the game's own fonts don't have.",
                    new AcceptableValueList<string>("Auto", "On", "Off")));
                LogMissing = cfg.Bind("1 Language", "LogMissingText", false,
                    "Write any on-screen text that has no translation yet to Translations/missing-<code>.txt (for translators).");
            }
            catch (Exception e) { Logger.LogWarning("FefLoc: config: " + e.Message); }
            Load();
        }

        /// <summary>The game's active language id ("Turkish", "Chinese_Trad", "French"...).</summary>
        public static string ValheimLanguage()
        {
            // Prefers the live Localization instance; if it doesn't exist yet or returns empty,
            // the stored "language" player preference is used, then "English".
            try { if (Localization.instance != null) { string l = Localization.instance.GetSelectedLanguage(); if (!string.IsNullOrEmpty(l)) return l; } } catch { }
            try { return PlayerPrefs.GetString("language", "English"); } catch { }
            return "English";
        }

        public static string CodeForValheim(string lang)
        {
            if (string.IsNullOrEmpty(lang)) return "en";
            // Chinese_Trad must be tested before the plain Chinese prefix, which would also match
            // it: "Chinese_Trad" gives "zh-Hant", while "Chinese" gives "zh-Hans".
            if (lang.StartsWith("Chinese_Trad", StringComparison.OrdinalIgnoreCase)) return "zh-Hant";
            if (lang.StartsWith("Chinese", StringComparison.OrdinalIgnoreCase)) return "zh-Hans";
            // Any Portuguese variant maps to pt-BR, the one Portuguese table.
            if (lang.StartsWith("Portuguese", StringComparison.OrdinalIgnoreCase)) return "pt-BR";
            // Case-insensitive name match; es-419's empty name is skipped, so "Spanish" yields
            // "es" and es-419 is reachable only through the override.
            foreach (string[] l in Languages) if (l[1].Length > 0 && string.Equals(l[1], lang, StringComparison.OrdinalIgnoreCase)) return l[0];
            return "en";     // Hungarian, Turkish, Finnish, Vietnamese, Thai, Swedish, Dutch...
        }

        /// <summary>The language name Valheim uses for a code.</summary>
        public static string ValheimNameForCode(string code)
        {
            // The Latin American table is registered under the game's Spanish name, since that row
            // has no name of its own.
            if (code == "es-419") return "Spanish";
            foreach (string[] l in Languages) if (l[0] == code) return l[1];
            // Unknown codes report "English", which Load uses to detect codes it has no table for.
            return "English";
        }

        public static string DisplayName(string code)
        {
            foreach (string[] l in Languages) if (l[0] == code) return l[2];
            // Unknown codes are shown as the code itself.
            return code;
        }

        /// <summary>
        /// Holds the loose &lt;code&gt;.json override files as well as the missing and export
        /// files.
        /// </summary>
        public static string TranslationsFolder => Path.Combine(Paths.ConfigPath, "FifthEditionFantasy", "Translations");

        /// <summary>
        /// Resets every table and cache before loading, so calling it again switches language.
        /// </summary>
        public static void Load()
        {
            string over = "Auto";
            try { if (LanguageOverride != null) over = LanguageOverride.Value; } catch { }
            // An empty or "Auto" override follows the game's language; any other value is taken as
            // a code, e.g. "tr" maps to no game name and becomes "en" below.
            string want = string.IsNullOrEmpty(over) || over == "Auto"
                ? CodeForValheim(ValheimLanguage()) : over;

            // a code the mod has no table for falls back to English
            if (want != "en" && ValheimNameForCode(want) == "English" && want != "es-419")
                want = "en";

            // State is reset before any table is read, so with English or a failed load the tables
            // stay empty and translation returns its input.
            Code = want;
            s_exact = new Dictionary<string, string>(StringComparer.Ordinal);
            s_cache.Clear(); s_cacheOld.Clear();
            s_tplByPrefix.Clear(); s_tplLoose.Clear(); s_byPrefix.Clear();
            // Forgets the collected missing lines too; a file already written stays on disk.
            s_missing.Clear();
            s_font = null;
            // Set even for English, so L gets past the readiness check and returns early on the
            // Code check.
            s_ready = true;

            if (want == "en") { Logger.LogInfo("FefLoc: English."); return; }

            int loaded = 0;
            // Sources load in priority order and Merge lets later ones overwrite earlier keys: for
            // es-419 the es table, then the es-419 table, then a loose Translations/<code>.json
            // for player overrides. An exception while reading or parsing skips the remaining
            // sources and is logged, keeping what was merged so far.
            try
            {
                if (want == "es-419") loaded += Merge(ReadEmbedded("es"));      // base, then the regional tweaks
                loaded += Merge(ReadEmbedded(want));
                string p = Path.Combine(TranslationsFolder, want + ".json");
                if (File.Exists(p)) loaded += Merge(ParseJson(File.ReadAllText(p, Encoding.UTF8)));
            }
            catch (Exception e) { Logger.LogWarning("FefLoc: loading " + want + ": " + e); }

            BuildTemplates();
            // The template count sums the loose list and every prefix bucket.
            Logger.LogInfo("FefLoc: " + DisplayName(want) + " (" + want + "), " + s_exact.Count + " entries, " + (s_tplLoose.Count + CountPrefixed()) + " templates.");
        }

        private static int CountPrefixed() { int n = 0; foreach (var l in s_tplByPrefix.Values) n += l.Count; return n; }

        /// <summary>
        /// Copies entries into s_exact, last writer wins; empty keys and empty or null values are
        /// skipped, so they never hide an earlier translation. The return counts every entry of d,
        /// skipped ones included, and a null table (no such resource) counts as 0.
        /// </summary>
        private static int Merge(Dictionary<string, string> d)
        {
            if (d == null) return 0;
            foreach (KeyValuePair<string, string> kv in d)
                if (!string.IsNullOrEmpty(kv.Key) && kv.Value != null && kv.Value.Length > 0)
                    s_exact[kv.Key] = kv.Value;
            return d.Count;
        }

        /// <summary>
        /// Takes the first manifest resource whose name ends with ".lang.&lt;code&gt;.json.deflate"
        /// (case-insensitive), inflates it and parses it; returns null when there is none.
        /// </summary>
        private static Dictionary<string, string> ReadEmbedded(string code)
        {
            // embedded resources are raw deflate streams
            Assembly asm = Assembly.GetExecutingAssembly();
            string want = ".lang." + code + ".json.deflate";
            foreach (string n in asm.GetManifestResourceNames())
                if (n.EndsWith(want, StringComparison.OrdinalIgnoreCase))
                    using (var s = asm.GetManifestResourceStream(n))
                    using (var d = new System.IO.Compression.DeflateStream(s, System.IO.Compression.CompressionMode.Decompress))
                    using (var r = new StreamReader(d, Encoding.UTF8))
                        return ParseJson(r.ReadToEnd());
            return null;
        }

        // ---------------------------------------------------------------------
        // templates
        // ---------------------------------------------------------------------
        private static void BuildTemplates()
        {
            // Only keys that contain at least one {n} become templates.
            foreach (KeyValuePair<string, string> kv in s_exact)
            {
                if (kv.Key.IndexOf('{') < 0 || !s_placeholder.IsMatch(kv.Key)) continue;
                try
                {
                    // e.g. "You have {0} coins" splits into ["You have ", "0", " coins"], with
                    // literals at even indexes and placeholder numbers at odd ones.
                    string[] parts = s_placeholder.Split(kv.Key);            // [lit, "0", lit, "1", lit...]
                    var rx = new StringBuilder("^");
                    string longest = ""; int litLen = 0;
                    for (int i = 0; i < parts.Length; i++)
                    {
                        // Literals are escaped verbatim; Longest keeps the longest trimmed
                        // literal, here "You have" (8 characters) beating "coins" (5).
                        if (i % 2 == 0)
                        {
                            rx.Append(Regex.Escape(parts[i]));
                            litLen += parts[i].Length;
                            if (parts[i].Trim().Length > longest.Length) longest = parts[i].Trim();
                        }
                        else
                        {
                            // placeholders are captured minimally by default, so the literal text after one decides
                            // where it ends; a placeholder must capture at least one character.
                            // a placeholder at the very start or end of the key may capture nothing
                            bool trimLeft = i == 1 && parts[0].Length == 0 || i == parts.Length - 2 && parts[parts.Length - 1].Length == 0;
                            // a placeholder directly after another one may capture nothing
                            bool pluralTail = i >= 3 && parts[i - 1].Length == 0;
                            // a placeholder directly followed by another one captures greedily
                            bool exactTail = i + 2 < parts.Length && parts[i + 1].Length == 0;
                            // a placeholder glued to the preceding letters is a suffix and may capture nothing
                            bool mergedLead = parts[i - 1].Length > 0 && char.IsLetterOrDigit(parts[i - 1][parts[i - 1].Length - 1]);
                            // exactTail is checked first and gives greedy ".+"; otherwise an
                            // optional position gets lazy ".*?" and the rest lazy ".+?". For "{0}
                            // item{1}", p0 opens the key and p1 follows the "m" and ends it, so
                            // both are ".*?", and "3 item" and "3 items" both match.
                            string pl = exactTail ? ".+" : trimLeft || pluralTail || mergedLead ? ".*?" : ".+?";
                            // The group is named "p" plus the placeholder number, which
                            // TryTemplate looks up by the same number in the target.
                            rx.Append("(?<p" + parts[i] + ">" + pl + ")");
                        }
                    }
                    // Anchored at both ends, so a template only matches a whole string, never a
                    // substring.
                    rx.Append('$');
                    // Keys such as "{0}{1}" or "{0} {1}", with under two literal characters, are
                    // dropped because they would match nearly anything.
                    if (litLen < 2) continue;                                // a template that is all placeholders is unsafe
                    // Singleline lets "." in the placeholders span newlines.
                    var t = new Tpl { Key = kv.Key, Target = kv.Value, Longest = longest, LiteralLen = litLen,
                                      Rx = new Regex(rx.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant) };
                    // Bucketed by the first PrefixLen characters of the opening literal: "You have
                    // {0} coins" goes under "You ", while "{0} item{1}" has an empty opening and
                    // goes to s_tplLoose.
                    string lead = parts[0];
                    if (lead.Length >= PrefixLen)
                    {
                        string p = lead.Substring(0, PrefixLen);
                        if (!s_tplByPrefix.TryGetValue(p, out List<Tpl> l)) s_tplByPrefix[p] = l = new List<Tpl>();
                        l.Add(t);
                    }
                    else s_tplLoose.Add(t);
                }
                catch { /* one bad key must not take the mod down */ }
            }

            foreach (string k in s_exact.Keys)
            {
                // Keys shorter than 12 characters or spanning lines are left out, so every
                // bucketed key is longer than SegKey.
                if (k.Length < 12 || k.IndexOf('\n') >= 0) continue;
                string p = k.Substring(0, SegKey);
                if (!s_byPrefix.TryGetValue(p, out List<string> l)) s_byPrefix[p] = l = new List<string>();
                l.Add(k);
            }
            // Longest first, so TranslatePiece prefers the longest known sentence that opens the
            // input.
            foreach (List<string> l in s_byPrefix.Values) l.Sort((a, b) => b.Length.CompareTo(a.Length));
            // Descending literal length puts the most specific templates first, since
            // MatchTemplate returns the first success.
            Comparison<Tpl> cmp = (a, b) => b.LiteralLen.CompareTo(a.LiteralLen);
            foreach (List<Tpl> l in s_tplByPrefix.Values) l.Sort(cmp);
            s_tplLoose.Sort(cmp);
        }

        // ---------------------------------------------------------------------
        // lookup
        // ---------------------------------------------------------------------
        /// <summary>Translate an English UI string.  Unknown text stays English.</summary>
        public static string L(string s)
        {
            // Returns the input reference itself when nothing applies, which the GUIContent
            // overload relies on to detect that nothing changed.
            if (!s_ready || Code == "en" || string.IsNullOrEmpty(s)) return s;
            if (s_cache.TryGetValue(s, out string v)) return v;
            if (s_cacheOld.TryGetValue(s, out v)) { CachePut(s, v); return v; }
            // Strings with fewer than two letters ("5", "x2", "+") are returned without caching or
            // logging.
            if (!HasLetters(s)) return s;

            string r;
            // Any exception from the pipeline counts as no translation; the result, translated or
            // not, is cached, so the pipeline runs once per string until the string rotates out.
            try { r = Translate(s, 0) ?? s; } catch { r = s; }
            CachePut(s, r);
            // LogUntranslated compares the input and the result line by line.
            if (LogMissing?.Value == true) LogUntranslated(s, r);
            return r;
        }

        private static void CachePut(string s, string r)
        {
            // When s_cache holds 6000 entries it becomes the old generation, and the previous old
            // one is cleared and reused as the new, empty s_cache. Strings looked up since the
            // last rotation survive one more rotation, and at most about 12000 results are held.
            if (s_cache.Count >= CacheCap)                      // two generations instead of dropping the whole cache at once
            { var tmp = s_cacheOld; s_cacheOld = s_cache; tmp.Clear(); s_cache = tmp; }
            s_cache[s] = r;
        }

        /// <summary>GUIContent wrapper (text + tooltip), returning a new content only when something changed.</summary>
        public static GUIContent L(GUIContent c)
        {
            if (c == null || Code == "en") return c;
            string t = L(c.text), tip = L(c.tooltip);
            // Reference checks, not value checks: when L hands back the very same string objects,
            // the original content is returned; otherwise a new content keeps the image.
            if (ReferenceEquals(t, c.text) && ReferenceEquals(tip, c.tooltip)) return c;
            return new GUIContent(t, c.image, tip);
        }

        public static string[] L(string[] a)
        {
            if (a == null || Code == "en") return a;
            var r = new string[a.Length];
            // Element by element through L, always into a new array.
            for (int i = 0; i < a.Length; i++) r[i] = L(a[i]);
            return r;
        }

        public static GUIContent[] L(GUIContent[] a)
        {
            if (a == null || Code == "en") return a;
            var r = new GUIContent[a.Length];
            for (int i = 0; i < a.Length; i++) r[i] = L(a[i]);
            return r;
        }

        /// <summary>Textures are returned unchanged.</summary>
        public static Texture L(Texture t) => t;

        /// <summary>Translate a composite "{0}" format string and fill it.</summary>
        public static string F(string format, params object[] args)
        {
            // A translated format whose placeholders don't fit args makes string.Format throw, and
            // the English format is used instead; errors from the English format itself are not
            // caught.
            try { return string.Format(L(format), args); } catch { return string.Format(format, args); }
        }

        /// <summary>
        /// Adds the English values to the CustomLocalization and, for the active language,
        /// their translations (see AddActive).
        /// </summary>
        public static void AddEnglish(CustomLocalization loc, Dictionary<string, string> english)
        {
            // The English table is registered in every case; the translated one follows.
            loc.AddTranslation("English", english);
            AddActive(loc, english);
        }

        public static void AddActive(CustomLocalization loc, Dictionary<string, string> english)
        {
            try
            {
                // Can run before Init, in which case Load runs with no override bound and follows
                // the game language.
                if (!s_ready) Load();
                if (Code == "en" || english == null) return;
                var translated = new Dictionary<string, string>(english.Count, StringComparer.Ordinal);
                // Keys stay as they are and only values go through L, so the active table mirrors
                // the English keys.
                foreach (KeyValuePair<string, string> kv in english) translated[kv.Key] = L(kv.Value);
                string vh = ValheimNameForCode(Code);
                loc.AddTranslation(vh, translated);
                // e.g. with override "de" while the game reports "Turkish", the table is added
                // under "German" and again under "Turkish", so it shows under the language the
                // game actually uses.
                string lang = ValheimLanguage();                          // Valheim keeps a table under the id it reports
                if (!string.Equals(lang, ValheimNameForCode(Code), StringComparison.OrdinalIgnoreCase) && lang != "English")
                    loc.AddTranslation(lang, translated);
            }
            catch (Exception e) { Logger.LogWarning("FefLoc.AddActive: " + e.Message); }
        }

        // ---------------------------------------------------------------------
        // fonts
        // ---------------------------------------------------------------------
        public static bool NeedsSystemFont
        {
            get
            {
                string m = "Auto";
                try { if (SystemFontMode != null) m = SystemFontMode.Value; } catch { }
                if (m == "On") return true;
                if (m == "Off") return false;
                // Any value other than "On" or "Off" counts as "Auto", which turns the font on
                // only for these five codes.
                return Code == "ru" || Code == "zh-Hans" || Code == "zh-Hant" || Code == "ja" || Code == "ko";
            }
        }

        private static Font s_font;
        /// <summary>
        /// Set on the first attempt and never cleared, so font creation is tried at most once per
        /// run, even when it failed.
        /// </summary>
        private static bool s_fontTried;

        /// <summary>A system font for scripts the shipped UI fonts have no glyphs for.</summary>
        public static Font Font(Font f)
        {
            // English, or a mode that needs no system font, returns the caller's font unchanged.
            if (Code == "en" || !NeedsSystemFont) return f;
            if (s_font == null && !s_fontTried)
            {
                s_fontTried = true;
                try
                {
                    string[] os;
                    // Candidate names per script in order of preference; Russian falls to the
                    // default list.
                    switch (Code)
                    {
                        case "zh-Hans": os = new[] { "Microsoft YaHei UI", "Microsoft YaHei", "SimHei", "PingFang SC", "Noto Sans CJK SC", "Arial Unicode MS" }; break;
                        case "zh-Hant": os = new[] { "Microsoft JhengHei UI", "Microsoft JhengHei", "PMingLiU", "PingFang TC", "Noto Sans CJK TC", "Arial Unicode MS" }; break;
                        case "ja": os = new[] { "Yu Gothic UI", "Meiryo UI", "Meiryo", "MS Gothic", "Hiragino Sans", "Noto Sans CJK JP", "Arial Unicode MS" }; break;
                        case "ko": os = new[] { "Malgun Gothic", "Gulim", "Apple SD Gothic Neo", "Noto Sans CJK KR", "Arial Unicode MS" }; break;
                        default: os = new[] { "Segoe UI", "Arial", "Helvetica", "DejaVu Sans", "Liberation Sans" }; break;
                    }
                    // Unity builds a dynamic font from the first of these names found installed,
                    // at size 16.
                    s_font = UnityEngine.Font.CreateDynamicFontFromOSFont(os, 16);
                }
                catch (Exception e) { Logger.LogWarning("FefLoc: system font: " + e.Message); }
            }
            // Falls back to the given font when creation failed or was never possible.
            return s_font ?? f;
        }

        /// <summary>TMP font assets are returned unchanged.</summary>
        public static TMPro.TMP_FontAsset Font(TMPro.TMP_FontAsset f) => f;
        // ---------------------------------------------------------------------
        // translation pipeline
        // ---------------------------------------------------------------------
        private static string Translate(string s, int depth)
        {
            if (s_exact.TryGetValue(s, out string hit)) return hit;
            // the game's own "[semantic_keys]" - a literal bracketed key with no space is never display text
            if (s.Length > 2 && s[0] == '[' && s[s.Length - 1] == ']' && s.IndexOf(' ') < 0 && Localization.instance != null)
            {
                // Strips the brackets and asks the game to localize "$key"; a non-empty answer
                // that isn't bracketed replaces the string.
                string v = Localization.instance.Localize("$" + s.Substring(1, s.Length - 2));
                if (!string.IsNullOrEmpty(v) && v[0] != '[') return v;        // unknown key stays bracketed = keep English
            }
            if (!HasLetters(s)) return s;
            // Depth cap for the Translate/TryTemplate recursion; past 5 the input is returned as
            // it is.
            if (depth > 5) return s;

            // Whole-string templates come before line splitting, so a template with a newline in
            // its key still matches the full message.
            string t = MatchTemplate(s, depth);
            if (t != null) return t;

            // a multi-line message is translated line by line
            if (s.IndexOf('\n') >= 0)
            {
                // Split on '\n' only; a trailing '\r' is removed before lookup and put back after,
                // so CRLF text keeps its line endings.
                string[] lines = s.Split(new[] { '\n' });
                bool any = false;
                for (int i = 0; i < lines.Length; i++)
                {
                    string l = lines[i], tail = "";
                    if (l.EndsWith("\r")) { tail = "\r"; l = l.Substring(0, l.Length - 1); }
                    string tr = TranslatePiece(l, depth + 1);
                    if (!ReferenceEquals(tr, l) && tr != l) any = true;
                    lines[i] = tr + tail;
                }
                // When no line changed, the original reference is returned.
                if (!any) return s;
                return string.Join("\n", lines);
            }
            return TranslatePiece(s, depth + 1) ?? s;
        }

        /// <summary>Translate one line or fragment.</summary>
        private static string TranslatePiece(string s, int depth)
        {
            // Each step below either returns or falls through; several return s directly when
            // their part stays untranslated, which ends the search.
            if (s.Length == 0 || !HasLetters(s)) return s;
            if (s_exact.TryGetValue(s, out string hit)) return hit;
            // Stops past depth 6; every recursive call below adds one.
            if (depth > 6) return s;

            // templates first, then case variants
            string templated = MatchTemplate(s, depth);
            if (templated != null) return templated;

            string variant = CaseVariant(s);
            if (variant != null) return variant;

            int a = 0, b = s.Length;
            while (a < b && char.IsWhiteSpace(s[a])) a++;
            while (b > a && char.IsWhiteSpace(s[b - 1])) b--;
            // Surrounding whitespace is peeled off and put back: "  Close " translates "Close" and
            // keeps two leading spaces and one trailing. If the core stays English, the string is
            // returned whole without trying the later steps.
            if (a > 0 || b < s.Length)
            {
                string core = s.Substring(a, b - a);
                string tr = TranslatePiece(core, depth + 1);
                if (tr != core) return s.Substring(0, a) + tr + s.Substring(b);
                return s;
            }

            // tags: translate the text between <color=..> <b> ... </size> markup, keep the markup verbatim
            if (s.IndexOf('<') >= 0 && s.IndexOf('>') > 0)
            {
                // s_tag's capture group keeps the tags in Split's output: "<b>Attack</b> now"
                // gives ["", "<b>", "Attack", "</b>", " now"].
                string[] parts = s_tag.Split(s);
                if (parts.Length > 1)
                {
                    bool any = false;
                    var sb = new StringBuilder(s.Length + 16);
                    foreach (string p in parts)
                    {
                        if (p.Length == 0) continue;
                        // Tags are copied unchanged; the text parts, here "Attack" and " now", go
                        // back through TranslatePiece.
                        if (s_tag.IsMatch(p) && p[0] == '<') { sb.Append(p); continue; }
                        string tr = TranslatePiece(p, depth + 1);
                        if (tr != p) any = true;
                        sb.Append(tr);
                    }
                    if (any) return sb.ToString();
                    return s;
                }
            }

            // leading list/bracket/quote markers
            Match lead = s_lead.Match(s);
            // s_lead takes list markers, "1." or "2)" numbering, a bracketed label of up to 24
            // characters or a parenthesised one of up to 12, plus the whitespace after it: "- Fire
            // bolt" splits into "- " and "Fire bolt".
            if (lead.Success && lead.Length < s.Length)
            {
                string rest = s.Substring(lead.Length);
                string tr = TranslatePiece(rest, depth + 1);
                if (tr != rest) return lead.Value + tr;
                return s;               // a bracketed title with no translation stays English as a whole
            }

            // trailing numbers: stats like "Talk Range: (+100%)" - the number is data, the word is not
            Match trNum = s_trailNum.Match(s);
            // e.g. "Range: 100%" gives the head "Range:" and the tail " 100%"; the head is
            // translated and the tail copied. An untranslated head falls through to the next step.
            if (trNum.Success && trNum.Index > 0)
            {
                string head = s.Substring(0, trNum.Index);
                if (HasLetters(head))
                {
                    string tr = TranslatePiece(head, depth + 1);
                    if (tr != head) return tr + trNum.Value;
                }
            }

            // Trailing runs of ":", ".", "!", "?" or "…" are cut off: "Loading..." looks up
            // "Loading" exactly or as a template, without further splitting, and re-appends "...".
            Match tm = s_trail.Match(s);
            if (tm.Success && tm.Index > 0)
            {
                string core = s.Substring(0, tm.Index);
                if (s_exact.TryGetValue(core, out string c)) return c + tm.Value;
                string tpl = MatchTemplate(core, depth);
                if (tpl != null) return tpl + tm.Value;
            }

            // a longer string that opens with a known sentence: translate the sentence, then the rest
            string flipped = char.IsLetter(s[0]) ? (char.IsUpper(s[0]) ? char.ToLowerInvariant(s[0]) : char.ToUpperInvariant(s[0])) + s.Substring(1) : s;
            // The bucket is found from the first SegKey characters as written or with the first
            // letter's case flipped; keys not shorter than s are skipped.
            if (s.Length > SegKey && (s_byPrefix.TryGetValue(s.Substring(0, SegKey), out List<string> known) || s_byPrefix.TryGetValue(flipped.Substring(0, SegKey), out known)))
            {
                foreach (string k in known)
                {
                    if (k.Length >= s.Length) continue;
                    if (!s.StartsWith(k, StringComparison.Ordinal) && !flipped.StartsWith(k, StringComparison.Ordinal)) continue;
                    // A known key counts only at a word or punctuation boundary: with key "Welcome
                    // to the camp." and input "Welcome to the camp. Rest here.", the key's
                    // translation is kept and " Rest here." is translated on its own, which the
                    // whitespace step trims.
                    char next = s[k.Length];
                    if (char.IsWhiteSpace(next) || char.IsPunctuation(next) || char.IsPunctuation(k[k.Length - 1]))
                        return s_exact[k] + TranslatePiece(s.Substring(k.Length), depth + 1);
                }
            }

            // clauses: split at the first separator found and translate both sides
            foreach (string sep in s_seps)
            {
                // Separators are tried in s_seps order, and one at the very start or end of s is
                // ignored.
                int at = s.IndexOf(sep, StringComparison.Ordinal);
                if (at <= 0 || at + sep.Length >= s.Length) continue;
                string left = s.Substring(0, at), right = s.Substring(at + sep.Length);
                if (!HasLetters(left) && !HasLetters(right)) continue;
                string lTr = TranslatePiece(left, depth + 1), rTr = TranslatePiece(right, depth + 1);
                // e.g. "Level: 5" with no "Level" entry but a "Level:" entry yields that label, a
                // space unless the label already ends with one, and "5".
                if (lTr == left && sep == ": " && s_exact.TryGetValue(left + ":", out string label))
                    return label + (label.EndsWith(" ") ? "" : " ") + rTr;
                // When neither side translates, the loop ends instead of trying later separators.
                if (lTr == left && rTr == right) break;
                return lTr + sep + rTr;
            }

            // "text (inner)": translate both parts
            int d = s.IndexOf(" (", StringComparison.Ordinal);
            // e.g. "Fire Bolt (cantrip)" splits at the first " (" into "Fire Bolt" and "cantrip",
            // the inner part being everything up to the final ")".
            if (d > 0 && s.EndsWith(")"))
            {
                string core = s.Substring(0, d);
                string inner = s.Substring(d + 2, s.Length - d - 3);
                string cTr = TranslatePiece(core, depth + 1), iTr = TranslatePiece(inner, depth + 1);
                if (cTr != core || iTr != inner) return cTr + " (" + iTr + ")";
            }

            // case: many English fragments lead with a lowercase variant
            if (char.IsLetter(s[0]))
            {
                // The other leading case, with an uppercase first letter restored on the result.
                string flip = (char.IsUpper(s[0]) ? char.ToLowerInvariant(s[0]) : char.ToUpperInvariant(s[0])) + s.Substring(1);
                if (s_exact.TryGetValue(flip, out string f2) && f2.Length > 0)
                    return char.IsUpper(s[0]) ? char.ToUpper(f2[0]) + f2.Substring(1) : f2;
            }
            // Nothing matched, so the fragment stays English.
            return s;
        }

        /// <summary>
        /// A fragment whose only problem is capital letters: "SWAMP", "INFORMATION", "YES", "CLOSE".
        /// Tries the other leading case first and then, for all-caps text, the exact and template tables.
        /// Returns null otherwise.
        /// </summary>
        private static string CaseVariant(string s)
        {
            // Only text that starts with a letter has a case variant.
            if (s.Length == 0 || !char.IsLetter(s[0])) return null;
            string flip = (char.IsUpper(s[0]) ? char.ToLowerInvariant(s[0]) : char.ToUpperInvariant(s[0])) + s.Substring(1);
            // e.g. "close" with only "Close" known returns that translation with a lowercase first
            // letter, and "Close" with only "close" known gets it capitalised.
            if (s_exact.TryGetValue(flip, out string f1) && f1.Length > 0)
                return char.IsUpper(s[0]) ? char.ToUpper(f1[0]) + f1.Substring(1) : char.ToLower(f1[0]) + f1.Substring(1);

            bool allUpper = true;
            foreach (char c in s) if (char.IsLetter(c) && !char.IsUpper(c)) { allUpper = false; break; }
            // Only all-caps text of two or more characters goes on; non-letters are ignored, so
            // "HP 10" counts as all-caps.
            if (!allUpper || s.Length <= 1) return null;

            string lower = s.ToLowerInvariant();
            string head = char.ToUpperInvariant(lower[0]) + lower.Substring(1);
            // e.g. "SWAMP" tries "Swamp", then "swamp", and uppercases the translation; templates
            // are tried on the capitalised form at depth 1.
            if (s_exact.TryGetValue(head, out string f2) || s_exact.TryGetValue(lower, out f2)) return f2.ToUpper();
            string tpl = MatchTemplate(head, 1);
            if (tpl != null) return tpl.ToUpper();
            return null;
        }

        /// <summary>{n} templates: exact + translated variable + exact.</summary>
        private static string MatchTemplate(string s, int depth)
        {
            // The candidate bucket is chosen by the first PrefixLen characters of s, and its
            // templates come in descending literal length.
            if (s.Length >= PrefixLen && s_tplByPrefix.TryGetValue(s.Substring(0, PrefixLen), out List<Tpl> cands))
                foreach (Tpl t in cands) { string r = TryTemplate(t, s, depth); if (r != null) return r; }
            foreach (Tpl t in s_tplLoose)
            {
                // A template whose longest literal is absent from s cannot match, so its regex is
                // skipped.
                if (t.Longest.Length > 0 && s.IndexOf(t.Longest, StringComparison.Ordinal) < 0) continue;
                string r = TryTemplate(t, s, depth); if (r != null) return r;
            }
            return null;
        }

        /// <summary>
        /// Returns null when the regex fails; otherwise builds the translated target by replacing
        /// each {n} in it with the matching capture.
        /// </summary>
        private static string TryTemplate(Tpl t, string s, int depth)
        {
            Match m = t.Rx.Match(s);
            if (!m.Success) return null;
            string tgt = t.Target;
            return s_placeholder.Replace(tgt, ph =>
            {
                Group g = m.Groups["p" + ph.Groups[1].Value];
                // A placeholder in the target with no matching group in the key is left as "{n}".
                if (!g.Success) return ph.Value;
                // e.g. key "{0} arrow{1}" on "3 arrows" captures "s" for {1}; it is dropped when
                // the target has no Latin letter before {1}, and kept when a Latin letter precedes
                // it, as in a target "{0} flèche{1}".
                string v = g.Value;
                // a plural tail glued onto a word in the key is dropped, unless the target has a Latin letter right before it
                if (IsPluralEnding(v) && Glued(t.Key, ph.Value) && !LatinBefore(tgt, ph.Index))
                    return "";
                // Captures with two or more letters are translated below depth 4: exact entry,
                // then template, then the full Translate pipeline two levels deeper; numbers and
                // shorter captures are copied as they are.
                if (depth < 4 && HasLetters(v))
                {
                    if (s_exact.TryGetValue(v, out string mid)) return mid;
                    // the capture may itself be a template, or a sentence to translate again (depth-bounded)
                    string tmid = MatchTemplate(v, depth + 1);
                    if (tmid != null) return tmid;
                    return Translate(v, depth + 2) ?? v;
                }
                return v;
            });
        }

        /// <summary>
        /// The only captures treated as plural endings.
        /// </summary>
        private static bool IsPluralEnding(string v) => v == "s" || v == "es" || v == "y" || v == "ies";
        /// <summary>True when the placeholder directly continues a letter/digit run inside the key itself.</summary>
        private static bool Glued(string key, string ph)
        {
            // Uses the placeholder's first occurrence in the key; true when a letter or digit
            // directly precedes it, as the "m" does in "item{1}".
            int i = key.IndexOf(ph, StringComparison.Ordinal);
            return i > 0 && char.IsLetterOrDigit(key[i - 1]);
        }
        /// <summary>True when the target has a Latin letter directly before the placeholder.</summary>
        private static bool LatinBefore(string target, int at)
        {
            if (at <= 0) return false;
            char c = target[at - 1];
            // Only ASCII letters count, so an accented or non-Latin character before the slot lets
            // the ending drop.
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
        }

        private static bool HasLetters(string s)
        {
            int n = 0;
            // Stops at the second letter: "OK" is true, while "x5" and "5" are false.
            for (int i = 0; i < s.Length; i++) if (char.IsLetter(s[i])) if (++n >= 2) return true;
            return false;
        }

        private static string StripTags(string s) => s_tag.Replace(s, "");

        private static readonly HashSet<string> s_missing = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Any run of 1 to 40 characters without angle brackets, inside angle brackets, counts as a
        /// tag; the capture group makes Split keep the tags.
        /// </summary>
        private static readonly Regex s_tag = new Regex(@"(<[^<>]{1,40}>)", RegexOptions.Compiled);
        private static readonly Regex s_lead = new Regex(@"^(\s*(?:[-*•·>.,;:]+|\d+[.)]|\[[^\]]{1,24}\]|\([^)]{1,12}\))\s+)", RegexOptions.Compiled);
        private static readonly Regex s_trail = new Regex(@"(\s*[:.!?…]+|\s*\.\.\.)$", RegexOptions.Compiled);
        /// <summary>
        /// Whitespace, then an optional sign and "(", a digit, then digits, spaces and stat symbols
        /// up to the end.
        /// </summary>
        private static readonly Regex s_trailNum = new Regex(@"(\s+[-+]?\(?\d[\d\s/.,:%()+\-x×]*)$", RegexOptions.Compiled);
        /// <summary>
        /// The first separator present wins in TranslatePiece, so wide spacing and dashes split
        /// before colons and commas.
        /// </summary>
        private static readonly string[] s_seps = { "    ", "   ", "  ", " - ", " — ", " – ", " | ", " · ", ": ", " / ", "; ", ", " };

        private static void LogUntranslated(string s, string r)
        {
            // Input and result lines are paired by index; Translate keeps the line count, so line
            // i of the result belongs to line i of the input.
            string[] src = s.Split('\n'), dst = r.Split('\n');
            for (int i = 0; i < src.Length; i++)
            {
                string line = src[i].Trim();
                // Skips blank lines, lines with under two letters and lines that start with a
                // digit.
                if (line.Length == 0 || !HasLetters(line) || char.IsDigit(line[0])) continue;
                if (line[0] == '[' && line.EndsWith("]") && line.IndexOf(' ') < 0) continue;   // semantic key, never displayed anyway
                bool eng = false;
                // Looks for any ASCII letter; a line of only non-Latin letters is not English.
                foreach (char c in line) { if (c >= 128 || !char.IsLetter(c)) continue; eng = true; break; }
                if (!eng) continue;                                                            // no Latin letters, nothing to translate
                // A line whose result differs was translated; a line with no result line counts as
                // missing.
                if (i < dst.Length && dst[i].Trim() != line) continue;                          // a line that changed was translated
                NoteMissing(line);
            }
        }

        /// <summary>
        /// Real time of the last write; it starts at 0, so the first miss after the first ten
        /// seconds of the run writes at once.
        /// </summary>
        private static float s_lastMissingFlush;

        private static void NoteMissing(string s)
        {
            try
            {
                if (LogMissing?.Value != true) return;
                // Overlong lines and a full set are ignored, and duplicates stop at Add.
                if (s.Length > 400 || s_missing.Count > 20000) return;          // runtime text that is not really a string
                if (!s_missing.Add(s)) return;
                // throttle the rewrite of the file
                if (Time.realtimeSinceStartup - s_lastMissingFlush < 10f) return;
                // Within ten seconds of the last write the line only stays in memory; it reaches
                // disk with the next miss after that window, or with a FlushMissing call.
                FlushMissing();
            }
            catch { }
        }

        /// <summary>Writes everything collected so far to Translations/missing-&lt;code&gt;.txt (sorted and unique).</summary>
        public static void FlushMissing()
        {
            try
            {
                if (s_missing.Count == 0) return;
                // The timestamp is taken before writing, so a failing write is throttled too; I/O
                // errors are swallowed.
                s_lastMissingFlush = Time.realtimeSinceStartup;
                Directory.CreateDirectory(TranslationsFolder);
                var list = new List<string>(s_missing);
                list.Sort(StringComparer.Ordinal);
                // Rewrites the whole file instead of appending.
                File.WriteAllLines(Path.Combine(TranslationsFolder, "missing-" + Code + ".txt"), list.ToArray(), Encoding.UTF8);
            }
            catch { }
        }
        /// <summary>Writes every pair (embedded + loose) to TranslationsFolder/export-&lt;code&gt;.json, sorted, so a translator can see the keys.</summary>
        public static string Export()
        {
            // No try block, so I/O errors reach the caller. Writes the merged s_exact, where
            // loose-file entries have overridden embedded ones, as UTF-8 without a BOM; returns
            // the path.
            Directory.CreateDirectory(TranslationsFolder);
            var list = new List<string>(s_exact.Keys);
            list.Sort(StringComparer.Ordinal);
            var sb = new StringBuilder("{\n");
            for (int i = 0; i < list.Count; i++)
            {
                sb.Append("  ").Append(JsonStr(list[i])).Append(": ").Append(JsonStr(s_exact[list[i]]));
                // A comma after every pair but the last.
                sb.Append(i + 1 < list.Count ? ",\n" : "\n");
            }
            sb.Append("}\n");
            string p = Path.Combine(TranslationsFolder, "export-" + Code + ".json");
            File.WriteAllText(p, sb.ToString(), new UTF8Encoding(false));
            return p;
        }

        // ---------------------------------------------------------------------
        // tiny JSON reader/writer (the mod has no JSON library)
        // ---------------------------------------------------------------------
        public static Dictionary<string, string> ParseJson(string s)
        {
            // Accepts one flat object of string keys and string values; numbers, arrays or nested
            // objects throw FormatException. A duplicate key keeps its last value, and a comma
            // directly before "}" is accepted.
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            int i = 0;
            SkipWs(s, ref i);
            if (i >= s.Length || s[i] != '{') throw new FormatException("expected {");
            i++;
            while (true)
            {
                SkipWs(s, ref i);
                // An empty object yields an empty dictionary.
                if (i < s.Length && s[i] == '}') break;
                string k = ReadStr(s, ref i);
                SkipWs(s, ref i);
                if (s[i] != ':') throw new FormatException("expected : at " + i);
                i++;
                SkipWs(s, ref i);
                string v = ReadStr(s, ref i);
                d[k] = v;
                SkipWs(s, ref i);
                // Anything other than a comma ends the pair loop, and the closing-brace check
                // below then rejects anything that isn't "}".
                if (s[i] != ',') break;
                i++;
            }
            if (s[i] != '}') throw new FormatException("expected , or } at " + i);
            return d;
        }

        private static void SkipWs(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

        private static string ReadStr(string s, ref int i)
        {
            // Starts at the opening quote and leaves i just past the closing one.
            if (s[i] != '"') throw new FormatException("expected \" at " + i);
            i++;
            var sb = new StringBuilder();
            while (true)
            {
                char c = s[i++];
                if (c == '"') break;
                // Raw characters, newlines included, are copied as they are.
                if (c != '\\') { sb.Append(c); continue; }
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u': sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; break;
                    // Any other escaped character stands for itself, which covers \", \\ and \/.
                    default: sb.Append(e); break;
                }
            }
            return sb.ToString();
        }

        private static string JsonStr(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c); break;
                }
            }
            return sb.Append('"').ToString();
        }
    }
}
