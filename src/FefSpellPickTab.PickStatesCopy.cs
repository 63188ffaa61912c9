/*
 * Works out how each spell row in a Spells tab should look and behave for a player, and builds the
 * text shown around those rows. State is the core: it compares the player's level with unlock
 * levels from SpellAccess and checks the FefSpellPrep selections, spellbook and dormant list. Row
 * labels, button labels, state lines, visibility and Click's note all switch on its result. Click
 * hands the toggle to FefSpellPrep.Choose, then reads State again so the note describes the spell
 * after the change. The note is held in static fields for eight seconds and read through Note.
 * Summary, counter and empty-tab text report limits and counts for the whole tab.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    // Spells tab state (see FefSpellPickTab).
    public static class FefSpellPickTab
    {
        /// <summary>
        /// Last click's note; shared by every caller because it is static, and only exposed through
        /// Note while s_noteUntil is ahead of unscaled time.
        /// </summary>
        static string s_note;
        /// <summary>
        /// Unscaled time, so a paused or slowed game does not freeze the note's expiry.
        /// </summary>
        static float s_noteUntil;

        // Player-facing result of the last click.
        public static string Note => s_note != null && Time.unscaledTime < s_noteUntil ? s_note : null;

        static bool Wizard(Player p) { return PlayerClass.Get(p) == "Wizard"; }

        // How a row should read.
        public static PickState State(Player p, FairyAbility a)
        {
            if (p == null) return PickState.NotForYou;
            int lvl = PlayerLevel.Level(p);
            // Earliest level the spell is open from any source; int.MaxValue means no source ever
            // grants it.
            int learned = SpellAccess.UnlockLevel(p, a, false);
            if (learned == int.MaxValue)
                return PickState.NotForYou;
            // Without spell preparation every spell the player can get is either locked or always
            // ready.
            if (!FefSpellPrep.Active(p))
                return learned > lvl ? PickState.Locked : PickState.Fixed;
            // Checked before the class-pick test so a warlock's Eldritch Blast never becomes an
            // ordinary pick.
            if (a == FairyAbility.EldritchBlast && PlayerClass.Get(p) == "Warlock")
                return PickState.ClassAbility;
            int klass = SpellAccess.PrimaryClassUnlockLevel(p, a);
            // Spells not on the primary class list, or not chosen through the class, fall back to
            // the plain level test, since another source grants them.
            if (klass == int.MaxValue || !FefSpellPrep.IsClassPick(p, a))
                return learned > lvl ? PickState.Locked : PickState.Fixed;
            // Above this level on the class list - dormant if it was picked.
            if (klass > lvl)
            {
                // Another source already grants it at this level, so it counts as always ready
                // even though the class list is still above. Example: level 5, class list level 7,
                // a feat at level 3 gives Fixed.
                if (learned <= lvl) return PickState.Fixed;
                // A spell picked earlier whose class level is now above the player's stays owned
                // as Dormant; otherwise it is just Locked.
                return FefSpellPrep.Dormant(p, a) ? PickState.Dormant : PickState.Locked;
            }
            // Cantrips are tracked in their own selection, separate from levelled spells.
            if (SpellAccess.SpellLevel(a) == 0)
                return FefSpellPrep.CantripSelection(p).Contains(a) ? PickState.Learned : PickState.Available;
            if (FefSpellPrep.Selection(p).Contains(a))
                return PickState.Learned;
            // Only wizards have a spellbook; a written but unprepared spell reads as InBook rather
            // than Available.
            if (Wizard(p) && FefSpellPrep.BookAll(p).Contains(a))
                return PickState.InBook;
            return PickState.Available;
        }

        // States the player already has.
        public static bool Owned(PickState s)
            => s == PickState.Learned || s == PickState.Fixed || s == PickState.ClassAbility || s == PickState.Dormant;

        /// <summary>
        /// Convenience overload that classifies the spell first; callers that already hold the
        /// state pass it to the other overload to avoid a second lookup.
        /// </summary>
        public static string RowLabel(Player p, FairyAbility a, string name)
            => RowLabel(p, a, name, State(p, a));

        public static string RowLabel(Player p, FairyAbility a, string name, PickState s)
        {
            switch (s)
            {
                case PickState.Learned: return "[x] " + name;
                case PickState.Available: return "[  ] " + name;
                case PickState.InBook: return "[  ] " + name + FefLoc.L(" (book)");
                case PickState.Fixed:
                case PickState.ClassAbility: return name + FefLoc.L(" (always)");
                // Dormant shows the class-list level at which the spell works again, not the
                // overall unlock level used for Locked.
                case PickState.Dormant: return "[x] " + name + " (L" + SpellAccess.PrimaryClassUnlockLevel(p, a) + ")";
                // Locked rows show the earliest level from any source.
                case PickState.Locked: return name + " (L" + SpellAccess.UnlockLevel(p, a, false) + ")";
                default: return name;
            }
        }

        // What a click on this row will do, before the click - the button label.
        public static string ActionLabel(Player p, FairyAbility? a)
        {
            // With no player or no selected spell the button falls back to the default label.
            if (p == null || a == null) return FefLoc.L("Learn");
            switch (State(p, a.Value))
            {
                case PickState.Learned:
                    // A wizard's levelled spells are prepared from the book, so removing one is
                    // Unprepare; cantrips and other classes Forget.
                    return FefLoc.L(Wizard(p) && SpellAccess.SpellLevel(a.Value) > 0 ? "Unprepare" : "Forget");
                case PickState.Dormant: return FefLoc.L("Forget");
                case PickState.InBook: return FefLoc.L("Prepare");
                // For a wizard an available levelled spell first goes into the spellbook rather
                // than straight into the prepared list.
                case PickState.Available: return FefLoc.L(Wizard(p) && SpellAccess.SpellLevel(a.Value) > 0 ? "Write in spellbook" : "Learn");
                default: return FefLoc.L("Learn");
            }
        }

        // Toggle a spell through the prepare logic; returns the player-facing note and
        // whether something changed.
        public static string Click(Player p, FairyAbility a, out bool changed)
        {
            changed = false;
            if (p == null) return null;
            string name = FefSpellPrep.SpellName(a);
            // Choose returns null when the toggle went through, and otherwise returns the
            // player-facing reason it was refused.
            string blocked = FefSpellPrep.Choose(p, a);
            string note;
            if (blocked == null)
            {
                changed = true;
                // State is read after Choose, so it describes the new situation: Learned means the
                // spell was just added, anything else but InBook means it was removed.
                switch (State(p, a))
                {
                    case PickState.Learned:
                        note = string.Format(FefLoc.L(Wizard(p) && SpellAccess.SpellLevel(a) > 0 ? "Prepared {0}." : "Learned {0}."), name);
                        break;
                    case PickState.InBook:
                        // A wizard unpreparing a spell leaves it in the book, so this reads as a
                        // neutral note rather than Forgot.
                        note = string.Format(FefLoc.L("{0} is in your spellbook, not prepared."), name);
                        break;
                    default:
                        note = string.Format(FefLoc.L("Forgot {0}."), name);
                        break;
                }
            }
            else
                note = blocked;
            s_note = note;
            s_noteUntil = Time.unscaledTime + 8f;
            return note;
        }

        /// <summary>
        /// Overload for callers that only need the note and ignore whether anything changed.
        /// </summary>
        public static string Click(Player p, FairyAbility a) { bool changed; return Click(p, a, out changed); }

        // What clicking will do, and what the clicked spell means for you - kept next to the
        // row so the current selection is readable instead of remembered.
        public static string StateLine(Player p, FairyAbility a)
        {
            // The wizard wording only applies to levelled spells; wizard cantrips use the ordinary
            // learned wording.
            bool wiz = Wizard(p) && SpellAccess.SpellLevel(a) > 0;
            switch (State(p, a))
            {
                case PickState.Learned:
                    return FefLoc.L(wiz ? "Prepared - in your O/P cycle, spellbook (hold O) and hotbar abilities." : "Learned - in your O/P cycle, spellbook (hold O) and hotbar abilities.");
                case PickState.InBook:
                    return FefLoc.L("In your spellbook, not prepared - click again to prepare it.");
                case PickState.Available:
                    return FefLoc.L(wiz ? "Not in your spellbook - click again to write it in." : "Not learned yet - click again to learn it.");
                case PickState.Fixed:
                    return FefLoc.L("Always ready (race, subclass, feat, class feature or second class) - no pick needed.");
                case PickState.ClassAbility:
                    return FefLoc.L("Your Warlock class ability - no pick needed.");
                case PickState.Locked:
                    // Uses the earliest unlock level from any source, matching the Locked row
                    // label.
                    return string.Format(FefLoc.L("Unlocks at level {0}."), SpellAccess.UnlockLevel(p, a, false));
                case PickState.Dormant:
                    // Uses the primary class-list level, matching the Dormant row label.
                    return string.Format(FefLoc.L("Learned, but usable again from level {0}."), SpellAccess.PrimaryClassUnlockLevel(p, a));
                default:
                    return FefLoc.L("Not on your class's spell list.");
            }
        }

        // Plain text, one entry per line.
        public static List<string> SummaryLines(Player p, bool counts = true)
        {
            List<string> lines = new List<string>();
            if (p == null) return lines;
            string klass = PlayerClass.Get(p);
            FefSpellPrep.Kind k = FefSpellPrep.KindOf(klass);
            // Classes whose KindOf is None get a single explanatory line; a null class means none
            // has been chosen yet.
            if (k == FefSpellPrep.Kind.None)
            {
                lines.Add(FefLoc.L(klass == null ? "Pick a class first." : "Your class doesn't prepare spells. Race, subclass and feat spells are always ready."));
                return lines;
            }
            // With counts off, the chosen/limit lines are dropped and the waiting-picks line loses
            // its number.
            if (counts)
            {
                int chosen = FefSpellPrep.Picks(p).Count, limit = FefSpellPrep.Limit(p);
                lines.Add(string.Format(FefLoc.L(k == FefSpellPrep.Kind.Known ? "Spells known: {0} / {1} chosen." : "Prepared spells: {0} / {1} chosen."), chosen, limit));
                int cLimit = FefSpellPrep.CantripLimit(p);
                // A zero cantrip limit hides the cantrip line entirely.
                if (cLimit > 0)
                    lines.Add(string.Format(FefLoc.L("Cantrips: {0} / {1} chosen."), FefSpellPrep.CantripSelection(p).Count, cLimit));
                if (klass == "Wizard")
                    lines.Add(string.Format(FefLoc.L("Spellbook: {0} / {1} spells."), FefSpellPrep.BookAll(p).Count, FefSpellPrep.BookCapacity(p)));
            }
            // Extra is a shared setting, not per player, so this line can appear for any preparing
            // class.
            if (FefSpellPrep.Extra > 0)
                lines.Add(string.Format(FefLoc.L("Includes {0} extra from the server's ExtraSpellsKnown setting."), FefSpellPrep.Extra));
            int open = FefSpellPrep.OpenPicks(p);
            if (open > 0 && counts)
                lines.Add(string.Format(FefLoc.L("{0} pick(s) waiting - click a spell, then click it again to learn it."), open));
            else if (open > 0)
                lines.Add(FefLoc.L("Click a spell, then click it again to learn it."));
            // An open re-pick from the DM takes precedence over both the known-spell swap rule and
            // the prepared-spell time window.
            if (FefSpellPrep.Repicking(p))
                lines.Add(FefLoc.L("The DM has opened your spells: change as many as you like until your next long rest."));
            else if (k == FefSpellPrep.Kind.Known)
                lines.Add(FairyRace.FefSpellPrep.EditBlocked(p, true) == null ? FefLoc.L("You can still swap one older spell this level (forget it, then learn another). Picks made at this level can always be undone.")
                    : FefLoc.L("This level's swap is used. Picks made at this level can still be undone."));
            else
                lines.Add(FefSpellPrep.WindowMinutesLeft > 0
                    ? string.Format(FefLoc.L("You can change older prepared spells for {0} more min."), FefSpellPrep.WindowMinutesLeft)
                    : FefLoc.L("Older prepared spells can be changed for 10 minutes after a long rest; picks made at this level can always be undone."));
            lines.Add(FefLoc.L("Spells from your race, subclass, feats, class features or a second class are always ready and don't count."));
            return lines;
        }

        // Rows listed in the tab: everything but spells the class never gets and locked ones.
        public static bool Shown(PickState s) => s != PickState.NotForYou && s != PickState.Locked;

        // Heading for a spell level.
        public static string TierLabel(int tier)
        {
            // Only 1 to 3 get special suffixes; every other positive tier uses th, e.g. 4 gives
            // 4th.
            switch (tier)
            {
                case 0: return FefLoc.L("Cantrips");
                case 1: return FefLoc.L("1st");
                case 2: return FefLoc.L("2nd");
                case 3: return FefLoc.L("3rd");
                default: return string.Format(FefLoc.L("{0}th"), tier);
            }
        }

        // The button counter: how many picks are open, the book size for wizards, and
        // whether any picks are waiting.
        public static string CounterText(Player p, int alwaysReady, out bool waiting)
        {
            // Always reset first so callers see false on every early return.
            waiting = false;
            if (p == null) return "";
            List<string> parts = new List<string>();
            // When preparation is inactive only the always-ready count is shown, even when it is
            // zero.
            if (FefSpellPrep.Active(p))
            {
                string klass = PlayerClass.Get(p);
                int cLimit = FefSpellPrep.CantripLimit(p);
                if (cLimit > 0)
                    parts.Add(string.Format(FefLoc.L("Cantrips {0} / {1}"), FefSpellPrep.CantripSelection(p).Count, cLimit));
                int chosen = FefSpellPrep.Picks(p).Count, limit = FefSpellPrep.Limit(p);
                parts.Add(string.Format(FefLoc.L(FefSpellPrep.KindOf(klass) == FefSpellPrep.Kind.Known ? "Spells {0} / {1}" : "Prepared {0} / {1}"), chosen, limit));
                if (klass == "Wizard")
                    parts.Add(string.Format(FefLoc.L("Spellbook {0} / {1}"), FefSpellPrep.BookAll(p).Count, FefSpellPrep.BookCapacity(p)));
                int open = FefSpellPrep.OpenPicks(p);
                waiting = open > 0;
                // Unlike the inactive branch, a zero always-ready count is left out here.
                if (alwaysReady > 0)
                    parts.Add(string.Format(FefLoc.L("Always ready {0}"), alwaysReady));
                if (waiting)
                    parts.Add(string.Format(FefLoc.L("{0} to pick"), open));
            }
            else
                parts.Add(string.Format(FefLoc.L("Always ready {0}"), alwaysReady));
            // Parts are spaced with five blanks, e.g. Cantrips 2 / 3, then Prepared 4 / 6, then 1
            // to pick.
            return string.Join("     ", parts.ToArray());
        }

        // Why the tab is empty: the next level a spell unlocks at, or no spells at all.
        public static string EmptyText(Player p)
        {
            if (p == null) return "";
            int lvl = PlayerLevel.Level(p);
            int next = int.MaxValue;
            // Finds the lowest unlock level strictly above the player's level; spells already
            // unlocked or never granted are skipped. Example: level 2 with unlocks at 3 and 5
            // gives 3.
            foreach (var a in FairySpellDefs.All)
            {
                int l = SpellAccess.UnlockLevel(p, a.Id, false);
                if (l != int.MaxValue && l > lvl && l < next)
                    next = l;
            }
            // No level was found above the current one, so the text says no spells at all.
            if (next == int.MaxValue)
                return FefLoc.L("No spells: your class doesn't cast spells, and your race, subclass and feats grant none.");
            return string.Format(FefLoc.L("No spells yet - your first spell unlocks at level {0}."), next);
        }

        // NotForYou = this class never gets the spell, so it is hidden rather than
        // shown locked forever. ClassAbility = Eldritch Blast on a warlock: the class
        // ability itself, never swapped for another spell.
        public enum PickState { NotForYou, Locked, Available, Learned, InBook, Dormant, Fixed, ClassAbility }
    }
}
