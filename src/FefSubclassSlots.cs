/*
 * Keeps one subclass choice per class on a player. The live class stores its choice through
 * Subclass. Every other class uses a custom-data key made of Prefix plus the class, written with
 * CD.Set and mirrored with CD.Mirror. Choose writes only when CanChoose finds no reason to refuse,
 * so a class with a valid choice stays locked until ResetOne or ClearAll wipes it. Pending and
 * Offer find classes that have reached their unlock level with no choice and announce each once,
 * recording them in the NoteKey list. Reset prices scale with class level or player level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Jotunn.Managers;

namespace FairyRace
{
    // One subclass per class, chosen at the class's unlock level and then LOCKED. Only a trader's
    // Reset subclass clears the current choice.
    public static class FefSubclassSlots
    {
        public const string Prefix = "fef_subclass:";
        public const string FreeResetKey = "fef_freereset";

        public const string NoteKey = "fef_subpick_note";

        public const int SubclassResetPerLevel = 50;
        public const int FullResetPerLevel = 100;

        public const string LockedMessage =
            "Your {0} subclass is chosen. Only a trader's Reset subclass changes it.";

        /// <summary>
        /// True when cls is the player's current live class, which is the class whose slot is the
        /// Subclass store.
        /// </summary>
        private static bool IsFirst(Player p, string cls) { return cls != null && PlayerClass.Get(p) == cls; }

        // that class's locked choice, or null (the class's own slot lives on the existing Subclass
        // key — every built subclass already reads and writes it)
        public static string Of(Player p, string cls)
        {
            if (p == null || cls == null) return null;
            if (IsFirst(p, cls))
            {
                string id = Subclass.GetStored(p);
                var d = SubclassDefs.Get(id);
                // A stored id whose definition belongs to another class counts as no choice, so
                // one class's pick never shows up under a different class.
                return d != null && d.ClassId == cls ? id : null;
            }
            // A copy of the player this client doesn't own reads the mirrored value. The owner, or
            // a player without a valid net view, reads its own custom data.
            string remote = ((ZNetView)((Character)p).m_nview) != null && ((ZNetView)((Character)p).m_nview).IsValid() && !((ZNetView)((Character)p).m_nview).IsOwner() ? CD.ReadMirror(p, Prefix + cls) : CD.Get(p, Prefix + cls, null);
            var r = SubclassDefs.Get(remote);
            return r != null && r.ClassId == cls ? r.Id : null;
        }

        public static void SetFor(Player p, string cls, string id)
        {
            if (p == null || cls == null) { return; }
            if (IsFirst(p, cls)) { Subclass.Set(p, id); return; }
            // A null or empty id removes the key, while the mirror receives an empty string
            // instead of null.
            CD.Set(p, Prefix + cls, string.IsNullOrEmpty(id) ? null : id);
            CD.Mirror(p, Prefix + cls, id ?? "");
        }

        public static int ClassLevel(Player p, string cls) { return FefClassLedger.ClassLevel(p, cls); }

        // every class with a level, plus the live one.
        public static List<FefClassLedger.Entry> Classes(Player p)
        {
            // Classes with zero levels are dropped unless they are the live class, so a fresh
            // character still lists its current class.
            return FefClassLedger.Entries(p).Where(e => e.Levels > 0 || e.Class == PlayerClass.Get(p)).ToList();
        }

        public static bool Locked(Player p, string cls) { return Of(p, cls) != null; }

        // classes that hit an unlock level with nothing chosen.
        public static List<string> Pending(Player p)
        {
            // A class is pending only when it has reached UnlockLevel, has no valid choice and has
            // at least one subclass defined.
            return Classes(p).Where(e => e.Levels >= SubclassDefs.UnlockLevel(e.Class) &&
                                         Of(p, e.Class) == null && SubclassDefs.ForClass(e.Class).Any()).Select(e => e.Class).ToList();
        }

        // the rule behind every Choose button
        public static string CanChoose(Player p, string cls, SubclassDef def)
        {
            // Returns null when allowed, otherwise the first failing reason. Locked is checked
            // last, so with unlock 3 and class level 2 the level message appears even if a choice
            // exists.
            if (p == null || def == null) return "Unknown subclass.";
            if (cls == null || !Classes(p).Any(e => e.Class == cls)) return "You don't have that class.";
            if (def.ClassId != cls) return def.Name + " is a " + def.ClassId + " subclass.";
            if (!FefPatrons.Offered(def.Id)) { return def.Name + " is an optional subclass the DM hasn't switched on (" + FefPatrons.OptionText(def.Id) + ")."; }
            int unlock = SubclassDefs.UnlockLevel(cls), lvl = ClassLevel(p, cls);
            if (lvl < unlock) return FefLoc.F("{0}s choose a subclass at {0} level {1} (you're {0} {2}).", cls, unlock, lvl);
            if (Locked(p, cls)) return FefLoc.F(LockedMessage, cls);
            return null;
        }

        // write a class's chosen subclass, or say why not. null on success.
        public static string Choose(Player p, string cls, string id)
        {
            var def = SubclassDefs.Get(id);
            string why = CanChoose(p, cls, def);
            if (why != null) return why;
            // Writes def.Id rather than the raw argument. CanChoose has already ruled out a null
            // def.
            SetFor(p, cls, def.Id);
            return null;
        }

        /// <summary>
        /// Class level is floored at 1: level 0 costs 50, and level 4 costs 200.
        /// </summary>
        public static int SubclassResetCost(Player p, string cls) { return SubclassResetPerLevel * Mathf.Max(1, ClassLevel(p, cls)); }

        public static bool FreeResetLeft(Player p) { return p != null && CD.Get(p, FreeResetKey, null) == null; }
        /// <summary>
        /// Free while FreeResetKey is unset. Otherwise 100 times the player level floored at 1, so
        /// level 7 costs 700.
        /// </summary>
        public static int FullResetCost(Player p) { return FreeResetLeft(p) ? 0 : FullResetPerLevel * Mathf.Max(1, PlayerLevel.Level(p)); }

        // wipe one class's choice
        public static void ResetOne(Player p, string cls) { SetFor(p, cls, null); }

        // wipe every prefixed class choice and the pending note
        public static void ClearAll(Player p)
        {
            if (p == null || p.m_customData == null) return;
            // The keys are copied into a list first because the loop writes to the same custom
            // data it reads them from.
            List<string> keys = p.m_customData.Keys.Where(k => k.StartsWith(Prefix)).ToList();
            foreach (string k in keys)
            {
                CD.Set(p, k, null);
                CD.Mirror(p, k, "");
            }
            // Clearing the note lets Offer announce these classes again once they are pending.
            CD.Set(p, NoteKey, null);
        }

        public static string Text(Player p)
        {
            List<string> parts = Classes(p).Select(e =>
            {
                var d = SubclassDefs.Get(Of(p, e.Class));
                // Classes with no valid choice are dropped, and the method returns an empty string
                // when none remain.
                return d == null ? null : e.Class + ": " + d.Name;
            }).Where(s => s != null).ToList();
            return parts.Count == 0 ? "" : "Subclasses: " + string.Join(", ", parts);
        }

        // Announces every freshly-pending class once (pending minus noted) and records it in the note.
        public static string Offer(Player p)
        {
            // Only the local player is announced to. Other players return null without touching
            // the note.
            if (p == null || p != Player.m_localPlayer) return null;
            List<string> now = Pending(p);
            string seen = CD.Get(p, NoteKey, "") ?? "";
            // An empty note splits to a single empty entry, which matches no class. Example: note
            // "A" with pending A and B makes B fresh.
            var fresh = now.Where(c => !seen.Split(',').Contains(c)).ToList();
            if (fresh.Count == 0) return null;
            // Empty entries are dropped and duplicates removed, so the example above stores "A,B".
            CD.Set(p, NoteKey, string.Join(",", seen.Split(',').Where(s => s.Length > 0).Concat(fresh).Distinct ()));
            string note = FefLoc.F("You can choose your {0} subclass: open the subclass picker " +
                "(Character Sheet, Class tab). Once chosen it stays until a trader's Reset subclass.",
                string.Join(" and ", fresh.ToArray()));
            try { Chat.instance?.AddString("<color=#ffd27f>" + note + "</color>"); }
            catch { }
            p.Message((MessageHud.MessageType)1, note, 0, (Sprite)null, false);
            return note;
        }
    }
}
