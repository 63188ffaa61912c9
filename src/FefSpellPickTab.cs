using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    /// The spell-pick page: each spell's state for a character, and the labels and text built from it.
    public static class FefSpellPickTab
    {
        /// <summary>
        /// Click stores the note here. It expires against unscaled time, so a paused or slowed game
        /// still clears it after eight seconds.
        /// </summary>
        private static string s_note;
        private static float s_noteUntil;

        /// The last click message, while it is still fresh.
        public static string Note => (s_note != null && Time.unscaledTime < s_noteUntil) ? s_note : null;

        private static bool Wizard(Player p) { return PlayerClass.Get(p) == "Wizard"; }

        /// One checkbox list serves every preparing class. Spells the class casts on its own are
        /// "Fixed" and only printed; everything else is a box the player can tick.
        public static PickState State(Player p, FairyAbility a)
        {
            // A missing player has nothing to show, the same as a spell off the class list.
            if (p == null) return PickState.NotForYou;
            int lvl = PlayerLevel.Level(p);
            int unlock = SpellAccess.UnlockLevel(p, a, false);
            // int.MaxValue means no source ever unlocks the spell for this character.
            if (unlock == int.MaxValue) return PickState.NotForYou;
            // Without preparation, every reachable spell is either always ready or waiting for its
            // level, and nothing gets a box.
            if (!FefSpellPrep.Active(p))
                return unlock <= lvl ? PickState.Fixed : PickState.Locked;
            int classes = SpellAccess.PrimaryClassUnlockLevel(p, a);
            // A spell the primary class cannot reach, or that is not a class pick, comes from
            // another source such as race, subclass, feat or second class. It is never tickable.
            if (classes == int.MaxValue || !FefSpellPrep.IsClassPick(p, a))
                return unlock <= lvl ? PickState.Fixed : PickState.Locked;
            // The primary class reaches it only at a higher level. If another source already
            // unlocks it, it is Fixed. Otherwise an earlier pick shows as Dormant and anything
            // else stays Locked.
            if (classes > lvl)
                return unlock <= lvl ? PickState.Fixed : (FefSpellPrep.Dormant(p, a) ? PickState.Dormant : PickState.Locked);
            // Cantrips are checked against their own selection and are never InBook, even for a
            // wizard.
            if (SpellAccess.SpellLevel(a) == 0)
                return FefSpellPrep.CantripSelection(p).Contains(a) ? PickState.Learned : PickState.Available;
            if (FefSpellPrep.Selection(p).Contains(a)) return PickState.Learned;
            // Only a wizard's leveled spells can sit in the book without being prepared.
            return Wizard(p) && FefSpellPrep.BookAll(p).Contains(a) ? PickState.InBook : PickState.Available;
        }

        /// Whether the character has the spell.
        public static bool Owned(PickState s)
        { return s == PickState.Learned || s == PickState.Fixed || s == PickState.ClassAbility || s == PickState.Dormant; }

        /// A row's name, tagged with why a character cannot change it: always ready, a class
        /// spell above its unlock level, or a wizard's book spell.
        public static string RowLabel(Player p, FairyAbility a, string name)
        { return RowLabel(p, a, name, State(p, a)); }

        /// Rows that can be picked or unpicked get a checkbox.
        public static bool HasBox(PickState s)
        { return s == PickState.Learned || s == PickState.Available || s == PickState.InBook || s == PickState.Dormant; }

        /// A picked spell is checked, dormant ones too.
        public static bool IsChecked(PickState s) { return s == PickState.Learned || s == PickState.Dormant; }

        /// <summary>
        /// This overload takes a state already worked out, so a caller drawing many rows need not
        /// call State twice per row. Dormant labels show the primary class level and Locked labels
        /// the overall unlock level, and these can differ.
        /// </summary>
        public static string RowLabel(Player p, FairyAbility a, string name, PickState s)
        {
            switch (s)
            {
                case PickState.Learned: return name;
                case PickState.Available: return name;
                case PickState.InBook:
                    return name + FefLoc.L(" (book)"); // kept in the spellbook, not prepared
                case PickState.Fixed:
                case PickState.ClassAbility:
                    return name + FefLoc.L(" (always)"); // cast on its own: race, subclass, feat...
                case PickState.Dormant:
                    return name + " (L" + SpellAccess.PrimaryClassUnlockLevel(p, a) + ")"; // idle pick, returns at that level
                case PickState.Locked:
                    return name + " (L" + SpellAccess.UnlockLevel(p, a, false) + ")"; // not available until then
                default:
                    return name;
            }
        }

        /// The command beside the search box describes its next action.
        public static string ActionLabel(Player p, FairyAbility? a)
        {
            // With no spell selected, the button offers the default action.
            if (p == null || a == null) return FefLoc.L("Learn");
            switch (State(p, a.Value))
            {
                // A wizard's unprepared leveled spell stays in the book, so the action is
                // Unprepare. Cantrips and other classes forget outright.
                case PickState.Learned: return FefLoc.L(Wizard(p) && SpellAccess.SpellLevel(a.Value) > 0 ? "Unprepare" : "Forget");
                case PickState.Dormant: return FefLoc.L("Forget");
                case PickState.InBook: return FefLoc.L("Prepare");
                // A wizard's first click writes the spell in, and preparing it takes a second
                // click from InBook.
                case PickState.Available: return FefLoc.L(Wizard(p) && SpellAccess.SpellLevel(a.Value) > 0 ? "Write in spellbook" : "Learn");
                default: return FefLoc.L("Learn");
            }
        }

        /// Toggles the spell through FefSpellPrep.Choose and says what the click did; the message
        /// is also kept as Note for eight seconds. changed says whether anything changed.
        public static string Click(Player p, FairyAbility a, out bool changed)
        {
            changed = false;
            // With no player nothing is chosen, and the note is left as it was.
            if (p == null) return null;
            string name = FefSpellPrep.SpellName(a);
            string why = FefSpellPrep.Choose(p, a);
            string msg;
            // A non-null reason from Choose means the click was refused. That reason becomes both
            // the message and the note, and changed stays false.
            if (why == null)
            {
                changed = true;
                // The state is read after Choose, so the message describes the result. A wizard's
                // first click on an Available spell ends in InBook, and any removal falls to the
                // default branch.
                switch (State(p, a))
                {
                    case PickState.Learned:
                        msg = string.Format(FefLoc.L(Wizard(p) && SpellAccess.SpellLevel(a) > 0 ? "Prepared {0}." : "Learned {0}."), name);
                        break;
                    case PickState.InBook:
                        msg = string.Format(FefLoc.L("{0} is in your spellbook, not prepared."), name);
                        break;
                    default:
                        msg = string.Format(FefLoc.L("Forgot {0}."), name);
                        break;
                }
            }
            else
                msg = why;
            s_note = msg;
            // For example, a click at 100.0 s unscaled keeps the note until 108.0 s.
            s_noteUntil = Time.unscaledTime + 8f;
            return msg;
        }

        /// Same, without the changed flag.
        public static string Click(Player p, FairyAbility a) { bool c; return Click(p, a, out c); }

        /// A spell's state in words, telling the player what clicking the row would do.
        public static string StateLine(Player p, FairyAbility a)
        {
            // This is read once for the two wizard-specific texts below.
            bool wizardLeveled = Wizard(p) && SpellAccess.SpellLevel(a) > 0;
            switch (State(p, a))
            {
                case PickState.Learned:
                    return FefLoc.L(wizardLeveled ? "Prepared - in your O/P cycle, spellbook (hold O) and hotbar abilities." : "Learned - in your O/P cycle, spellbook (hold O) and hotbar abilities.");
                case PickState.InBook:
                    return FefLoc.L("In your spellbook, not prepared - click again to prepare it.");
                case PickState.Available:
                    return FefLoc.L(wizardLeveled ? "Not in your spellbook - click again to write it in." : "Not learned yet - click again to learn it.");
                case PickState.Fixed:
                    return FefLoc.L("Always ready (race, subclass, feat, class feature or second class) - no pick needed.");
                case PickState.ClassAbility:
                    return FefLoc.L("Your Warlock class ability - no pick needed.");
                case PickState.Locked:
                    return string.Format(FefLoc.L("Unlocks at level {0}."), SpellAccess.UnlockLevel(p, a, false));
                case PickState.Dormant:
                    return string.Format(FefLoc.L("Learned, but usable again from level {0}."), SpellAccess.PrimaryClassUnlockLevel(p, a));
                default:
                    return FefLoc.L("Not on your class's spell list.");
            }
        }

        /// The explanatory lines for the spell page. counts adds the pick, cantrip and
        /// spellbook counters and the number of open picks.
        public static List<string> SummaryLines(Player p, bool counts = true)
        {
            List<string> lines = new List<string>();
            if (p == null) return lines;
            string klass = PlayerClass.Get(p);
            FefSpellPrep.Kind kind = FefSpellPrep.KindOf(p);
            // Kind.None returns a single line: a request to pick a class when none is set,
            // otherwise the always-ready explanation.
            if (kind == FefSpellPrep.Kind.None)
            {
                lines.Add(FefLoc.L(klass == null ? "Pick a class first." : "Your class doesn't prepare spells. Race, subclass and feat spells are always ready."));
                return lines;
            }
            // A non-null result is read at indices 0 and 1, so it must hold at least two school
            // names.
            string[] third = FefSpellPrep.ThirdSchools(p);
            if (third != null)
                lines.Add(string.Format(FefLoc.L("Your spells come from the wizard list: {0} or {1}, plus {2} from any school (one more at levels 3, 8, 14 and 20)."),
                    third[0].ToLowerInvariant(), third[1].ToLowerInvariant(), FefSpellPrep.AnySchoolAllowance(p).ToString()));
            if (counts)
            {
                int chosen = FefSpellPrep.Picks(p).Count;
                int cap = FefSpellPrep.Limit(p);
                lines.Add(string.Format(FefLoc.L(kind == FefSpellPrep.Kind.Known ? "Spells known: {0} / {1} chosen." : "Prepared spells: {0} / {1} chosen."), chosen, cap));
                int over = FefSpellPrep.OverTable(p);
                // Only a positive excess is mentioned.
                if (over > 0)
                    lines.Add(string.Format(FefLoc.L("{0} over your class's table: kept from before, nothing is taken away."), over));
                int cantripCap = FefSpellPrep.CantripLimit(p);
                if (cantripCap > 0)
                    lines.Add(string.Format(FefLoc.L("Cantrips: {0} / {1} chosen."), FefSpellPrep.CantripSelection(p).Count, cantripCap));
                if (klass == "Wizard")
                    lines.Add(string.Format(FefLoc.L("Spellbook: {0} / {1} spells."), FefSpellPrep.BookAll(p).Count, FefSpellPrep.BookCapacity(p)));
            }
            // The server extra is listed even when counts is false.
            if (FefSpellPrep.Extra > 0)
                lines.Add(string.Format(FefLoc.L("Includes {0} extra from the server's ExtraSpellsKnown setting."), FefSpellPrep.Extra));
            int open = FefSpellPrep.OpenPicks(p);
            // With counts, the number of open picks is given; without counts, only the instruction
            // is shown.
            if (open > 0 && counts)
                lines.Add(string.Format(FefLoc.L("{0} pick(s) waiting - click a spell, then click it again to learn it."), open));
            else if (open > 0)
                lines.Add(FefLoc.L("Click a spell, then click it again to learn it."));
            // An open repick overrides both the Known swap text and the prepared-spell change
            // window.
            if (FefSpellPrep.Repicking(p))
                lines.Add(FefLoc.L("The DM has opened your spells: change as many as you like until your next long rest."));
            else if (kind == FefSpellPrep.Kind.Known)
                lines.Add(FefLoc.L(FefSpellPrep.EditBlocked(p, true) == null
                    ? "You can still swap one older spell this level (forget it, then learn another). Picks made at this level can always be undone."
                    : "This level's swap is used. Picks made at this level can still be undone."));
            else
                lines.Add(FefSpellPrep.WindowMinutesLeft > 0
                    ? string.Format(FefLoc.L("You can change older prepared spells for {0} more min."), FefSpellPrep.WindowMinutesLeft)
                    : FefLoc.L("Older prepared spells can be changed for 10 minutes after a long rest; picks made at this level can always be undone."));
            lines.Add(FefSpellPrep.RemovalsText(p, false));
            // Cantrip removals appear only for classes with a cantrip allowance.
            if (FefSpellPrep.CantripLimit(p) > 0)
                lines.Add(FefSpellPrep.RemovalsText(p, true));
            lines.Add(FefLoc.L("Spells from your race, subclass, feats, class features or a second class are always ready and don't count."));
            return lines;
        }

        /// <summary>
        /// Locked and NotForYou rows are hidden. Dormant rows stay visible so they can still be
        /// forgotten.
        /// </summary>
        public static bool Shown(PickState s)
        { return s != PickState.NotForYou && s != PickState.Locked; }

        /// Level grouping for a spell table.
        public static string TierLabel(int tier)
        {
            switch (tier)
            {
                case 0: return FefLoc.L("Cantrips");
                case 1: return FefLoc.L("1st");
                case 2: return FefLoc.L("2nd");
                case 3: return FefLoc.L("3rd");
                // Tiers from 4 up share the "th" suffix, so 5 gives "5th".
                default: return string.Format(FefLoc.L("{0}th"), tier);
            }
        }

        /// The counter line: cantrips, picks, wizard spellbook, always-ready spells and open picks.
        /// waiting says whether picks are still open.
        public static string CounterText(Player p, int alwaysReady, out bool waiting)
        {
            waiting = false;
            // waiting stays false for a missing player and whenever preparation is off.
            if (p == null) return "";
            List<string> bits = new List<string>();
            if (FefSpellPrep.Active(p))
            {
                string klass = PlayerClass.Get(p);
                int cantripCap = FefSpellPrep.CantripLimit(p);
                if (cantripCap > 0)
                    bits.Add(string.Format(FefLoc.L("Cantrips {0} / {1}"), FefSpellPrep.CantripSelection(p).Count, cantripCap));
                int chosen = FefSpellPrep.Picks(p).Count;
                int cap = FefSpellPrep.Limit(p);
                bits.Add(string.Format(FefLoc.L(FefSpellPrep.KindOf(p) == FefSpellPrep.Kind.Known ? "Spells {0} / {1}" : "Prepared {0} / {1}"), chosen, cap));
                if (klass == "Wizard")
                    bits.Add(string.Format(FefLoc.L("Spellbook {0} / {1}"), FefSpellPrep.BookAll(p).Count, FefSpellPrep.BookCapacity(p)));
                int open = FefSpellPrep.OpenPicks(p);
                waiting = open > 0;
                // The line runs in this order: cantrips, picks, spellbook, always ready, open
                // picks.
                if (alwaysReady > 0)
                    bits.Add(string.Format(FefLoc.L("Always ready {0}"), alwaysReady));
                if (waiting)
                    bits.Add(string.Format(FefLoc.L("{0} to pick"), open));
            }
            else if (alwaysReady > 0)
                bits.Add(string.Format(FefLoc.L("Always ready {0}"), alwaysReady));
            // Parts are separated by five spaces, and no parts gives an empty string.
            return string.Join("     ", bits.ToArray());
        }

        /// The text for an empty list: the level of the first spell still to unlock (up to 20),
        /// otherwise that the class does not cast spells.
        public static string EmptyText(Player p)
        {
            if (p == null) return "";
            int lvl = PlayerLevel.Level(p);
            int next = int.MaxValue;
            foreach (FairySpellDef d in FairySpellDefs.All)
            {
                int u = SpellAccess.UnlockLevel(p, d.Id, false);
                // Only levels above the current one and no higher than 20 count. At level 2 with
                // unlocks at 1, 3 and 5, next is 3.
                if (u != int.MaxValue && u <= 20 && u > lvl && u < next) next = u;
            }
            if (next != int.MaxValue)
                return string.Format(FefLoc.L("No spells yet - your first spell unlocks at level {0}."), next);
            // A null class name falls back to an empty one before localising.
            return string.Format(FefLoc.L("The {0} class does not cast spells."), FefLoc.L(PlayerClass.Get(p) ?? ""));
        }

        // A spell's standing for one character.
        public enum PickState
        {
            NotForYou,   // not available to this character at all
            Locked,      // available later, above their level
            Available,   // tick it to learn
            Learned,     // tick it to unlearn
            InBook,      // wizard: in the spellbook but not prepared
            Dormant,     // picked, but its class level is not reached yet
            Fixed,       // always ready; printed only
            ClassAbility // a Warlock's class ability
        }
    }
}
