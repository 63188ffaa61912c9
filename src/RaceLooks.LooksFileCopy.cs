/*
 * Builds a case-insensitive table of per-race LookSpec entries from a small line-based text
 * format. The text comes from a config file when that file is at least as new as the mod's
 * assembly, and otherwise from the built-in DefaultSpecs string. Load picks the source, empties
 * Specs, runs Parse and bumps Version, while Get reads the table and calls Load itself whenever
 * the table is empty. Parse walks the text line by line, drops # comments and dispatches on the
 * first word: a race line opens a new LookSpec, and the skin, hair, morph, face and part lines
 * after it fill that spec in. Part lines are key=value tokens routed through ApplyKey, with F, V,
 * ParseColor and C reading numbers, vectors and colors in the invariant culture. A line that
 * throws is logged with its line number and skipped, and parsing carries on with the next line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    // Race looks loaded from fairyrace_looks.txt, or from the built-in DefaultSpecs.
    //
    // It is plain text:
    //   race Skyfolk
    //   skin 0.58 0.53 0.42
    //   hair 0.36 0.24 0.14
    //   part beak bone=Head pos=0,0.1,0.13 rot=100,0,0 len=0.16 r=0.045 flat=0.8 base=0.95,0.75,0.3 tip=0.4,0.3,0.17
    // Anything after a # is a comment.
    //
    // A file that is older than the mod DLL is ignored, so a leftover copy never replays old looks
    // after an update.
    public static class RaceLooks
    {
        // bumped on every load
        public static int Version = 0;

        /// <summary>
        /// Shared static table, keyed by the race name as returned by FairySrdMigration.MapRace.
        /// The OrdinalIgnoreCase comparer makes "skyfolk" and "Skyfolk" the same key. Load empties
        /// and refills it in place, so every holder of this reference sees the new contents.
        /// </summary>
        public static readonly Dictionary<string, LookSpec> Specs =
            new Dictionary<string, LookSpec>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Records where the last Load took its text: either the config path or "built-in". It only
        /// feeds the log line at the end of Load.
        /// </summary>
        public static string Source = "built-in";

        /// <summary>
        /// Evaluated on every access. It hands FefCfg.DevFile the file name plus a fallback path
        /// under BepInEx's config folder, and uses whatever DevFile returns.
        /// </summary>
        public static string ConfigPath => FefCfg.DevFile("fairyrace_looks.txt",
            Path.Combine(Paths.ConfigPath, "fairyrace_looks.txt"));

        /// <summary>
        /// Replaces the whole table from one source; the file and the built-in text are never
        /// merged. It can run again at any time, and each call rebuilds Specs from scratch.
        /// </summary>
        public static void Load()
        {
            // Cleared first so that a race removed from the file disappears on reload instead of
            // lingering from the previous load.
            Specs.Clear();
            // Starts from the built-in text. Only a successful read further down switches both
            // text and Source, so any early exit leaves the defaults in place.
            var text = DefaultSpecs; Source = "built-in";
            // Any IO failure (permissions, a locked file, a bad path) lands in the catch below,
            // which logs a warning. Because text and Source are assigned only after ReadAllText
            // returns, a failure keeps the built-in text.
            try
            {
                // With no file on disk the built-in text is used silently, with no log line about
                // the file.
                if (File.Exists(ConfigPath))
                {
                    // Assembly.Location is an empty string when the assembly was loaded from bytes
                    // rather than from a file. The next check treats that case as "no DLL to
                    // compare against".
                    string dll = typeof(RaceLooks).Assembly.Location;
                    // The file wins when there is no DLL timestamp to compare, or when the file
                    // was written at the same moment as the DLL or later. Example: a file saved
                    // after the DLL was installed is read, while a DLL replaced after the file was
                    // saved makes the file count as stale.
                    if (string.IsNullOrEmpty(dll) || !File.Exists(dll)
                        || File.GetLastWriteTimeUtc(ConfigPath) >= File.GetLastWriteTimeUtc(dll))
                    {
                        // Reads the whole file at once; Parse expects a single string that it
                        // splits into lines itself.
                        text = File.ReadAllText(ConfigPath);
                        Source = ConfigPath;
                    }
                    else
                    {
                        // A stale file is left untouched on disk and only reported at info level.
                        // The built-in text set above stays in effect.
                        Jotunn.Logger.LogInfo("RaceLooks: ignoring " + ConfigPath
                            + " (older than the mod DLL; delete it or run 'racelook export' again)");
                    }
                }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("RaceLooks: couldn't read " + ConfigPath + ": " + e.Message); }
            // Version goes up on every Load, whichever source was used and however many lines
            // failed, so it changes even when a reload produces identical looks.
            Parse(text); Version++;
            // Specs.Count counts distinct mapped race names, so two race lines that map to the
            // same name are counted once.
            Jotunn.Logger.LogInfo("RaceLooks: loaded " + Specs.Count + " race looks from " + Source);
        }

        /// <summary>
        /// Returns the spec for a race, or null when race is null or has no entry. The lookup is
        /// case-insensitive because of the dictionary's comparer.
        /// </summary>
        public static LookSpec Get(string race)
        {
            // Lazy first load. If a load ends with an empty table (for example, a file whose every
            // line failed), each later Get call runs Load again.
            if (Specs.Count == 0) Load();
            LookSpec s;
            // The name is looked up as given. Entries were stored under the name MapRace returned,
            // so a match depends on the caller passing that form.
            return race != null && Specs.TryGetValue(race, out s) ? s : null;
        }

        /// <summary>
        /// Single pass over the text. The race currently being filled is carried in cur, so every
        /// line applies to the most recent race line above it.
        /// </summary>
        private static void Parse(string text)
        {
            // Stays null until the first race line. Any skin, hair, morph, face or part line
            // before that throws on the null reference, and the per-line catch logs it.
            LookSpec cur = null;
            // Counts every raw line, blank and comment lines included, so the number in a warning
            // matches the line in the file.
            int lineNo = 0;
            // Split on '\n' only. A Windows line ending leaves a trailing '\r', which the Trim on
            // the next line removes.
            foreach (var raw in text.Split('\n'))
            {
                lineNo++;
                string line = raw.Trim();
                // Everything from the first '#' onward is dropped, then the remainder is trimmed
                // again. Example: "hair 0.36 0.24 0.14  # brown" becomes "hair 0.36 0.24 0.14".
                int c = line.IndexOf('#'); if (c >= 0) line = line.Substring(0, c).Trim();
                // Blank lines and lines that held only a comment are skipped before tokenizing, so
                // tok[0] always exists below.
                if (line.Length == 0) continue;
                // The try wraps a single line. A bad number, a missing token or a null cur costs
                // only that line, and the loop goes on with the next.
                try
                {
                    // Runs of spaces or tabs collapse, because empty entries are removed; "part
                    // ear\tbone=Head" gives three tokens.
                    var tok = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // Keywords match case-insensitively. An unknown keyword falls through the
                    // switch with no default branch and is ignored without a warning.
                    switch (tok[0].ToLowerInvariant())
                    {
                        case "race":
                            // The race name from the text goes through MapRace, and the returned
                            // name is used both for the LookSpec and as the dictionary key. A race
                            // line with no name throws on tok[1] and is logged.
                            string looksName = FairySrdMigration.MapRace(tok[1]);
                            cur = new LookSpec { Race = looksName };
                            // The indexer overwrites any existing entry. A second race line
                            // mapping to the same name starts a fresh, empty spec rather than
                            // adding to the first.
                            Specs[looksName] = cur;
                            break;
                        // Needs three numbers after the keyword (see ParseColor). Values above 1
                        // are accepted as written, as some built-in skins use.
                        case "skin":  cur.Skin = ParseColor(tok, 1); break;
                        case "hair":  cur.Hair = ParseColor(tok, 1); break;
                        // The whole token array, keyword included, goes to HeadMorph.Parse. Morphs
                        // accumulate in file order on the current race.
                        case "morph": cur.Morphs.Add(HeadMorph.Parse(tok)); break;
                        // A bare "face" line stores an empty string; otherwise the first word
                        // after it is lowercased and any further words are ignored.
                        case "face":  cur.Face = tok.Length > 1 ? tok[1].ToLowerInvariant() : ""; break;
                        case "part":
                            // The kind is lowercased, so "part Ear" and "part ear" give the same
                            // Kind. A part line with no kind throws on tok[1] and is dropped.
                            var lp = new LookPart { Kind = tok[1].ToLowerInvariant() };
                            // Tokens from the third onward are options. They are applied left to
                            // right, so a later key overrides an earlier one for the same field.
                            for (int i = 2; i < tok.Length; i++)
                            {
                                int eq = tok[i].IndexOf('=');
                                // A token with no '=' counts only if it is exactly "mirror"
                                // (case-sensitive); any other bare word is skipped. That is why
                                // "mirror" can stand alone in the specs.
                                if (eq < 0) { if (tok[i] == "mirror") lp.Mirror = true; continue; }
                                // The key is lowercased, but the value keeps its case and
                                // everything after the first '='. Example: "bone=Head" gives key
                                // "bone" and value "Head". If a value fails to parse, the
                                // exception skips the Add below, so the whole part line is lost.
                                ApplyKey(lp, tok[i].Substring(0, eq).ToLowerInvariant(), tok[i].Substring(eq + 1));
                            }
                            // A part with no tint key takes its kind as its tint. Example: "part
                            // ear ..." without tint= gets Tint "ear".
                            if (string.IsNullOrEmpty(lp.Tint)) lp.Tint = lp.Kind;
                            // Added only after all tokens parsed cleanly. Parts keep file order,
                            // and identical part lines are all kept.
                            cur.Parts.Add(lp);
                            break;
                    }
                }
                catch (Exception e) { Jotunn.Logger.LogWarning("RaceLooks: line " + lineNo + " '" + line + "': " + e.Message); }
            }
        }

        // numbers are read in InvariantCulture: "0.4" must not arrive as 4 under a comma-decimal locale.
        private static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Reads "x,y,z" such as "0,0.1,0.13". With fewer than three comma-separated values, the
        /// index access throws and Parse's catch drops the line; values past the third are ignored.
        /// </summary>
        private static Vector3 V(string s) { var a = s.Split(','); return new Vector3(F(a[0]), F(a[1]), F(a[2])); }
        /// <summary>
        /// Reads three consecutive tokens starting at index i as r, g and b. The three-argument
        /// Color constructor leaves alpha at 1, and nothing is clamped.
        /// </summary>
        private static Color ParseColor(string[] tok, int i) { return new Color(F(tok[i]), F(tok[i + 1]), F(tok[i + 2])); }
        /// <summary>
        /// Turns a color value into a Color and reports, through the two flags, whether it was the
        /// word "skin" or "hair". For those words the returned color is white, and only the flags
        /// record which was asked for.
        /// </summary>
        private static Color C(string s, out bool skin, out bool hair)
        {
            // The comparison is exact and case-sensitive, so "Skin" is not the sentinel and is
            // instead split as numbers, which throws.
            skin = s == "skin"; hair = s == "hair";
            if (skin || hair) return Color.white;
            // A value starting with '#' is read with Unity's ColorUtility.TryParseHtmlString
            // instead of as comma-separated numbers.
            if (s.StartsWith("#")) { Color c; ColorUtility.TryParseHtmlString(s, out c); return c; }
            // Otherwise it takes the same "r,g,b" form as V, with alpha left at 1. Example:
            // "0.95,0.75,0.3" gives an opaque color with those channels.
            var a = s.Split(','); return new Color(F(a[0]), F(a[1]), F(a[2]));
        }

        /// <summary>
        /// Sets one LookPart field from one key=value pair. Keys are matched after Parse lowercased
        /// them, and any key not listed is ignored without a warning.
        /// </summary>
        private static void ApplyKey(LookPart p, string k, string v)
        {
            // Several fields accept a short alias next to the long key (r/rad, w/wid, t/thick,
            // n/count). Both spellings write the same field, so the later one on the line wins.
            switch (k)
            {
                case "bone": p.Bone = v; break;
                case "pos": p.Pos = V(v); break;
                case "rot": p.Rot = V(v); break;
                // Any value except "0" turns mirroring on; "mirror=0" is the only way to switch it
                // off on a line that a bare "mirror" already set.
                case "mirror": p.Mirror = v != "0"; break;
                case "len": p.Len = F(v); break;
                case "rad": case "r": p.Rad = F(v); break;
                case "wid": case "w": p.Wid = F(v); break;
                case "thick": case "t": p.Thick = F(v); break;
                case "curl": p.Curl = F(v); break;
                case "twist": p.Twist = F(v); break;
                case "flat": p.Flat = F(v); break;
                // Read as a float and then cast, so the fraction is cut off: "n=2.9" gives 2, and
                // "n=0" gives 0.
                case "count": case "n": p.Count = (int)F(v); break;
                case "spread": p.Spread = F(v); break;
                case "shape": p.Shape = v; break;
                // Sets both ends to one color and copies the skin/hair flags from end A to end B.
                // Example: "color=skin" gives ColorA = ColorB = white with SkinA and SkinB true. A
                // later base= or tip= then overrides one end only.
                case "color": p.ColorA = p.ColorB = C(v, out p.SkinA, out p.HairA); p.SkinB = p.SkinA; p.HairB = p.HairA; break;
                // Sets only the root end and its flags; "base=hair" marks HairA and leaves ColorB
                // and its flags as they were.
                case "base": p.ColorA = C(v, out p.SkinA, out p.HairA); break;
                // Sets only the tip end and its flags, independently of base. The specs mix forms
                // freely, such as "base=skin tip=0.9,0.6,0.4".
                case "tip": p.ColorB = C(v, out p.SkinB, out p.HairB); break;
                case "tex": p.Tex = v; break;
                // Read through the same color reader as base and tip, but only the color is
                // stored; the skin/hair flags go into locals and are not kept.
                case "glow": p.Glow = C(v, out bool gs, out bool gh); break;
                case "light": p.Light = F(v); break;
                case "sway": p.Sway = F(v); break;
                case "only": p.Only = v; break;
                case "aim": p.Aim = v != "0"; break;
                // HasOpen marks that an open pose was given at all, so "open=0,0,0" can be told
                // apart from a part with no open key.
                case "open": p.Open = V(v); p.HasOpen = true; break;
                case "flap": p.Flap = F(v); break;
                case "hz": p.Hz = F(v); break;
                case "idleflap": p.IdleFlap = F(v); break;
                case "mat": p.Mat = v; break;
                case "wave": p.Wave = F(v); break;
                case "tint": p.Tint = v; break;
                // Read as written with no clamping; the range in the note above is not enforced
                // here.
                case "alpha": p.Alpha = F(v); break;  // opacity (0..1)
                case "fold": p.FoldFeathers = v != "0"; break;
                case "bone2": p.Bone2 = v; break;
                case "bone3": p.Bone3 = v; break;
                case "body1": p.Body1 = v; break;
                case "body2": p.Body2 = v; break;
                case "body3": p.Body3 = v; break;
                // Same rule as the other switches: "fit=0" is false and any other value is true.
                // Parts with no fit key keep whatever default LookPart gives them.
                case "fit": p.Fit = v != "0"; break;
            }
        }

        /// <summary>
        /// The looks used when no usable file exists, in the same format Parse reads from the file.
        /// Lines starting with '#' are removed by Parse before tokenizing. Each race line starts a
        /// section that the lines below it fill in until the next race line.
        /// </summary>
        public const string DefaultSpecs = @"
# Anchors measured in-game (character space, meters, relative to the bone):
#   Head: crown (0,0.235,-0.01) | brow (0,0.15,0.12) | eyes y=0.105 z=0.12 | nose tip (0,0.07,0.17)
#         mouth (0,0.03,0.14) | ears (+-0.085,0.09,0) | back of skull (0,0.12,-0.09)
#   Hips: tail root (0,0.02,-0.14)     Spine2: upper back (0,0.05,-0.12)
#   LeftArm/RightArm: top of shoulder (0,0.06,0)
# A part's own +Y is its length. Tails: rot=-120..-150 points them back/down; negative curl lifts the tip.

# 2026-09-27: the Fairy, rebuilt the same way as every other race. No skin/hair
# lines: FairyAppearance still owns the Fairy's skin/hair/eye glow and Fenring's
# customizer. tint=ear/tail/wing follow that customizer's colors live.
# Wings: rot= is the folded pose along the back, open= the spread pose in flight.
race Fairy
part ear bone=Head pos=0.08,0.09,0.06 rot=-5,25,-45 mirror len=0.16 w=0.038 shape=elf tint=ear sway=2
part tail bone=Hips pos=0,0.06,-0.1 rot=-112,0,0 len=0.9 r=0.024 curl=-115 shape=cat tint=tail tex=fur base=1,1,1 tip=0.72,0.72,0.72 wave=40
part gossamer bone=Spine2 pos=0.03,0.11,-0.135 rot=15,0,-158 open=0,20,-50 mirror len=0.68 w=0.19 shape=fore tint=wing flap=34 hz=6.5 idleflap=1.2
part gossamer bone=Spine2 pos=0.03,0.05,-0.14 rot=18,0,-142 open=0,26,-118 mirror len=0.5 w=0.19 shape=hind tint=wing flap=30 hz=6.5 idleflap=1.2

# Sorcerer Dragon Wings capstone - added to any race while eligible, shown only in flight.
race _DragonWings
part dragonwing bone=Spine2 pos=0.06,0.08,-0.13 rot=0,45,-25 open=0,18,-64 mirror len=0.95 base=0.46,0.11,0.08 tip=0.22,0.07,0.05 tex=membrane glow=0.05,0.012,0.008 only=flying flap=30 hz=1.3

race Skyfolk
skin 0.579 0.529 0.423
hair 0.36 0.24 0.14
part beak bone=Head pos=0,0.1,0.13 rot=100,0,0 len=0.16 r=0.045 flat=0.8 curl=60 base=0.95,0.75,0.3 tip=0.45,0.35,0.2 tex=rings
part crest bone=Head pos=0,0.22,0.06 rot=-40,0,0 n=5 spread=14 len=0.14 w=0.035 shape=feather base=hair tip=0.85,0.8,0.7 tex=feather sway=4
part birdwing bone=Spine2 pos=0.07,0.1,-0.13 rot=-8,0,-172 open=0,10,-75 flap=28 hz=1.6 mirror len=0.8 w=0.11 n=13 base=0.6,0.45,0.28 tip=0.28,0.2,0.13 tex=feather

race Owlkin
skin 0.579 0.691 0.731
hair 0.52 0.44 0.34
part beak bone=Head pos=0,0.09,0.14 rot=105,0,0 len=0.08 r=0.03 flat=0.8 curl=50 base=0.45,0.4,0.32 tip=0.15,0.12,0.1
part ear bone=Head pos=0.06,0.2,0.05 rot=-10,0,-25 mirror len=0.1 w=0.035 shape=tuft color=hair tex=feather sway=3
part birdwing bone=Spine2 pos=0.07,0.1,-0.13 rot=-8,0,-172 open=0,10,-75 flap=26 hz=1.3 mirror len=0.72 w=0.115 n=13 base=0.62,0.54,0.44 tip=0.35,0.3,0.24 tex=feather

race Glidefolk
skin 0.474 0.441 0.385
hair 0.40 0.26 0.16
part ear bone=Head pos=0.085,0.1,0.05 rot=0,25,-80 mirror len=0.06 w=0.065 shape=round base=skin tip=0.45,0.3,0.22 tex=fur
part tail bone=Hips pos=0,0.02,-0.14 rot=-125,0,0 len=0.85 r=0.025 curl=-200 base=0.4,0.26,0.16 tip=0.3,0.2,0.12 tex=fur sway=10
part glider bone=RightArm bone2=RightForeArm bone3=RightHand body1=Spine2 body2=Spine body3=RightLeg pos=0.12,0,0.02 mirror base=0.42,0.28,0.18 tip=0.3,0.2,0.13 tex=fur

race Gnome
hair 0.85 0.45 0.18
morph at=0,0.08,0.19 r=0.03,0.03,0.03 core=0.35 move=0,-0.006,0.022 scale=2.2,1.9,1.6
morph at=0.094,0.15,0.033 r=0.035,0.045,0.04 move=0.030,0.055,-0.035 mirror

race DeepGnome
skin 0.484 0.676 0.962
hair 0.85 0.85 0.85
morph at=0.094,0.15,0.033 r=0.035,0.045,0.04 move=0.030,0.055,-0.035 mirror
morph at=0,0.08,0.19 r=0.03,0.03,0.03 core=0.35 move=0,-0.006,0.022 scale=2.2,1.9,1.6

race Kobold
skin 0.653 0.382 0.269
hair 0.35 0.15 0.10
face scales
morph at=0,0.045,0.16 r=0.068,0.075,0.11 core=0.55 move=0,-0.008,0.068 scale=1.0,0.86,1
morph at=0,0.105,0.18 r=0.044,0.04,0.07 core=0.45 move=0,-0.004,0.049 scale=1.05,1,1
morph at=0,0.085,0.19 r=0.026,0.04,0.035 core=0.3 move=0,0,-0.01
morph at=0,0.06,0.195 r=0.05,0.06,0.035 core=0.3 scale=0.62,0.8,1
morph at=0.013,0.085,0.192 r=0.012,0.012,0.014 move=0.003,0.007,0.006 mirror
morph at=0,-0.004,0.16 r=0.06,0.03,0.08 move=0,0,-0.012
morph at=0.032,0.13,0.172 r=0.026,0.014,0.03 move=0.002,0.006,0.012 mirror
morph at=0.05,0.095,0.14 r=0.022,0.02,0.025 move=0.007,0,0.004 mirror
part horn bone=Head pos=0.045,0.21,0.02 rot=-100,0,-15 mirror len=0.16 r=0.024 curl=-30 base=0.5,0.42,0.3 tip=0.9,0.85,0.72 tex=rings
part tail bone=Hips pos=0,0.02,-0.14 rot=-125,0,0 len=0.75 r=0.06 curl=-45 color=skin tex=scales sway=8 shape=point
part spike bone=Head pos=0.045,0.04,0.11 rot=10,60,-100 mirror n=2 len=0.022 r=0.005 base=skin tip=0.85,0.75,0.6 tex=scales
part crest bone=Head pos=0,0.225,0.02 rot=-15,0,0 n=3 len=0.04 w=0.025 shape=spike base=skin tip=0.8,0.6,0.4 tex=scales

race Goblin
skin 0.442 0.765 0.462
hair 0.12 0.10 0.08
morph at=0,0.085,0.19 r=0.02,0.026,0.03 move=0,-0.012,0.05
morph at=0.094,0.15,0.033 r=0.035,0.045,0.04 move=0.11,0.04,-0.03 mirror

race Tiefling
skin 0.758 0.294 0.269
hair 0.09 0.06 0.08
part horn bone=Head pos=0.048,0.19,0.07 rot=-35,0,-25 mirror len=0.3 r=0.034 curl=-150 twist=20 base=0.28,0.2,0.18 tip=0.08,0.06,0.06 tex=rings
part tail bone=Hips pos=0,0.02,-0.14 rot=-135,0,0 len=0.9 r=0.028 curl=-70 color=skin sway=12 shape=spade

race Emberkin
skin 0.632 0.353 0.231
hair 1.0 0.45 0.10
part flame bone=Head pos=0,0.2,-0.01 rot=0,0,0 n=9 spread=26 len=0.16 w=0.05 base=1,0.5,0.1 tip=1,0.85,0.3 glow=1,0.45,0.08 light=2.5 sway=8

race Duergar
skin 0.474 0.662 0.923
hair 0.78 0.78 0.78
morph at=0.094,0.15,0.033 r=0.035,0.045,0.04 move=0.020,0.040,-0.025 mirror
morph at=0,0.08,0.187 r=0.03,0.035,0.03 core=0.3 move=0,-0.004,0.008 scale=1.6,1.15,1.25
morph at=0,0.005,0.165 r=0.04,0.03,0.03 core=0.3 move=0,0,-0.016
part beard bone=Head pos=0,0.035,0.075 rot=0,0,180 fit=0 color=hair tex=fur len=0.14 w=0.072 n=0

race Dwarf
skin 0.737 0.618 0.577
hair 0.55 0.24 0.10
morph at=0,0.08,0.187 r=0.03,0.035,0.03 core=0.3 move=0,-0.004,0.008 scale=1.6,1.15,1.25
morph at=0,0.005,0.165 r=0.04,0.03,0.03 core=0.3 move=0,0,-0.016
part beard bone=Head pos=0,0.035,0.075 rot=0,0,180 fit=0 color=hair tex=fur len=0.2 w=0.074 n=2

race Triton
skin 0.316 0.735 1.154
hair 0.10 0.22 0.40
part fin bone=Head pos=0.08,0.1,0.02 rot=70,168,0 mirror len=0.09 w=0.07 n=3 base=0.35,0.6,0.75 tip=0.55,0.85,0.9 tex=fin sway=4
part fin bone=Head pos=0,0.235,0.07 rot=82,180,0 len=0.13 w=0.08 n=5 base=0.3,0.5,0.7 tip=0.5,0.8,0.9 tex=fin

race Serpentblood
skin 0.505 0.765 0.577
hair 0.10 0.12 0.08
morph at=0,0.085,0.19 r=0.026,0.04,0.035 core=0.3 move=0,0,-0.014 scale=0.75,1,1
morph at=0,0.205,0.120 r=0.012,0.016,0.02 core=0.25 move=0,0.011,0.003
morph at=0,0.228,0.080 r=0.012,0.016,0.02 core=0.25 move=0,0.011,0.003
morph at=0,0.236,0.040 r=0.012,0.016,0.02 core=0.25 move=0,0.011,0.003
morph at=0,0.235,0.000 r=0.012,0.016,0.02 core=0.25 move=0,0.011,0.003
morph at=0,0.225,-0.040 r=0.012,0.016,0.02 core=0.25 move=0,0.011,0.003
morph at=0,0.205,-0.075 r=0.012,0.016,0.02 core=0.25 move=0,0.011,0.003

race ShadowElf
skin 0.579 0.809 1.154
hair 0.05 0.05 0.06
morph at=0.094,0.15,0.033 r=0.035,0.045,0.04 move=0.018,0.085,-0.062 mirror

race Goliath
skin 0.526 0.735 1
hair 0.12 0.12 0.12
morph at=0,0.145,0.17 r=0.06,0.025,0.05 move=0,0,0.012
morph at=0,0.0,0.15 r=0.075,0.05,0.07 core=0.3 move=0,-0.006,0.008 scale=1.1,1,1
part plate bone=LeftArm pos=0,0.045,0 rot=-90,0,0 len=0.08 w=0.07 t=0.012 base=0.5,0.5,0.53 tip=0.5,0.5,0.53 tex=stone
part plate bone=RightArm pos=0,0.045,0 rot=-90,0,0 len=0.08 w=0.07 t=0.012 base=0.5,0.5,0.53 tip=0.5,0.5,0.53 tex=stone

race Tuskfolk
skin 0.505 0.691 0.904
hair 0.30 0.30 0.30
part ear bone=Head pos=0.085,0.15,0.03 rot=0,20,-165 mirror len=0.22 w=0.2 shape=elephant color=skin tex=plain sway=4
part tusk bone=Head pos=0.045,0.02,0.13 rot=150,0,15 mirror len=0.16 r=0.02 curl=-50 base=0.9,0.86,0.75 tip=0.98,0.96,0.9
# 1.7.1 round 3: the trunk (was FairyRaceGeometry's prefab), from the nose, curling forward at the end
part trunk bone=Head pos=0,0.06,0.15 rot=170,0,0 len=0.36 r=0.042 curl=55 color=skin tex=rings sway=4

race Firbolg
skin 0.442 0.735 1.154
hair 0.40 0.26 0.18
morph at=0,0.075,0.185 r=0.035,0.035,0.035 core=0.35 move=0,-0.006,0.016 scale=2.4,1.4,1
part ear bone=Head pos=0.085,0.12,0.05 rot=0,10,-105 mirror len=0.12 w=0.07 shape=droop base=skin tip=0.62,0.5,0.52 sway=3

race WoodElf
skin 0.653 0.588 0.5
hair 0.30 0.18 0.10
morph at=0.094,0.15,0.033 r=0.035,0.045,0.04 move=0.022,0.090,-0.060 mirror

race Bugbear
skin 0.474 0.441 0.327
hair 0.36 0.22 0.12
morph at=0,0.06,0.17 r=0.05,0.05,0.07 core=0.3 move=0,-0.004,0.028 scale=0.95,1,1
part ear bone=Head pos=0.07,0.2,0.04 rot=-10,0,-30 mirror len=0.06 w=0.06 shape=round base=skin tip=0.5,0.34,0.2 tex=fur
part tusk bone=Head pos=0.02,0.046,0.13 rot=22,0,-12 mirror len=0.024 r=0.0058 curl=8 base=0.74,0.66,0.48 tip=0.93,0.89,0.76

race Minotaur
skin 0.421 0.382 0.308
hair 0.20 0.12 0.08
part ear bone=Head pos=0.09,0.14,0.03 rot=0,25,-100 mirror len=0.08 w=0.045 shape=droop base=skin tip=0.35,0.25,0.18 tex=fur sway=4
part tail bone=Hips pos=0,0.02,-0.14 rot=-165,0,0 len=0.6 r=0.018 curl=-15 color=skin tex=fur sway=12 shape=tuft
# 1.7.1 round 3: the bull horns (were FairyRaceGeometry's Unity prefab) - out to the side, sweeping up and forward
part horn bone=Head pos=0.07,0.2,0.03 rot=0,0,-75 mirror len=0.32 r=0.042 curl=-35 twist=-80 base=0.85,0.8,0.7 tip=0.3,0.26,0.22 tex=rings

race Shellfolk
skin 0.379 0.676 0.462
hair 0.20 0.28 0.14
# 1.7.1 round 3: shell and claws (were FairyRaceGeometry's prefabs), shaped over this character's own back and fingertips
part shell bone=Spine2 w=0.48 t=0.11 base=0.4,0.36,0.2 tip=0.26,0.24,0.13 tex=shell
part claw bone=LeftHandIndex3 len=0.036 r=0.006 base=0.45,0.4,0.3 tip=0.25,0.22,0.15 tex=rings fit=1
part claw bone=LeftHandMiddle3 len=0.036 r=0.006 base=0.45,0.4,0.3 tip=0.25,0.22,0.15 tex=rings fit=1
part claw bone=LeftHandRing3 len=0.036 r=0.006 base=0.45,0.4,0.3 tip=0.25,0.22,0.15 tex=rings fit=1
part claw bone=LeftHandPinky3 len=0.03 r=0.006 base=0.45,0.4,0.3 tip=0.25,0.22,0.15 tex=rings fit=1
part claw bone=RightHandIndex3 len=0.036 r=0.006 base=0.45,0.4,0.3 tip=0.25,0.22,0.15 tex=rings fit=1
part claw bone=RightHandMiddle3 len=0.036 r=0.006 base=0.45,0.4,0.3 tip=0.25,0.22,0.15 tex=rings fit=1
part claw bone=RightHandRing3 len=0.036 r=0.006 base=0.45,0.4,0.3 tip=0.25,0.22,0.15 tex=rings fit=1
part claw bone=RightHandPinky3 len=0.03 r=0.006 base=0.45,0.4,0.3 tip=0.25,0.22,0.15 tex=rings fit=1

race Catfolk
skin 0.789 0.765 0.5
hair 0.55 0.38 0.20
part ear bone=Head pos=0.065,0.2,0.03 rot=0,20,-22 mirror len=0.075 w=0.06 shape=cat base=hair tip=0.2,0.14,0.1 tex=fur sway=3
part tail bone=Hips pos=0,0.02,-0.14 rot=-135,0,0 len=0.9 r=0.028 curl=-60 shape=cat base=hair tip=0.2,0.14,0.1 tex=fur wave=30
part claw bone=LeftHandIndex3 len=0.036 r=0.006 base=0.92,0.9,0.82 tip=0.72,0.7,0.62 tex=rings fit=1
part claw bone=LeftHandMiddle3 len=0.036 r=0.006 base=0.92,0.9,0.82 tip=0.72,0.7,0.62 tex=rings fit=1
part claw bone=LeftHandRing3 len=0.036 r=0.006 base=0.92,0.9,0.82 tip=0.72,0.7,0.62 tex=rings fit=1
part claw bone=LeftHandPinky3 len=0.03 r=0.006 base=0.92,0.9,0.82 tip=0.72,0.7,0.62 tex=rings fit=1
part claw bone=RightHandIndex3 len=0.036 r=0.006 base=0.92,0.9,0.82 tip=0.72,0.7,0.62 tex=rings fit=1
part claw bone=RightHandMiddle3 len=0.036 r=0.006 base=0.92,0.9,0.82 tip=0.72,0.7,0.62 tex=rings fit=1
part claw bone=RightHandRing3 len=0.036 r=0.006 base=0.92,0.9,0.82 tip=0.72,0.7,0.62 tex=rings fit=1
part claw bone=RightHandPinky3 len=0.03 r=0.006 base=0.92,0.9,0.82 tip=0.72,0.7,0.62 tex=rings fit=1

race Lizardfolk
skin 0.337 0.676 0.423
hair 0.30 0.45 0.22
part crest bone=Head pos=0,0.235,0.05 rot=-15,0,0 n=6 spread=12 len=0.07 w=0.04 shape=spike base=0.55,0.3,0.2 tip=0.8,0.5,0.25 tex=scales
part muzzle bone=Head pos=0,0.07,0.09 rot=97,0,0 len=0.13 r=0.058 flat=0.9 color=skin tex=scales
part tail bone=Hips pos=0,0.02,-0.14 rot=-125,0,0 len=1.0 r=0.075 curl=-30 color=skin tex=scales sway=8 shape=point
part claw bone=LeftHandIndex3 len=0.036 r=0.006 base=0.25,0.22,0.18 tip=0.12,0.1,0.08 tex=rings fit=1
part claw bone=LeftHandMiddle3 len=0.036 r=0.006 base=0.25,0.22,0.18 tip=0.12,0.1,0.08 tex=rings fit=1
part claw bone=LeftHandRing3 len=0.036 r=0.006 base=0.25,0.22,0.18 tip=0.12,0.1,0.08 tex=rings fit=1
part claw bone=LeftHandPinky3 len=0.03 r=0.006 base=0.25,0.22,0.18 tip=0.12,0.1,0.08 tex=rings fit=1
part claw bone=RightHandIndex3 len=0.036 r=0.006 base=0.25,0.22,0.18 tip=0.12,0.1,0.08 tex=rings fit=1
part claw bone=RightHandMiddle3 len=0.036 r=0.006 base=0.25,0.22,0.18 tip=0.12,0.1,0.08 tex=rings fit=1
part claw bone=RightHandRing3 len=0.036 r=0.006 base=0.25,0.22,0.18 tip=0.12,0.1,0.08 tex=rings fit=1
part claw bone=RightHandPinky3 len=0.03 r=0.006 base=0.25,0.22,0.18 tip=0.12,0.1,0.08 tex=rings fit=1

race Aesborn
skin 0.895 1.059 1.192
hair 0.95 0.86 0.60
part halo bone=Head pos=0,0.32,-0.03 rot=-10,0,0 len=0.13 r=0.012 base=1,0.9,0.6 tip=1,0.9,0.6 glow=1,0.85,0.5 light=3 only=revelation
part birdwing bone=Spine2 pos=0.07,0.12,-0.13 rot=-8,0,-172 open=0,10,-72 flap=22 hz=1.2 mirror len=0.95 w=0.12 n=13 base=1,0.97,0.9 tip=1,0.9,0.65 tex=feather glow=0.9,0.75,0.4 mat=glow alpha=0.7 only=revelation

race DragonbornRed
skin 0.695 0.235 0.192
hair 0.40 0.10 0.06
face scales
morph at=0,0.045,0.16 r=0.068,0.075,0.11 core=0.55 move=0,-0.008,0.090 scale=1.0,0.86,1
morph at=0,0.105,0.18 r=0.044,0.04,0.07 core=0.45 move=0,-0.004,0.065 scale=1.05,1,1
morph at=0,0.085,0.19 r=0.026,0.04,0.035 core=0.3 move=0,0,-0.01
morph at=0,0.06,0.195 r=0.05,0.06,0.035 core=0.3 scale=0.62,0.8,1
morph at=0.013,0.085,0.192 r=0.012,0.012,0.014 move=0.003,0.007,0.006 mirror
morph at=0,-0.004,0.16 r=0.06,0.03,0.08 move=0,0,-0.016
morph at=0.032,0.13,0.172 r=0.026,0.014,0.03 move=0.002,0.006,0.012 mirror
morph at=0.05,0.095,0.14 r=0.022,0.02,0.025 move=0.007,0,0.004 mirror
part tail bone=Hips pos=0,0.02,-0.14 rot=-125,0,0 len=0.95 r=0.07 curl=-45 color=skin tex=scales sway=8 shape=point
part horn bone=Head pos=0.045,0.2,0.02 rot=-100,0,-15 mirror len=0.24 r=0.025 curl=-35 base=0.35,0.25,0.2 tip=0.85,0.78,0.65 tex=rings
part crest bone=Head pos=0,0.235,0.02 rot=-15,0,0 n=6 len=0.07 w=0.035 shape=spike base=skin tip=0.9,0.6,0.4 tex=scales
part spike bone=Head pos=0.05,0.04,0.12 rot=10,60,-100 mirror n=3 len=0.03 r=0.006 base=skin tip=0.85,0.7,0.6 tex=scales

race DragonbornBlue
skin 0.211 0.5 1.269
hair 0.10 0.15 0.35
face scales
morph at=0,0.045,0.16 r=0.068,0.075,0.11 core=0.55 move=0,-0.008,0.090 scale=1.0,0.86,1
morph at=0,0.105,0.18 r=0.044,0.04,0.07 core=0.45 move=0,-0.004,0.065 scale=1.05,1,1
morph at=0,0.085,0.19 r=0.026,0.04,0.035 core=0.3 move=0,0,-0.01
morph at=0,0.06,0.195 r=0.05,0.06,0.035 core=0.3 scale=0.62,0.8,1
morph at=0.013,0.085,0.192 r=0.012,0.012,0.014 move=0.003,0.007,0.006 mirror
morph at=0,-0.004,0.16 r=0.06,0.03,0.08 move=0,0,-0.016
morph at=0.032,0.13,0.172 r=0.026,0.014,0.03 move=0.002,0.006,0.012 mirror
morph at=0.05,0.095,0.14 r=0.022,0.02,0.025 move=0.007,0,0.004 mirror
part tail bone=Hips pos=0,0.02,-0.14 rot=-125,0,0 len=0.95 r=0.07 curl=-45 color=skin tex=scales sway=8 shape=point
part horn bone=Head pos=0.05,0.2,0.0 rot=-110,0,-25 mirror len=0.14 r=0.018 curl=-20 base=0.3,0.35,0.45 tip=0.85,0.9,0.95 tex=rings
part fin bone=Head pos=0.07,0.075,0.05 rot=-90,8,0 mirror len=0.07 w=0.06 n=3 base=skin tip=0.6,0.75,0.95 tex=fin

race DragonbornWhite
skin 0.863 1.235 1.6
hair 0.70 0.75 0.85
face scales
morph at=0,0.045,0.16 r=0.068,0.075,0.11 core=0.55 move=0,-0.008,0.090 scale=1.0,0.86,1
morph at=0,0.105,0.18 r=0.044,0.04,0.07 core=0.45 move=0,-0.004,0.065 scale=1.05,1,1
morph at=0,0.085,0.19 r=0.026,0.04,0.035 core=0.3 move=0,0,-0.01
morph at=0,0.06,0.195 r=0.05,0.06,0.035 core=0.3 scale=0.62,0.8,1
morph at=0.013,0.085,0.192 r=0.012,0.012,0.014 move=0.003,0.007,0.006 mirror
morph at=0,-0.004,0.16 r=0.06,0.03,0.08 move=0,0,-0.016
morph at=0.032,0.13,0.172 r=0.026,0.014,0.03 move=0.002,0.006,0.012 mirror
morph at=0.05,0.095,0.14 r=0.022,0.02,0.025 move=0.007,0,0.004 mirror
part tail bone=Hips pos=0,0.02,-0.14 rot=-125,0,0 len=0.95 r=0.07 curl=-45 color=skin tex=scales sway=8 shape=point
part horn bone=Head pos=0.045,0.2,0.02 rot=-100,0,-15 mirror len=0.11 r=0.022 curl=-15 base=0.7,0.75,0.8 tip=1,1,1 tex=rings
part crest bone=Head pos=0,0.235,0.02 rot=-15,0,0 n=7 len=0.07 w=0.03 shape=spike base=skin tip=0.9,0.95,1 tex=scales
part spike bone=Head pos=0.05,0.04,0.12 rot=10,60,-100 mirror n=3 len=0.03 r=0.006 base=skin tip=0.95,0.97,1 tex=scales

race SeasonElf
skin 0.842 0.971 1.115
hair 0.85 0.35 0.12
morph at=0.094,0.15,0.033 r=0.035,0.045,0.04 move=0.020,0.095,-0.070 mirror

race HighElf
skin 0.863 0.941 1
hair 0.92 0.80 0.50
morph at=0.094,0.15,0.033 r=0.035,0.045,0.04 move=0.020,0.095,-0.070 mirror

race Drow
skin 0.274 0.353 0.654
hair 0.95 0.95 0.98
morph at=0.094,0.15,0.033 r=0.035,0.045,0.04 move=0.02,0.095,-0.07 mirror

race Mindwarden
skin 0.632 0.912 0.615
hair 0.10 0.10 0.08
morph at=0.094,0.15,0.033 r=0.035,0.045,0.04 move=0.012,0.080,-0.090 mirror
part crystal bone=Head pos=0,0.15,0.12 rot=75,0,0 len=0.04 r=0.017 base=0.5,0.8,1 tip=0.8,0.95,1

race Lionfolk
skin 0.758 0.735 0.462
hair 0.50 0.28 0.12
part mane bone=Head pos=0,0.1,-0.01 rot=0,0,0 n=16 r=0.09 len=0.15 w=0.08 base=hair tip=0.35,0.2,0.08 tex=fur sway=2
part ear bone=Head pos=0.07,0.2,0.04 rot=-10,0,-30 mirror len=0.055 w=0.055 shape=round base=skin tip=0.4,0.25,0.12 tex=fur
part tail bone=Hips pos=0,0.02,-0.14 rot=-145,0,0 len=0.85 r=0.022 curl=-40 color=skin tex=fur sway=12 shape=tuft

race MoonbloodHide
skin 0.611 0.588 0.538
hair 0.32 0.22 0.14
morph at=0,0.06,0.17 r=0.05,0.055,0.08 core=0.4 move=0,-0.006,0.03 scale=0.9,1,1
morph at=0.092,0.15,0.03 r=0.045,0.05,0.045 core=0.15 move=0.004,0.100,-0.012 mirror

race MoonbloodFang
skin 0.611 0.618 0.577
hair 0.35 0.30 0.28
morph at=0,0.06,0.17 r=0.05,0.055,0.08 core=0.4 move=0,-0.006,0.03 scale=0.9,1,1
morph at=0.092,0.15,0.03 r=0.045,0.05,0.045 core=0.15 move=0.004,0.100,-0.012 mirror
part tusk bone=Head pos=0.017,0.05,0.13 rot=190,0,4 mirror len=0.024 r=0.005 curl=-6 base=0.74,0.66,0.48 tip=0.93,0.89,0.76

race MoonbloodSwift
skin 0.716 0.735 0.654
hair 0.60 0.45 0.28
morph at=0,0.06,0.17 r=0.05,0.055,0.08 core=0.4 move=0,-0.006,0.03 scale=0.9,1,1
morph at=0.092,0.15,0.03 r=0.045,0.05,0.045 core=0.15 move=0.004,0.120,-0.012 mirror

race Windkin
skin 0.653 1.088 1.6
hair 0.88 0.95 1.0
part orb bone=Head pos=0,0.24,-0.02 n=5 len=0.18 r=0.018 color=0.85,0.95,1 glow=0.5,0.7,0.9 sway=30

race Stonekin
skin 0.505 0.559 0.538
hair 0.30 0.26 0.22
part crystal bone=LeftArm pos=0,0.07,-0.02 rot=0,0,25 n=3 spread=25 len=0.12 r=0.025 base=0.5,0.42,0.3 tip=0.9,0.75,0.45 glow=0.25,0.18,0.06 tex=stone
part crystal bone=RightArm pos=0,0.07,-0.02 rot=0,0,-25 n=3 spread=25 len=0.12 r=0.025 base=0.5,0.42,0.3 tip=0.9,0.75,0.45 glow=0.25,0.18,0.06 tex=stone
part crystal bone=Head pos=0.05,0.22,-0.04 rot=-50,0,-30 len=0.08 r=0.018 base=0.5,0.42,0.3 tip=0.9,0.75,0.45 glow=0.25,0.18,0.06 tex=stone

race Tidekin
skin 0.274 0.765 1.154
hair 0.08 0.25 0.35
part fin bone=Head pos=0.08,0.1,0.02 rot=70,168,0 mirror len=0.08 w=0.06 n=3 base=0.3,0.55,0.65 tip=0.5,0.85,0.9 tex=fin sway=4

race Witchblood
skin 0.505 0.794 0.808
hair 0.35 0.42 0.25
morph at=0.094,0.15,0.033 r=0.035,0.045,0.04 move=0.030,0.055,-0.035 mirror
part horn bone=Head pos=0.045,0.2,0.05 rot=-30,0,-25 mirror len=0.14 r=0.015 curl=-40 twist=30 base=0.3,0.24,0.18 tip=0.5,0.6,0.35 tex=rings

race HalfOrc
skin 0.505 0.794 0.692
hair 0.10 0.10 0.08
morph at=0.021,0.046,0.172 r=0.012,0.01,0.016 move=0.0015,0,0.004 mirror
morph at=0.094,0.15,0.033 r=0.035,0.045,0.04 move=0.020,0.050,-0.030 mirror
morph at=0,0.0,0.15 r=0.075,0.05,0.07 core=0.3 move=0,-0.005,0.012 scale=1.07,1,1
morph at=0,0.08,0.185 r=0.03,0.03,0.03 core=0.3 scale=1.3,1,0.9
part tusk bone=Head pos=0.021,0.046,0.13 rot=24,0,-14 mirror len=0.032 r=0.0065 curl=10 twist=6 flat=0.85 base=0.74,0.66,0.48 tip=0.93,0.89,0.76

race Halfling
part tuft bone=LeftFoot pos=0,0.06,0.02 rot=0,0,0 len=0.035 r=0.006 w=0.04 n=6 color=hair
part tuft bone=RightFoot pos=0,0.06,0.02 rot=0,0,0 len=0.035 r=0.006 w=0.04 n=6 color=hair

race SturdyHalfling
part tuft bone=LeftFoot pos=0,0.06,0.02 rot=0,0,0 len=0.035 r=0.006 w=0.04 n=6 color=hair
part tuft bone=RightFoot pos=0,0.06,0.02 rot=0,0,0 len=0.035 r=0.006 w=0.04 n=6 color=hair

race Orc
skin 0.358 0.676 0.423
hair 0.06 0.06 0.05
morph at=0.022,0.045,0.172 r=0.015,0.011,0.02 move=0.002,0,0.005 mirror
morph at=0,0.0,0.15 r=0.075,0.05,0.07 core=0.3 move=0,-0.008,0.024 scale=1.15,1,1
morph at=0,0.145,0.17 r=0.06,0.025,0.05 move=0,0,0.014
morph at=0,0.08,0.185 r=0.03,0.03,0.03 core=0.3 move=0,0,-0.004 scale=1.6,1,0.85
morph at=0.094,0.15,0.033 r=0.035,0.045,0.04 move=0.025,0.07,-0.04 mirror
part tusk bone=Head pos=0.022,0.045,0.13 rot=26,0,-18 mirror len=0.05 r=0.0095 curl=12 twist=8 flat=0.85 base=0.74,0.66,0.48 tip=0.93,0.89,0.76

race Runeforged
skin 0.484 0.618 0.692
hair 0.18 0.16 0.14
part plate bone=Head pos=0,0.235,0.02 rot=-80,0,0 len=0.12 w=0.12 t=0.02 base=0.45,0.44,0.42 tip=0.55,0.54,0.5 tex=metal
part plate bone=Spine2 pos=0,0.02,0.15 rot=0,0,0 len=0.26 w=0.3 t=0.03 base=0.42,0.40,0.38 tip=0.52,0.5,0.46 tex=metal
part plate bone=Spine2 pos=0,0.04,-0.16 rot=0,180,0 len=0.26 w=0.3 t=0.03 base=0.40,0.30,0.20 tip=0.46,0.34,0.22 tex=metal
part plate bone=LeftArm pos=0,0.07,0 rot=0,0,25 len=0.13 w=0.15 t=0.025 base=0.42,0.40,0.38 tip=0.52,0.5,0.46 tex=metal
part plate bone=RightArm pos=0,0.07,0 rot=0,0,-25 len=0.13 w=0.15 t=0.025 base=0.42,0.40,0.38 tip=0.52,0.5,0.46 tex=metal
part cuff bone=LeftForeArm pos=0,0.1,0 aim=1 len=0.15 r=0.066 base=0.4,0.3,0.2 tip=0.5,0.38,0.24 tex=metal
part cuff bone=RightForeArm pos=0,0.1,0 aim=1 len=0.15 r=0.066 base=0.4,0.3,0.2 tip=0.5,0.38,0.24 tex=metal
part cuff bone=LeftUpLeg pos=0,0.12,0 aim=1 len=0.2 r=0.112 base=0.42,0.40,0.38 tip=0.5,0.48,0.44 tex=metal
part cuff bone=RightUpLeg pos=0,0.12,0 aim=1 len=0.2 r=0.112 base=0.42,0.40,0.38 tip=0.5,0.48,0.44 tex=metal

race Harefolk
skin 0.8 0.941 1
hair 0.70 0.58 0.46
part ear bone=Head pos=0.04,0.2,0.02 rot=-15,20,-12 mirror len=0.26 w=0.07 shape=rabbit base=hair tip=0.55,0.45,0.36 tex=fur sway=5
part orb bone=Hips pos=0,0.04,-0.16 n=1 r=0.045 color=0.95,0.93,0.9 tex=fur

race Satyr
skin 0.695 0.647 0.615
hair 0.35 0.20 0.12
part horn bone=Head pos=0.05,0.2,0.05 rot=-30,0,-40 mirror len=0.28 r=0.028 curl=-250 twist=40 base=0.42,0.36,0.28 tip=0.75,0.7,0.6 tex=rings
part ear bone=Head pos=0.09,0.11,0.05 rot=0,25,-100 mirror len=0.07 w=0.035 shape=droop base=skin tip=0.45,0.3,0.22 tex=fur sway=4
part tail bone=Hips pos=0,0.02,-0.14 rot=-120,0,0 len=0.15 r=0.02 base=hair tip=hair tex=fur shape=tuft sway=15


# 1.2.0 races
race HalfElf
skin 0.85 0.78 0.70
hair 0.45 0.30 0.16
morph at=0.094,0.15,0.033 r=0.035,0.045,0.04 move=0.018,0.068,-0.048 mirror

race HighlandDwarf
skin 0.80 0.64 0.56
hair 0.75 0.30 0.10
morph at=0,0.08,0.187 r=0.03,0.035,0.03 core=0.3 move=0,-0.004,0.008 scale=1.6,1.15,1.25
morph at=0,0.005,0.165 r=0.04,0.03,0.03 core=0.3 move=0,0,-0.016
part beard bone=Head pos=0,0.035,0.075 rot=0,0,180 fit=0 color=hair tex=fur len=0.23 w=0.076 n=2

race WoodlandGnome
skin 0.78 0.66 0.52
hair 0.35 0.55 0.22
morph at=0.094,0.15,0.033 r=0.035,0.045,0.04 move=0.030,0.055,-0.035 mirror
morph at=0,0.08,0.19 r=0.03,0.03,0.03 core=0.35 move=0,-0.006,0.022 scale=2.2,1.9,1.6

race DragonbornBlack
skin 0.18 0.18 0.2
hair 0.05 0.05 0.06
face scales
morph at=0,0.045,0.16 r=0.068,0.075,0.11 core=0.55 move=0,-0.008,0.090 scale=1.0,0.86,1
morph at=0,0.105,0.18 r=0.044,0.04,0.07 core=0.45 move=0,-0.004,0.065 scale=1.05,1,1
morph at=0,0.085,0.19 r=0.026,0.04,0.035 core=0.3 move=0,0,-0.01
morph at=0,0.06,0.195 r=0.05,0.06,0.035 core=0.3 scale=0.62,0.8,1
morph at=0.013,0.085,0.192 r=0.012,0.012,0.014 move=0.003,0.007,0.006 mirror
morph at=0,-0.004,0.16 r=0.06,0.03,0.08 move=0,0,-0.016
morph at=0.032,0.13,0.172 r=0.026,0.014,0.03 move=0.002,0.006,0.012 mirror
morph at=0.05,0.095,0.14 r=0.022,0.02,0.025 move=0.007,0,0.004 mirror
part tail bone=Hips pos=0,0.02,-0.14 rot=-125,0,0 len=0.95 r=0.07 curl=-45 color=skin tex=scales sway=8 shape=point
part horn bone=Head pos=0.05,0.19,0.02 rot=-110,0,-30 mirror len=0.2 r=0.022 curl=60 base=0.15,0.15,0.15 tip=0.6,0.6,0.55 tex=rings
part crest bone=Head pos=0,0.235,0.0 rot=-20,0,0 n=4 len=0.045 w=0.03 shape=spike base=skin tip=0.35,0.35,0.3 tex=scales
part spike bone=Head pos=0.05,0.04,0.12 rot=10,60,-100 mirror n=3 len=0.03 r=0.006 base=skin tip=0.4,0.4,0.35 tex=scales

race DragonbornBrass
skin 1.05 0.78 0.35
hair 0.45 0.30 0.10
face scales
morph at=0,0.045,0.16 r=0.068,0.075,0.11 core=0.55 move=0,-0.008,0.090 scale=1.0,0.86,1
morph at=0,0.105,0.18 r=0.044,0.04,0.07 core=0.45 move=0,-0.004,0.065 scale=1.05,1,1
morph at=0,0.085,0.19 r=0.026,0.04,0.035 core=0.3 move=0,0,-0.01
morph at=0,0.06,0.195 r=0.05,0.06,0.035 core=0.3 scale=0.62,0.8,1
morph at=0.013,0.085,0.192 r=0.012,0.012,0.014 move=0.003,0.007,0.006 mirror
morph at=0,-0.004,0.16 r=0.06,0.03,0.08 move=0,0,-0.016
morph at=0.032,0.13,0.172 r=0.026,0.014,0.03 move=0.002,0.006,0.012 mirror
morph at=0.05,0.095,0.14 r=0.022,0.02,0.025 move=0.007,0,0.004 mirror
part tail bone=Hips pos=0,0.02,-0.14 rot=-125,0,0 len=0.95 r=0.07 curl=-45 color=skin tex=scales sway=8 shape=point
part horn bone=Head pos=0.045,0.2,0.02 rot=-95,0,-15 mirror len=0.12 r=0.02 curl=-20 base=0.6,0.45,0.25 tip=1,0.85,0.55 tex=rings
part fin bone=Head pos=0.072,0.135,0.035 rot=-90,8,0 mirror len=0.11 w=0.09 n=5 base=skin tip=1,0.8,0.45 tex=fin

race DragonbornBronze
skin 0.78 0.48 0.22
hair 0.30 0.18 0.08
face scales
morph at=0,0.045,0.16 r=0.068,0.075,0.11 core=0.55 move=0,-0.008,0.090 scale=1.0,0.86,1
morph at=0,0.105,0.18 r=0.044,0.04,0.07 core=0.45 move=0,-0.004,0.065 scale=1.05,1,1
morph at=0,0.085,0.19 r=0.026,0.04,0.035 core=0.3 move=0,0,-0.01
morph at=0,0.06,0.195 r=0.05,0.06,0.035 core=0.3 scale=0.62,0.8,1
morph at=0.013,0.085,0.192 r=0.012,0.012,0.014 move=0.003,0.007,0.006 mirror
morph at=0,-0.004,0.16 r=0.06,0.03,0.08 move=0,0,-0.016
morph at=0.032,0.13,0.172 r=0.026,0.014,0.03 move=0.002,0.006,0.012 mirror
morph at=0.05,0.095,0.14 r=0.022,0.02,0.025 move=0.007,0,0.004 mirror
part tail bone=Hips pos=0,0.02,-0.14 rot=-125,0,0 len=0.95 r=0.07 curl=-45 color=skin tex=scales sway=8 shape=point
part horn bone=Head pos=0.045,0.2,0.02 rot=-115,0,-10 mirror len=0.2 r=0.022 curl=-20 base=0.45,0.3,0.15 tip=0.9,0.7,0.4 tex=rings
part spike bone=Head pos=0.05,0.04,0.12 rot=10,60,-100 mirror n=3 len=0.03 r=0.006 base=skin tip=0.9,0.7,0.4 tex=scales
part fin bone=Head pos=0.07,0.075,0.05 rot=-90,8,0 mirror len=0.065 w=0.06 n=4 base=skin tip=0.85,0.6,0.3 tex=fin

race DragonbornCopper
skin 0.92 0.45 0.25
hair 0.40 0.15 0.08
face scales
morph at=0,0.045,0.16 r=0.068,0.075,0.11 core=0.55 move=0,-0.008,0.090 scale=1.0,0.86,1
morph at=0,0.105,0.18 r=0.044,0.04,0.07 core=0.45 move=0,-0.004,0.065 scale=1.05,1,1
morph at=0,0.085,0.19 r=0.026,0.04,0.035 core=0.3 move=0,0,-0.01
morph at=0,0.06,0.195 r=0.05,0.06,0.035 core=0.3 scale=0.62,0.8,1
morph at=0.013,0.085,0.192 r=0.012,0.012,0.014 move=0.003,0.007,0.006 mirror
morph at=0,-0.004,0.16 r=0.06,0.03,0.08 move=0,0,-0.016
morph at=0.032,0.13,0.172 r=0.026,0.014,0.03 move=0.002,0.006,0.012 mirror
morph at=0.05,0.095,0.14 r=0.022,0.02,0.025 move=0.007,0,0.004 mirror
part tail bone=Hips pos=0,0.02,-0.14 rot=-125,0,0 len=0.95 r=0.07 curl=-45 color=skin tex=scales sway=8 shape=point
part horn bone=Head pos=0.045,0.2,0.0 rot=-125,0,-20 mirror len=0.22 r=0.02 curl=-55 twist=10 base=0.55,0.3,0.15 tip=0.95,0.65,0.45 tex=rings
part crest bone=Head pos=0,0.235,0.02 rot=-15,0,0 n=4 len=0.04 w=0.03 shape=spike base=skin tip=0.9,0.55,0.35 tex=scales

race DragonbornGold
skin 1.25 0.95 0.35
hair 0.60 0.40 0.10
face scales
morph at=0,0.045,0.16 r=0.068,0.075,0.11 core=0.55 move=0,-0.008,0.090 scale=1.0,0.86,1
morph at=0,0.105,0.18 r=0.044,0.04,0.07 core=0.45 move=0,-0.004,0.065 scale=1.05,1,1
morph at=0,0.085,0.19 r=0.026,0.04,0.035 core=0.3 move=0,0,-0.01
morph at=0,0.06,0.195 r=0.05,0.06,0.035 core=0.3 scale=0.62,0.8,1
morph at=0.013,0.085,0.192 r=0.012,0.012,0.014 move=0.003,0.007,0.006 mirror
morph at=0,-0.004,0.16 r=0.06,0.03,0.08 move=0,0,-0.016
morph at=0.032,0.13,0.172 r=0.026,0.014,0.03 move=0.002,0.006,0.012 mirror
morph at=0.05,0.095,0.14 r=0.022,0.02,0.025 move=0.007,0,0.004 mirror
part tail bone=Hips pos=0,0.02,-0.14 rot=-125,0,0 len=0.95 r=0.07 curl=-45 color=skin tex=scales sway=8 shape=point
part horn bone=Head pos=0.045,0.2,0.02 rot=-105,0,-15 mirror len=0.16 r=0.02 curl=-30 base=0.6,0.45,0.2 tip=1,0.95,0.7 tex=rings
part fin bone=Head pos=0.072,0.135,0.035 rot=-90,8,0 mirror len=0.1 w=0.08 n=4 base=skin tip=1,0.9,0.5 tex=fin

race DragonbornGreen
skin 0.30 0.75 0.30
hair 0.10 0.25 0.10
face scales
morph at=0,0.045,0.16 r=0.068,0.075,0.11 core=0.55 move=0,-0.008,0.090 scale=1.0,0.86,1
morph at=0,0.105,0.18 r=0.044,0.04,0.07 core=0.45 move=0,-0.004,0.065 scale=1.05,1,1
morph at=0,0.085,0.19 r=0.026,0.04,0.035 core=0.3 move=0,0,-0.01
morph at=0,0.06,0.195 r=0.05,0.06,0.035 core=0.3 scale=0.62,0.8,1
morph at=0.013,0.085,0.192 r=0.012,0.012,0.014 move=0.003,0.007,0.006 mirror
morph at=0,-0.004,0.16 r=0.06,0.03,0.08 move=0,0,-0.016
morph at=0.032,0.13,0.172 r=0.026,0.014,0.03 move=0.002,0.006,0.012 mirror
morph at=0.05,0.095,0.14 r=0.022,0.02,0.025 move=0.007,0,0.004 mirror
part tail bone=Hips pos=0,0.02,-0.14 rot=-125,0,0 len=0.95 r=0.07 curl=-45 color=skin tex=scales sway=8 shape=point
part horn bone=Head pos=0.045,0.2,0.02 rot=-100,0,-15 mirror len=0.15 r=0.02 curl=-25 base=0.25,0.35,0.2 tip=0.75,0.85,0.6 tex=rings
part crest bone=Head pos=0,0.24,0.06 rot=-10,0,0 n=9 len=0.075 w=0.04 shape=spike base=skin tip=0.55,0.85,0.4 tex=scales
part spike bone=Head pos=0.05,0.04,0.12 rot=10,60,-100 mirror n=3 len=0.03 r=0.006 base=skin tip=0.6,0.8,0.5 tex=scales

race DragonbornSilver
skin 1.1 1.1 1.2
hair 0.6 0.62 0.7
face scales
morph at=0,0.045,0.16 r=0.068,0.075,0.11 core=0.55 move=0,-0.008,0.090 scale=1.0,0.86,1
morph at=0,0.105,0.18 r=0.044,0.04,0.07 core=0.45 move=0,-0.004,0.065 scale=1.05,1,1
morph at=0,0.085,0.19 r=0.026,0.04,0.035 core=0.3 move=0,0,-0.01
morph at=0,0.06,0.195 r=0.05,0.06,0.035 core=0.3 scale=0.62,0.8,1
morph at=0.013,0.085,0.192 r=0.012,0.012,0.014 move=0.003,0.007,0.006 mirror
morph at=0,-0.004,0.16 r=0.06,0.03,0.08 move=0,0,-0.016
morph at=0.032,0.13,0.172 r=0.026,0.014,0.03 move=0.002,0.006,0.012 mirror
morph at=0.05,0.095,0.14 r=0.022,0.02,0.025 move=0.007,0,0.004 mirror
part tail bone=Hips pos=0,0.02,-0.14 rot=-125,0,0 len=0.95 r=0.07 curl=-45 color=skin tex=scales sway=8 shape=point
part horn bone=Head pos=0.045,0.2,0.02 rot=-100,0,-15 mirror len=0.17 r=0.022 curl=-30 base=0.6,0.62,0.68 tip=0.95,0.97,1 tex=rings
part fin bone=Head pos=0.072,0.135,0.035 rot=-90,8,0 mirror len=0.1 w=0.085 n=5 base=skin tip=0.9,0.92,1 tex=fin

";
    }
}
