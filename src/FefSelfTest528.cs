/*
 * Runs self-test steps that switch the player's class and level to check the Spells page and the
 * character sheet. For a level 3 Fighter it checks the empty-state text and counter and whether
 * the Spell save DC and Spell attack tiles show. It checks the same tiles for a level 8 Wizard,
 * then a fixed-geometry check on the games window centre line. Only class and level are saved
 * beforehand and put back in the last step; race is never set here, only logged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Extensions;
using UnityEngine;

namespace FairyRace
{
    // UI step 11: a character without a spell source gets a plain
    // "does not cast" Spells page and no spell cards on the sheet; a
    // caster keeps them. The games window centre line clears the
    // temperament label.
    public static class FefSelfTest528
    {
        /// <summary>
        /// Throws with the given message when a check is false; the step bodies report failures
        /// only through it.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        [FefScopeAttribute("uistep11", "v528",
            new string[] { },
            Doc = "UI step 11: a Fighter's Spells page is a plain 'does not " +
                  "cast' sentence without level 99, a Fighter's sheet has no " +
                  "Spell save DC / Spell attack cards (a Wizard's has), the " +
                  "games window centre line clears the temperament label.")]
        public static IEnumerator Run(Player player,
            FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Only class and level are saved, since only they are changed by the steps below.
            string cls0 = PlayerClass.Get(player);
            int lvl0 = PlayerLevel.Level(player);

            yield return Step("uistep11: a level 3 Fighter, the Spells page text", () =>
            {
                try { FefRibbon.CloseExcept(null); } catch { }
                PlayerClass.Set(player, "Fighter");
                PlayerLevel.SetLevel(player, 3);
                // The reachable source also depends on the race, which this test leaves as it is,
                // so the Fighter-only checks below run only when that race gives no source.
                bool hasSource = SpellAccess.HasReachableSpellSource(player);
                string empty = FefSpellPickTab.EmptyText(player);
                Log("  race " + Race.Get(player) + ", reachable spell source " +
                    hasSource + ", empty text: " + empty);
                // The 99 check applies whether or not a spell source is reachable.
                E(!empty.Contains("99"), "the empty text names level 99: " + empty);
                if (!hasSource)
                {
                    // With nothing ready (0) the counter must be the empty string; the second call
                    // only puts its text into the message.
                    E(FefSpellPickTab.CounterText(player, 0, out _) == "",
                        "the counter line says something for a Fighter with nothing ready: " +
                        FefSpellPickTab.CounterText(player, 0, out _));
                    E(empty.Contains(FefLoc.L("Fighter")),
                        "the empty text does not name the class: " + empty);
                    E(!empty.Contains("unlocks at level"),
                        "a Fighter is told a spell unlocks later: " + empty);
                    // Exact match against the localized template filled with the localized class
                    // name, so nothing may be appended to the sentence.
                    E(empty == string.Format(FefLoc.L("The {0} class does not cast spells."), FefLoc.L("Fighter")),
                        "not the plain sentence: " + empty);
                }
                // a placeholder unlock level (above 20) never shows in the text
                foreach (FairyAbility ability in Enum.GetValues(typeof(FairyAbility)))
                {
                    // int.MaxValue is skipped, and any other unlock level above 20 must not appear
                    // after a space; an unlock of 99 fails the step if the text contains " 99".
                    int unlock = SpellAccess.UnlockLevel(player, ability, false);
                    if (unlock != int.MaxValue && unlock > 20)
                    {
                        E(!empty.Contains(" " + unlock),
                            "the empty text uses the placeholder level " + unlock +
                            " of " + ability);
                    }
                }
                // The sheet is rebuilt before navigating so it reflects the Fighter at level 3.
                FairyCharacterSheetPanel.SelfTestSheetRebuild();
                FefRibbon.Go("character");
            }, 1.5f);

            yield return Step("uistep11: the Fighter's sheet has no spell cards unless a spell source is reachable", () =>
            {
                // SelfTestSheet returns false when the sheet page is not up; each entry in shown
                // holds a tile's title at index 0.
                E(FairyCharacterSheetPanel.SelfTestSheet(out List<string[]> _d,
                    out List<string[]> shown, out int _, out float _, out bool _, out int _),
                    "the sheet page is not up");
                bool hasSpellCard = shown.Any(x => x[0] == FefLoc.L("Spell save DC")) ||
                                    shown.Any(x => x[0] == FefLoc.L("Spell attack"));
                // A Fighter whose race gives a reachable source is expected to show the cards, so
                // the check compares against this rather than assuming false.
                bool expected = FifthEd.IsCaster(player) ||
                    SpellAccess.HasReachableSpellSource(player);
                Log("  tiles " + string.Join(" ", shown.Select(x => x[0]).ToArray()) +
                    "; spell cards " + hasSpellCard + ", expected " + expected);
                E(hasSpellCard == expected,
                    "the spell cards are " + (hasSpellCard ? "shown" : "missing") +
                    " for a Fighter whose spell source is " +
                    (expected ? "reachable" : "none"));
            }, 0.1f);

            yield return Step("uistep11: a level 8 Wizard, the sheet", () =>
            {
                PlayerClass.Set(player, "Wizard");
                PlayerLevel.SetLevel(player, 8);
                FairyCharacterSheetPanel.SelfTestSheetRebuild();
                FefRibbon.Go("character");
            }, 1.5f);

            yield return Step("uistep11: the Wizard's sheet keeps Spell save DC and Spell attack", () =>
            {
                E(FairyCharacterSheetPanel.SelfTestSheet(out List<string[]> _d,
                    out List<string[]> shown, out int _, out float _, out bool _, out int _),
                    "the sheet page is not up");
                E(shown.Any(x => x[0] == FefLoc.L("Spell save DC")),
                    "no Spell save DC card for a Wizard");
                E(shown.Any(x => x[0] == FefLoc.L("Spell attack")),
                    "no Spell attack card for a Wizard");
                E(SpellAccess.HasReachableSpellSource(player),
                    "a Wizard has no reachable spell source");
                // The Wizard's empty-state text is held to the same no-99 rule as the Fighter's.
                E(!FefSpellPickTab.EmptyText(player).Contains("99"),
                    "the Wizard's empty text names 99");
            }, 0.1f);

            // the centre line must end above the bottom seat's temperament label
            yield return Step("uistep11: games window: the centre line clears the bottom seat's temperament label", () =>
            {
                // Both numbers are fixed here rather than read from the window; with a 420 felt, a
                // computed label top of 90 passes but 75 fails against a line ending at 80.
                float felt = 420f;   // the panel's felt square side (canvas units)
                float lineEnd = 80f;
                float labelTop = FefGameTells.TemperTopBelowCentre(felt);
                Log("  centre line ends " + lineEnd + " below the felt centre, the " +
                    "temperament label starts " + labelTop);
                E(lineEnd <= labelTop,
                    "the centre line (ends " + lineEnd + ") touches the temperament " +
                    "label (starts " + labelTop + ")");
            }, 0.1f);

            yield return Step("uistep11: cleanup (the character's class and level are put back)", () =>
            {
                // Closes any ribbon panel, swallowing errors, before class and level are put back.
                try { FefRibbon.CloseExcept(null); } catch { }
                PlayerClass.Set(player, cls0);
                PlayerLevel.SetLevel(player, lvl0);
            }, 0.1f);
        }
    }
}
