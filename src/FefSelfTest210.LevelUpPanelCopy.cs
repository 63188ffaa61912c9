using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Repair test 19 — the Level up panel is opened by something.
    ///
    /// The level-up no longer opens a window by itself: it stays waiting
    /// on the character, with a glow on the Character chip, and a
    /// "Level up" button on the Character tab opens the step panel.
    ///
    /// Checked:
    /// - a level gained no longer opens anything: still pending afterwards
    /// - with something pending, the Character tab shows the button and
    ///   the Feats tab does not
    /// - pressing it opens the panel and clears the waiting
    /// - taking the ASI there raises the scores
    /// - with nothing pending there is no button and no glow
    ///
    ///   Wear:  showfx v210
    /// </summary>
    public static class FefSelfTest210
    {
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var x in Steps(player, Step, Log)) yield return x;
        }

        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            var cd = player.m_customData;
            // The level-up, ASI and journal keys are snapshotted; null means absent and is removed
            // on cleanup.
            var saved = new[] { "fef_lvlup_from", "fef_asi", "fef_journal" }
                .ToDictionary(k => k, k => cd.TryGetValue(k, out var s) ? s : null);
            int bonus0 = PlayerLevel.Bonus(player), feats0 = PlayerLevel.BonusFeats(player);
            int str0 = 0, con0 = 0;

            yield return Step.Invoke("v210 a level gained opens nothing", () =>
            {
                FefLevelUp.CloseIfOpen();
                // Removing the mark first means any pending value afterwards comes from this
                // step's level gain.
                cd.Remove("fef_lvlup_from");   // start from a save with nothing waiting
                // To 3 first, then 3 -> 4.
                PlayerLevel.SetLevel(player, 3);
                // Going through 3 first makes the gain exactly 3 to 4, which is what the pending
                // mark must read.
                PlayerLevel.SetLevel(player, 4);
                // At 4 there is a pick, unless one is taken.
                if (!FifthEd.CanTakeAsi(player)) PlayerLevel.SetBonusFeats(player, feats0 + 1);
                // Notify is called by hand so the pending mark is set for the 3 to 4 gain.
                FefLevelUp.Notify(player, 3, 4);
                FefRibbon.RefreshBadge();
                Log("  pending from " + FefLevelUp.PendingFrom(player)
                    + ", badge " + FefRibbon.CharacterBadge + ", ASI pick " + FifthEd.CanTakeAsi(player));
                E(!FefLevelUp.IsOpen, "a window opened");
                E(FefLevelUp.PendingFrom(player) == 3, "the level-up isn't waiting");
                E(FefLevelUp.Pending(player) && FefRibbon.CharacterBadge, "no glow on the Character chip");
            }, 0.2f);

            yield return Step.Invoke("v210 the Character tab shows the Level up button", () =>
            {
                FairyCharacterSheetPanel.OpenTab(0);
            }, 0.5f);

            yield return Step.Invoke("v210 button up on Character, not on Feats", () =>
            {
                E(FairyCharacterSheetPanel.IsOpen, "the sheet didn't open");
                E(FairyCharacterSheetPanel.LevelUpButtonShown, "no Level up button on the Character tab");
                // The button must hide on tab 1 and return on tab 0, where it is pressed.
                FairyCharacterSheetPanel.OpenTab(1);
                E(!FairyCharacterSheetPanel.LevelUpButtonShown, "the Level up button shows on the Feats tab");
                FairyCharacterSheetPanel.OpenTab(0);
                FairyCharacterSheetPanel.PressLevelUp();
            }, 0.5f);

            yield return Step.Invoke("v210 the button opens the panel", () =>
            {
                E(FefLevelUp.IsOpen, "the panel didn't open");
                // A negative pending level means nothing waits.
                E(FefLevelUp.PendingFrom(player) < 0, "the waiting mark wasn't cleared");
                var steps = FefLevelUp.Steps(player);
                Log("  steps: " + string.Join(", ", steps.Select(s => s.Key + " -> tab " + s.Value)));
                // An open ASI pick has its feat step, proven by actually taking it.
                E(FifthEd.CanTakeAsi(player), "no ASI pick open");
                // A feat step is the one pointing at tab 1.
                E(steps.Any(s => s.Value == 1), "no feat step with a pick open");
                str0 = FifthEd.Score(player, Abil.STR);
                con0 = FifthEd.Score(player, Abil.CON);
                FefLevelUp.TestAsi(Abil.STR, Abil.CON);
            }, 0.5f);

            yield return Step.Invoke("v210 the panel's ASI raised the scores", () =>
            {
                Log("  STR " + str0 + " -> " + FifthEd.Score(player, Abil.STR)
                    + ", CON " + con0 + " -> " + FifthEd.Score(player, Abil.CON));
                // Capped at 20: the score the test read can sit at 20 already.
                E(FifthEd.Score(player, Abil.STR) == Mathf.Min(20, str0 + 1)
                    && FifthEd.Score(player, Abil.CON) == Mathf.Min(20, con0 + 1), "the scores didn't go up");
                E(!FefLevelUp.IsOpen, "the panel stayed open");
            }, 0.2f);

            yield return Step.Invoke("v210 nothing waiting: no button, no glow", () =>
            {
                FairyCharacterSheetPanel.OpenTab(0);
                FefRibbon.RefreshBadge();
                bool pending = FefLevelUp.Pending(player);
                Log("  pending " + pending + " (ASI " + FifthEd.CanTakeAsi(player)
                    + ", spells to learn " + FefSpellPrep.OpenPicks(player) + ")");
                // Other picks such as spells to learn can keep it pending, so the button is only
                // barred when nothing waits.
                E(pending || !FairyCharacterSheetPanel.LevelUpButtonShown, "the button shows with nothing waiting");
                E(pending == FefRibbon.CharacterBadge, "the glow doesn't match");
                // Only with no ASI and no spell picks left must nothing wait.
                if (!FifthEd.CanTakeAsi(player) && FefSpellPrep.OpenPicks(player) == 0)
                    E(!pending, "something still waits");
            }, 0.2f);

            yield return Step.Invoke("v210 cleanup", () =>
            {
                FefLevelUp.CloseIfOpen();
                FairyCharacterSheetPanel.Close();
                // Hiding the inventory may throw while the game UI is torn down; the cleanup goes
                // on regardless.
                try { InventoryGui.instance?.Hide(); } catch { }
                foreach (var kv in saved)
                    if (kv.Value == null) cd.Remove(kv.Key); else cd[kv.Key] = kv.Value;
                PlayerLevel.SetBonus(player, bonus0);
                PlayerLevel.SetBonusFeats(player, feats0);
                FefRibbon.RefreshBadge();
            }, 0.5f);
        }
    }
}
