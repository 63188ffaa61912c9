using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Chosen spells in slots mode (the 5e "spells known" and "prepared spells"): the cantrips and
    /// leveled spells a class picks from its own list, the wizard's spellbook, the limits from the
    /// class tables, and when an older pick may still be changed. Spells from race, subclass,
    /// feats, class features or a second class are always ready and take no pick. Everything is
    /// kept in the character's custom data as comma-separated spell names.
    /// </summary>
    public static class FefSpellPrep
    {
        public enum Kind { None, Known, Prepared }

        const string PrepKey = "fef_prep", BookKey = "fef_book", CopiedKey = "fef_book_n";
        const string SwapKey = "fef_swap", SwapSpellKey = "fef_swap_spell";
        const string CantripKey = "fef_cantrips", CSwapKey = "fef_cswap", CSwapSpellKey = "fef_cswap_spell";
        const string FreshKey = "fef_spell_fresh", SeenKey = "fef_spell_seen";
        const string PickKey = "fef_spellpick", RepickKey = "fef_spellrepick", LegacyKey = "fef.spells.inactive";
        /// <summary>fef_spellpick reads "1" once the pick system took over, "2" once F5.1c moved the old fixed grants into picks.</summary>
        const string F51cDone = "2";
        static readonly string[] AllKeys =
        {
            PrepKey, BookKey, CopiedKey, SwapKey, SwapSpellKey, CantripKey, CSwapKey, CSwapSpellKey,
            FreshKey, SeenKey, PickKey, RepickKey, "fef_prep_hold", "fef_cantrips_hold", LegacyKey,
        };
        /// <summary>Minutes after a long rest during which older prepared spells may be changed.</summary>
        const float WindowSeconds = 600f;

        /// <summary>Server setting: spells every caster may know or prepare on top of the table.</summary>
        public static ConfigEntry<int> ExtraSpellsKnown;
        public static int Extra => ExtraSpellsKnown != null ? Mathf.Max(0, ExtraSpellsKnown.Value) : 0;

        static float s_windowUntil = -1f;
        /// <summary>Minutes left (rounded up) to change older prepared spells after the local player's long rest.</summary>
        public static int WindowMinutesLeft => Mathf.Max(0, Mathf.CeilToInt((s_windowUntil - Time.time) / 60f));

        // ---- class tables (index = class level, 1..20) ----
        static readonly int[] BardKnown = { 0, 4, 5, 6, 7, 8, 9, 10, 11, 12, 14, 15, 15, 16, 18, 19, 19, 20, 22, 22, 22 };
        static readonly int[] SorcererKnown = { 0, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 12, 13, 13, 14, 14, 15, 15, 15, 15 };
        static readonly int[] WarlockKnown = { 0, 2, 3, 4, 5, 6, 7, 8, 9, 10, 10, 11, 11, 12, 12, 13, 13, 14, 14, 15, 15 };
        static readonly int[] RangerKnown = { 0, 0, 2, 3, 3, 4, 4, 5, 5, 6, 6, 7, 7, 8, 8, 9, 9, 10, 10, 11, 11 };
        static readonly int[] ThirdKnown = { 0, 0, 0, 3, 4, 4, 4, 5, 6, 6, 7, 8, 8, 9, 10, 10, 11, 11, 11, 12, 13 };
        static readonly int[] AnySchoolAt = { 3, 8, 14, 20 };

        static readonly Dictionary<FairyAbility, string> s_school = new Dictionary<FairyAbility, string>();

        // ---- stored lists ----

        static List<FairyAbility> Read(Player p, string key)
        {
            List<FairyAbility> list = new List<FairyAbility>();
            string raw = CD.Get(p, key, null);
            if (string.IsNullOrEmpty(raw)) return list;
            foreach (string s in raw.Split(','))
                if (Enum.TryParse(s.Trim(), out FairyAbility a) && !list.Contains(a)) list.Add(a);
            return list;
        }

        static void Write(Player p, string key, List<FairyAbility> list)
        {
            CD.Set(p, key, list == null || list.Count == 0 ? null : string.Join(",", list.Select(a => a.ToString()).ToArray()));
        }

        static string Cls(Player p) => p != null ? PlayerClass.Get(p) : null;
        static bool Third(Player p) => p != null && SpellAccess.IsThirdCaster(Cls(p), Subclass.GetStored(p));
        static bool IsWizard(Player p) => Cls(p) == "Wizard";
        static int Level(Player p) => p != null ? PlayerLevel.Level(p) : 0;

        // ---- what the class picks ----

        /// <summary>The level the class's tables are read at: the primary class's own level.</summary>
        public static int TableLevel(Player p) => FefPhbGates.Lvl(p, Cls(p));

        public static Kind KindOf(Player p)
        {
            string cls = Cls(p);
            if (cls == null) return Kind.None;
            // The Spellblade and the Spellthief know wizard spells from their third level.
            if (Third(p)) return TableLevel(p) >= 3 ? Kind.Known : Kind.None;
            switch (cls)
            {
                case "Bard": case "Sorcerer": case "Warlock": case "Ranger": return Kind.Known;
                case "Cleric": case "Druid": case "Wizard": case "Paladin": case "Runesmith": return Kind.Prepared;
                default: return Kind.None;
            }
        }

        /// <summary>Whether the character picks spells at all: slots mode and a picking class.</summary>
        public static bool Active(Player p) => p != null && FifthEd.UsesSlots(p) && KindOf(p) != Kind.None;

        /// <summary>The table's spells known or prepared at the class's own level, before the server extra.</summary>
        public static int BaseLimit(Player p) => BaseLimit(p, TableLevel(p));

        public static int BaseLimit(Player p, int lvl)
        {
            if (p == null || lvl <= 0) return 0;
            lvl = Mathf.Min(lvl, 20);
            if (Third(p)) return ThirdKnown[lvl];
            int mod = FifthEd.Mod(p, FifthEd.CastingAbility(p));
            switch (Cls(p))
            {
                case "Bard": return BardKnown[lvl];
                case "Sorcerer": return SorcererKnown[lvl];
                case "Warlock": return WarlockKnown[lvl];
                case "Ranger": return RangerKnown[lvl];
                case "Cleric": case "Druid": case "Wizard": return Mathf.Max(1, mod + lvl);
                case "Paladin": return lvl < 2 ? 0 : Mathf.Max(1, mod + lvl / 2);
                case "Runesmith": return Mathf.Max(1, mod + (lvl + 1) / 2);
                default: return 0;
            }
        }

        /// <summary>Spells the character may know or prepare now (cantrips apart).</summary>
        public static int Limit(Player p)
        {
            int b = BaseLimit(p);
            return b > 0 ? b + Extra : 0;
        }

        public static int CantripLimit(Player p)
        {
            if (KindOf(p) == Kind.None) return 0;
            int lvl = Mathf.Min(TableLevel(p), 20);
            int n;
            if (Third(p)) n = lvl >= 10 ? 3 : lvl >= 3 ? 2 : 0;
            else
                switch (Cls(p))
                {
                    case "Bard": case "Druid": case "Warlock": n = lvl >= 10 ? 4 : lvl >= 4 ? 3 : 2; break;
                    case "Cleric": case "Wizard": n = lvl >= 10 ? 5 : lvl >= 4 ? 4 : 3; break;
                    case "Sorcerer": n = lvl >= 10 ? 6 : lvl >= 4 ? 5 : 4; break;
                    case "Runesmith": n = lvl >= 14 ? 4 : lvl >= 10 ? 3 : 2; break;
                    default: n = 0; break;
                }
            // The Circle of the Land's bonus cantrip.
            if (n > 0 && Subclass.Is(p, "Land")) n++;
            return n;
        }

        /// <summary>Picks kept from before that the table no longer covers.</summary>
        public static int OverTable(Player p) => Mathf.Max(0, Picks(p).Count - Limit(p));

        /// <summary>The two wizard schools of a third caster, or null.</summary>
        public static string[] ThirdSchools(Player p)
        {
            if (!Third(p)) return null;
            return Cls(p) == "Fighter" ? new[] { "Abjuration", "Evocation" } : new[] { "Enchantment", "Illusion" };
        }

        /// <summary>How many of a third caster's leveled spells may come from any school.</summary>
        public static int AnySchoolAllowance(Player p)
        {
            int lvl = TableLevel(p), n = 0;
            foreach (int at in AnySchoolAt) if (lvl >= at) n++;
            return n;
        }

        public static string SchoolOf(FairyAbility a)
        {
            if (FefSpellData.TryGet(a, out FefSpell sd) && !string.IsNullOrEmpty(sd.School)) return sd.School;
            if (!s_school.TryGetValue(a, out string s))
            {
                try { s = FefSpellCard.Build(a).School ?? ""; } catch { s = ""; }
                s_school[a] = s;
            }
            return s;
        }

        public static string SpellName(FairyAbility a) => FefSpellCard.NameOf(a);

        // ---- the character's picks ----

        /// <summary>Leveled spells picked, oldest first, dormant ones included.</summary>
        public static List<FairyAbility> Picks(Player p) => Read(p, PrepKey);
        public static HashSet<FairyAbility> Selection(Player p) => new HashSet<FairyAbility>(Picks(p));
        public static List<FairyAbility> CantripSelection(Player p) => Read(p, CantripKey);
        /// <summary>A wizard's spellbook: every leveled spell written in, prepared or not.</summary>
        public static List<FairyAbility> BookAll(Player p) => Read(p, BookKey);
        static int Copied(Player p) => CD.GetInt(p, CopiedKey);

        public static int BookBase(Player p)
        {
            if (!IsWizard(p)) return 0;
            int lvl = Mathf.Min(TableLevel(p), 20);
            return lvl <= 0 ? 0 : 6 + 2 * (lvl - 1);
        }

        /// <summary>Spells the book takes: two a level, the server extra, and every scroll copied in.</summary>
        public static int BookCapacity(Player p) => IsWizard(p) ? BookBase(p) + Extra + Copied(p) : 0;

        /// <summary>The lowest level another source (race, subclass, feat, class feature, second class) grants the spell at.</summary>
        static int GrantedAt(Player p, FairyAbility a)
        {
            SpellAccess.UnlockCtx ctx = SpellAccess.UnlockCtx.For(p);
            ctx.Cls = null;
            return Math.Min(SpellAccess.UnlockLevel(p, a, false, ctx), FefClassFeatures.GrantedSpellLevel(p, a));
        }

        /// <summary>Another source already gives the spell at this level, so it is always ready.</summary>
        public static bool GrantedElsewhere(Player p, FairyAbility a) => p != null && GrantedAt(p, a) <= Level(p);

        /// <summary>The spell reaches this character only as a pick from the primary class's list.</summary>
        public static bool IsClassPick(Player p, FairyAbility a)
        {
            if (!Active(p) || SpellAccess.PrimaryClassUnlockLevel(p, a) == SpellAccess.Never) return false;
            return !GrantedElsewhere(p, a);
        }

        /// <summary>Whether being ready depends on a pick (so unpicked it isn't castable).</summary>
        public static bool Gated(Player p, FairyAbility a) => IsClassPick(p, a);

        /// <summary>Picked, but the class reaches its level only later: kept, not castable.</summary>
        public static bool Dormant(Player p, FairyAbility a)
        {
            if (p == null) return false;
            bool picked = SpellAccess.SpellLevel(a) == 0 ? CantripSelection(p).Contains(a) : Picks(p).Contains(a);
            return picked && SpellAccess.PrimaryClassUnlockLevel(p, a) > Level(p);
        }

        /// <summary>The picks castable now: chosen cantrips and spells, dormant ones left out.</summary>
        public static HashSet<FairyAbility> ReadySet(Player p)
        {
            HashSet<FairyAbility> set = new HashSet<FairyAbility>();
            if (p == null) return set;
            int lvl = Level(p);
            foreach (FairyAbility a in CantripSelection(p).Concat(Picks(p)))
                if (SpellAccess.PrimaryClassUnlockLevel(p, a) <= lvl) set.Add(a);
            return set;
        }

        /// <summary>Whether the character can cast the spell now.</summary>
        public static bool Usable(Player p, FairyAbility a)
        {
            if (p == null || !SpellAccess.Knows(p, a)) return false;
            if (!Gated(p, a)) return true;
            return ReadySet(p).Contains(a);
        }

        static IEnumerable<FairyAbility> ListSpells() => FairySpellDefs.All.Select(d => d.Id).Distinct();

        /// <summary>Leveled class spells the character could pick at this level (picked ones included).</summary>
        public static List<FairyAbility> Pickable(Player p)
        {
            int lvl = Level(p);
            return ListSpells().Where(a => SpellAccess.SpellLevel(a) > 0 && IsClassPick(p, a) && SpellAccess.PrimaryClassUnlockLevel(p, a) <= lvl)
                .OrderBy(a => SpellAccess.SpellLevel(a)).ThenBy(a => SpellName(a), StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Class cantrips the character could pick at this level (picked ones included).</summary>
        public static List<FairyAbility> CantripCandidates(Player p)
        {
            int lvl = Level(p);
            return ListSpells().Where(a => SpellAccess.SpellLevel(a) == 0 && IsClassPick(p, a) && SpellAccess.PrimaryClassUnlockLevel(p, a) <= lvl)
                .OrderBy(a => SpellName(a), StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Picks still to make: spells, cantrips and, for a wizard, spellbook pages.</summary>
        public static int OpenPicks(Player p)
        {
            if (!Active(p)) return 0;
            int open = Mathf.Max(0, Limit(p) - Picks(p).Count) + Mathf.Max(0, CantripLimit(p) - CantripSelection(p).Count);
            if (IsWizard(p)) open += Mathf.Max(0, BookBase(p) + Extra - (BookAll(p).Count - Copied(p)));
            return open;
        }

        // ---- changing picks ----

        public static bool Repicking(Player p) => CD.Get(p, RepickKey, null) != null;

        /// <summary>The DM opens every pick to change until the next long rest.</summary>
        public static void Repick(Player p)
        {
            if (p == null) return;
            CD.Set(p, RepickKey, "1");
        }

        static bool SwapUsed(Player p, bool cantrip) => CD.Get(p, cantrip ? CSwapKey : SwapKey, null) == Level(p).ToString();

        /// <summary>Why an older (not made at this level) leveled pick can't be taken back now; null when it can.</summary>
        public static string EditBlocked(Player p, bool older)
        {
            if (p == null || !older || Repicking(p)) return null;
            switch (KindOf(p))
            {
                case Kind.Known:
                    return SwapUsed(p, false) ? FefLoc.L("You already swapped a spell this level. Picks made at this level can still be undone.") : null;
                case Kind.Prepared:
                    return WindowMinutesLeft > 0 ? null : FefLoc.L("Older prepared spells can be changed for 10 minutes after a long rest.");
                default:
                    return null;
            }
        }

        static string CantripBlocked(Player p)
        {
            if (Repicking(p)) return null;
            if (FefV135World.StrictCantrips != null && FefV135World.StrictCantrips.Value) return FefLoc.L("Cantrips you know can't be swapped (strict rule).");
            return SwapUsed(p, true) ? FefLoc.L("You already swapped a cantrip this level.") : null;
        }

        /// <summary>Older picks that may still be removed: -1 for any number, else 0 or 1.</summary>
        public static int RemovalsLeft(Player p, bool cantrips)
        {
            if (p == null || Repicking(p)) return -1;
            if (cantrips) return CantripBlocked(p) == null ? 1 : 0;
            switch (KindOf(p))
            {
                case Kind.Known: return SwapUsed(p, false) ? 0 : 1;
                case Kind.Prepared: return WindowMinutesLeft > 0 ? -1 : 0;
                default: return -1;
            }
        }

        public static string RemovalsText(Player p, bool cantrips)
        {
            int n = RemovalsLeft(p, cantrips);
            string what = FefLoc.L(cantrips ? "Cantrips" : "Spells");
            if (n >= 0)
                return string.Format(FefLoc.L("{0} you can still remove this level: {1} (picks made at this level can always be undone)."), what, n);
            if (Repicking(p))
                return string.Format(FefLoc.L("{0} you can still remove: any, until your next long rest."), what);
            return string.Format(FefLoc.L("{0} you can still remove: any, for {1} more min."), what, WindowMinutesLeft);
        }

        /// <summary>
        /// Learns, writes in, prepares or forgets the spell, whichever its state calls for. Returns
        /// null when done, or why not.
        /// </summary>
        public static string Choose(Player p, FairyAbility a)
        {
            if (p == null) return FefLoc.L("No character.");
            if (!Active(p)) return FefLoc.L("Your class doesn't choose its spells.");
            string name = SpellName(a);
            if (!IsClassPick(p, a))
                return SpellAccess.PrimaryClassUnlockLevel(p, a) == SpellAccess.Never
                    ? string.Format(FefLoc.L("{0} isn't on your class's spell list."), name)
                    : string.Format(FefLoc.L("{0} is always ready - no pick needed."), name);
            List<FairyAbility> fresh = Read(p, FreshKey);
            if (SpellAccess.SpellLevel(a) == 0)
            {
                List<FairyAbility> cantrips = CantripSelection(p);
                if (cantrips.Contains(a))
                {
                    if (!fresh.Contains(a))
                    {
                        string why = CantripBlocked(p);
                        if (why != null) return why;
                        if (!Repicking(p)) { CD.Set(p, CSwapKey, Level(p).ToString()); CD.Set(p, CSwapSpellKey, a.ToString()); }
                    }
                    cantrips.Remove(a); fresh.Remove(a);
                    Write(p, CantripKey, cantrips); Write(p, FreshKey, fresh);
                    return null;
                }
                string lockedC = Reachable(p, a);
                if (lockedC != null) return lockedC;
                if (cantrips.Count >= CantripLimit(p))
                    return string.Format(FefLoc.L("You know {0} cantrips already - forget one first."), cantrips.Count);
                cantrips.Add(a); fresh.Add(a);
                Write(p, CantripKey, cantrips); Write(p, FreshKey, fresh);
                return null;
            }

            List<FairyAbility> picks = Picks(p);
            if (picks.Contains(a))
            {
                // A wizard's unprepared spell stays in the book; others forget it.
                if (!fresh.Contains(a))
                {
                    string why = EditBlocked(p, true);
                    if (why != null) return why;
                    if (KindOf(p) == Kind.Known && !Repicking(p)) { CD.Set(p, SwapKey, Level(p).ToString()); CD.Set(p, SwapSpellKey, a.ToString()); }
                }
                picks.Remove(a); fresh.Remove(a);
                Write(p, PrepKey, picks); Write(p, FreshKey, fresh);
                return null;
            }
            string locked = Reachable(p, a);
            if (locked != null) return locked;
            if (IsWizard(p))
            {
                List<FairyAbility> book = BookAll(p);
                if (!book.Contains(a))
                {
                    if (book.Count - Copied(p) >= BookBase(p) + Extra)
                        return FefLoc.L("Your spellbook has no free pages this level - copy a scroll to add more.");
                    book.Add(a);
                    Write(p, BookKey, book);
                    return null;
                }
            }
            if (picks.Count >= Limit(p))
                return string.Format(FefLoc.L(KindOf(p) == Kind.Known ? "You know {0} spells already - forget one first." : "You have {0} spells prepared already - unprepare one first."), picks.Count);
            string[] schools = ThirdSchools(p);
            if (schools != null && Array.IndexOf(schools, SchoolOf(a)) < 0)
            {
                int off = picks.Count(x => Array.IndexOf(schools, SchoolOf(x)) < 0);
                if (off >= AnySchoolAllowance(p))
                    return string.Format(FefLoc.L("{0} is {1}: your spells come from {2} or {3}, and your picks from any school are used."),
                        name, SchoolOf(a).ToLowerInvariant(), schools[0].ToLowerInvariant(), schools[1].ToLowerInvariant());
            }
            picks.Add(a); fresh.Add(a);
            Write(p, PrepKey, picks); Write(p, FreshKey, fresh);
            return null;
        }

        /// <summary>Why the class can't take the spell at this level yet, or null.</summary>
        static string Reachable(Player p, FairyAbility a)
        {
            int at = SpellAccess.PrimaryClassUnlockLevel(p, a);
            return at > Level(p) ? string.Format(FefLoc.L("{0} unlocks at level {1}."), SpellName(a), at) : null;
        }

        /// <summary>Forgets every pick and swap (a new class, or a full reset); a wizard's book stays.</summary>
        public static void ClearChoices(Player p)
        {
            if (p == null) return;
            foreach (string k in new[] { PrepKey, CantripKey, FreshKey, SwapKey, SwapSpellKey, CSwapKey, CSwapSpellKey, RepickKey, SeenKey })
                CD.Set(p, k, null);
        }

        /// <summary>
        /// Follows level and class changes: picks made at the old level stop being fresh, the
        /// level's swaps come back, and picks over the new table are dropped (dormant ones first,
        /// newest first). Nothing is picked automatically.
        /// </summary>
        public static void CheckLevel(Player p, bool force)
        {
            if (p == null || p.m_customData == null) return;
            string seen = Level(p) + ":" + Cls(p);
            if (!force && CD.Get(p, SeenKey, null) == seen) return;
            CD.Set(p, SeenKey, seen);
            CD.Set(p, FreshKey, null);
            if (!Active(p)) return;
            Trim(p, PrepKey, Limit(p));
            Trim(p, CantripKey, CantripLimit(p));
        }

        static void Trim(Player p, string key, int limit)
        {
            List<FairyAbility> list = Read(p, key);
            if (list.Count <= limit) return;
            int lvl = Level(p);
            while (list.Count > Mathf.Max(0, limit))
            {
                int drop = list.FindLastIndex(a => SpellAccess.PrimaryClassUnlockLevel(p, a) > lvl);
                list.RemoveAt(drop >= 0 ? drop : list.Count - 1);
            }
            Write(p, key, list);
        }

        /// <summary>Each frame for the local player: the one-time migrations, then level changes.</summary>
        public static void Tick(Player p)
        {
            if (p == null || p.m_customData == null) return;
            Migrate(p);
            CheckLevel(p, false);
        }

        /// <summary>
        /// The move to chosen spells (v196): the old switch-off list goes, nothing else changes;
        /// then the one-time F5.1c migration.
        /// </summary>
        public static void Migrate(Player p)
        {
            if (p == null || p.m_customData == null) return;
            if (CD.Get(p, PickKey, null) == null)
            {
                CD.Set(p, LegacyKey, null);
                CD.Set(p, PickKey, "1");
            }
            if (CD.Get(p, PickKey, null) != F51cDone) MigrateF51c(p, false);
        }

        /// <summary>
        /// F5.1c turned the warlock's Eldritch Blast and the Spellblade's fixed spells into picks:
        /// a character that had them keeps them as picks (over the limit, the newest other pick
        /// goes). Returns what moved, or null.
        /// </summary>
        public static string MigrateF51c(Player p, bool force)
        {
            if (p == null) return null;
            if (!force && CD.Get(p, PickKey, null) == F51cDone) return null;
            CD.Set(p, PickKey, F51cDone);
            if (!Active(p)) return null;
            List<string> moved = new List<string>();
            int lvl = Level(p);
            List<FairyAbility> cantrips = CantripSelection(p), picks = Picks(p);
            void Keep(List<FairyAbility> list, FairyAbility a, int limit)
            {
                if (list.Contains(a) || SpellAccess.PrimaryClassUnlockLevel(p, a) > lvl) return;
                list.Insert(0, a);
                while (list.Count > Mathf.Max(1, limit)) list.RemoveAt(list.Count - 1);
                moved.Add(SpellName(a));
            }
            if (Cls(p) == "Warlock") Keep(cantrips, FairyAbility.EldritchBlast, CantripLimit(p));
            if (Third(p) && Cls(p) == "Fighter")
            {
                foreach (FairyAbility a in new[] { FairyAbility.BladeGuard, FairyAbility.FireBolt }) Keep(cantrips, a, CantripLimit(p));
                foreach (FairyAbility a in new[] { FairyAbility.MistyStep, FairyAbility.MagicMissile, FairyAbility.Shield }) Keep(picks, a, Limit(p));
            }
            if (moved.Count == 0) return null;
            Write(p, CantripKey, cantrips);
            Write(p, PrepKey, picks);
            return string.Format(FefLoc.L("Now picks of yours: {0}."), string.Join(", ", moved.ToArray()));
        }

        /// <summary>The local player's long rest: older prepared spells open for 10 minutes and a DM re-pick ends.</summary>
        public static void OnLongRest(Player p)
        {
            if (p == null) return;
            if (p == Player.m_localPlayer) s_windowUntil = Time.time + WindowSeconds;
            CD.Set(p, RepickKey, null);
            CheckLevel(p, true);
        }

        // ---- the wizard's scrolls ----

        public static bool CanCopyScrolls(Player p) => Active(p) && IsWizard(p);

        /// <summary>Gold a copy costs: 50 a spell level.</summary>
        public static int CopyCost(FairyAbility a) => 50 * Mathf.Max(1, SpellAccess.SpellLevel(a));

        public static string CopyLabel(FairyAbility a)
            => string.Format(FefLoc.L("{0} ({1}) - {2} coins"), SpellName(a), FefSpellPickTab.TierLabel(SpellAccess.SpellLevel(a)), CopyCost(a));

        /// <summary>Wizard spells on carried scrolls that the book lacks and the wizard could cast.</summary>
        public static List<FairyAbility> CopyableScrollSpells(Player p)
        {
            List<FairyAbility> list = new List<FairyAbility>();
            if (!CanCopyScrolls(p) || p.GetInventory() == null) return list;
            List<FairyAbility> book = BookAll(p);
            int lvl = Level(p);
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
            {
                FairyAbility? s = FairyMagicItems.ScrollSpell(it);
                if (s == null || list.Contains(s.Value) || book.Contains(s.Value)) continue;
                if (SpellAccess.SpellLevel(s.Value) <= 0 || SpellAccess.PrimaryClassUnlockLevel(p, s.Value) > lvl) continue;
                list.Add(s.Value);
            }
            return list;
        }

        /// <summary>Copies a carried scroll's spell into the book: costs the gold and the scroll.</summary>
        public static string CopyScrollOf(Player p, FairyAbility a, out bool copied)
        {
            copied = false;
            if (!CopyableScrollSpells(p).Contains(a)) return string.Format(FefLoc.L("You can't copy {0} into your spellbook."), SpellName(a));
            int cost = CopyCost(a);
            if (FenringTalk.CountCoins(p) < cost) return string.Format(FefLoc.L("Copying {0} takes {1} coins."), SpellName(a), cost);
            ItemDrop.ItemData scroll = p.GetInventory().GetAllItems().FirstOrDefault(i => FairyMagicItems.ScrollSpell(i) == a);
            if (scroll == null || !FenringTalk.SpendCoins(p, cost)) return string.Format(FefLoc.L("Copying {0} takes {1} coins."), SpellName(a), cost);
            p.GetInventory().RemoveItem(scroll, 1);
            List<FairyAbility> book = BookAll(p);
            book.Add(a);
            Write(p, BookKey, book);
            CD.Set(p, CopiedKey, (Copied(p) + 1).ToString());
            copied = true;
            return string.Format(FefLoc.L("{0} copied into your spellbook."), SpellName(a));
        }

        // ---- the Adventurer's Log page ----

        public static void DrawTab(Player p, GUIStyle h, GUIStyle txt, GUIStyle small, GUIStyle btn, GUIStyle sel)
        {
            if (p == null) return;
            GUILayout.Label(FefLoc.L("Spells"), h);
            string note = FefSpellPickTab.Note;
            if (note != null) GUILayout.Label(note, txt);
            foreach (string line in FefSpellPickTab.SummaryLines(p)) GUILayout.Label(line, small);
            if (!Active(p)) return;
            List<FairyAbility> rows = ListSpells().Where(a => FefSpellPickTab.Shown(FefSpellPickTab.State(p, a))).ToList();
            for (int tier = 0; tier <= 9; tier++)
            {
                List<FairyAbility> inTier = rows.Where(a => SpellAccess.SpellLevel(a) == tier).OrderBy(a => SpellName(a), StringComparer.OrdinalIgnoreCase).ToList();
                if (inTier.Count == 0) continue;
                GUILayout.Space(6f);
                GUILayout.Label(FefSpellPickTab.TierLabel(tier), h);
                foreach (FairyAbility a in inTier)
                {
                    FefSpellPickTab.PickState s = FefSpellPickTab.State(p, a);
                    string label = FefSpellPickTab.RowLabel(p, a, SpellName(a), s);
                    if (!FefSpellPickTab.HasBox(s)) { GUILayout.Label(label, txt); continue; }
                    bool on = FefSpellPickTab.IsChecked(s);
                    if (GUILayout.Button((on ? "[x] " : "[ ] ") + label, on ? sel : btn) | FefPadGui.Layout())
                        FefSpellPickTab.Click(p, a);
                }
            }
        }

        // ---- self-test helpers ----

        /// <summary>Fills every open pick with the lowest-level spells the class offers.</summary>
        public static void DebugFillEmpty(Player p)
        {
            if (!Active(p)) return;
            foreach (FairyAbility a in CantripCandidates(p))
                if (CantripSelection(p).Count < CantripLimit(p) && !CantripSelection(p).Contains(a)) Choose(p, a);
            foreach (FairyAbility a in Pickable(p))
            {
                if (Picks(p).Count >= Limit(p)) break;
                if (Picks(p).Contains(a)) continue;
                if (IsWizard(p) && !BookAll(p).Contains(a) && Choose(p, a) != null) continue;
                Choose(p, a);
            }
        }

        public static Dictionary<string, string> DebugSnapshot(Player p)
        {
            return AllKeys.ToDictionary(k => k, k => CD.Get(p, k, null));
        }

        public static void DebugRestore(Player p, Dictionary<string, string> snap)
        {
            if (p == null || snap == null) return;
            foreach (KeyValuePair<string, string> kv in snap) CD.Set(p, kv.Key, kv.Value);
        }
    }
}
