/*
 * Keeps a player's named job setups as one newline-separated string stored under Key. Each line is
 * a cleaned name, a tab, then the packed JobConfig text. All parses that string. Save, Load and
 * Delete each re-read it through All and match names case-insensitively after Clean, and Save and
 * Delete write the whole list back through Write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace FairyRace
{
    // named job setups you keep. Stored in this character, one
    // "Name<TAB>Pack" entry per line.
    public static class FefJobPresets
    {
        public const string Key = "fef_job_presets";

        /// <summary>
        /// Tabs and line breaks become spaces so a name can't split its entry; " a\tb \n" becomes
        /// "a b". Names longer than 40 characters are cut to 40 and trimmed again.
        /// </summary>
        public static string Clean(string name)
        {
            string n = (name ?? "").Replace('\n', ' ').Replace('\t', ' ').Replace('\r', ' ').Trim();
            return n.Length > 40 ? n.Substring(0, 40).Trim() : n;
        }

        public static List<KeyValuePair<string, string>> All(Player p)
        {
            var l = new List<KeyValuePair<string, string>>();
            foreach (string line in (CD.Get(p, Key, "") ?? "").Split('\n'))
            {
                int t = line.IndexOf('\t');
                // t > 0 skips lines with no tab or an empty name. Only the first tab splits, so
                // any later tabs stay in the value.
                if (t > 0) l.Add(new KeyValuePair<string, string>(line.Substring(0, t), line.Substring(t + 1)));
            }
            return l;
        }

        private static void Write(Player p, List<KeyValuePair<string, string>> l)
        {
            // An empty list is stored as null rather than as an empty string.
            CD.Set(p, Key, l.Count == 0 ? null : string.Join("\n", l.Select(kv => kv.Key + "\t" + kv.Value)));
        }

        public static bool Save(Player p, string name, JobConfig cfg)
        {
            name = Clean(name);
            if (p == null || cfg == null || name.Length == 0) return false;
            var l = All(p);
            int i = l.FindIndex(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase));
            var e = new KeyValuePair<string, string>(name, cfg.Pack());
            // Overwriting keeps the preset's place in the list and takes the new spelling of its
            // name.
            if (i >= 0) l[i] = e; else l.Add(e);
            Write(p, l);
            return true;
        }

        public static JobConfig Load(Player p, string name)
        {
            foreach (var kv in All(p))
                if (string.Equals(kv.Key, Clean(name), StringComparison.OrdinalIgnoreCase)) return JobConfig.Unpack(kv.Value);
            return null;
        }

        public static bool Delete(Player p, string name)
        {
            var l = All(p);
            int n = l.RemoveAll(kv => string.Equals(kv.Key, Clean(name), StringComparison.OrdinalIgnoreCase));
            if (n > 0) Write(p, l);
            return n > 0;
        }
    }
}
