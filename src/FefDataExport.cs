/*
 * Turns the mod's definition registries into JSON files on disk. A console command picks the
 * folder and calls Export, which asks Tables for seven lists of row dictionaries, one builder per
 * table. Each list is written as its own .json file by the nested Json writer, followed by a
 * manifest with row counts and the export time. Most per-row lookups are wrapped, so a failing one
 * leaves an empty or null field instead of aborting the table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;

namespace FairyRace
{
    // "fef export data": the mod's races, classes, subclasses, feats, spells, items and monsters as
    // JSON files, a cross-implementation handoff (tools/build_moddata.py --export turns them into the
    // Discord bot's moddata.json). Every table is read off the code's own database (names through
    // Localize, descriptions through the sheets' own text), so they cannot drift from the game.
    // Written on the machine, not over a wire.
    public static class FefDataExport
    {
        public static string DefaultDir => Path.Combine(Paths.ConfigPath, "FifthEditionFantasy", "export");

        public static void Commands()
        {
            FefAdmin.With(FefAdmin.Add("export data", "Write the mod's races, classes, subclasses, feats, spells, items and monsters to JSON files (for the wiki and the Discord bot's moddata.json - tools/build_moddata.py --export).", false),
                new object[] { FefArg.Text, "folder", false }).Local = a =>
                {
                    try
                    {
                        // All arguments are joined back with spaces, so an unquoted folder path
                        // containing spaces survives argument splitting, and then surrounding
                        // quotes are trimmed. With no argument the default folder under the
                        // BepInEx config path is used. Any failure is shown on the console and
                        // logged with its full exception.
                        var dir = a.Length > 0 ? string.Join(" ", a).Trim().Trim('"') : DefaultDir;
                        var counts = Export(dir);
                        FefAdmin.Out("Exported " + string.Join(", ", counts.Select(kv => kv.Value + " " + kv.Key)) + " to " + dir);
                    }
                    catch (Exception e)
                    {
                        FefAdmin.Out("fef: export failed: " + e.Message);
                        Jotunn.Logger.LogWarning("fef export data: " + e);
                    }
                };
        }

        public static Dictionary<string, int> Export(string dir)
        {
            // CreateDirectory does nothing if the folder exists, and same-named files are
            // overwritten. A throw part-way leaves the earlier tables written but no manifest, and
            // LastDir unchanged.
            Directory.CreateDirectory(dir);
            var tables = Tables();
            var counts = new Dictionary<string, int>();
            foreach (var t in tables)
            {
                // UTF8Encoding(false) writes UTF-8 without a byte-order mark.
                File.WriteAllText(Path.Combine(dir, t.Key + ".json"), Json.Write(t.Value), new UTF8Encoding(false));
                counts[t.Key] = t.Value.Count;
            }
            var manifest = new Dictionary<string, object>
            {
                { "format", "fef-export/1" },
                { "mod_version", "1.8.0" },
                { "exported_utc", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) },
                { "counts", counts.ToDictionary(k => k.Key, k => (object)k.Value) }
            };
            File.WriteAllText(Path.Combine(dir, "manifest.json"), Json.Write(manifest), new UTF8Encoding(false));
            LastDir = dir;
            return counts;
        }

        public static Dictionary<string, List<Dictionary<string, object>>> Tables()
        {
            return new Dictionary<string, List<Dictionary<string, object>>>
            {
                { "races", Races() },
                { "classes", Classes() },
                { "subclasses", Subclasses() },
                { "feats", Feats() },
                { "spells", Spells() },
                { "items", Items() },
                { "monsters", Monsters() },
            };
        }

        // Localize(token), or the fallback when the key is missing or the stand-in is shown
        private static string Loc(string token, string fallback)
        {
            // Uses the fallback when there is no Localization instance, the token is empty,
            // Localize throws or returns empty text, or the result starts with '['. For example, a
            // race whose token does not resolve is named by its Id.
            string l = null;
            try { l = Localization.instance != null && !string.IsNullOrEmpty(token) ? Localization.instance.Localize(token) : null; }
            catch { }
            return string.IsNullOrEmpty(l) || l.StartsWith("[") ? fallback : l;
        }

        /// <summary>
        /// Null becomes empty text, and markup is removed by the spell card's tag stripper before
        /// trimming.
        /// </summary>
        private static string Plain(string s) { return FefSpellCard.StripTags(s ?? "").Trim(); }

        public static List<Dictionary<string, object>> Races()
        {
            var list = new List<Dictionary<string, object>>();
            // The description and size lookups are guarded separately, so a failing race still
            // exports with empty text. Without a RaceDef, flight goes only to the id Fairy, carry
            // is 1, stealth 0 and resist null. With a def, resist is the effect and the kind
            // joined by a space.
            void Add(string id, string name, RaceDef d)
            {
                var desc = ""; try { desc = FairyCharacterSheetPanel.RaceDescription(id); } catch { }
                var size = ""; try { size = FefRaceBody.SizeText(id); } catch { }
                list.Add(new Dictionary<string, object>
                {
                    { "id", id },
                    { "name", name },
                    { "description", Plain(desc) },
                    { "size", size },
                    { "can_fly", d != null ? d.CanFly : id == "Fairy" },
                    { "carry", d != null ? d.CarryWeightMultiplier : 1f },
                    { "stealth", d != null ? d.StealthBonus : 0f },
                    { "resist", d != null && d.ResistEffect != RaceDamageEffect.None ? d.ResistEffect + " " + d.ResistKind : null }
                });
            }
            // The two built-in races have no RaceDef and always come first in the table.
            Add("Human", "Human", null);
            Add("Fairy", "Fairy", null);
            foreach (var d in RaceDefs.All) Add(d.Id, Loc(d.DisplayNameToken, d.Id), d);
            return list;
        }

        public static List<Dictionary<string, object>> Classes()
        {
            return ClassDefs.All.Select(d =>
            {
                // A hit die of 8 becomes "d8". A zero or failed lookup leaves hit at 0, and the
                // field becomes null.
                int hit = 0; try { hit = FifthEd.HitDie(d.Id); } catch { }
                return new Dictionary<string, object>
                {
                    { "id", d.Id },
                    { "name", Loc(d.DisplayNameToken, d.Id) },
                    { "hit_die", hit > 0 ? "d" + hit : null },
                    { "description", Plain(FairyClassAbilities.ClassAbilityDescription(d.Id)) },
                    { "subclasses", SubclassDefs.ForClass(d.Id).Select(s => (object)s.Name).ToList() }
                };
            }).ToList();
        }

        public static List<Dictionary<string, object>> Subclasses()
        {
            return SubclassDefs.All.Select(s => new Dictionary<string, object>
            {
                { "id", s.Id },
                { "class", s.ClassId },
                { "name", s.Name },
                { "description", Plain(s.Description) }
            }).ToList();
        }

        public static List<Dictionary<string, object>> Feats()
        {
            // Enum.GetValues yields one entry per named constant, so two names sharing a value
            // would appear twice; Distinct keeps one row per value. Each field keeps its fallback
            // (raw enum name, empty description, no prerequisite) when its lookup throws.
            return ((FairyFeat[])Enum.GetValues(typeof(FairyFeat))).Distinct().Select(f =>
            {
                string name = f.ToString();
                string desc = "";
                string pre = null;
                try { name = FairyCharacterSheetPanel.PrettyName(f.ToString()); } catch { }
                try { desc = FairyCharacterSheetPanel.FeatDescription(f); } catch { }
                try { pre = FeatPrereqs.RequirementText(f); } catch { }
                return new Dictionary<string, object>
                {
                    { "id", f.ToString() },
                    { "name", name },
                    { "description", Plain(desc) },
                    { "prerequisite", pre }
                };
            }).ToList();
        }

        public static List<Dictionary<string, object>> Spells()
        {
            var list = new List<Dictionary<string, object>>();
            // Distinct on ids exports a spell once even if it is defined more than once. Classes
            // stays null when FefSpellData has no entry for the spell.
            foreach (var ab in FairySpellDefs.All.Select(d => d.Id).Distinct())
            {
                var card = FefSpellCard.Build(ab);
                object classes = null;
                if (FefSpellData.TryGet(ab, out var data) && data != null)
                    classes = data.Classes.Select(x => (object)x).ToList();
                list.Add(new Dictionary<string, object>
                {
                    { "id", ab.ToString() },
                    { "name", card.Name },
                    { "level", card.Level },
                    { "school", card.School },
                    { "ritual", card.Ritual },
                    { "casting_time", card.CastTime },
                    { "range", card.Range },
                    { "components", card.Components },
                    { "duration", card.Duration },
                    { "effect", card.Effect.Length > 0 ? card.Effect.Replace("  |  ", "; ") : null },
                    { "description", Plain(card.Desc) },
                    { "learned_by", Plain(card.LearnedBy) },
                    { "classes", classes },
                    { "icon", card.Icon }
                });
            }
            return list;
        }

        public static List<Dictionary<string, object>> Items()
        {
            return FefSrdItemsData.Items.Select(i => new Dictionary<string, object>
            {
                { "id", i.Id },
                { "prefab", "FEF_SRD_" + i.Id },
                { "name", i.Name },
                { "description", Plain(i.Desc) },
                { "rarity", i.Rarity },
                { "kind", i.Kind.ToString() },
                { "category", string.IsNullOrEmpty(i.Category) ? null : i.Category },
                { "tier", i.Tier },
                { "recipe", string.IsNullOrEmpty(i.Recipe) ? null : i.Recipe },
                { "station", string.IsNullOrEmpty(i.Recipe) ? null : i.Station }
            }).ToList();
        }

        public static List<Dictionary<string, object>> Monsters()
        {
            // Biome None is written as null. Ability kinds are reduced to distinct names, so two
            // abilities of one kind list it once.
            return FefBestiaryData.All.Select(m => new Dictionary<string, object>
            {
                { "id", m.Id },
                { "prefab", m.PrefabName },
                { "name", m.Name },
                { "cr", m.Cr },
                { "kind", m.Kind },
                { "description", Plain(m.Lore) },
                { "biome", m.Biome != Heightmap.Biome.None ? m.Biome.ToString() : null },
                { "night_only", m.NightOnly },
                { "health", m.Health },
                { "faction", m.Faction.ToString() },
                { "abilities", m.Abilities.Select(a => a.Kind.ToString()).Distinct().Cast<object>().ToList() },
                { "drops", m.Drops.Select(d => (object)d).ToList() }
            }).ToList();
        }

        /// <summary>
        /// Empty until Export completes a whole run; after that it holds the folder written to.
        /// </summary>
        public static string LastDir = "";

        // A small, strict JSON writer (no BCL JsonSerializer exists on the game's mono), one space
        // per indent level.
        public static class Json
        {
            /// <summary>
            /// Starts at depth 0: {"a": [1]} comes out over five lines, with "a" indented one
            /// space, the 1 two spaces, and the closing ] one space.
            /// </summary>
            public static string Write(object o)
            {
                var sb = new StringBuilder();
                W(sb, o, 0);
                return sb.ToString();
            }

            /// <summary>
            /// Emits o at depth ind and indents its children by ind + 1 spaces. Case order matters:
            /// string must precede IEnumerable, because a string enumerates its characters and
            /// would otherwise become an array of one-character strings. The dictionary case must
            /// precede it for the same reason.
            /// </summary>
            private static void W(StringBuilder sb, object o, int ind)
            {
                switch (o)
                {
                    case null: sb.Append("null"); break;
                    case string s: Str(sb, s); break;
                    case bool b: sb.Append(b ? "true" : "false"); break;
                    case int i: sb.Append(i.ToString(CultureInfo.InvariantCulture)); break;
                    case long l: sb.Append(l.ToString(CultureInfo.InvariantCulture)); break;
                    // JSON has no NaN or Infinity, so those become null. Values are rounded to
                    // four places and trailing zeros dropped: 1.25f gives 1.25, 2f gives 2, and
                    // 1.1f, which widens to about 1.10000002, prints as 1.1.
                    case float f: sb.Append(float.IsNaN(f) || float.IsInfinity(f) ? "null" : Math.Round(f, 4).ToString("0.####", CultureInfo.InvariantCulture)); break;
                    case double d: sb.Append(double.IsNaN(d) || double.IsInfinity(d) ? "null" : Math.Round(d, 4).ToString("0.####", CultureInfo.InvariantCulture)); break;
                    case Dictionary<string, object> dict:
                        // Empty containers stay on one line as {} or []. Otherwise each entry gets
                        // its own line, and a comma follows every entry but the last.
                        if (dict.Count == 0) { sb.Append("{}"); break; }
                        sb.Append("{\n");
                        int n = 0;
                        foreach (var kv in dict)
                        {
                            sb.Append(' ', ind + 1);
                            Str(sb, kv.Key);
                            sb.Append(": ");
                            W(sb, kv.Value, ind + 1);
                            sb.Append(++n < dict.Count ? ",\n" : "\n");
                        }
                        sb.Append(' ', ind).Append('}');
                        break;
                    case IEnumerable en:
                        var items = en.Cast<object>().ToList();
                        if (items.Count == 0) { sb.Append("[]"); break; }
                        sb.Append("[\n");
                        for (int k = 0; k < items.Count; k++)
                        {
                            sb.Append(' ', ind + 1);
                            W(sb, items[k], ind + 1);
                            sb.Append(k + 1 < items.Count ? ",\n" : "\n");
                        }
                        sb.Append(' ', ind).Append(']');
                        break;
                    // Any other type, such as an enum, is written as its invariant string, so
                    // enums export by name.
                    default: Str(sb, Convert.ToString(o, CultureInfo.InvariantCulture)); break;
                }
            }

            private static void Str(StringBuilder sb, string s)
            {
                sb.Append('"');
                foreach (char c in s)
                {
                    switch (c)
                    {
                        case '"': sb.Append("\\\""); break;
                        case '\\': sb.Append("\\\\"); break;
                        case '\n': sb.Append("\\n"); break;
                        case '\r': sb.Append("\\r"); break;
                        case '\t': sb.Append("\\t"); break;
                        default:
                            if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                            else sb.Append(c);
                            break;
                    }
                }
                sb.Append('"');
            }
        }
    }
}
