/*
 * Drives Valheim's in-game Settings window the way a player would, then checks that the Controls
 * tab holds exactly one link row to the mod's Hotkeys page and that clicking it switches to the
 * mod's own settings window. Run hands out the Step results from Steps one at a time. Each Step
 * pairs a named action with a number. The steps depend on their order: the build counter is read
 * before Settings opens, and the Controls tab found in the second step is reused by the third. The
 * last step closes the mod window, Valheim's Settings and the menu.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;

namespace FairyRace
{
    // The keybind page is reached from the in-game Settings window now (its Controls tab). These checks act as a
    // player: the Controls tab gets one row that opens the mod's Hotkeys page, and none of the editor's injected
    // rows are left behind.
    public static class FefSelfTest225
    {
        /// <summary>
        /// A false check throws with the given message, so the step stops at its first failed
        /// condition.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Passes the lazy sequence from Steps through as an IEnumerator. A step's action only
            // runs when the caller advances to it.
            foreach (object step in Steps(player, Step, Log)) yield return step;
        }

        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Read when enumeration first starts, before Settings opens. If it reads 3, the second
            // step expects exactly 4, meaning one build caused by opening Settings.
            int built0 = FairyKeybindRows.Built;
            // Set by the second step and reused by the third. It stays null if the second step
            // never runs.
            KeyboardMouseSettings kms = null;

            yield return Step("v225 Valheim's Settings open", () =>
            {
                // Closes the mod window first, so the later check that it opened comes from the
                // link click.
                FefSettingsWindow.Close();
                E(Menu.instance != null, "no game menu");
                Menu.instance.Show();
                Game.Unpause();
                Menu.instance.OnSettings();
            }, 1.0f);

            yield return Step("v225 one link row under the Controls keys", () =>
            {
                E(Settings.instance != null, "Valheim's Settings didn't open");
                // Passing true also finds inactive children, so the Controls tab is found even
                // when it isn't the shown tab.
                kms = Settings.instance.GetComponentsInChildren<KeyboardMouseSettings>(true).FirstOrDefault();
                E(kms != null, "no Controls tab");
                E(FairyKeybindRows.Built == built0 + 1, "the link was built " + (FairyKeybindRows.Built - built0) + " times");
                List<Transform> links = kms.GetComponentsInChildren<Transform>(true)
                    .Where(t => t.name == "FairyKeybindLink").ToList();
                // Counts rows under both older naming patterns. Any leftover fails the check.
                int old = kms.GetComponentsInChildren<Transform>(true)
                    .Count(t => t.name.StartsWith("FairyKeybind_") || t.name == "FairyKeybindGrid");
                Log("  link rows " + links.Count + ", old mod rows " + old + ", vanilla keys " + kms.m_keys.Count);
                E(links.Count == 1, links.Count + " link rows");
                E(old == 0, old + " of the old injected rows");
                var button = links[0].GetComponentInChildren<Button>(true);
                E(button != null && button.interactable, "the link's button isn't live in game");
            }, 0.2f);

            yield return Step("v225 the link opens Settings > Hotkeys", () =>
            {
                var button = kms.GetComponentsInChildren<Transform>(true)
                    .First(t => t.name == "FairyKeybindLink").GetComponentInChildren<Button>(true);
                // Starting on a different page means that landing on Hotkeys can only come from
                // the click.
                FefSettingsWindow.Current = FefSettingsCatalog.Page.Interface;   // a different tab, so the link does something
                button.onClick.Invoke();
            }, 0.5f);

            yield return Step("v225 Valheim's Settings closed, the mod's on Hotkeys", () =>
            {
                Log("  Valheim settings open: " + (Settings.instance != null) + "; mod window "
                    + FefSettingsWindow.Visible + " on " + FefSettingsWindow.Current);
                // A null instance means Valheim's own Settings window was closed.
                E(Settings.instance == null, "Valheim's Settings stayed open");
                E(FefSettingsWindow.Visible, "the mod's Settings window didn't open");
                E(FefSettingsWindow.Current == FefSettingsCatalog.Page.Hotkeys,
                    "it opened on " + FefSettingsWindow.Current);
            }, 0.1f);

            yield return Step("v225 cleanup", () =>
            {
                FefSettingsWindow.Close();
                // Each close is guarded, so cleanup still works whichever earlier step failed.
                if (Settings.instance != null) Settings.instance.OnBack();
                if (Menu.instance != null && Menu.IsVisible()) Menu.instance.Hide();
            }, 0.5f);
        }
    }
}
