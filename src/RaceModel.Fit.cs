using System;
using System.Collections.Generic;
using System.Text;

namespace FairyRace
{
    public static partial class RaceModel
    {
        /// <summary>The fit key of the body being built now (the context of the switch
        /// properties below).</summary>
        public static string FitKey;

        /// <summary>A FitRows row: the body key in lower case, then the switch names.</summary>
        static string[] R(string[] row)
        {
            row[0] = row[0].ToLowerInvariant();
            return row;
        }

        /// <summary>The dev override of each switch: null = not set.</summary>
        static bool?[] NewFitDev()
        {
            return new bool?[FitDefaults.Length];
        }

        /// <summary>The fit key of a race body: "goliath_m" for ("Goliath", 0), "_f" for 1.</summary>
        public static string FitKeyOf(string race, int model)
        {
            if (string.IsNullOrEmpty(race)) return null;
            return race.Replace(" ", "").ToLowerInvariant() + (model == 1 ? "_f" : "_m");
        }

        /// <summary>The armour family of a chest or leg item of the four fitted sets, or null.</summary>
        public static string FitArmourFamily(string item)
        {
            if (string.IsNullOrEmpty(item)) return null;
            foreach (string fam in FitArmourFamilies)
                if (item.StartsWith("Armor" + char.ToUpperInvariant(fam[0]) + fam.Substring(1), StringComparison.Ordinal)) return fam;
            return null;
        }

        /// <summary>"&lt;body&gt;@&lt;family&gt;" for an item of a fitted set, else the body key.</summary>
        public static string FitKeyArmOf(string bodyKey, string item)
        {
            if (bodyKey == null) return null;
            string fam = FitArmourFamily(item);
            return fam == null ? bodyKey : bodyKey + "@" + fam;
        }

        /// <summary>The row that answers a switch for a key: the armour row, then the body row.</summary>
        static string[] FitRowFor(FitSw sw, string key, out bool on)
        {
            on = false;
            if (key == null) return null;
            string name = sw.ToString();
            for (int pass = 0; pass < 2; pass++)
            {
                string k = key.ToLowerInvariant();
                if (pass == 1)
                {
                    int at = k.IndexOf('@');
                    if (at < 0) break;
                    k = k.Substring(0, at);
                }
                foreach (string[] row in FitRows)
                {
                    if (row[0] != k) continue;
                    for (int i = 1; i < row.Length; i++)
                    {
                        if (row[i] == name) { on = true; return row; }
                        if (row[i] == "-" + name) { on = false; return row; }
                    }
                }
            }
            return null;
        }

        /// <summary>Is the switch on for this body key? Dev override, then row, then default.</summary>
        public static bool FitFor(FitSw sw, string key)
        {
            bool? dev = s_fitDev[(int)sw];
            if (dev.HasValue) return dev.Value;
            return FitRowFor(sw, key, out bool on) != null ? on : FitDefaults[(int)sw];
        }

        /// <summary>Where FitFor takes its answer from: "dev", "row &lt;key&gt;" or "default".</summary>
        public static string FitSource(FitSw sw, string key)
        {
            if (s_fitDev[(int)sw].HasValue) return "dev";
            string[] row = FitRowFor(sw, key, out _);
            return row != null ? "row " + row[0] : "default";
        }

        public static void FitDevSet(FitSw sw, bool on)
        {
            s_fitDev[(int)sw] = on;
        }

        public static void FitDevClear()
        {
            for (int i = 0; i < s_fitDev.Length; i++) s_fitDev[i] = null;
        }

        /// <summary>The dev word of `gearfit`: on (or none) = true, off = false, anything else = no value.</summary>
        public static bool? GearFitWord(string word)
        {
            if (word == null || word == "on") return true;
            if (word == "off") return false;
            return null;
        }

        /// <summary>Every switch for a key with its answer and source, one per line.</summary>
        public static string FitReport(string key)
        {
            var sb = new StringBuilder("fit " + (key ?? "none"));
            foreach (FitSw sw in Enum.GetValues(typeof(FitSw)))
                sb.Append('\n').Append(sw).Append(' ').Append(FitFor(sw, key) ? "on" : "off").Append(" (").Append(FitSource(sw, key)).Append(')');
            return sb.ToString();
        }

        /// <summary>Body keys listed by more than one FitRows row.</summary>
        public static List<string> FitDuplicateKeys()
        {
            var seen = new HashSet<string>();
            var dupes = new List<string>();
            foreach (string[] row in FitRows)
                if (!seen.Add(row[0]) && !dupes.Contains(row[0])) dupes.Add(row[0]);
            return dupes;
        }

        // Switches read for the body being built now (FitKey); setting one is a dev override.
        public static bool GfRingFine { get { return FitFor(FitSw.RingFine, FitKey); } set { FitDevSet(FitSw.RingFine, value); } }
        public static bool GfAnchor { get { return FitFor(FitSw.Anchor, FitKey); } set { FitDevSet(FitSw.Anchor, value); } }
        public static bool GfTailSkip { get { return FitFor(FitSw.TailSkip, FitKey); } set { FitDevSet(FitSw.TailSkip, value); } }
        public static bool GfLegacy { get { return FitFor(FitSw.Legacy, FitKey); } set { FitDevSet(FitSw.Legacy, value); } }
        public static bool CollarFit { get { return FitFor(FitSw.CollarFit, FitKey); } set { FitDevSet(FitSw.CollarFit, value); } }
        public static bool HardPartRule { get { return FitFor(FitSw.HardPart, FitKey); } set { FitDevSet(FitSw.HardPart, value); } }
        public static bool ReadableCarry { get { return FitFor(FitSw.ReadableCarry, FitKey); } set { FitDevSet(FitSw.ReadableCarry, value); } }
        public static bool SkirtThighScale { get { return FitFor(FitSw.SkirtScale, FitKey); } set { FitDevSet(FitSw.SkirtScale, value); } }
        public static bool ArmShellSector { get { return FitFor(FitSw.ArmSector, FitKey); } set { FitDevSet(FitSw.ArmSector, value); } }
    }
}
