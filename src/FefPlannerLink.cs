using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace FairyRace
{
    // v1.40.0: "sheet planner" copies a link to the Fifth Edition Planner with the character
    // already filled in. The planner reads a #base64(JSON array) fragment; the mapping from
    // state to answers is the whole job.

    public static class FefPlannerLink
    {
        public const string Url = "https://planner.example/fifth-edition";

        // Spaced names where the SRD's own (and so the planner's) differs from the CamelCase
        // id with spaces inserted.
        private static readonly Dictionary<string, string> FeatNames = new Dictionary<string, string>
        {
            {"ShieldBearer", "Shield-Bearer"}, {"FleetFooted", "Fleet-Footed"}, {"FeyBlessed", "Fey-Blessed"},
            {"ShadowBlessed", "Shadow-Blessed"}, {"ElementBound", "Element-Bound"}, {"FortunesFavored", "Fortune's Favored"},
            {"MeadHallBrawler", "Mead-Hall Brawler"},
        };

        public static string FeatName(string id)
        {
            string n;
            // A space goes between each lowercase letter and the capital after it, so "IronWill"
            // becomes "Iron Will". The table above overrides names that need hyphens or
            // apostrophes.
            return FeatNames.TryGetValue(id, out n) ? n : Regex.Replace(id, "(?<=[a-z])(?=[A-Z])", " ");
        }

        // The character's feats as the planner names them; ids the migration maps to nothing
        // are dropped.
        public static List<string> Feats(Player p)
        {
            string raw;
            if (p?.m_customData == null || !p.m_customData.TryGetValue("fairyrace.feats", out raw) || string.IsNullOrEmpty(raw)) return new List<string>();
            // The migration is applied before naming, and ids it maps to "" are removed. Because
            // of this, the feat slots hold only feats that still exist.
            return raw.Split(',').Select(x => FairySrdMigration.MapFeat(x.Trim())).Where(x => x != "").Select(FeatName).ToList();
        }

        // The planner's answer vector, 24 wide: race, class, subclass, level, multiclass,
        // background, deity, feats 1-4, six ability scores, alignment, and feat 5 at 22.
        public static string[] State(Player p)
        {
            var a = new string[24];
            // Every slot starts as "", so unused slots (18-21 and 23) are encoded as empty strings
            // rather than nulls.
            for (int i = 0; i < a.Length; i++) a[i] = "";
            var rd = RaceDefs.Get(Race.Get(p));
            a[0] = rd != null ? Localization.instance.Localize(rd.DisplayNameToken) : "Human";
            a[1] = PlayerClass.Get(p) ?? "";
            var sc = SubclassDefs.Get(Subclass.Get(p));
            a[2] = sc != null ? sc.Name : "";
            a[3] = PlayerLevel.Level(p).ToString();
            a[4] = FairyMulticlass.Get(p) ?? "";
            string bg = FairyBackgrounds.Get(p);
            a[5] = FairyBackgrounds.All.FirstOrDefault(b => b.Id == bg)?.Name ?? "";
            string dv = FairyDeities.Get(p);
            a[6] = FairyDeities.All.FirstOrDefault(d => d.Id == dv)?.Name ?? "";
            var fs = Feats(p);
            for (int i = 0; i < 4; i++) a[7 + i] = i < fs.Count ? fs[i] : "";
            var st = FifthEd.BaseScores(p);
            // If the base scores are missing or don't have exactly six entries, all six fall back
            // to 10.
            for (int i = 0; i < 6; i++) a[11 + i] = st != null && st.Length == 6 ? st[i].ToString() : "10";
            a[17] = FefAlignment.Get(p) ?? "";
            // A fifth feat goes to slot 22, not 11, because slots 11-16 hold the scores. Feats
            // beyond the fifth are not sent.
            a[22] = fs.Count > 4 ? fs[4] : "";
            return a;
        }

        // JSON-string escape enough for '"', '\\' and control bytes (states are names and plain
        // ids, so that is all there is to get wrong), then base64 with the URL-safe alphabet
        // and the padding trimmed.
        public static string Encode(string[] a)
        {
            var j = new StringBuilder("[");
            for (int i = 0; i < a.Length; i++)
            {
                if (i > 0) j.Append(',');
                j.Append('"');
                string s = a[i] ?? "";
                foreach (char c in s)
                {
                    if (c == '"' || c == '\\') j.Append('\\').Append(c);
                    else if (c < 32) j.Append("\\u").Append(((int)c).ToString("x4"));
                    else j.Append(c);
                }
                j.Append('"');
            }
            j.Append(']');
            // Base64's '+' and '/' become '-' and '_', and the '=' padding is removed. A 5-byte
            // payload therefore gives 7 characters instead of "xxxxxxx=".
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(j.ToString())).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }

        public static string Link(Player p)
        {
            return p == null ? "" : Url + "#" + Encode(State(p));
        }

        public static void Commands()
        {
            FefAdmin.Add("sheet planner", "A link to the Fifth Edition Planner with your character filled in (copied to the clipboard).", false).Local
                = args =>
                {
                    var p = Player.m_localPlayer;
                    if (p == null) { FefAdmin.Out("fef: no character loaded."); return; }
                    string link = Link(p);
                    // The link is copied to the clipboard and also printed, so it can still be
                    // copied by hand if pasting fails.
                    UnityEngine.GUIUtility.systemCopyBuffer = link;
                    FefAdmin.Out("Copied a planner link for " + p.GetPlayerName() + " - paste it into your browser:\n" + link);
                };
        }
    }
}
