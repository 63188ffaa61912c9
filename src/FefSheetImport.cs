/*
 * Decode turns a share link into a flat array of planner fields. Preview reads the character's
 * current state and compares each field at the same index, building a Plan of display lines, admin
 * command word arrays and skipped names. That plan is kept in the static Pending, so a preview has
 * to come before confirm, and each new preview replaces the last one. Confirm replays the plan's
 * commands in order and then clears it. Commands routes the chat verb's argument to one of the
 * three paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FairyRace
{
    /// <summary>character sheet, second pass. A build made on the Fifth Edition Planner comes back as a
    /// share link: "fef sheet import &lt;link&gt;" decodes it (URL-safe base64 of UTF-8 JSON) and says what
    /// it would change: race, class, subclass, level, multiclass, background, deity, alignment, base
    /// ability scores and feats. "fef sheet import confirm" then applies it through the admin verbs the
    /// sheet itself uses (race/class/subclass/background/deity/alignment set, level set, feat clear+grant),
    /// which takes the host or a server admin. Anything it can't match is listed as skipped.</summary>
    public static class FefSheetImport
    {
        /// <summary>link -> the planner's fields (race, class, subclass, level, multiclass, background,
        /// deity, feats, ability scores, alignment, ...), padded to 24, or null if it doesn't decode.</summary>
        public static string[] Decode(string link)
        {
            if (string.IsNullOrEmpty(link)) return null;
            string s = link.Trim();
            // Anything up to and including the first '#' is dropped, so a full page URL and a bare
            // share string both work.
            int hash = s.IndexOf('#');
            if (hash >= 0) s = s.Substring(hash + 1);
            s = s.Replace('-', '+').Replace('_', '/');                 // the share string is URL-safe
            while (s.Length % 4 != 0) s += "=";
            string json;
            try { json = Encoding.UTF8.GetString(Convert.FromBase64String(s)); }
            catch { return null; }
            List<string> vals = new List<string>();
            // Only the first JSON array is read, as a flat list of values; the fields are told
            // apart by their position in it.
            int i = json.IndexOf('[');
            if (i < 0) return null;
            i++;
            while (i < json.Length)
            {
                char c = json[i];
                if (c == ' ' || c == ',' || c == '\n' || c == '\r' || c == '\t') { i++; continue; }
                if (c == ']') break;
                if (c == '"')
                {
                    StringBuilder sb = new StringBuilder();
                    i++;
                    while (i < json.Length && json[i] != '"')
                    {
                        if (json[i] == '\\' && i + 1 < json.Length)
                        {
                            char e = json[i + 1];
                            if (e == 'u' && i + 5 < json.Length)
                            { sb.Append((char)Convert.ToInt32(json.Substring(i + 2, 4), 16)); i += 6; continue; }
                            sb.Append(e == 'n' ? '\n' : e == 't' ? '\t' : e);
                            i += 2;
                        }
                        else { sb.Append(json[i]); i++; }
                    }
                    // This steps over the closing quote.
                    i++;
                    vals.Add(sb.ToString());
                }
                else
                {
                    // A number, true, false or null is read up to the next ',' or ']' and trimmed;
                    // null becomes "", which counts as an empty field.
                    int end = i;
                    while (end < json.Length && json[end] != ',' && json[end] != ']') end++;
                    string raw = json.Substring(i, end - i).Trim();
                    vals.Add(raw == "null" ? "" : raw);
                    i = end;
                }
            }
            while (vals.Count < 24) vals.Add("");
            return vals.ToArray();
        }

        private static string N(string s) { return FefRealm.Norm(s); }

        /// <summary>
        /// The plan waiting for confirm or cancel; it is set only by Preview and cleared by
        /// Confirm, cancel, or a preview that finds nothing to change.
        /// </summary>
        public static Plan Pending;

        /// <summary>The dry run half of "fef sheet import &lt;link&gt;".</summary>
        public static string Preview(Player p, string link)
        {
            if (p == null) return "fef: no character loaded.";
            string[] a = Decode(link);
            if (a == null) return "That isn't a Fifth Edition Planner link (fef sheet planner makes one; the planner's Share button too).";
            string[] cur = FefPlannerLink.State(p);
            Plan plan = new Plan { Link = link };

            void Note(string label, string from, string to, string[] words)
            {
                // Fields that already match after normalising are skipped, so a build identical to
                // the character gives no lines and no commands.
                if (N(from) == N(to)) return;
                plan.Lines.Add("  " + label + ": " + (from.Length > 0 ? from : "-") + " -> " + (to.Length > 0 ? to : "-"));
                if (words != null && words.Length > 0) plan.Cmds.Add(words);
            }

            // Race/class/subclass/background/deity/alignment take the names the planner uses.
            if (a[0].Length > 0)
            {
                // "human" maps straight to the id "Human". Any other race is matched by its
                // localised display name or its id. The target shown is the planner's name, while
                // the command carries the id.
                string rid = N(a[0]) == "human" ? "Human" : RaceDefs.All.FirstOrDefault(r => N(Localization.instance.Localize(r.DisplayNameToken)) == N(a[0]) || N(r.Id) == N(a[0]))?.Id;
                if (rid == null) plan.Problems.Add($"unknown race \"{a[0]}\"");
                else Note("Race", cur[0], a[0], new[] { "race", "set", "me", rid });
            }
            string cid = ClassDefs.All.FirstOrDefault(c => N(c.Id) == N(a[1]) || N(Localization.instance.Localize(c.DisplayNameToken)) == N(a[1]))?.Id;
            if (a[1].Length > 0 && cid == null) plan.Problems.Add($"unknown class \"{a[1]}\"");
            // Class is compared by id against cur[1], so a planner name that only matches the
            // display name still counts as a change when the id differs.
            if (cid != null) Note("Class", cur[1], cid, new[] { "class", "set", "me", cid });
            if (a[2].Length > 0)
            {
                // When the class resolved, the subclass must belong to it. If the class is
                // unknown, any class's subclass with that name is accepted.
                SubclassDef sd = SubclassDefs.All.FirstOrDefault(d => (N(d.Name) == N(a[2]) || N(d.Id) == N(a[2])) && (cid == null || d.ClassId == cid));
                if (sd == null) plan.Problems.Add($"unknown subclass \"{a[2]}\"");
                else Note("Subclass", cur[2], sd.Name, new[] { "subclass", "set", "me", sd.Id });
            }
            // A level of zero or one that doesn't parse is ignored. Otherwise it is clamped, so a
            // planner level above PlayerLevel.MaxLevel is set to the maximum.
            if (int.TryParse(a[3], out int lv) && lv > 0)
                Note("Level", cur[3], Mathf.Clamp(lv, 1, PlayerLevel.MaxLevel).ToString(), new[] { "level", "set", "me", Mathf.Clamp(lv, 1, PlayerLevel.MaxLevel).ToString() });
            // mc is "" for no multiclass and null for an unknown one. An empty planner field
            // against a multiclassed character therefore plans a removal, which Confirm passes on
            // as null.
            string mc = a[4].Length > 0 ? ClassDefs.All.FirstOrDefault(c => N(c.Id) == N(a[4]) || N(Localization.instance.Localize(c.DisplayNameToken)) == N(a[4]))?.Id : "";
            if (mc == null) plan.Problems.Add($"unknown multiclass \"{a[4]}\"");
            else if (N(mc) != N(cur[4]))
            {
                plan.Lines.Add("  Multiclass: " + (cur[4].Length > 0 ? cur[4] : "-") + " -> " + (mc.Length > 0 ? mc : "-"));
                // "#multiclass" is not an admin verb; Confirm picks it out and calls
                // FairyMulticlass.Set directly.
                plan.Cmds.Add(new[] { "#multiclass", mc });
            }
            if (a[5].Length > 0)
            {
                FairyBackgrounds.Def bd = FairyBackgrounds.All.FirstOrDefault(b => N(b.Name) == N(a[5]) || N(b.Id) == N(a[5]));
                if (bd == null) plan.Problems.Add($"unknown background \"{a[5]}\"");
                else Note("Background", cur[5], bd.Name, new[] { "background", "set", "me", bd.Id });
            }
            if (a[6].Length > 0)
            {
                FairyDeities.Def dd = FairyDeities.All.FirstOrDefault(d => N(d.Name) == N(a[6]) || N(d.Id) == N(a[6]));
                if (dd == null) plan.Problems.Add($"unknown deity \"{a[6]}\"");
                else Note("Deity", cur[6], dd.Name, new[] { "deity", "set", "me", dd.Id });
            }
            if (a[17].Length > 0 && N(a[17]) != N(cur[17]))
                Note("Alignment", cur[17], a[17].ToUpperInvariant(), new[] { "alignment", "set", "me", a[17].ToUpperInvariant() });
            // Base ability scores, only if all six parse and lie between 3 and 18.
            int[] sc = new int[6]; bool scOk = true;
            // Fields 11 to 16 hold the six base scores. One missing or out-of-range value, say a
            // 20, drops the whole set and leaves the scores unchanged.
            for (int i = 0; i < 6; i++)
                if (!int.TryParse(a[11 + i], out sc[i]) || sc[i] < 3 || sc[i] > 18) scOk = false;
            // The scores go in as a plan field rather than a command, and only when at least one
            // differs from the current text at the same index.
            if (scOk && !Enumerable.Range(0, 6).All(i => cur[11 + i] == sc[i].ToString()))
            {
                plan.Scores = sc;
                plan.Lines.Add("  Base scores: " + string.Join("/", Enumerable.Range(0, 6).Select(i => cur[11 + i])) + " -> " + string.Join("/", sc));
            }
            // Feats: the same set, in whichever order the sheets happened to record it.
            List<string> want = new List<string>();
            // Feats sit in fields 7 to 10 and 22; empty slots are ignored.
            foreach (string fn in new[] { a[7], a[8], a[9], a[10], a[22] }.Where(x => x.Length > 0))
            {
                string id = Enum.GetNames(typeof(FairyFeat)).FirstOrDefault(f => N(FefPlannerLink.FeatName(f)) == N(fn) || N(f) == N(fn));
                if (id == null) plan.Problems.Add($"unknown feat \"{fn}\"");
                else want.Add(id);
            }
            List<string> have = FefPlannerLink.Feats(p);
            // Both sides are normalised display names, sorted and joined, so the same feats in
            // another order count as equal. A duplicate feat on one side still counts as a
            // difference.
            if (string.Join(",", want.Select(f => N(FefPlannerLink.FeatName(f))).OrderBy(x => x)) !=
                string.Join(",", have.Select(N).OrderBy(x => x)))
            {
                plan.Lines.Add("  Feats: " + (have.Count > 0 ? string.Join(", ", have) : "-") + " -> " +
                               (want.Count > 0 ? string.Join(", ", want.Select(FefPlannerLink.FeatName)) : "-"));
                // When the feats differ, the whole set is replaced: a clear comes first, then one
                // grant per wanted feat.
                plan.Cmds.Add(new[] { "feat", "clear", "me" });
                foreach (string f in want) plan.Cmds.Add(new[] { "feat", "grant", "me", f });
            }
            Pending = plan;
            // Score changes add a line too. The Scores check covers a plan that carries new scores
            // without a line.
            if (plan.Lines.Count == 0 && plan.Scores == null)
            {
                Pending = null;
                return "That build matches your character already." + (plan.Problems.Count > 0 ? " (Skipped: " + string.Join("; ", plan.Problems) + ")" : "");
            }
            return $"Importing this planner build would change {p.GetPlayerName()}:\n" + string.Join("\n", plan.Lines) +
                (plan.Problems.Count > 0 ? "\nSkipped: " + string.Join("; ", plan.Problems) : "") +
                "\nType fef sheet import confirm to apply it" + (FefAdmin.IsAdmin() ? "" : " (the host or a server admin has to run it)") + ", or fef sheet import cancel.";
        }

        /// <summary>The "fef sheet import confirm" half: runs the pending plan's commands as the DM.</summary>
        public static string Confirm(Player p)
        {
            if (p == null) return "fef: no character loaded.";
            Plan plan = Pending;
            if (plan == null) return "Nothing to import. fef sheet import <planner link> first.";
            if (!FefAdmin.IsAdmin()) return "Only the host or a server admin (the DM) can rewrite a character. Ask them, or rebuild it on the character sheet.";
            // The import is refused only when combat is active and the player is inside the fight.
            if (FefCombat.Active && FefCombat.InFight(p.transform.position)) return "Not in the middle of a fight.";
            StringBuilder save = FefAdmin.Capture;
            // While the commands run, the admin output goes into a fresh buffer that is never
            // read. The finally block puts the previous buffer back even if a command throws.
            FefAdmin.Capture = new StringBuilder();
            try
            {
                // Commands run in the order Preview added them: race, class, subclass, level,
                // multiclass, background, deity, alignment, then the feat clear and grants. The
                // base scores are set last.
                foreach (var cmd in plan.Cmds)
                {
                    if (cmd[0] == "#multiclass") FairyMulticlass.Set(p, cmd[1].Length > 0 ? cmd[1] : null);
                    else FefAdmin.Run(cmd);
                }
                if (plan.Scores != null) FifthEd.SetBaseScores(p, plan.Scores);
            }
            finally { FefAdmin.Capture = save; }
            // Pending is cleared only after every command has run; if one throws, the plan stays
            // pending.
            Pending = null;
            FefCampaign.Log("PARTY", new[] { $"{p.GetPlayerName()} imported a planner build." });
            return $"Imported. Your character now reads: race {FefPlannerLink.State(p)[0]}, {PlayerClass.Get(p)} {PlayerLevel.Level(p)}. Open the character sheet (L) to check it.";
        }

        /// <summary>A dry run waiting for confirm.</summary>
        public class Plan
        {
            public string Link;
            public int[] Scores;
            public List<string> Lines = new List<string>();
            public List<string[]> Cmds = new List<string[]>();
            public List<string> Problems = new List<string>();
        }

        public static void Commands()
        {
            FefAdmin.With(FefAdmin.Add("sheet import",
                "Bring a Fifth Edition Planner build into your character: fef sheet import <link> shows what would change; fef sheet import confirm applies it; cancel drops it.",
                false), new object[] { FefArg.Text, "link|confirm|cancel", true }).Local = a =>
            {
                Player p = Player.m_localPlayer;
                // The argument pieces are joined with no separator, so a link split at spaces is
                // put back together; "confirm" and "cancel" match in any case.
                string link = string.Join("", a).Trim();
                if (link.Equals("confirm", StringComparison.OrdinalIgnoreCase)) FefAdmin.Out(Confirm(p));
                else if (link.Equals("cancel", StringComparison.OrdinalIgnoreCase)) { Pending = null; FefAdmin.Out("Import dropped."); }
                else FefAdmin.Out(Preview(p, link));
            };
        }
    }
}
