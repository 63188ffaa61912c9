/*
 * Checks the level-up flow through a series of timed steps. A gained level only records a pending
 * mark and lights the Character badge, without opening a window. The Character tab shows a Level
 * up button that the Feats tab hides, and pressing it opens FefLevelUp and clears the mark. An ASI
 * through the panel raises STR and CON by one each, capped at 20, and closes it. It then checks
 * that button and badge agree when nothing waits, and reads FefLevelUp.Summary for a Druid going
 * from level 1 to 2 at two Wisdom scores. str0 and con0 carry values between steps, so order
 * matters, and the last step restores the saved custom data, bonus and bonus feats.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// v210 self-test: the Level up panel. A level gained only marks the Character tab; its Level up
    /// button opens the panel, and the panel's ASI raises the scores and closes it.
    public static class FefSelfTest210
    {
        /// <summary>
        /// Throws with the message when ok is false, ending the current step's action at that
        /// check.
        /// </summary>
        static void E(bool ok, string what)
        { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Forwards each value yielded by Steps unchanged through a non-generic IEnumerator.
        /// </summary>
        public static System.Collections.IEnumerator Run(Player player, FefSelfTest120.StepFn Step,
            Action<string> Log)
        {
            foreach (var w in Steps(player, Step, Log)) yield return w;
        }

        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // The three keys the test writes are saved with null for an absent key, so cleanup
            // removes keys that did not exist rather than leaving values behind.
            var cd = player.m_customData;
            string[] keys = { "fef_lvlup_from", "fef_asi", "fef_journal" };
            var saved = new Dictionary<string, string>();
            foreach (var k in keys)
                saved[k] = cd.TryGetValue(k, out var stored) ? stored : null;
            int bonus0 = PlayerLevel.Bonus(player);
            int feats0 = PlayerLevel.BonusFeats(player);
            int str0 = 0, con0 = 0;

            yield return Step.Invoke("v210 a level gained opens nothing", () =>
            {
                // Any open panel and any old pending mark are cleared first, so the checks see
                // only this level-up.
                FefLevelUp.CloseIfOpen();
                cd.Remove("fef_lvlup_from");
                // Level 3 then 4, so the stored level agrees with the 3 to 4 change passed to
                // Notify.
                PlayerLevel.SetLevel(player, 3);
                PlayerLevel.SetLevel(player, 4);
                // With no ASI open, bonus feats become the saved count plus one, plus any picks
                // already spent beyond those available; e.g. 5 spent with 3 available gives feats0
                // + 3.
                if (!FifthEd.CanTakeAsi(player)) // a test-player's level can be ahead of its picks
                    PlayerLevel.SetBonusFeats(player, feats0 + 1 +
                        Mathf.Max(0, (player.GetComponent<FairyFeatState>()?.PicksSpent ?? 0) -
                            PlayerLevel.FeatPicksAvailable(player)));
                FefLevelUp.Notify(player, 3, 4);
                // The badge is refreshed before CharacterBadge is read, or the check could see a
                // stale value.
                FefRibbon.RefreshBadge();
                Log("  pending from " + FefLevelUp.PendingFrom(player) + ", badge " +
                    FefRibbon.CharacterBadge + ", ASI pick " + FifthEd.CanTakeAsi(player));
                E(!FefLevelUp.IsOpen, "a window opened");
                // PendingFrom reports the starting level of the waiting level-up, here 3.
                E(FefLevelUp.PendingFrom(player) == 3, "the level-up isn't waiting");
                E(FefLevelUp.Pending(player) && FefRibbon.CharacterBadge, "no glow on the Character chip");
            }, 0.2f);

            // The Character tab shows the button; the Feats tab doesn't
            yield return Step.Invoke("v210 the Character tab shows the Level up button", () =>
            {
                // Tab 0 is used as the Character tab and 1 as the Feats tab, matching the checks
                // in the next step.
                FairyCharacterSheetPanel.OpenTab(0);
            }, 0.5f);
            yield return Step.Invoke("v210 button up on Character, not on Feats", () =>
            {
                E(FairyCharacterSheetPanel.IsOpen, "the sheet didn't open");
                E(FairyCharacterSheetPanel.LevelUpButtonShown, "no Level up button on the Character tab");
                FairyCharacterSheetPanel.OpenTab(1);
                E(!FairyCharacterSheetPanel.LevelUpButtonShown, "the Level up button shows on the Feats tab");
                FairyCharacterSheetPanel.OpenTab(0);
                // Back on tab 0 before pressing, since the button is only shown there.
                FairyCharacterSheetPanel.PressLevelUp();
            }, 0.5f);

            yield return Step.Invoke("v210 the button opens the panel", () =>
            {
                E(FefLevelUp.IsOpen, "the panel didn't open");
                // A negative PendingFrom means nothing is waiting.
                E(FefLevelUp.PendingFrom(player) < 0, "the waiting mark wasn't cleared");
                // Each entry pairs a step name with a tab index; the check below needs at least
                // one pointing at tab 1.
                var steps = FefLevelUp.Steps(player);
                Log("  steps: " + string.Join(", ", steps.Select(s => s.Key + " -> tab " + s.Value)));
                E(FifthEd.CanTakeAsi(player), "no ASI pick open");
                E(steps.Any(s => s.Value == 1), "no feat step with a pick open");
                // Spend the ASI the way the panel's button does
                str0 = FifthEd.Score(player, Abil.STR);
                con0 = FifthEd.Score(player, Abil.CON);
                FefLevelUp.TestAsi(Abil.STR, Abil.CON);
            }, 0.5f);

            yield return Step.Invoke("v210 the panel's ASI raised the scores", () =>
            {
                Log("  STR " + str0 + " -> " + FifthEd.Score(player, Abil.STR) + ", CON " +
                    con0 + " -> " + FifthEd.Score(player, Abil.CON));
                // Each score must be exactly one higher, capped at 20: 15 must become 16, and 20
                // must stay 20.
                E(FifthEd.Score(player, Abil.STR) == Mathf.Min(20, str0 + 1) &&
                  FifthEd.Score(player, Abil.CON) == Mathf.Min(20, con0 + 1), "the scores didn't go up");
                E(!FefLevelUp.IsOpen, "the panel stayed open");
            }, 0.2f);

            // Nothing waiting: the button and the mark are gone
            yield return Step.Invoke("v210 nothing waiting: no button, no glow", () =>
            {
                FairyCharacterSheetPanel.OpenTab(0);
                FefRibbon.RefreshBadge();
                bool pending = FefLevelUp.Pending(player);
                Log("  pending " + pending + " (ASI " + FifthEd.CanTakeAsi(player) +
                    ", spells to learn " + FefSpellPrep.OpenPicks(player) + ")");
                // The button may show only when something is pending, and the badge must equal
                // pending exactly.
                E(pending || !FairyCharacterSheetPanel.LevelUpButtonShown, "the button shows with nothing waiting");
                E(pending == FefRibbon.CharacterBadge, "the glow doesn't match");
                // Pending must be false only when neither an ASI nor spell picks are open; any
                // other open item may keep it true.
                if (!FifthEd.CanTakeAsi(player) && FefSpellPrep.OpenPicks(player) == 0)
                    E(!pending, "something still waits");
            }, 0.2f);

            // Druid 1 -> 2 says what happened to spells, read straight from FefLevelUp.Summary at
            // WIS 14 and WIS 8; the class setup goes back afterwards.
            yield return Step.Invoke("v210 caster clarity: Druid 1 -> 2 says what happened to spells " +
                "(WIS 14, WIS 8)", () =>
            {
                // Saved inside the step so the finally block restores them even when a check
                // throws.
                string cls0 = PlayerClass.Get(player), sub0 = Subclass.Get(player),
                    mc0 = FairyMulticlass.Get(player), cl0 = CD.Get(player, "fef_class_levels");
                int lvl0 = PlayerLevel.Level(player);
                // Cloned so later edits through SetBaseScores cannot alter the copy restored in
                // finally.
                var scores = (int[])FifthEd.BaseScores(player).Clone();
                try
                {
                    PlayerClass.Set(player, "Druid");
                    Subclass.Set(player, null);
                    FairyMulticlass.Set(player, null);
                    // Clearing the class levels and multiclass leaves a single-class Druid for the
                    // summary.
                    CD.Set(player, "fef_class_levels", null);
                    PlayerLevel.SetLevel(player, 2);
                    foreach (var wisv in new[] { 14, 8 })
                    {
                        var s = (int[])scores.Clone();
                        // Each pass starts from a fresh clone of the saved scores and changes only
                        // index 4 as Wisdom.
                        s[4] = wisv;
                        FifthEd.SetBaseScores(player, s);
                        string t = FefLevelUp.Summary(player, 1, 2);
                        Log("  WIS " + wisv + ": " + t.Replace('\n', '|'));
                        E(t.Contains("No new spell level this time - your next spell level (2nd) " +
                            "comes at level 3."), "WIS " + wisv + ": no 'no new spell level' line");
                        E(t.Contains("Prepared spells: "), "WIS " + wisv + ": no prepared line");
                        // Whether the '+0 prepared' line is expected comes from Mod for Wisdom,
                        // not from the raw score, so the line must appear exactly when that
                        // modifier is zero or less.
                        bool zero = FifthEd.Mod(player, Abil.WIS) <= 0;
                        E(t.Contains("+0 prepared: Wisdom modifier") == zero, "WIS " + wisv +
                            ": '+0 prepared' line " + (zero ? "missing" : "shown"));
                        E(FefLevelUp.Steps(player).Any(k => k.Value == 2),
                            "WIS " + wisv + ": no Spells tab button");   // l2 from 0: a new pick is open
                    }
                }
                finally
                {
                    // Class, subclass, multiclass, class levels, level and scores all go back
                    // whether the loop passed or threw.
                    PlayerClass.Set(player, cls0); Subclass.Set(player, sub0);
                    FairyMulticlass.Set(player, mc0); CD.Set(player, "fef_class_levels", cl0);
                    PlayerLevel.SetLevel(player, lvl0);
                    FifthEd.SetBaseScores(player, scores);
                }
            }, 0.1f);

            yield return Step.Invoke("v210 cleanup", () =>
            {
                FefLevelUp.CloseIfOpen();
                FairyCharacterSheetPanel.Close();
                // Hiding the inventory is wrapped so a failure there cannot stop the rest of the
                // cleanup.
                try { InventoryGui.instance?.Hide(); } catch { }
                // Keys saved as null are removed, others are written back with their old values.
                foreach (var kv in saved)
                    if (kv.Value == null) cd.Remove(kv.Key); else cd[kv.Key] = kv.Value;
                PlayerLevel.SetBonus(player, bonus0);
                PlayerLevel.SetBonusFeats(player, feats0);
                FefRibbon.RefreshBadge();
            }, 0.5f);
        }
    }
}
