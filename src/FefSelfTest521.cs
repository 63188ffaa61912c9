/*
 * Runs a self-test coroutine for the DM Tools ribbon page and the DM window, as a fixed order of
 * timed steps in which a failed check throws. It first flips the admin override to compare the
 * System section's pages for an admin and a non-admin. It then opens the window and takes each
 * group in two steps: one opens the group, and the next reads what the draw pass recorded. Further
 * steps resolve every command in PageCommands through the console matcher, run a few commands
 * directly and check that the House rules and Server rows go through the Settings window. It then
 * traces the two-click gate with made-up times and confirms that the drawn destructive buttons are
 * gated. Finally it closes the window and restores the saved admin override.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using URandom = UnityEngine.Random;

namespace FairyRace
{
    /// <summary>
    /// UI step 8: the DM Tools ribbon page, visible to an admin only, its
    /// groups open and draw, House rules and Server are the Settings
    /// window's own controls, the commands the page calls exist, the two
    /// clicks double gate on every destructive button.
    /// </summary>
    public static class FefSelfTest521
    {
        /// <summary>
        /// Turns a false check into an exception with the message; this is how a step reports a
        /// failure.
        /// </summary>
        static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// A set of commands mirrors the DM window's buttons, checked below
        /// against the executable registry so a renamed command fails here.
        /// </summary>
        static readonly string[] PageCommands = {
            "autodm start", "autodm status", "autodm stop", "autodm wrapup",
            "autodm pace 15", "autodm brain director", "autodm brain ai",
            "autodm style bard", "talk", "awards", "past",
            "realm list", "realm worldmap", "realm here", "realm close",
            "realm wander on", "realm wander off", "realm refurnish",
            "campaign cleanup", "realm remove x", "realm open x party",
            "realm info x", "houserules", "houserules discord", "players",
            "server check", "race list", "class list", "date", "season",
            "despawn", "wild clear", "siege end",
            "companion purge offline", "session end",
            "level remove me 1",
        };

        [FefScope("uistep8", "v521", new string[] { }, Doc = "UI step 8: DM Tools page for an admin "
            + "only, every group opens and draws, House rules and Server "
            + "embed the Settings rows, the page's commands exist, "
            + "destructive buttons ask twice.")]
        public static IEnumerator Run(Player player,
            FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Saved here so the closing step can restore the admin override whatever the steps set
            // it to.
            bool force0 = FefAdmin.ForceNotAdmin;

            yield return Step("uistep8: an admin sees DM Tools and DM talk "
                + "in the System section, a non-admin sees neither and no "
                + "gap", () =>
            {
                // Clears the override so the test player's own admin state decides, and the step
                // requires that player to be an admin.
                FefAdmin.ForceNotAdmin = false;
                FefRibbon.Page dm = FefRibbon.FindPage("dm");
                // The page must exist, be marked admin-only and carry the visible name DM Tools.
                E(dm != null && dm.AdminOnly && dm.Name == "DM Tools",
                    "no admin-only DM Tools page: " + (dm != null ? dm.Name : "null"));
                FefRibbon.Group sys = FefRibbon.Groups.Find((g) =>
                    g.Id == "system");
                E(sys != null, "no System section");
                bool admin = FefRibbon.IsDm();
                Log("  admin " + admin);
                E(admin, "the test player is not an admin");
                List<string> adminShown = FefRibbon.ShownPages(sys)
                    .Select((p) => p.Id).ToList();
                E(adminShown.Contains("dm") && adminShown.Contains("talk"),
                    "admin: DM pages missing: " + string.Join(",", adminShown));
                // The override is switched in the same step, so the admin and non-admin lists come
                // from the same section.
                FefAdmin.ForceNotAdmin = true;
                List<string> shown = FefRibbon.ShownPages(sys)
                    .Select((p) => p.Id).ToList();
                Log("  admin: " + string.Join(",", adminShown)
                    + "  non-admin: " + string.Join(",", shown));
                E(!shown.Contains("dm") && !shown.Contains("talk"),
                    "non-admin sees a DM page: " + string.Join(",", shown));
                // Every non-admin page in the section must be shown, so hiding the DM pages leaves
                // no hole, and at least two must remain.
                E(shown.Count == sys.Pages.Count((p) => !p.AdminOnly)
                    && shown.Count >= 2,
                    "a gap or a missing page for the non-admin: "
                    + string.Join(",", shown));
                // PageShown shows the DM Tools page to an admin only
                E(FefRibbon.PageShown(dm, false) == false
                    && FefRibbon.PageShown(dm, true),
                    "PageShown does not gate the DM Tools page");
                // The override is reset before later steps, which open the DM window as an admin.
                FefAdmin.ForceNotAdmin = false;
            }, 0.2f);

            yield return Step("uistep8: the hotkey window is the DM Tools "
                + "page: it opens, the ribbon names it the active page", () =>
            {
                // the hotkey path is the same Toggle the handler calls
                FefAdmin.ForceNotAdmin = false;
                // Closing first if the window is open means the single Toggle below always ends
                // with the window open.
                if (FefDmWindow.Visible) FefDmWindow.Toggle();
                FefDmWindow.Toggle();
                E(FefDmWindow.Visible, "the DM window did not open");
            }, 1f);

            yield return Step("uistep8: the ribbon's active page is DM Tools, "
                + "in the System section", () =>
            {
                // This relies on the window opened by the previous step having made DM Tools the
                // ribbon's active page.
                FefRibbon.Page p = FefRibbon.ActivePage;
                E(p != null && p.Id == "dm",
                    "the active page is " + (p != null ? p.Id : "none"));
                // p is known to be non-null here, because the check above throws otherwise.
                E(FefRibbon.GroupOf(p).Id == "system",
                    "DM Tools is not in the System section");
            }, 0.2f);

            // every group, opened in order; IMGUI draws only in OnGUI, so
            // the draw is checked by the frame number it recorded
            int groups = FefDmWindow.GroupCount;
            Log("  groups " + groups);
            // Each group gets an open step, then a check step 0.9 s later, after the window has
            // had frames to draw it.
            for (int gi = 0; gi < groups; gi++)
            {
                // The for variable is a single variable for the whole loop, so each step's action
                // captures its own copy of the index.
                int g = gi;
                yield return Step("uistep8: group " + g + " opens", () =>
                {
                    string name = FefDmWindow.GroupName(g);
                    E(FefDmWindow.OpenGroup(name), "OpenGroup refused " + name);
                    E(FefDmWindow.CurrentGroup == g,
                        "landed on " + FefDmWindow.CurrentGroup + " not " + g);
                }, 0.9f);
                yield return Step("uistep8: group " + g + " draws, no error",
                    () =>
                {
                    string name = FefDmWindow.GroupName(g);
                    Log("  " + name + ": drawn group " + FefDmWindow.DrawnGroup
                        + " frame " + FefDmWindow.DrawnFrame + " (now "
                        + Time.frameCount + "), destructive "
                        + FefDmWindow.DrawnControls.Count + ", embedded rows "
                        + FefSettingsWindow.EmbedRowsDrawn);
                    E(FefDmWindow.DrawnGroup == g,
                        name + " did not draw, drew group "
                        + FefDmWindow.DrawnGroup);
                    // The recorded draw must fall within the last 30 frames, so an old draw of the
                    // same group does not count.
                    E(Time.frameCount - FefDmWindow.DrawnFrame < 30,
                        name + " drew too long ago");
                    E(FefDmWindow.LastError == null,
                        name + " threw: " + FefDmWindow.LastError);
                    // Only these two groups embed Settings rows and must report at least one
                    // drawn.
                    if (name == "House rules" || name == "Server and settings")
                    {
                        E(FefSettingsWindow.EmbedRowsDrawn > 0,
                            name + " embeds no Settings rows");
                    }
                }, 0.1f);
            }

            yield return Step("uistep8: every command the page calls exists "
                + "in the console", () =>
            {
                List<string> unknown = new List<string>();
                foreach (string c in PageCommands)
                {
                    // Each command is split into tokens and matched against the console's
                    // commands. A null result means no command accepts it, and the matched
                    // arguments are thrown away.
                    if (FefAdmin.Match(FefAdmin.Tokens(c), out string[] _) == null)
                    {
                        unknown.Add(c);
                    }
                }
                E(unknown.Count == 0,
                    "unknown commands: " + string.Join(" | ", unknown));
            }, 0f);

            yield return Step("uistep8: the safe controls run their command "
                + "(autodm status, realm list, houserules, players)", () =>
            {
                // The list also runs date. After each Run, LastRun must equal the exact string
                // passed in.
                foreach (string c in new[] { "autodm status", "realm list",
                    "houserules", "players", "date" })
                {
                    FefDmWindow.Run(c);
                    E(FefDmWindow.LastRun == c,
                        "LastRun is " + FefDmWindow.LastRun + " after " + c);
                }
            }, 0.3f);

            yield return Step("uistep8: the House rules preset question and "
                + "the Server rows are the Settings window's (same path)", () =>
            {
                // the preset rows go through the same question the
                // Settings window uses, never retype
                FefHouseRules.Preset preset = FefHouseRules.Presets[0];
                FefSettingsWindow.AskPreset(preset);
                E(FefSettingsWindow.AskingPreset == preset,
                    "the preset question did not open");
                FefSettingsWindow.CancelPreset();
                E(FefSettingsWindow.AskingPreset == null,
                    "the preset question did not close");
                // the Server tab's embed page is the Settings window's
                FefSettingsWindow.OpenOn(FefSettingsCatalog.Page.Server);
                E(FefSettingsWindow.Current == FefSettingsCatalog.Page.Server,
                    "OpenOn did not land on the Server page");
                FefSettingsWindow.Close();
            }, 0.5f);

            // the gate itself, without the player
            yield return Step("uistep8: the two-click gate: the first press "
                + "arms, the second within the time runs, a late one "
                + "re-arms", () =>
            {
                // Trace: t at 100 arms, t at 102 runs and disarms, and t at 110 arms again. Then u
                // at 111 arms u, so t at 112 does not run even though it is only 2 later than t's
                // last press.
                FefDmWindow.Disarm();
                E(!FefDmWindow.DangerGate("t", 100f),
                    "the first press ran");
                E(FefDmWindow.ArmedId == "t", "the button is not armed");
                E(FefDmWindow.DangerGate("t", 102f),
                    "the second press did not run");
                E(FefDmWindow.ArmedId == null, "still armed after running");
                E(!FefDmWindow.DangerGate("t", 110f),
                    "a press after the time ran");
                E(!FefDmWindow.DangerGate("u", 111f),
                    "another button ran on a first press");
                E(!FefDmWindow.DangerGate("t", 112f),
                    "a first press of t after u ran");
                FefDmWindow.Disarm();
            }, 0f);

            // the real drawn destructive buttons, first click does nothing
            yield return Step("uistep8: the drawn destructive buttons run "
                + "nothing on the first press", () =>
            {
                // Opening the group here lets the next step read the buttons its draw pass
                // recorded.
                FefDmWindow.OpenGroup("Encounters");
            }, 0.9f);
            yield return Step("uistep8: Encounters destructive buttons are "
                + "gated (first click arms only)", () =>
            {
                // DrawnControls is keyed by button label, and the three named Encounters buttons
                // must all be among its keys.
                var buttons = FefDmWindow.DrawnControls;
                Log("  destructive on Encounters: "
                    + string.Join(", ", buttons.Keys));
                foreach (string want in new[] { "Despawn all DM spawns",
                    "Clear the wild", "End siege" })
                {
                    E(buttons.ContainsKey(want),
                        "not drawn as a destructive button: " + want);
                }
                string ranBefore = FefDmWindow.LastRun;
                // Loops over a copy, so the loop is not affected if a press changes DrawnControls.
                foreach (KeyValuePair<string, string> b in buttons.ToList())
                {
                    E(!FefDmWindow.SelfTestPressDanger(b.Key),
                        "first click ran " + b.Key);
                    // Disarming after each press makes every press a first press, and none of them
                    // may run a command.
                    FefDmWindow.Disarm();
                }
                // LastRun must be unchanged, so none of the first presses reached the console.
                E(FefDmWindow.LastRun == ranBefore,
                    "a destructive command ran: " + FefDmWindow.LastRun);
            }, 0.2f);
            yield return Step("uistep8: Realm Forge and Players destructive "
                + "buttons are gated too", () =>
            {
                FefDmWindow.OpenGroup("Realm Forge");
            }, 0.9f);
            yield return Step("uistep8: Realm Forge: Send everyone back is "
                + "gated", () =>
            {
                E(FefDmWindow.DrawnControls.ContainsKey("Send everyone back"),
                    "Send everyone back is not a gated button");
                E(FefDmWindow.DrawnControls.ContainsKey("Refurnish this place"),
                    "Refurnish is not a gated button");
                // Players is opened at the end of this step and checked in the next one, after its
                // delay.
                FefDmWindow.OpenGroup("Players");
            }, 0.9f);
            yield return Step("uistep8: Players: Level -1 is gated", () =>
            {
                E(FefDmWindow.DrawnControls.ContainsKey("Level -1"),
                    "Level -1 is not a gated button");
            }, 0.1f);
            yield return Step("uistep8: the window closes", () =>
            {
                FefDmWindow.Disarm();
                if (FefDmWindow.Visible) FefDmWindow.Toggle();
                E(!FefDmWindow.Visible, "the DM window did not close");
                // The window is closed and disarmed before the admin override is restored to its
                // saved value.
                FefAdmin.ForceNotAdmin = force0;
            }, 0.3f);
        }
    }
}
