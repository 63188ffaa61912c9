/*
 * Gathers every localized string whose key starts with "fairy_" or "fef_" and writes them as a
 * JSON template. The strings are read by reflection from the Localization instance's dictionary
 * fields. The file goes in the config folder, sorted by key. The fefexportlang command prints the
 * written path and the string count.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using Jotunn.Commands;
using Jotunn.Entities;

namespace FairyRace
{
    // Translating the mod is one JSON file: every key the mod registers, with English
    // next to it. A translation goes in BepInEx/plugins/<folder>/Translations/<Language>/.
    public static class FairyTranslations
    {
        // Walked through Localization's own dictionaries, keeping only the mod's keys.
        public static Dictionary<string, string> CollectEnglish()
        {
            var outd = new Dictionary<string, string>();
            var loc = Localization.instance;
            // Without a Localization instance, an empty dictionary is returned and the export
            // writes "{}".
            if (loc == null) return outd;
            var t = loc.GetType();
            // Scans declared instance fields of type Dictionary<string, string>; when a key
            // appears in several dictionaries, the last one read wins.
            foreach (var f in AccessTools.GetDeclaredFields(t))
            {
                if (f.IsStatic || f.FieldType != typeof(Dictionary<string, string>)) continue;
                var dict = f.GetValue(loc) as Dictionary<string, string>;
                if (dict == null) continue;
                foreach (var kv in dict)
                    if (kv.Key.StartsWith("fairy_") || kv.Key.StartsWith("fef_")) outd[kv.Key] = kv.Value;
            }
            return outd;
        }

        public static string Export()
        {
            var dict = CollectEnglish();
            string dir = Path.Combine(BepInEx.Paths.ConfigPath, "FifthEditionFantasy", "Translations", "English");
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "fifth_edition_fantasy.json");

            var sb = new StringBuilder("{\n");
            int n = 0;
            // Sorted by key. Every entry but the last gets a comma: with 3 entries, n reaches 1
            // and 2 with ",\n", and the third gets "\n".
            foreach (var kv in dict.OrderBy(k => k.Key))
            {
                sb.Append("  \"").Append(Esc(kv.Key)).Append("\": \"").Append(Esc(kv.Value)).Append('"');
                sb.Append(++n < dict.Count ? ",\n" : "\n");
            }
            sb.Append("}\n");
            File.WriteAllText(file, sb.ToString(), Encoding.UTF8);
            return file + " (" + dict.Count + " strings)";
        }

        /// <summary>
        /// Backslashes are escaped first so the escapes added afterwards are not doubled. Carriage
        /// returns are dropped, and null becomes "".
        /// </summary>
        static string Esc(string s)
        {
            return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"")
                .Replace("\n", "\\n").Replace("\r", "").Replace("\t", "\\t");
        }
    }

    public class FairyExportLangCommand : ConsoleCommand
    {
        public override string Name => "fefexportlang";
        public override string Help => "Fifth Edition Fantasy: write every English string to a JSON template for translators.";

        public override void Run(string[] args)
        {
            string f = FairyTranslations.Export();
            Console.instance?.Print(FefLoc.L("Wrote " + f + ". Translate the values, rename the folder to your language (e.g. German) and put it in BepInEx/plugins/<the mod's folder>/Translations/."));
        }
    }
}
