/*
 * Keeps each character's levels by class. The list is stored under Key on the owning client and
 * mirrored for other clients. Compute derives the split from these inputs: the main and second
 * class, the character level, the stored second-class count, the count of assigned levels and any
 * further classes in the stored list. Cached memoizes that split per player, and Entries hands out
 * copies of it. Take spends one pending level on a class that CanTake accepts, raises the counters
 * and stores the list, and Save then writes the recomputed levels back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HarmonyLib;

namespace FairyRace
{
    // The character's levels by class, in order ("Wizard:3;Barbarian:7"). PHB multiclassing
    // (House Rules: Multiclass = PHB) is any number of classes, one per level gained, each
    // prerequisite-checked; under the house rule the main class holds every level and the
    // second class is listed with none.
    public static class FefClassLedger
    {
        public const string Key = "fef_class_levels";

        /// <summary>
        /// A value type, so changing a class's levels means replacing the list element, as Compute
        /// and Take do.
        /// </summary>
        public struct Entry { public string Class; public int Levels; public Entry(string c, int l) { Class = c; Levels = l; } public override string ToString() => Class + " " + Levels; }

        public static List<Entry> Parse(string s)
        {
            var r = new List<Entry>();
            if (string.IsNullOrEmpty(s)) return r;
            foreach (string part in s.Split(';'))
            {
                int i = part.IndexOf(':');
                // Parts without a colon, with an empty class name, or naming a class already seen
                // are skipped, so the first entry wins: "Wizard:3;Wizard:5;:2" parses to just
                // Wizard 3.
                string c; if (i <= 0 || (c = part.Substring(0, i).Trim()).Length == 0 || r.Any(e => e.Class == c)) continue;
                // A level that doesn't parse drops the entry; a negative one is kept as 0.
                if (int.TryParse(part.Substring(i + 1), out int n)) r.Add(new Entry(c, Mathf.Max(0, n)));
            }
            return r;
        }

        /// <summary>
        /// The inverse of Parse as long as class names hold no ';' or ':'.
        /// </summary>
        public static string Serialize(IEnumerable<Entry> e) => string.Join(";", e.Select(x => x.Class + ":" + x.Levels));

        // Levels held in classes beyond main/second - PHB multiclassing keeps them
        static List<Entry> Extras(Player p, string main, string sec)
        {
            if (sec == null || !FefPhbMulticlass.On) return new List<Entry>();
            // A remote player's list comes from the mirror, the owner's from the local store.
            List<Entry> all = Parse((p.m_nview != null && p.m_nview.IsValid() && !p.m_nview.IsOwner()) ? CD.ReadMirror(p, Key) : CD.Get(p, Key));
            // The stored list is only used while its first two entries still name the current main
            // and second class; once either changes, every further class is dropped.
            if (all.Count < 3 || all[0].Class != main || all[1].Class != sec) return new List<Entry>();
            // Zero-level entries and repeats of main or second are left out.
            return all.Skip(2).Where(e => e.Class != main && e.Class != sec && e.Levels > 0).ToList();
        }

        public static int ExtraLevels(Player p)
        {
            if (p == null) return 0;
            string main = PlayerClass.Get(p), sec = FairyMulticlass.Get(p);
            return main == null ? 0 : Extras(p, main, sec).Sum(e => e.Levels);
        }

        sealed class Memo { public string Key; public List<Entry> List; }
        /// <summary>
        /// Keyed weakly by Player, so a memo goes away with its player object.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Player, Memo> s_memo = new System.Runtime.CompilerServices.ConditionalWeakTable<Player, Memo>();
        static List<Entry> Cached(Player p)
        {
            if (p == null) return new List<Entry>();
            string main = PlayerClass.Get(p);
            if (main == null) return new List<Entry>();
            bool remote = p.m_nview != null && p.m_nview.IsValid() && !p.m_nview.IsOwner();
            // The key holds every value Compute reads in that mode, and the P/H prefix forces a
            // recompute when the house rule is switched.
            string key = FefPhbMulticlass.On
                ? "P" + main + "|" + FairyMulticlass.Get(p) + "|" + PlayerLevel.Level(p) + "|"
                    + (remote ? CD.ReadMirror(p, Key) : CD.Get(p, Key)) + "|"
                    + CD.GetInt(p, "fef_mc_second") + "|" + CD.GetInt(p, "fef_mc_assigned")
                : "H" + main + "|" + FairyMulticlass.Get(p) + "|" + PlayerLevel.Level(p);
            Memo m = s_memo.GetValue(p, _ => new Memo());
            // The memo's list is shared, so callers that may change it go through Entries, which
            // copies it.
            if (m.List == null || m.Key != key) { m.List = Compute(p); m.Key = key; }
            return m.List;
        }

        public static List<Entry> Entries(Player p) => new List<Entry>(Cached(p));

        static List<Entry> Compute(Player p)
        {
            var l = new List<Entry>();
            if (p == null) return l;
            string main = PlayerClass.Get(p); if (main == null) return l;
            int lv = PlayerLevel.Level(p);
            string second = FairyMulticlass.Get(p);
            // House Rules: Multiclass = HouseRule: every level is the main class's, the
            // second class is listed with none
            if (!FefPhbMulticlass.On)
            {
                // Under the house rule the second class is listed with 0 levels, so Has and Text
                // still see it.
                l.Add(new Entry(main, lv));
                if (second != null) l.Add(new Entry(second, 0));
                return l;
            }
            List<Entry> extra = Extras(p, main, second);
            // An existing second class counts at least 1 level even when the stored count is 0 or
            // missing.
            int sec = second != null ? Mathf.Max(1, CD.GetInt(p, "fef_mc_second")) : 0;
            int taken = sec + extra.Sum(e => e.Levels);
            // Levels assigned to the main class; the rest can go to the other classes
            int assigned = Mathf.Clamp(CD.GetInt(p, "fef_mc_assigned") - taken, 1, lv);
            int rest = lv - assigned;
            // Trim the further classes, last first, to what is left
            for (int i = extra.Count - 1; i >= 0 && extra.Sum(e => e.Levels) + sec > rest; i--)
            {
                // Example: level 4, second 2, Rogue 3, assigned 4 gives a main share of 1 and rest
                // 3, so Rogue is cut by 2 to 1, leaving 2 + 1 = 3.
                int d = Mathf.Min(extra[i].Levels, extra.Sum(e => e.Levels) + sec - rest);
                extra[i] = new Entry(extra[i].Class, extra[i].Levels - d);
            }
            extra.RemoveAll(e => e.Levels <= 0);
            // The second class keeps only what the further classes leave of rest; at 0 it is not
            // listed.
            if (second != null) sec = Mathf.Clamp(sec, 0, Mathf.Max(0, rest - extra.Sum(e => e.Levels)));
            // The main class takes the remainder, unassigned levels included. For a level of 1 or
            // more this is at least 1, because the other classes never exceed rest = lv -
            // assigned.
            l.Add(new Entry(main, lv - sec - extra.Sum(e => e.Levels)));
            if (second != null && sec > 0) l.Add(new Entry(second, sec));
            l.AddRange(extra);
            return l;
        }

        public static IEnumerable<string> Classes(Player p) => Entries(p).Select(e => e.Class);
        /// <summary>
        /// Reads the memo without copying; a class not held gives 0.
        /// </summary>
        public static int ClassLevel(Player p, string cls)
        {
            foreach (Entry e in Cached(p)) if (e.Class == cls) return e.Levels;
            return 0;
        }
        /// <summary>
        /// Under PHB a class must have at least one level to count; under the house rule a listed
        /// second class counts at 0.
        /// </summary>
        public static bool Has(Player p, string cls) => Entries(p).Any(e => e.Class == cls && (e.Levels > 0 || !FefPhbMulticlass.On));

        // Levels still waiting for a class (0 = nothing pending, no prompt)
        public static int Pending(Player p)
            => p != null && FefPhbMulticlass.On && PlayerClass.Get(p) != null ? FefPhbMulticlass.Unassigned(p) : 0;

        public static string Text(Player p)
        {
            var all = Entries(p); if (all.Count == 0) return "";
            // House rule gives e.g. "Wizard 8 (+Rogue, house rule)"; PHB joins every entry, e.g.
            // "Wizard 3 / Rogue 1 / Cleric 1".
            if (!FefPhbMulticlass.On)
                return all[0].Class + " " + all[0].Levels + (all.Count > 1 ? " (+" + all[1].Class + ", house rule)" : "");
            return string.Join(" / ", all.Select(x => x.Class + " " + x.Levels));
        }

        public static void Save(Player p)
        {
            if (p == null || PlayerClass.Get(p) == null) return;
            if (p.m_nview != null && p.m_nview.IsValid() && !p.m_nview.IsOwner()) return;
            // First save: every level so far counts as assigned
            if (CD.Get(p, Key) == null) CD.Set(p, "fef_mc_assigned", Mathf.Max(CD.GetInt(p, "fef_mc_assigned"), PlayerLevel.Level(p)).ToString());
            // The memo key includes the stored list and assigned count, so after Take's write this
            // recomputes and stores the derived levels.
            string s = Serialize(Entries(p));
            CD.Set(p, Key, s);
            // The mirror is what Extras and Cached read for this player on other clients.
            CD.Mirror(p, Key, s);
        }
        public static void Clear(Player p)
        {
            if (p == null) return;
            CD.Set(p, Key, null);
            CD.Mirror(p, Key, "");
            CD.Set(p, "fef_mc_second", null);
            // Assigned is set to the current level, so Unassigned reports nothing pending after a
            // clear.
            CD.Set(p, "fef_mc_assigned", PlayerLevel.Level(p).ToString());
        }

        public static void Migrate(Player p)
        {
            if (p == null || PlayerClass.Get(p) == null) return;
            if (p.m_nview != null && p.m_nview.IsValid() && !p.m_nview.IsOwner()) return;
            // Keeping assigned equal to the level under the house rule means Unassigned is 0 when
            // PHB is turned on.
            if (!FefPhbMulticlass.On && CD.GetInt(p, "fef_mc_assigned") != PlayerLevel.Level(p))
                CD.Set(p, "fef_mc_assigned", PlayerLevel.Level(p).ToString());
            // A character with no stored list gets one written, which also marks every current
            // level assigned.
            if (CD.Get(p, Key) == null) Save(p);
        }

        // A class a waiting level can go to: one already held, or one the world allows whose
        // prerequisites, and those of every class held, are met
        public static bool CanTake(Player p, string cls, out string why)
        {
            why = null;
            if (p == null || string.IsNullOrEmpty(cls)) { why = "No class."; return false; }
            // Under the house rule only the main class is accepted, and why is set even then.
            if (!FefPhbMulticlass.On) { why = "Levels go to your class (House Rules: Multiclass = HouseRule)."; return cls == PlayerClass.Get(p); }
            var entries = Entries(p);
            // A class already held passes without checking its abilities again.
            if (entries.Any(e => e.Class == cls)) return true;
            if (!FefAllowed.ClassAllowed(cls)) { why = cls + " is turned off on this world."; return false; }
            // Checks run in order (world setting, each held class's key abilities, then the new
            // class's), and the first failure supplies the message.
            foreach (Entry e in entries)
                if (!FefPhbMulticlass.MeetsKey(p, e.Class)) { why = "PHB multiclassing needs 13 " + FefPhbMulticlass.KeyText(e.Class) + " for your " + e.Class + "."; return false; }
            if (!FefPhbMulticlass.MeetsKey(p, cls)) { why = "PHB multiclassing needs 13 " + FefPhbMulticlass.KeyText(cls) + " to become a " + cls + "."; return false; }
            return true;
        }

        // The classes a pending level can be given to
        public static List<string> Choices(Player p)
        {
            var l = Classes(p).ToList();
            // Held classes come first in ledger order, then each other class that passes CanTake,
            // in ClassDefs.All order.
            if (!FefPhbMulticlass.On) return l.Take(1).ToList();
            foreach (ClassDef d in ClassDefs.All)
            {
                if (!l.Contains(d.Id) && CanTake(p, d.Id, out _)) l.Add(d.Id);
            }
            return l;
        }

        public static bool Take(Player p, string cls, out string msg)
        {
            msg = null;
            // Pending is above 0 only under PHB with a main class and an unassigned level.
            if (Pending(p) <= 0) { msg = "No level is waiting for a class. " + Text(p); return false; }
            if (!CanTake(p, cls, out string why)) { msg = why; return false; }
            string main = PlayerClass.Get(p), second = FairyMulticlass.Get(p);
            int assigned = CD.GetInt(p, "fef_mc_assigned");
            var extra = Extras(p, main, second);
            int newAssigned = assigned + 1;
            // The main's levels are whatever the other classes leave, so raising assigned alone
            // gives it the level.
            if (cls == main) { /* main gains a level implicitly via the total */ }
            else if (cls == second) CD.Set(p, "fef_mc_second", (Mathf.Max(1, CD.GetInt(p, "fef_mc_second")) + 1).ToString());
            else if (second == null) { FairyMulticlass.Set(p, cls); CD.Set(p, "fef_mc_second", "1"); }
            else
            {
                // A further class is raised in place or appended at 1; a failing journal entry is
                // ignored.
                int i = extra.FindIndex(e => e.Class == cls);
                if (i >= 0) extra[i] = new Entry(cls, extra[i].Levels + 1);
                else { extra.Add(new Entry(cls, 1)); try { FairyJournal.Log(p, "Began training as a " + cls); } catch { } }
            }
            CD.Set(p, "fef_mc_assigned", newAssigned.ToString());
            // Main and second are stored at 0. Compute takes their levels from the counters and
            // the remainder, and reads only the further classes' levels from this list.
            List<Entry> all = new List<Entry> { new Entry(main, 0) };
            // The second class is read again so that one set just above is included.
            if (FairyMulticlass.Get(p) != null) all.Add(new Entry(FairyMulticlass.Get(p), 0));
            all.AddRange(extra);
            string s = Serialize(all);
            CD.Set(p, Key, s);
            // Example: level 5, assigned 4, Wizard with Rogue 1, taking Cleric stores
            // "Wizard:0;Rogue:0;Cleric:1", and Save writes "Wizard:3;Rogue:1;Cleric:1".
            Save(p);
            msg = "Level " + newAssigned + " goes to your " + cls + ". " + Text(p);
            return true;
        }
    }
}
