/*
 * Checks the two multiclass modes by writing the stored multiclass keys directly, then reading
 * back prerequisites, the level split, spell unlock levels, caster level, slots and pact slots.
 * fef_mc_second holds the second class's level as a string, and most steps rewrite it to set up
 * their case. L is the player's total level, read when the run begins, and serves as the fixed
 * total the split is measured against. Slot rows are compared as text through Row, and
 * FefPhbMulticlassTable supplies the single-class wizard table at a chosen level as the reference.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    // ---------------------------------------------------------------------------
    // 4. MULTICLASSING, STRICT PHB
    //
    // The house-rule mode is unchanged. In PHB mode a new class needs its
    // ability-score prerequisite, levels are split between the classes, spells
    // come by class level, the caster level counts a half-caster's levels at
    // half, and a warlock's pact slots follow its warlock levels.
    // ---------------------------------------------------------------------------

    public static class FefSelfTest250
    {
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        private static string Fef(string line, Action<string> Log)
        {
            var j = FefAdmin.RunForTest(line).Trim();
            Log("  > fef " + line + "\n    " + j.Replace("\n", "\n    "));
            return j;
        }

        private static string Row(int[] a)
        {
            // Drops index 0 and keeps slot levels 1 to 9, so {0,4,3,2,0,0,0,0,0,0} becomes
            // 4,3,2,0,0,0,0,0,0.
            return string.Join(",", a.Skip(1).Take(9).Select(x => x.ToString()).ToArray());
        }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var b in Steps(player, Step, Log)) yield return b;
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            var mode0 = FefPhbMulticlass.Mode.Value;
            var cls0 = PlayerClass.Get(player);
            var mc0 = CD.Get(player, "fef_multiclass");
            var sec0 = CD.Get(player, "fef_mc_second");
            var asg0 = CD.Get(player, "fef_mc_assigned");
            var L = PlayerLevel.Level(player);

            yield return Step("v250 the house-rule mode is unchanged", () =>
            {
                E(FefHouseRules.All.Any(r => r.DefKey.EndsWith(".Multiclass") && r.RawValue == "PHB"), "House Rules doesn't list Multiclass (book: PHB)");
                FefPhbMulticlass.Mode.Value = "HouseRule";
                PlayerClass.Set(player, "Wizard");
                FairyMulticlass.Set(player, "Cleric");
                string why;
                E(FefPhbMulticlass.CanTake(player, "Barbarian", out why), "a prerequisite in house-rule mode");
                var spiritual = SpellAccess.UnlockLevel(player, FairyAbility.SpiritualWeapon, false);
                Log("  level " + L + " wizard/cleric (house rule): Spiritual Weapon at level " + spiritual);
                // The house rule delays a second-class spell by three levels, with a floor of 4.
                // If a cleric's 2nd-level spells come at 3, Spiritual Weapon is expected at 6; if
                // they come at 0, it is expected at 4.
                E(spiritual == Mathf.Max(4, SpellAccess.ClassUnlockLevel("Cleric", 2) + 3), "the house rule's 3-level delay is gone");
            }, 0.2f);

            yield return Step("v250 PHB: prerequisites", () =>
            {
                FefPhbMulticlass.Mode.Value = "PHB";
                // In PHB mode, a wizard taking barbarian needs INT 13 for the class being left and
                // STR 13 for the new one. The expected result is built from the live scores, so
                // the check holds either way.
                var need = FifthEd.Score(player, Abil.INT) >= 13 && !(FifthEd.Score(player, Abil.STR) < 13);
                string why;
                var can = FefPhbMulticlass.CanTake(player, "Barbarian", out why);
                Log("  INT " + FifthEd.Score(player, Abil.INT) + ", STR " + FifthEd.Score(player, Abil.STR) + ": barbarian " + can + (why != null ? " (" + why + ")" : ""));
                E(can == need, "the prerequisite check is wrong");
            }, 0.2f);

            yield return Step("v250 PHB: taking a class gives it a level; its spells come by its levels", () =>
            {
                FairyMulticlass.Set(player, "Cleric");
                // OnPick must give the new class one level taken from the main class, leaving a
                // split of L-1/1 with no level unassigned.
                FefPhbMulticlass.OnPick(player);
                E(FefPhbMulticlass.SecondLevels(player) == 1 && FefPhbMulticlass.MainLevels(player) == L - 1 && FefPhbMulticlass.Unassigned(player) == 0,
                    "the split isn't " + (L - 1) + "/1: " + FefPhbMulticlass.Text(player));
                // a 2nd-level cleric spell isn't until cleric level 2
                var at2 = SpellAccess.ClassUnlockLevel("Cleric", 2);
                E(SpellAccess.UnlockLevel(player, FairyAbility.SpiritualWeapon, false) > L, "a 2nd-level cleric spell at cleric 1");
                // Raising the cleric level to the one at which clerics get 2nd-level spells must
                // bring Spiritual Weapon within the total level L.
                CD.Set(player, "fef_mc_second", at2.ToString());
                var asked = SpellAccess.UnlockLevel(player, FairyAbility.SpiritualWeapon, false);
                Log("  " + FefPhbMulticlass.Text(player) + ": Spiritual Weapon at level " + asked);
                E(asked <= L, "not at cleric " + at2);
            }, 0.2f);

            yield return Step("v250 PHB: the multiclass caster level", () =>
            {
                CD.Set(player, "fef_mc_second", "1");
                var full = FifthEd.MaxSlots(player);
                // Two full casters count every level, so wizard L-1 plus cleric 1 gives a caster
                // level of L.
                E(FefPhbMulticlass.CasterLevel(player) == L, "a wizard/cleric's caster level isn't " + L);
                FairyMulticlass.Set(player, "Paladin");
                CD.Set(player, "fef_mc_second", "4");
                var half = FefPhbMulticlass.CasterLevel(player);
                var s = FifthEd.MaxSlots(player);
                Log("  wizard " + (L - 4) + "/paladin 4: caster level " + half + ", slots " + Row(s) + " (wizard/cleric: " + Row(full) + ")");
                // A paladin counts at half: with L of 10, wizard 6 and paladin 4 give 6 + 2 = 8.
                E(half == L - 4 + 2, "the paladin doesn't count half");
                // The multiclass key is cleared so the helper reads a plain wizard table; Paladin
                // is set back after the comparison.
                CD.Set(player, "fef_multiclass", null);
                PlayerLevel.SetBonus(player, PlayerLevel.Bonus(player));
                E(Row(s) == Row(FefPhbMulticlassTable(player, half)), "not the full caster table at " + half);
                FairyMulticlass.Set(player, "Paladin");
            }, 0.2f);

            yield return Step("v250 PHB: a warlock's pact slots follow its warlock levels", () =>
            {
                FairyMulticlass.Set(player, "Warlock");
                CD.Set(player, "fef_mc_second", "5");
                int n, lvl;
                FifthEd.PactSlots(player, out n, out lvl);
                Log("  warlock 5: " + n + " pact slots of level " + lvl);
                // A 5th-level warlock expects 2 pact slots of 3rd level, taken from the second
                // class's level alone.
                E(n == 2 && lvl == 3, "pact slots " + n + "x" + lvl);
            }, 0.2f);

            yield return Step("v250 PHB: assigning a new level", () =>
            {
                CD.Set(player, "fef_mc_second", "2");
                // With the second class at 2 and L-1 levels assigned, one level stays open.
                // Assigning it to the second class must raise that class to 3, and a further
                // assignment must be refused.
                CD.Set(player, "fef_mc_assigned", (L - 1).ToString());
                E(FefPhbMulticlass.Unassigned(player) == 1, "no level to assign");
                Fef("multiclass level second", Log);
                E(FefPhbMulticlass.SecondLevels(player) == 3 && FefPhbMulticlass.Unassigned(player) == 0, "the level didn't go to the second class");
                E(Fef("multiclass level main", Log).Contains("already assigned"), "assigned a level twice");
            }, 0.2f);

            yield return Step("v250 clean up", () =>
            {
                FefPhbMulticlass.Mode.Value = mode0;
                CD.Set(player, "fef_mc_second", sec0);
                CD.Set(player, "fef_mc_assigned", asg0);
                CD.Set(player, "fef_multiclass", mc0);
                // Mirror is handed an empty string where the saved value was null.
                CD.Mirror(player, "fef_multiclass", mc0 ?? "");
                PlayerClass.Set(player, cls0);
            }, 0.2f);
        }

        /// <summary>
        /// Makes the player a single-class wizard at level cl just long enough to read MaxSlots.
        /// SetLevel is undone by restoring the saved bonus, and then the class is put back.
        /// </summary>
        private static int[] FefPhbMulticlassTable(Player p, int cl)
        {
            var kept = PlayerClass.Get(p);
            var b = PlayerLevel.Bonus(p);
            PlayerClass.Set(p, "Wizard");
            PlayerLevel.SetLevel(p, cl);
            var s = FifthEd.MaxSlots(p);
            PlayerLevel.SetBonus(p, b);
            PlayerClass.Set(p, kept);
            return s;
        }
    }
}
