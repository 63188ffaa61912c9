/*
 * Packs a subclass quest into one string and back. The fields are joined by "}" and whole quests
 * by "{", and E rewrites those and other reserved characters inside text fields so that no value
 * can split a record. Numbers are written in invariant culture.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    // a subclass quest, packed into one string.
    public class RSubQuest
    {
        public string Id;
        public string Type;
        public string Title;
        public string Target = "";
        public int Count = 1;
        public int Progress;
        public bool Optional;
        public bool Done => Progress >= Count;

        /// <summary>
        /// Example: "a{b}|c" becomes "a(b)/c". Newlines become spaces, so a field never spans
        /// lines.
        /// </summary>
        static string E(string s) => (s ?? "").Replace("{","(").Replace("}",")").Replace("`","'").Replace("^"," ").Replace("~","-").Replace("|","/").Replace("\n"," ");
        public string Pack() => string.Join("}", new[] { E(Id), E(Type), E(Title), E(Target), Count.ToString (System.Globalization.CultureInfo.InvariantCulture), Progress.ToString (System.Globalization.CultureInfo.InvariantCulture), Optional ? "1" : "0" });

        public static RSubQuest Unpack(string s)
        {
            var p = s.Split('}');
            if (p.Length < 7) return null;
            // Fewer than seven fields gives null. Count is floored at 1, so a packed 0 unpacks as
            // 1.
            return new RSubQuest { Id = p[0], Type = p[1], Title = p[2], Target = p[3], Count = Mathf.Max(1, RQuest.I(p[4])), Progress = RQuest.I(p[5]), Optional = p[6] == "1" };
        }

        public static string PackAll(List<RSubQuest> l) => l == null || l.Count == 0 ? "" : string.Join("{", l.ConvertAll(x => x.Pack()));
        public static List<RSubQuest> UnpackAll(string s)
        {
            var list = new List<RSubQuest>();
            // Empty pieces are skipped and malformed ones dropped, so an empty string, which
            // PackAll writes for a null or empty list, unpacks to an empty list.
            foreach (var part in (s ?? "").Split(new[] { '{' }, StringSplitOptions.RemoveEmptyEntries))
            { var q = Unpack(part); if (q != null) list.Add(q); }
            return list;
        }
    }
}
