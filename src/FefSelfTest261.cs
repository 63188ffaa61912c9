/*
 * Runs an in-game self-check of level-by-level class picks, the class ledger with its save
 * migration, per-class subclass slots and per-class feature levels, all against one live player.
 * Run forwards every object from Steps, which first records the player's class, subclass,
 * multiclass keys, ledger, ability scores, bonus, level cap and pending level-up marker. Each
 * check is one Step gated by the filter. The final clean-up step is yielded whatever the filter
 * is, and writes the recorded values back. The checks are not independent: each rebuilds its
 * character with Fresh or direct setters, so they share only the player object and the global mode
 * and cap settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace;

// Self-check tasks for v2.61.0: classes chosen level by level from a ledger,
// each with its own pick (F5.5), and subclasses that lock on a class.
public static class FefSelfTest261
{
    /// <summary>
    /// Fails a check by throwing with the given message; every assertion below goes through it.
    /// </summary>
    static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

    /// <summary>
    /// The filter words named in Doc match the parts passed to Want in Steps: save, pick, split,
    /// lower, reset, single, lock and levels.
    /// </summary>
    [FefScope("classpick", "v261", new string[] { },
        Doc = "classes chosen level by level, the class ledger and its save migration (F5.5); filter save+pick+split+lower+reset+single+lock+levels")]
    public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step,
        Action<string> Log, string filter)
    {
        foreach (object b in Steps(player, Step, Log, filter)) yield return b;
    }

    /// <summary>
    /// Selects every step on a null or empty filter; otherwise the filter is split on '+', each
    /// part is trimmed and compared ignoring case, so "save + Pick" runs the save and pick steps
    /// only.
    /// </summary>
    static bool Want(string filter, string part) =>
        string.IsNullOrEmpty(filter) || filter.Split('+').Any(s =>
            s.Trim().Equals(part, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Short form of the ledger's display text, such as "Fighter 4 / Barbarian 1", used in the
    /// expected values and log lines.
    /// </summary>
    static string L(Player p) => FefClassLedger.Text(p);

    // A single-class character at the given level, migrated to a ledger.
    static void Fresh(Player p, string cls, int lvl)
    {
        PlayerClass.Set(p, cls);
        Subclass.Set(p, null);
        FairyMulticlass.Set(p, null);
        CD.Set(p, "fef_mc_second", null);
        CD.Set(p, "fef_mc_assigned", null);
        CD.Set(p, "fef_class_levels", null);
        PlayerLevel.SetLevel(p, lvl);
        FefClassLedger.Migrate(p);
    }

    /// <summary>
    /// Each step's lambda changes the player freely; only the values captured here and just before
    /// the lock step are put back at the end.
    /// </summary>
    static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step,
        Action<string> Log, string filter)
    {
        string mode0 = FefPhbMulticlass.Mode.Value;
        string cls0 = PlayerClass.Get(player);
        string sub0 = Subclass.Get(player);
        string mc0 = CD.Get(player, "fef_multiclass");
        string sec0 = CD.Get(player, "fef_mc_second");
        string asg0 = CD.Get(player, "fef_mc_assigned");
        string led0 = CD.Get(player, "fef_class_levels");
        bool custom0 = FifthEd.HasCustomBase(player);
        // Cloned so the recorded scores stay separate from whatever the later SetBaseScores calls
        // write, even if BaseScores returns the stored array itself.
        int[] scores0 = (int[])FifthEd.BaseScores(player).Clone();
        int bonus0 = PlayerLevel.Bonus(player);
        int cap0 = PlayerLevel.Cap.Value;
        // Read straight from the custom data so the clean-up can tell an absent marker (removed
        // again) from a present one (written back).
        string pend0 = player.m_customData.TryGetValue("fef_lvlup_from", out var pr) ? pr : null;
        // The cap is raised for the whole run and restored from cap0 in the clean-up step.
        PlayerLevel.Cap.Value = 20;

        // Older saves stored the main class, the second class, the second class's level count and
        // an assigned mark; these are set by hand with the ledger key cleared, then Migrate must
        // build the ledger.
        if (Want(filter, "save")) yield return Step(
            "v261 save safety: an old save becomes a ledger", () =>
        {
            FefPhbMulticlass.Mode.Value = "PHB";
            // A wizard/cleric 10 saved before the ledger:
            PlayerClass.Set(player, "Wizard");
            Subclass.Set(player, "Evocation");
            PlayerLevel.SetLevel(player, 10);
            FairyMulticlass.Set(player, "Cleric");
            CD.Set(player, "fef_mc_second", "3");
            CD.Set(player, "fef_mc_assigned", "8");
            CD.Set(player, "fef_class_levels", null);
            FefClassLedger.Migrate(player);
            string led = CD.Get(player, "fef_class_levels");
            Log($"  wizard/cleric, 3 cleric levels, 2 unassigned -> {led} ({L(player)})");
            // The expected ledger gives the second class its 3 levels and the main class the rest,
            // 10 − 3 = 7; the 2 levels past the assigned mark of 8 must not be left waiting.
            E(led == "Wizard:7;Cleric:3", $"the ledger is '{led}'");
            E(FefClassLedger.Pending(player) == 0,
                $"{FefClassLedger.Pending(player)} levels wait after the migration");
            E(PlayerClass.Get(player) == "Wizard" && Subclass.Get(player) == "Evocation" &&
              PlayerLevel.Level(player) == 10, "class, subclass or level changed");
            E(FefPhbMulticlass.MainLevels(player) == 7 && FefPhbMulticlass.SecondLevels(player) == 3,
                $"the split is {FefPhbMulticlass.Text(player)}");
            // A single class character is untouched.
            Fresh(player, "Fighter", 6);
            E(CD.Get(player, "fef_class_levels") == "Fighter:6" &&
              FefClassLedger.Pending(player) == 0,
                $"a single-class save: '{CD.Get(player, "fef_class_levels")}', " +
                $"{FefClassLedger.Pending(player)} waiting");
            // Levels gained under the house rule don't wait in PHB mode.
            FefPhbMulticlass.Mode.Value = "HouseRule";
            PlayerLevel.SetLevel(player, 9);
            FefClassLedger.Migrate(player);
            FefPhbMulticlass.Mode.Value = "PHB";
            E(FefClassLedger.Pending(player) == 0,
                "levels gained under the house rule wait in PHB mode: " +
                $"{FefClassLedger.Pending(player)}");
        }, 0.1f);

        if (Want(filter, "pick")) yield return Step(
            "v261 each level asks for a class; prerequisites; a third class", () =>
        {
            FefPhbMulticlass.Mode.Value = "PHB";
            // Per the comment below, index 3 is INT and index 5 is CHA, both 8 here, which rules
            // out Wizard and Paladin.
            FifthEd.SetBaseScores(player, new[] { 15, 14, 13, 8, 10, 8 });
            Fresh(player, "Fighter", 4);
            PlayerLevel.SetLevel(player, 5);
            // The panel's Gained levels page, then one choice:
            FefLevelUp.Notify(player, 4, 5);
            E(FefClassLedger.Pending(player) == 1 && FefLevelUp.Pending(player),
                "level 5 doesn't wait for a class");
            var choices = FefClassLedger.Choices(player);
            Log($"  level 5 choices: {string.Join(", ", choices)}");
            // The character's own class is expected first in the choice list.
            E(choices.Count > 0 && choices[0] == "Fighter" && choices.Contains("Barbarian"),
                "the choices miss Fighter or Barbarian");
            // INT 8, CHA 8: a wizard needs INT 13, a paladin STR and CHA 13.
            E(!choices.Contains("Wizard") && !choices.Contains("Paladin"),
                "a wizard or paladin offered without 13 INT / CHA");
            // A refused Take reports its reason through why; the check needs the reason to mention
            // the required score of 13.
            E(!FefClassLedger.Take(player, "Wizard", out string why) && why.Contains("13"),
                $"the wizard wasn't refused: {why}");
            E(FefLevelUp.ChooseClass(player, "Barbarian"),
                "the panel's Barbarian button failed");
            E(L(player) == "Fighter 4 / Barbarian 1" &&
              FairyMulticlass.Get(player) == "Barbarian",
                $"after the pick: {L(player)}");
            // After the pick no level waits, so a further Take of any class, even the main one,
            // must fail.
            E(FefClassLedger.Pending(player) == 0 &&
              !FefClassLedger.Take(player, "Fighter", out _),
                "a level taken with none waiting");
            // Runs the admin command through FefAdminRun, whose empty-string fallback keeps
            // Contains from meeting null.
            E(FefAdminRun("multiclass").Contains("Fighter 4 / Barbarian 1"),
                "fef multiclass doesn't show the ledger");
            // A third class once 13 INT is there.
            FifthEd.SetBaseScores(player, new[] { 15, 14, 13, 14, 10, 8 });
            PlayerLevel.SetLevel(player, 6);
            E(FefClassLedger.Choices(player).Contains("Wizard"), "INT 14: no wizard offered");
            E(FefClassLedger.Take(player, "Wizard", out string third),
                $"a third class refused: {third}");
            PlayerLevel.SetLevel(player, 7);
            // The level 7 pick is made through the admin command instead of Take, and the next
            // check expects it to have gone to Wizard.
            FefAdminRun("multiclass level wizard");
            Log($"  {L(player)}, caster level {FefPhbMulticlass.CasterLevel(player)}");
            E(L(player) == "Fighter 4 / Barbarian 1 / Wizard 2", $"three classes: {L(player)}");
            E(FefClassLedger.ClassLevel(player, "Wizard") == 2 &&
              FefPhbMulticlass.MainLevels(player) == 4, "class levels");
            // A wizard 2 gives caster level 2.
            E(FefPhbMulticlass.CasterLevel(player) == 2,
                $"caster level {FefPhbMulticlass.CasterLevel(player)}");
            // The stored ledger and its mirrored copy must hold the same text after the picks.
            E(CD.ReadMirror(player, "fef_class_levels") == CD.Get(player, "fef_class_levels"),
                "the ZDO mirror is behind");
            // With the fighter's STR under 13, a new class is blocked,
            // but the own class is not.
            FifthEd.SetBaseScores(player, new[] { 15, 14, 13, 14, 10, 8 });
            PlayerLevel.SetLevel(player, 8);
            FifthEd.SetBaseScores(player, new[] { 8, 8, 13, 14, 10, 8 });
            // A new class is refused when an existing class no longer meets its own prerequisite,
            // and the reason must name that class.
            E(!FefClassLedger.CanTake(player, "Rogue", out string weak) &&
              weak.Contains("Fighter"), $"a new class with the fighter under 13: {weak}");
            E(FefClassLedger.CanTake(player, "Fighter", out _), "your own class refused");
        }, 0.1f);

        if (Want(filter, "split")) yield return Step(
            "v261 Fighter 3 / Wizard 2 level by level: levels and the slot table", () =>
        {
            FefPhbMulticlass.Mode.Value = "PHB";
            FifthEd.SetBaseScores(player, new[] { 15, 14, 13, 14, 10, 8 });
            Fresh(player, "Fighter", 3);
            for (int lv = 4; lv <= 5; lv++)
            {
                PlayerLevel.SetLevel(player, lv);
                E(FefClassLedger.Take(player, "Wizard", out string why),
                    $"level {lv}: {why}");
            }
            // MaxSlots is read by spell level, so Skip(1).Take(3) logs levels 1 to 3; index 0 is
            // not shown.
            var slots = FifthEd.MaxSlots(player);
            Log($"  {L(player)}: caster level {FefPhbMulticlass.CasterLevel(player)}, " +
                $"slots {string.Join(",", slots.Skip(1).Take(3))}");
            E(L(player) == "Fighter 3 / Wizard 2", $"the split: {L(player)}");
            E(FefClassLedger.ClassLevel(player, "Fighter") == 3 &&
              FefClassLedger.ClassLevel(player, "Wizard") == 2, "class levels");
            // With only the wizard casting, caster level 2 should give three 1st-level slots and
            // no 2nd-level slots.
            E(FefPhbMulticlass.CasterLevel(player) == 2 &&
              slots[1] == 3 && slots[2] == 0,
                $"a wizard 2's slots: {string.Join(",", slots.Skip(1).Take(3))}");
        }, 0.1f);

        // The ledger is built one level at a time, each level taken right after SetLevel raises
        // it.
        if (Want(filter, "lower")) yield return Step(
            "v261 a lower level gives levels back from the latest class", () =>
        {
            FefPhbMulticlass.Mode.Value = "PHB";
            FifthEd.SetBaseScores(player, new[] { 15, 14, 13, 14, 10, 8 });
            Fresh(player, "Fighter", 3);
            // Fighter 3, then 4: barbarian. 5: wizard. 6: wizard.
            PlayerLevel.SetLevel(player, 4);
            FefClassLedger.Take(player, "Barbarian", out _);
            PlayerLevel.SetLevel(player, 5);
            FefClassLedger.Take(player, "Wizard", out _);
            PlayerLevel.SetLevel(player, 6);
            FefClassLedger.Take(player, "Wizard", out _);
            E(L(player) == "Fighter 3 / Barbarian 1 / Wizard 2", $"built {L(player)}");
            // Level 3: the later classes give their levels back.
            PlayerLevel.SetLevel(player, 3);
            var ledger = FefClassLedger.Entries(player);
            Log($"  at level 3: {L(player)}");
            E(ledger.Sum(e => e.Levels) == 3 && ledger[0].Levels >= 1 &&
              FefClassLedger.ClassLevel(player, "Wizard") == 0, $"level 3: {L(player)}");
        }, 0.1f);

        if (Want(filter, "reset")) yield return Step(
            "v261 a full reset clears the ledger", () =>
        {
            FefPhbMulticlass.Mode.Value = "PHB";
            FifthEd.SetBaseScores(player, new[] { 15, 14, 13, 14, 10, 8 });
            Fresh(player, "Fighter", 3);
            PlayerLevel.SetLevel(player, 4);
            FefClassLedger.Take(player, "Barbarian", out _);
            PlayerLevel.SetLevel(player, 5);
            FefClassLedger.Take(player, "Wizard", out _);
            E(FefClassLedger.Entries(player).Count == 3, $"built {L(player)}");
            // A full reset:
            PlayerClass.Set(player, null);
            Subclass.Set(player, null);
            FairyMulticlass.Set(player, null);
            FefClassLedger.Clear(player);
            E(FefClassLedger.Entries(player).Count == 0 &&
              CD.Get(player, "fef_class_levels") == null, "the ledger survived the reset");
            // The level is still 5 from the build above, so Migrate on a fresh Rogue must give
            // "Rogue 5" with nothing waiting.
            PlayerClass.Set(player, "Rogue");
            FefClassLedger.Migrate(player);          // rogue 5
            Log($"  after the reset, a new rogue: {L(player)}");
            E(L(player) == "Rogue 5" && FefClassLedger.Pending(player) == 0,
                $"after the reset: {L(player)}, {FefClassLedger.Pending(player)} waiting");
        }, 0.1f);

        // Paladin 5 / Fighter 3 has one casting class, so slots must follow the paladin's own
        // table; Paladin 5 / Sorcerer 3 has two and must use the combined table.
        if (Want(filter, "single")) yield return Step(
            "v261 one casting class uses its own slot table; hit points by each class's die (F5.1c)", () =>
        {
            FefPhbMulticlass.Mode.Value = "PHB";
            FifthEd.SetBaseScores(player, new[] { 15, 10, 14, 8, 13, 13 });
            Fresh(player, "Paladin", 5);
            for (int lv = 6; lv <= 8; lv++)
            {
                PlayerLevel.SetLevel(player, lv);
                E(FefClassLedger.Take(player, "Fighter", out string why),
                    $"level {lv}: {why}");
            }
            var slots = FifthEd.MaxSlots(player);
            int con = FifthEd.Mod(player, Abil.CON);
            int hp = FifthEd.FifthEditionHp(player);
            // First level counts the full die (10), later levels a fixed 6 per d10 class level,
            // each plus the CON modifier; with a +2 modifier this is 12 + 4×8 + 3×8 = 68.
            int want = 10 + con + 4 * (6 + con) + 3 * (6 + con);
            Log($"  {L(player)}: slots {string.Join(",", slots.Skip(1).Take(3))}, " +
                $"hp {hp} (want {want})");
            E(L(player) == "Paladin 5 / Fighter 3", $"built {L(player)}");
            // A paladin 5 alone must keep four 1st-level and two 2nd-level slots, not a reading by
            // character level 8.
            E(slots[1] == 4 && slots[2] == 2, "a paladin 5 alone should keep 4 + 2 slots: " +
                string.Join(",", slots.Skip(1).Take(3)));
            E(hp == want, $"paladin/fighter hp {hp}, want {want}");
            // Two casting classes: the combined table, caster level 5.
            Fresh(player, "Paladin", 5);
            for (int lv = 6; lv <= 8; lv++)
            {
                PlayerLevel.SetLevel(player, lv);
                E(FefClassLedger.Take(player, "Sorcerer", out string why),
                    $"level {lv}: {why}");
            }
            slots = FifthEd.MaxSlots(player);
            Log($"  {L(player)}: caster level {FefPhbMulticlass.CasterLevel(player)}, " +
                $"slots {string.Join(",", slots.Skip(1).Take(3))}");
            // Caster level 5 matches the PHB sum of half the paladin's 5 levels, rounded down, (2)
            // and the sorcerer's 3.
            E(FefPhbMulticlass.CasterLevel(player) == 5 &&
              slots[1] == 4 && slots[2] == 3 && slots[3] == 2,
                "two casting classes: the combined table (caster level 5)");
            hp = FifthEd.FifthEditionHp(player);
            // The sorcerer's three levels count 4 plus CON each instead of the fighter's 6.
            want = 10 + con + 4 * (6 + con) + 3 * (4 + con);
            E(hp == want, $"paladin/sorcerer hp {hp}, want {want}");
        }, 0.1f);

        // Saved for the subclass tests (F5.6, F5.7).
        var freeReset0 = CD.Get(player, "fef_freereset");
        var subNote0 = CD.Get(player, "fef_subpick_note");
        // ToList takes a snapshot of the matching pairs, so later changes to the custom data do
        // not alter what is restored.
        var slots0 = player.m_customData.Where(kv => kv.Key.StartsWith("fef_subclass:")).ToList();

        if (Want(filter, "lock")) yield return Step(
            "v261 subclasses lock per class; vendor prices; save safety (F5.6)", () =>
        {
            FefPhbMulticlass.Mode.Value = "PHB";
            FifthEd.SetBaseScores(player, new[] { 15, 14, 13, 14, 10, 8 });
            // An old save: the chosen tradition belongs to the main class.
            Fresh(player, "Wizard", 6);
            Subclass.Set(player, "Evocation");
            E(FefSubclassSlots.Of(player, "Wizard") == "Evocation" &&
              FefSubclassSlots.Locked(player, "Wizard"),
                "an old save's subclass isn't kept and locked");
            // Choose returns a non-null reason when it refuses and null when it accepts, so this
            // expects a refusal with the stored subclass unchanged.
            E(FefSubclassSlots.Choose(player, "Wizard", "Abjuration") != null &&
              Subclass.Get(player) == "Evocation", "a locked subclass changed");

            // A wizard at level 3 asks for a school.
            Fresh(player, "Wizard", 3);
            // The note key is cleared so Offer below starts with nothing recorded.
            CD.Set(player, "fef_subpick_note", null);
            E(Enumerable.SequenceEqual(FefSubclassSlots.Pending(player),
                new[] { "Wizard" }),
                "the wizard's pick isn't waiting");
            // Offer must return something on the first call and null on the second, so the same
            // pick is offered only once.
            E(FefSubclassSlots.Offer(player) != null && FefSubclassSlots.Offer(player) == null,
                "the pick wasn't offered exactly once");
            E(FefSubclassSlots.Choose(player, "Wizard", "Divination") == null &&
              Subclass.Get(player) == "Divination", "the first pick failed");
            E(FefSubclassSlots.Choose(player, "Wizard", "Evocation") != null,
                "the second pick wasn't refused");
            E(FefSubclassSlots.Pending(player).Count == 0, "still waiting after the pick");

            // Fighter 3 / Wizard 2: two picks, one for the fighter's Champion
            // (level 3), one for the wizard's first tradition (level 2).
            Fresh(player, "Fighter", 3);
            PlayerLevel.SetLevel(player, 4);
            E(FefClassLedger.Take(player, "Wizard", out string w1), $"wizard 1: {w1}");
            // At wizard 1 no tradition is open yet, so this choice must be refused.
            E(FefSubclassSlots.Choose(player, "Wizard", "Evocation") != null,
                "a wizard 1 chose a tradition");
            PlayerLevel.SetLevel(player, 5);
            E(FefClassLedger.Take(player, "Wizard", out string w2), $"wizard 2: {w2}");
            // Fresh cleared the fighter's subclass, so both the fighter at 3 and the wizard at 2
            // wait for a pick.
            E(FefSubclassSlots.Pending(player).Count == 2,
                $"Fighter 3 / Wizard 2 should wait for two subclasses: " +
                $"{string.Join(",", FefSubclassSlots.Pending(player))}");
            E(FefSubclassSlots.Choose(player, "Fighter", "Champion") == null &&
              FefSubclassSlots.Choose(player, "Wizard", "Evocation") == null,
                "the two picks");
            // The fighter, as main class, keeps its subclass in the main subclass store, while the
            // wizard's goes under its own "fef_subclass:" key.
            E(Subclass.GetStored(player) == "Champion" &&
              CD.Get(player, "fef_subclass:Wizard") == "Evocation",
                "the slots' storage");
            E(FefSubclassSlots.Choose(player, "Wizard", "Abjuration") != null &&
              FefSubclassSlots.Choose(player, "Fighter", "Tactician") != null,
                "a locked slot changed");
            E(FefSubclassSlots.Text(player).Contains("Wizard: School of Evocation"),
                $"the sheet text: {FefSubclassSlots.Text(player)}");
            // Prices: 100 for the wizard, 150 for the fighter.
            E(FefSubclassSlots.SubclassResetCost(player, "Wizard") == 100 &&
              FefSubclassSlots.SubclassResetCost(player, "Fighter") == 150,
                "subclass reset prices");
            // Freeing the wizard's slot must leave the fighter's locked and allow a new wizard
            // pick.
            FefSubclassSlots.ResetOne(player, "Wizard");
            E(!FefSubclassSlots.Locked(player, "Wizard") &&
              FefSubclassSlots.Locked(player, "Fighter"), "Reset subclass freed the wrong class");
            E(FefSubclassSlots.Choose(player, "Wizard", "Abjuration") == null,
                "no new pick after the reset");
            // A full reset costs level x 100 once the free one is used.
            CD.Set(player, "fef_freereset", null);
            E(FefSubclassSlots.FullResetCost(player) == 0, "the first full reset isn't free");
            CD.Set(player, "fef_freereset", "1");
            E(FefSubclassSlots.FullResetCost(player) == 100 * PlayerLevel.Level(player),
                $"full reset price {FefSubclassSlots.FullResetCost(player)}");
            FefSubclassSlots.ClearAll(player);
            E(!FefSubclassSlots.Locked(player, "Wizard"), "a full reset kept the wizard's slot");
            // A wizard 5's tables read the wizard level; the book holds 14.
            Fresh(player, "Wizard", 5);
            // For a single-class wizard the spell tables must read the same level as the per-class
            // gate.
            E(FefSpellPrep.TableLevel(player) ==
                FefPhbGates.Lvl(player, "Wizard") &&
              FefSpellPrep.BookBase(player) == 14,
                $"the wizard's tables read level {FefSpellPrep.TableLevel(player)}");
            E(FefSpellPrep.OverTable(player) >= 0, "over the table");
        }, 0.1f);

        if (Want(filter, "levels")) yield return Step(
            "v261 features, resources, ASIs and hit dice read each class's own level; every class's subclass runs (F5.7)", () =>
        {
            FifthEd.SetBaseScores(player, new[] { 15, 14, 13, 14, 10, 8 });
            // The single-class baseline is read under the house rule, then each value must come
            // out the same under PHB, along with the Champion subclass.
            FefPhbMulticlass.Mode.Value = "HouseRule";
            Fresh(player, "Fighter", 6);
            Subclass.Set(player, "Champion");
            int attacks6 = FefClassFeatures.ExtraAttacks(player);
            int surge6 = FifthEd.ResourceMax(player, "ActionSurge");
            int picks6 = PlayerLevel.FeatPicksAvailable(player);
            int crit6 = FefClassFeatures.CritRange(player);
            FefPhbMulticlass.Mode.Value = "PHB";
            Log($"  single-class Fighter 6 (Champion): extra attacks {attacks6}, " +
                $"action surge {surge6}, feat picks {picks6}, crit {crit6}");
            E(attacks6 == 1 && surge6 == 1 && crit6 == 19,
                "a fighter 6's features under the house rule");
            E(FefClassFeatures.ExtraAttacks(player) == attacks6 &&
              FifthEd.ResourceMax(player, "ActionSurge") == surge6 &&
              PlayerLevel.FeatPicksAvailable(player) == picks6 &&
              FefClassFeatures.CritRange(player) == crit6 &&
              Subclass.Get(player) == "Champion", "a single class changed with PHB multiclassing");

            // A two-class character: fighter 3 / rogue 2, character level 5.
            Fresh(player, "Fighter", 3);
            for (int lv = 4; lv <= 5; lv++)
            {
                PlayerLevel.SetLevel(player, lv);
                E(FefClassLedger.Take(player, "Rogue", out string why),
                    $"rogue at {lv}: {why}");
            }
            var keys = FefClassFeatures.Features(player).Select(f => f.Id).ToList();
            Log($"  {L(player)}: sneak {FefClassFeatures.SneakDice(player)}d6, " +
                $"extra attacks {FefClassFeatures.ExtraAttacks(player)}, " +
                $"action surge {FifthEd.ResourceMax(player, "ActionSurge")}, " +
                $"G: {string.Join(",", keys)}, hit dice {FifthEd.HitDiceText(player)}");
            // Class levels come from the ledger under PHB: 3 and 2 from the picks, 0 for a class
            // never taken.
            E(FefPhbGates.Lvl(player, "Fighter") == 3 &&
              FefPhbGates.Lvl(player, "Rogue") == 2 &&
              FefPhbGates.Lvl(player, "Wizard") == 0, "class levels");
            E(FefClassFeatures.SneakDice(player) == 1,
                $"a rogue 2's Sneak Attack: {FefClassFeatures.SneakDice(player)}d6");
            // Extra Attack follows fighter level 3, not character level 5, so it must be absent.
            E(FefClassFeatures.ExtraAttacks(player) == 0,
                "Extra Attack at fighter 3 (character level 5)");
            E(FifthEd.ResourceMax(player, "ActionSurge") == 1 &&
              FifthEd.ResourceMax(player, "Indomitable") == 0,
                "the fighter's resources by fighter level");
            E(keys.Contains("ActionSurge") && keys.Contains("Dash"),
                "the feature key misses Action Surge or the rogue's Cunning Action");
            // Hit dice per class; no class has reached 4, so no ASI under PHB.
            E(FifthEd.HitDiceText(player) == "3d10 + 2d8" &&
              FifthEd.HitDieAt(player, 0) == 10 && FifthEd.HitDieAt(player, 4) == 8,
                $"hit dice {FifthEd.HitDiceText(player)}");
            int picks5 = PlayerLevel.FeatPicksAvailable(player);
            FefPhbMulticlass.Mode.Value = "HouseRule";
            int hpicks5 = PlayerLevel.FeatPicksAvailable(player);
            FefPhbMulticlass.Mode.Value = "PHB";
            // Under the house rule a level 5 character has one more pick than under PHB, where
            // neither class has reached 4.
            E(hpicks5 - picks5 == 1,
                $"no class at 4 should mean no ASI: {picks5} picks (house rule {hpicks5})");

            // Every class's own subclass runs: Fighter 3 / Wizard 2, two picks.
            Fresh(player, "Fighter", 3);
            Subclass.Set(player, "Champion");
            PlayerLevel.SetLevel(player, 4);
            E(FefClassLedger.Take(player, "Wizard", out string w1), $"wizard 1: {w1}");
            // The wizard's subclass is stored at wizard 1, but must not be active until wizard 2.
            FefSubclassSlots.SetFor(player, "Wizard", "Evocation");
            E(!Subclass.Is(player, "Evocation"), "Evocation active at wizard 1");
            PlayerLevel.SetLevel(player, 5);
            E(FefClassLedger.Take(player, "Wizard", out string w2), $"wizard 2: {w2}");
            var subs = Subclass.All(player);
            var lines = FefPhbGates.SheetLines(player).ToList();
            Log($"  {L(player)}: subclasses {string.Join(",", subs)}; crit " +
                $"{FefClassFeatures.CritRange(player)}; sheet: {string.Join(" | ", lines.Take(6))}");
            // Both subclasses must be active, listed main class first.
            E(Subclass.Is(player, "Evocation") && Subclass.Is(player, "Champion") &&
              Enumerable.SequenceEqual(subs, new[] { "Champion", "Evocation" }),
                $"both subclasses: {string.Join(",", subs)}");
            E(lines.Any(x => x.StartsWith("Sculpt Spells")),
                "the wizard's Sculpt Spells (Evocation 2) isn't on the sheet");
            E(FefClassFeatures.CritRange(player) == 19, "the Champion's crit at fighter 3");
            E(Subclass.OfClass(player, "Wizard") == "Evocation" &&
              Subclass.ClassLevel(player, "Evocation") == 2, "the wizard's subclass and level");
            // The house rule is unaffected by the split.
            FefPhbMulticlass.Mode.Value = "HouseRule";
            E(FefPhbGates.Lvl(player, "Fighter") == 5 &&
              FefPhbGates.Lvl(player, "Wizard") == 0 && !Subclass.Is(player, "Evocation"),
                "the house rule changed");
            FefPhbMulticlass.Mode.Value = "PHB";
            // The setting's default is checked as well, apart from its current value.
            E(FefPhbMulticlass.Mode.DefaultValue as string == "PHB",
                $"the Multiclass default is {FefPhbMulticlass.Mode.DefaultValue}");
        }, 0.1f);

        // Always yielded, whatever the filter, so a filtered run also puts the player back.
        yield return Step("v261 clean up", () =>
        {
            CD.Set(player, "fef_freereset", freeReset0);
            CD.Set(player, "fef_subpick_note", subNote0);
            // Every subclass slot key is removed before the snapshot is written back, so slots
            // made during the run do not stay; ToList copies the keys first because the dictionary
            // cannot be changed while it is being enumerated.
            foreach (string k in player.m_customData.Keys
                .Where(k => k.StartsWith("fef_subclass:")).ToList())
                player.m_customData.Remove(k);
            foreach (var kv in slots0) player.m_customData[kv.Key] = kv.Value;
            FefPhbMulticlass.Mode.Value = mode0;
            PlayerClass.Set(player, cls0);
            Subclass.Set(player, sub0);
            CD.Set(player, "fef_multiclass", mc0);
            // The mirrored copies get an empty string where the recorded value was null.
            CD.Mirror(player, "fef_multiclass", mc0 ?? "");
            CD.Set(player, "fef_mc_second", sec0);
            CD.Set(player, "fef_mc_assigned", asg0);
            CD.Set(player, "fef_class_levels", led0);
            CD.Mirror(player, "fef_class_levels", led0 ?? "");
            // Passes the cloned scores back only when the character had a custom base before the
            // run, and null otherwise.
            FifthEd.SetBaseScores(player, custom0 ? scores0 : null);
            PlayerLevel.Cap.Value = cap0;
            PlayerLevel.SetBonus(player, bonus0);
            if (pend0 != null) player.m_customData["fef_lvlup_from"] = pend0;
            else player.m_customData.Remove("fef_lvlup_from");
            FifthEd.LongRest(player);
        }, 0.2f);
    }

    /// <summary>
    /// Turns a null result from the admin command into an empty string, so the callers' Contains
    /// checks always have text to search.
    /// </summary>
    static string FefAdminRun(string cmd) => FefAdmin.RunForTest(cmd) ?? "";
}
