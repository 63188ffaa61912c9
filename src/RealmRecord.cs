/*
 * Converts a saved generated realm to and from one '|'-separated line of seven fields, with an
 * optional eighth field holding the anchor as x,y,z.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using SoftReferenceableAssets;
using UnityEngine;
using UnityEngine.UI;

namespace FairyRace
{
    // A saved generated realm, packed into one '|'-separated line.
    public class RealmRecord
    {
        public string Key;
        public int Slot;
        public int Level;
        public string Seed;
        public string Locks;          // comma-separated key=value pairs (may be empty)
        public string Name;
        public bool Furnished;
        public bool HasAnchor;        // true when Anchor was read or set
        public Vector3 Anchor;

        /// <summary>
        /// Fields go in the order Key, Slot, Level, Seed, Locks, Name, Furnished, then the anchor
        /// at up to three decimals, for example "k|2|3|s|a=1|Home|1|1.5,0,-2.25"; Key is not
        /// escaped.
        /// </summary>
        public string Pack() => string.Join("|", new[] { Key, Slot.ToString(CultureInfo.InvariantCulture),
            Level.ToString(CultureInfo.InvariantCulture), Esc(Seed), Esc(Locks), Esc(Name), Furnished ? "1" : "0" })
            + (HasAnchor ? "|" + Anchor.x.ToString("0.###", CultureInfo.InvariantCulture) + "," + Anchor.y.ToString("0.###", CultureInfo.InvariantCulture) + "," + Anchor.z.ToString("0.###", CultureInfo.InvariantCulture) : "");
        /// <summary>
        /// Returns null for fewer than 7 fields; int.Parse throws on a non-numeric slot or level,
        /// and the anchor is set only if all three parts parse.
        /// </summary>
        public static RealmRecord Unpack(string line)
        {
            string[] s = line.Split('|');
            if (s.Length < 7) return null;
            var r = new RealmRecord { Key = s[0], Slot = int.Parse(s[1], CultureInfo.InvariantCulture), Level = int.Parse(s[2], CultureInfo.InvariantCulture),
                                      Seed = Un(s[3]), Locks = Un(s[4]), Name = Un(s[5]), Furnished = s[6] == "1" };
            if (s.Length >= 8)
            {
                string[] c = s[7].Split(',');
                if (c.Length == 3 && float.TryParse(c[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float ax)
                    && float.TryParse(c[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float ay)
                    && float.TryParse(c[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float az))
                { r.HasAnchor = true; r.Anchor = new Vector3(ax, ay, az); }
            }
            return r;
        }
        /// <summary>
        /// Replacing '|' with '/' and newlines with spaces keeps the field count and the one-line
        /// form intact; Un does not reverse this.
        /// </summary>
        static string Esc(string s) => (s ?? "").Replace("|", "/").Replace("\n", " ");
        static string Un(string s) => s;
        /// <summary>
        /// "a=1,b=2,c" gives {a:1, b:2}: entries without exactly one '=' are skipped, and a
        /// repeated key keeps its last value.
        /// </summary>
        public Dictionary<string, string> LockDict()
        {
            var d = new Dictionary<string, string>();
            foreach (string p in (Locks ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = p.Split('=');
                if (kv.Length == 2) d[kv[0]] = kv[1];
            }
            return d;
        }
    }

}
