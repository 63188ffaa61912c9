/*
 * Builds each race's look from line-based text and keeps the results in a case-insensitive
 * dictionary keyed by race. Load puts the text together from the embedded per-race files,
 * replacing or adding dev per-race files, or uses a single override file in place of all of them.
 * It then clears and refills the specs through Parse, bumps Version and logs a Fingerprint of the
 * result. Parse handles one keyword per line, sending `season` lines to ParseSeason and each
 * key=value token of a `part` line to ApplyKey. Get loads on first use, and SkinNow/HairNow choose
 * the colour for the current season, falling back to the untagged one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using Jotunn.Entities;
using Logger = Jotunn.Logger;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Per-race appearance: what each race looks like and what it's wearing, read from text
    /// that can be edited and reloaded without restarting the game.
    /// A race the text doesn't name gets no look spec.
    /// </summary>
    public static class RaceLooks
    {
        /// Bumped on every load, so cached looks can tell they are out of date.
        public static int Version;

        /// The single-file override of the looks.
        public static string ConfigPath =>
            FefCfg.DevFile("fairyrace_looks.txt", Path.Combine(Paths.ConfigPath, "fairyrace_looks.txt"));

        /// <summary>
        /// The override file, when it exists and is not older than the DLL, replaces the whole
        /// merged built-in text rather than merging with it; any read error is logged and the
        /// built-in text is kept.
        /// </summary>
        public static void Load()
        {
            // Clearing first means a race dropped from the text disappears on reload instead of
            // lingering from the previous load.
            Specs.Clear();
            string text = BuiltInText(out Source);
            try
            {
                if (File.Exists(ConfigPath))
                {
                    // When the assembly reports no location on disk, the age check is skipped and
                    // the override file is used.
                    string dll = typeof(RaceLooks).Assembly.Location;
                    if (!string.IsNullOrEmpty(dll) && File.Exists(dll)
                        && File.GetLastWriteTimeUtc(ConfigPath) < File.GetLastWriteTimeUtc(dll))
                    {
                        // A file older than the current build is a leftover: use the DLL's copies.
                        Logger.LogInfo("RaceLooks: ignoring " + ConfigPath + " (older than the mod DLL; delete it or run 'racelook export' again)");
                    }
                    else
                    {
                        // Source is set only after a successful read, so a failed read keeps the
                        // label BuiltInText produced.
                        text = File.ReadAllText(ConfigPath);
                        Source = ConfigPath;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("RaceLooks: couldn't read " + ConfigPath + ": " + ex.Message);
            }
            // Parse runs whichever text was chosen; bad lines are logged and skipped one by one,
            // so a partly broken file still yields every race it can.
            Parse(text);
            // Bumped after Parse, so anything that compares Version sees the new specs only once
            // they are complete.
            ++Version;
            Logger.LogInfo("RaceLooks: loaded " + Specs.Count + " race looks from " + Source + " (fingerprint " + Fingerprint() + ")");
        }

        public static LookSpec Get(string race)
        {
            // An empty dictionary means nothing has been loaded yet, so the first lookup loads.
            // The lookup ignores case, and a null or unknown race gives null.
            if (Specs.Count == 0) Load();
            return race != null && Specs.TryGetValue(race, out LookSpec spec) ? spec : null;
        }

        /// <summary>The season the player is in (0..3), or 0 if it can't be read.</summary>
        public static int SeasonNow
        {
            get
            {
                // Clamping keeps the index valid for the four-slot season arrays; any exception
                // while reading the season falls back to slot 0.
                try { return Mathf.Clamp(FefSeason.Index, 0, 3); }
                catch { return 0; }
            }
        }

        /// <summary>This race's body skin in the current season: its own season line,
        /// else the untagged <c>skin</c>.</summary>
        public static Color? SkinNow(LookSpec spec)
        {
            if (spec == null) return null;
            // A null season slot falls back to the untagged skin; if both are null the result is
            // null, meaning the race sets no skin.
            return spec.SeasonSkin[SeasonNow] ?? spec.Skin;
        }

        public static Color? HairNow(LookSpec spec)
        {
            if (spec == null) return null;
            return spec.SeasonHair[SeasonNow] ?? spec.Hair;
        }

        /// <summary>
        /// True as soon as any of the four slots has either a skin or a hair colour.
        /// </summary>
        public static bool HasSeasons(LookSpec spec)
        {
            if (spec == null) return false;
            for (int i = 0; i < 4; ++i)
                if (spec.SeasonSkin[i] != null || spec.SeasonHair[i] != null) return true;
            return false;
        }

        /// <summary>
        /// Keys ignore case, so `race Pixie` and `race pixie` fill the same entry and the later one
        /// wins.
        /// </summary>
        public static readonly Dictionary<string, LookSpec> Specs =
            new Dictionary<string, LookSpec>(StringComparer.OrdinalIgnoreCase);
        public static string Source = "built-in";

        /// <summary>
        /// Only embedded resources whose names start with this prefix and end in .txt count as
        /// built-in race files.
        /// </summary>
        const string ResPrefix = "fef.racelooks.";
        const string Header =
            "\r\n# Anchors measured in-game (character space, meters, relative to the bone):\r\n" +
            "#   Head: crown (0,0.235,-0.01) | brow (0,0.15,0.12) | eyes y=0.105 z=0.12 | nose tip (0,0.07,0.17)\r\n" +
            "#         mouth (0,0.03,0.14) | ears (+-0.085,0.09,0) | back of skull (0,0.12,-0.09)\r\n" +
            "#   Hips: tail root (0,0.02,-0.14)     Spine2: upper back (0,0.05,-0.12)\r\n" +
            "#   LeftArm/RightArm: top of shoulder (0,0.06,0)\r\n" +
            "# A part's own +Y is its length. Tails: rot=-120..-150 points them back/down; negative curl lifts the tip.\r\n" +
            "\r\n";
        /// <summary>
        /// Filled on first access and then reused, since embedded resources can't change while the
        /// game runs.
        /// </summary>
        static List<KeyValuePair<string, string>> s_files;     // the embedded per-race files
        static string s_default;                               // ...and them joined

        /// <summary>The per-race built-in files, embedded in the DLL: name → contents,
        /// sorted by name (ordinal).</summary>
        public static IReadOnlyList<KeyValuePair<string, string>> BuiltInFiles
        {
            get
            {
                if (s_files != null) return s_files;
                var list = new List<KeyValuePair<string, string>>();
                Assembly asm = typeof(RaceLooks).Assembly;
                foreach (string res in Array.FindAll(asm.GetManifestResourceNames(),
                    n => n.StartsWith(ResPrefix, StringComparison.Ordinal)
                        && n.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)))
                {
                    // Drops the prefix and the four characters of ".txt":
                    // "fef.racelooks.pixie.txt" (14 + 5 + 4 characters) gives "pixie".
                    string name = res.Substring(ResPrefix.Length, res.Length - ResPrefix.Length - 4);
                    using (Stream s = asm.GetManifestResourceStream(res))
                    using (var r = new StreamReader(s, Encoding.UTF8))
                        list.Add(new KeyValuePair<string, string>(name, r.ReadToEnd()));
                }
                // The ordinal sort fixes the join order whatever order the resources are listed
                // in, and with it which copy wins when two files declare the same race.
                list.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
                return s_files = list;
            }
        }

        /// <summary>The built-in files joined into one text (memoized).</summary>
        public static string DefaultSpecs => s_default ?? (s_default = Join(BuiltInFiles));

        /// <summary>The files joined after the header, each ending in a newline and followed by a
        /// blank line, so a race's lines can't glue onto the last line of the race before it.</summary>
        static string Join(IEnumerable<KeyValuePair<string, string>> files)
        {
            // The header is all comment lines, which Parse strips, so it adds no settings.
            var sb = new StringBuilder(Header);
            foreach (KeyValuePair<string, string> f in files)
            {
                sb.Append(f.Value);
                // A file ending in "skin 1 1 1" with no newline gets one here, and then the blank
                // separator line, so the next file's `race` line starts on its own line.
                if (f.Value.Length > 0 && f.Value[f.Value.Length - 1] != '\n') sb.Append('\n');
                sb.Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>The dev folder of per-race files, next to <see cref="ConfigPath"/>.</summary>
        public static string DevRaceDir =>
            Path.Combine(Path.GetDirectoryName(ConfigPath), "racelooks");

        /// <summary>A dev file whose mtime predates the mod DLL is a leftover from an older
        /// mod version: skip it.</summary>
        static bool Stale(string file)
        {
            // Uses the same age rule as the override-file check in Load.
            string dll = typeof(RaceLooks).Assembly.Location;
            return !string.IsNullOrEmpty(dll) && File.Exists(dll)
                && File.GetLastWriteTimeUtc(file) < File.GetLastWriteTimeUtc(dll);
        }

        /// <summary>The built-in files, with same-named dev files replacing them (case-blind)
        /// and extra dev files added.</summary>
        static string BuiltInText(out string source)
        {
            // Built-in files come first, then dev files from the racelooks folder are merged in by
            // name; the result is sorted and joined.
            source = "built-in";
            // A copy, so replacing entries never touches the cached BuiltInFiles list.
            var merged = new List<KeyValuePair<string, string>>(BuiltInFiles);
            var countered = new List<string>();
            try
            {
                string dir = DevRaceDir;
                if (Directory.Exists(dir))
                    foreach (string f in Directory.GetFiles(dir, "*.txt").OrderBy(x => x, StringComparer.Ordinal))
                    {
                        if (Stale(f))
                        {
                            Logger.LogInfo("RaceLooks: ignoring " + f + " (older than the mod DLL)");
                            continue;
                        }
                        string name = Path.GetFileNameWithoutExtension(f);
                        var rec = new KeyValuePair<string, string>(name, File.ReadAllText(f));
                        // The match ignores case, so a dev "Pixie.txt" replaces the built-in
                        // "pixie" entry in place.
                        int i = merged.FindIndex(m => string.Equals(m.Key, name, StringComparison.OrdinalIgnoreCase));
                        if (i >= 0) merged[i] = rec;
                        else merged.Add(rec);
                        // Only files actually merged are recorded; they become the source label
                        // and decide whether a new join is needed.
                        countered.Add(name);
                    }
            }
            catch (Exception ex)
            {
                // An error partway through keeps the dev files merged before it, and the source
                // label lists exactly those.
                Logger.LogWarning("RaceLooks: couldn't read " + DevRaceDir + ": " + ex.Message);
            }
            // With no dev files in use, the memoized default text is returned without joining
            // again.
            if (countered.Count == 0) return DefaultSpecs;
            // Sorted again so added dev files sit in name order among the built-ins, as they would
            // if embedded.
            merged.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
            source = "built-in + dev " + string.Join(", ", countered.ToArray());
            return Join(merged);
        }

        /// <summary>A stable hash of what the config parsed to, so two machines can tell
        /// whether they have the same looks.
        ///
        /// Specs after Parse, serialized field-by-field by reflection, FNV-1a hashed:
        /// floats by round-trip format, enums by number, collections in order,
        /// public instance fields sorted by name.</summary>
        public static string Fingerprint()
        {
            // Races go in ordinal order so the text, and so the hash, doesn't depend on dictionary
            // order.
            var sb = new StringBuilder();
            foreach (string race in Specs.Keys.OrderBy(k => k, StringComparer.Ordinal))
            {
                sb.Append("race ").Append(race).Append('\n');
                Describe(sb, Specs[race], 0);
            }
            // The standard 64-bit FNV-1a offset basis and prime, applied to each UTF-8 byte of the
            // description.
            ulong h = 14695981039346656037UL;
            foreach (byte b in Encoding.UTF8.GetBytes(sb.ToString())) { h = (h ^ b) * 1099511628211UL; }
            // The race count is put in front, e.g. "12:" followed by 16 hex digits, so a count
            // mismatch shows at a glance.
            return Specs.Count + ":" + h.ToString("x16");
        }

        /// <summary>
        /// The order of tests matters: strings are caught before the IEnumerable branch, because a
        /// string would otherwise be listed as its characters. Floats and doubles use the
        /// round-trip format so equal values print the same text. Structs such as Color and Vector3
        /// fall through to the field listing.
        /// </summary>
        static void Describe(StringBuilder sb, object o, int depth)
        {
            if (o == null) { sb.Append("null"); return; }
            var t = o.GetType();
            if (o is string s) { sb.Append('"').Append(s).Append('"'); return; }
            if (o is float f) { sb.Append(f.ToString("R", CultureInfo.InvariantCulture)); return; }
            if (o is double d) { sb.Append(d.ToString("R", CultureInfo.InvariantCulture)); return; }
            if (t.IsPrimitive || t.IsEnum) { sb.Append(Convert.ToString(o, CultureInfo.InvariantCulture)); return; }
            if (o is System.Collections.IEnumerable en)
            {
                sb.Append('[');
                foreach (object x in en) { Describe(sb, x, depth + 1); sb.Append(';'); }
                sb.Append(']');
                return;
            }
            // The depth cap applies only to objects with fields; deeper than six levels they print
            // '?' so a self-referencing graph can't recurse forever.
            if (depth > 6) { sb.Append('?'); return; }
            sb.Append('{');
            foreach (FieldInfo fi in t.GetFields(BindingFlags.Public | BindingFlags.Instance).OrderBy(x => x.Name, StringComparer.Ordinal))
            { sb.Append(fi.Name).Append('='); Describe(sb, fi.GetValue(o), depth + 1); sb.Append(' '); }
            sb.Append('}');
        }

        /// <summary><c>season &lt;Name&gt; skin R,G,B [hair R,G,B]</c> — repeatable, independently
        /// per slot. A race with no such line keeps her <c>skin</c>/<c>hair</c> in every season.</summary>
        static void ParseSeason(LookSpec cur, string[] tok)
        {
            // Needs a current race and a season name; otherwise the line is ignored.
            if (cur == null || tok.Length < 2) return;
            // The lowercased name is looked up in FefSeason.Names, and its index there becomes the
            // slot in the season arrays.
            int s = Array.IndexOf(FefSeason.Names, tok[1].ToLowerInvariant());
            if (s < 0) { Logger.LogWarning("RaceLooks: unknown season '" + tok[1] + "' in " + cur.Race); return; }
            // Reads groups of four tokens: a keyword then three separate number tokens. For
            // "season spring skin 1 1 1 hair 0 0 0" (10 tokens), i=2 sets skin, i=6 sets hair, and
            // i=10 stops; a group with an unknown keyword is skipped.
            for (int i = 2; i + 3 < tok.Length; i += 4)
            {
                string which = tok[i].ToLowerInvariant();
                if (which == "skin") cur.SeasonSkin[s] = ParseColor(tok, i + 1);
                else if (which == "hair") cur.SeasonHair[s] = ParseColor(tok, i + 1);
            }
        }

        /// <summary>
        /// Splits on '\n' only; Trim removes any trailing '\r'. n counts every line, blank ones
        /// included, so warnings point at the real line of the joined text.
        /// </summary>
        static void Parse(string text)
        {
            LookSpec cur = null;
            int n = 0;
            foreach (string line in text.Split('\n'))
            {
                ++n;
                string t = line.Trim();
                // A '#' anywhere in a line starts a comment, except one right after '=' (a hex colour).
                int hash = t.IndexOf('#');
                while (hash > 0 && t[hash - 1] == '=') hash = t.IndexOf('#', hash + 1);
                // Example: `part horn color=#ff8800 # tip` keeps "#ff8800" and drops "# tip"; a
                // '#' at the start of a line always begins a comment.
                if (hash >= 0) t = t.Substring(0, hash).Trim();
                if (t.Length == 0) continue;
                // A line that throws (no `race` yet so cur is null, a missing token, a bad number)
                // is logged and skipped. A part is added only after all its keys parse, so one bad
                // key drops the whole part.
                try
                {
                    string[] f = t.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // An unrecognised first word matches no case, so the line is ignored without a
                    // warning.
                    switch (f[0].ToLowerInvariant())
                    {
                        case "race":
                            // The name goes through FairySrdMigration.MapRace before it becomes
                            // the key.
                            string race = FairySrdMigration.MapRace(f[1]);
                            cur = new LookSpec { Race = race };
                            Specs[race] = cur;   // a re-declared race replaces the earlier one
                            break;
                        case "skin": cur.Skin = ParseColor(f, 1); break;
                        case "hair": cur.Hair = ParseColor(f, 1); break;
                        case "season": ParseSeason(cur, f); break;
                        case "morph": cur.Morphs.Add(HeadMorph.Parse(f)); break;
                        case "face": cur.Face = f.Length > 1 ? f[1].ToLowerInvariant() : ""; break;
                        case "shape": cur.Shape = f.Length > 1 ? f[1] : ""; break;
                        case "bones": FairyRaceLooks.ParseBones(cur, f); break;
                        case "part":
                            // Kind is lowercased; the key values set below keep the case they were
                            // written in.
                            var p = new LookPart { Kind = f[1].ToLowerInvariant() };
                            for (int i = 2; i < f.Length; ++i)
                            {
                                int eq = f[i].IndexOf('=');
                                // A bare word with no '=' is ignored unless it is exactly
                                // "mirror".
                                if (eq < 0) { if (f[i] == "mirror") p.Mirror = true; continue; }
                                ApplyKey(p, f[i].Substring(0, eq).ToLowerInvariant(), f[i].Substring(eq + 1));
                            }
                            if (string.IsNullOrEmpty(p.Tint)) p.Tint = p.Kind;   // no tint= tints by its own kind
                            cur.Parts.Add(p);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("RaceLooks: line " + n + " '" + t + "': " + ex.Message);
                }
            }
        }

        #region Value parsers

        /// <summary>
        /// Invariant culture, so '.' is the decimal point in any locale; bad input throws and is
        /// caught per line in Parse.
        /// </summary>
        static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

        /// <summary>
        /// Needs at least three comma-separated numbers; any more are ignored.
        /// </summary>
        static Vector3 V(string s)          // "x,y,z"
        {
            string[] p = s.Split(',');
            return new Vector3(F(p[0]), F(p[1]), F(p[2]));
        }

        /// <summary>
        /// Three separate tokens, used as given with no scaling; alpha is 1.
        /// </summary>
        static Color ParseColor(string[] tok, int i) { return new Color(F(tok[i]), F(tok[i + 1]), F(tok[i + 2])); }

        /// <summary>
        /// "skin" and "hair" return white and set the matching flag, so the race's colour can take
        /// its place later. '#' values go through Unity's HTML colour parser; anything else is read
        /// as "r,g,b".
        /// </summary>
        static Color C(string s, out bool skin, out bool hair)   // "r,g,b" / "#rrggbb" / skin / hair
        {
            skin = s == "skin"; hair = s == "hair";
            if (skin || hair) return Color.white;
            if (s.StartsWith("#", StringComparison.Ordinal))
            {
                ColorUtility.TryParseHtmlString(s, out Color hex);
                return hex;
            }
            string[] p = s.Split(',');
            return new Color(F(p[0]), F(p[1]), F(p[2]));
        }

        /// <summary>
        /// Unknown keys are ignored, and r, w, t and n are short forms. Every on/off key is true
        /// for any value other than "0".
        /// </summary>
        static void ApplyKey(LookPart p, string k, string v)
        {
            switch (k)
            {
                case "bone": p.Bone = v; break;
                case "model": p.Model = v; break;
                case "modelf": p.ModelF = v; break;
                case "posf":  p.PosF  = V(v); p.HasPosF = true; break;
                case "mid":   p.Mid   = v != "0";    break;
                case "rotf":  p.RotF  = V(v); p.HasRotF = true; break;
                case "lenf":  p.LenF  = F(v);                   break;
                case "pos": p.Pos = V(v); break;
                case "rot": p.Rot = V(v); break;
                case "mirror": p.Mirror = v != "0"; break;
                case "len": p.Len = F(v); break;
                case "rad": case "r": p.Rad = F(v); break;
                case "wid": case "w": p.Wid = F(v); break;
                case "thick": case "t": p.Thick = F(v); break;
                case "curl": p.Curl = F(v); break;
                case "twist": p.Twist = F(v); break;
                case "r1": p.R1 = F(v); break;
                case "end": p.End = v; break;
                case "ownc": p.OwnColour = v != "0"; break;
                case "lift": p.Lift = F(v); break;
                // Counts are read as floats and truncated, so "2.7" gives 2.
                case "bumps": p.Bumps = (int)F(v); break;
                case "flat": p.Flat = F(v); break;
                case "count": case "n": p.Count = (int)F(v); break;
                case "spread": p.Spread = F(v); break;
                case "shape": p.Shape = v; break;
                // Sets both ends to the same colour and copies the skin/hair flags to the tip, so
                // color=skin makes the whole piece skin-coloured.
                case "color": p.ColorA = p.ColorB = C(v, out p.SkinA, out p.HairA); p.SkinB = p.SkinA; p.HairB = p.HairA; break;
                case "base": p.ColorA = C(v, out p.SkinA, out p.HairA); break;
                case "tip": p.ColorB = C(v, out p.SkinB, out p.HairB); break;
                case "tex": p.Tex = v; break;
                // The skin/hair flags are thrown away here, so glow=skin gives plain white.
                case "glow": p.Glow = C(v, out _, out _); break;
                case "light": p.Light = F(v); break;
                case "sway": p.Sway = F(v); break;
                case "only": p.Only = v; break;
                case "held": p.Held = v; break;
                case "aim": p.Aim = v != "0"; break;
                case "open": p.Open = V(v); p.HasOpen = true; break;
                case "flap": p.Flap = F(v); break;
                case "hz": p.Hz = F(v); break;
                case "idleflap": p.IdleFlap = F(v); break;
                case "mat": p.Mat = v; break;
                case "hide": p.Hide = v; break;
                case "wave": p.Wave = F(v); break;
                case "tint": p.Tint = v; break;
                // Fewer than three components leave MulColor unchanged.
                case "mul": { string[] m = v.Split(','); if (m.Length >= 3) p.MulColor = new Color(F(m[0]), F(m[1]), F(m[2])); break; }
                case "alpha": p.Alpha = F(v); break;
                case "outline":
                    {
                        // Each given component replaces only its own slot: "outline=0.5" gives
                        // (0.5, 2, 1.1, 0.25) from the default.
                        string[] o = v.Split(','); Vector4 g = p.Outline;
                        if (o.Length > 0) g.x = F(o[0]); if (o.Length > 1) g.y = F(o[1]);
                        if (o.Length > 2) g.z = F(o[2]); if (o.Length > 3) g.w = F(o[3]);
                        p.Outline = g; break;
                    }
                case "fold": p.FoldFeathers = v != "0"; break;
                case "bone2": p.Bone2 = v; break;
                case "bone3": p.Bone3 = v; break;
                case "body1": p.Body1 = v; break;
                case "body2": p.Body2 = v; break;
                case "body3": p.Body3 = v; break;
                case "fit": p.Fit = v != "0"; break;
                case "level": p.Level = v != "0"; break;
                case "pelvis": p.Pelvis = v != "0"; break;
                default: break;
            }
        }
        #endregion
    }
}
