/*
 * Runs the in-game self-test for the shared text box style, the DM window's creature, item and
 * command searches, the companion orders window, the party window's uGUI cards and darkvision
 * based on surrounding light. Run hands the caller each object that Steps yields. Steps yields one
 * Step result per named check, so the checks run in the order written. Locals captured by the step
 * lambdas, such as the companion, its start and the saved settings, carry state from one step body
 * to later ones. Two static fields keep the spawned fire and the saved clock flag between steps. A
 * failed check throws through E, and the closing steps restore what earlier steps changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // v146: the shared text visuals, the DM window's searches, companion orders/work windows,
    // the party window's OnGUI moved to uGUI, and darkvision that is relative to the light
    // around you.
    public static class FefSelfTest146
    {
        /// <summary>
        /// The fire pit spawned for the darkvision checks. It is kept so a later step can measure
        /// next to it and the cleanup step can destroy it. It stays null when no fire_pit prefab
        /// exists, and the measuring step then logs and skips.
        /// </summary>
        private static GameObject s_fire;
        /// <summary>
        /// EnvMan's debug time-of-day flag as it was before the test forced it on; the darkvision
        /// cleanup puts it back.
        /// </summary>
        private static bool s_dbgWas;

        /// <summary>
        /// The only check used: a false condition throws an Exception with the message, so the rest
        /// of that step's body is skipped.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) { throw new Exception(what); }
        }

        /// <summary>
        /// Runs one admin command line and echoes it to the log with its trimmed result. Each
        /// newline in the result is followed by four spaces, so multi-line output sits indented
        /// under the echo. The trimmed text is returned so callers can test it with Contains.
        /// </summary>
        private static string Fef(string line, Action<string> Log)
        {
            string result = FefAdmin.RunForTest(line).Trim();
            Log("  > fef " + line + "\n    " + result.Replace("\n", "\n    "));
            return result;
        }

        /// <summary>
        /// Adapts the lazy step sequence to an IEnumerator, yielding each object unchanged and in
        /// order.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (object a in Steps(player, Step, Log)) { yield return a; }
        }

        /// <summary>
        /// Each yield returns whatever Step makes of a title, a body and a number. Assignments made
        /// inside one body, such as comp or the party counters, are read by later bodies, so steps
        /// can't be reordered or skipped without breaking those reads.
        /// </summary>
        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            yield return Step("v146 start", () =>
            {
                Log("  companion orders/work windows and DM window layout, search, text fields; darkvision by the light around you");
            }, 0.5f);

            // --- the text box visual --------------------------------------------
            yield return Step("v146 ui: the shared text box style exists and is visible", () =>
            {
                // Ensure runs first because the next check expects Input to exist afterwards.
                FefImgui.Ensure();
                E(FefImgui.Input != null, "FefImgui.Input is null after Ensure");
                E(FefImgui.Input.normal.background != null, "the text box has no background (invisible box)");
                Color tc = FefImgui.Input.focused.textColor;
                Log("  focused text colour " + tc + ", font size " + FefImgui.Input.fontSize);
                // The channel sum must exceed 1.5, i.e. an average above 0.5: white (3.0) passes,
                // a grey of 0.4 per channel (1.2) fails.
                E(tc.r + tc.g + tc.b > 1.5f, "focused text is dark - it would vanish on the panel");
                E(FefImgui.Input.wordWrap == false, "the text box wraps");
            }, 0.1f);

            // --- DM window search --------------------------------------------------
            yield return Step("v146 DM window: opens, and its searches find things", () =>
            {
                // Toggle only when hidden, so a window that is already open isn't closed by the
                // test.
                if (!FefDmWindow.Visible) { FefDmWindow.Toggle(); }
                E(FefDmWindow.Visible, "the DM window didn't open");

                int n;
                // n gets the total number of matches, while the returned list is limited by the
                // second argument (50 here).
                List<FefDmWindow.Entry> g = FefDmWindow.SearchCreatures("greyd", 50, out n);
                Log("  creatures 'greyd': " + n + " - " + string.Join(", ", g.Take(6).Select(e => e.Label)));
                E(g.Any(e => e.Id == "Greydwarf"), "'greyd' doesn't find Greydwarf");

                // An upper-case query checks that matching ignores case and that an exact id match
                // is ranked first.
                List<FefDmWindow.Entry> w = FefDmWindow.SearchCreatures("WOLF", 50, out n);
                Log("  creatures 'WOLF': " + n + " - " + string.Join(", ", w.Take(6).Select(e => e.Label)));
                E(w.Any(e => e.Id == "Wolf"), "'WOLF' doesn't find Wolf (case)");
                E(w[0].Id == "Wolf", "the exact match Wolf isn't listed first (first is " + w[0].Id + ")");

                // Two words: 'giant rat' finds GiantRat.
                List<FefDmWindow.Entry> gr = FefDmWindow.SearchCreatures("giant rat", 50, out n);
                Log("  creatures 'giant rat': " + n + " - " + string.Join(", ", gr.Take(4).Select(e => e.Label)));
                E(gr.Any(e => e.Id == "GiantRat"), "'giant rat' (two words) doesn't find the bestiary's GiantRat");

                // Only the count matters here: a query matching nothing must report zero.
                FefDmWindow.SearchCreatures("zzqx no such thing", 50, out n);
                E(n == 0, "nonsense matched " + n + " creatures");

                // With an empty query n must equal the whole creature index while the list is cut
                // to the limit: an index of 300 gives n = 300 and 10 entries.
                List<FefDmWindow.Entry> all = FefDmWindow.SearchCreatures("", 10, out n);
                Log("  creatures in the list: " + n);
                E(n == FefDmWindow.CreatureIndex().Count && all.Count == Mathf.Min(10, n),
                    "an empty search should list everything");

                List<FefDmWindow.Entry> it = FefDmWindow.SearchItems("sword", 60, out n);
                Log("  items 'sword': " + n + " - " + string.Join(", ", it.Take(8).Select(e => e.Label)));
                E(it.Any(e => e.Id == "SwordIron" || e.Id == "SwordBronze"), "'sword' doesn't find SwordIron / SwordBronze");
                // Every listed item must itself pass Matches on its id and name, so the search
                // never lists what Matches rejects.
                E(it.All(e => FefDmWindow.Matches("sword", e.Id, e.Name)), "an item that doesn't match 'sword' was listed");

                List<FefDmWindow.Entry> wo = FefDmWindow.SearchItems("WOOD", 60, out n);
                E(wo.Count > 0 && wo[0].Id == "Wood", "'WOOD' should list Wood first (got " + (wo.Count > 0 ? wo[0].Id : "nothing") + ")");

                // A shorter query must not match fewer items: if 'sword' matches 7, 'swo' must
                // match at least 7.
                int n2;
                FefDmWindow.SearchItems("swo", 60, out n2);
                int nSword;
                FefDmWindow.SearchItems("sword", 60, out nSword);
                E(n2 >= nSword, "'swo' should match at least as many items as 'sword' (" + n2 + " < " + nSword + ")");

                List<FefCmd> c = FefDmWindow.SearchCommands("HEAL");
                Log("  commands 'HEAL': " + string.Join(", ", c.Take(6).Select(x => string.Join(" ", x.Words))));
                E(c.Any(x => x.Words[0] == "heal"), "'HEAL' doesn't find fef heal");
                // An empty command search must return exactly as many commands as FefAdmin.Cmds
                // holds.
                E(FefDmWindow.SearchCommands("").Count == FefAdmin.Cmds.Count, "an empty command search should list every command");

                // Matches takes a query and one or more strings; the two-word 'iron sword' has to
                // pass against the pair SwordIron / Iron sword.
                E(FefDmWindow.Matches("Greyd", "Greydwarf") && !FefDmWindow.Matches("troll", "Greydwarf") && FefDmWindow.Matches("iron sword", "SwordIron", "Iron sword"),
                    "Matches() is wrong");
            }, 0.5f);

            yield return Step("v146 DM window: close", () =>
            {
                // The same guard in reverse: toggle only if the window is still open.
                if (FefDmWindow.Visible) { FefDmWindow.Toggle(); }
                E(!FefDmWindow.Visible, "the DM window didn't close");
            }, 0.3f);

            // --- orders / work window ------------------------------------------------
            FefHireling comp = null;
            // These locals are filled by later step bodies; home is taken again after old
            // companions are dismissed.
            Vector3 home = player.transform.position;
            Vector3 compAt = Vector3.zero;
            Vector3 away = Vector3.zero;
            yield return Step("v146 orders window: a companion", () =>
            {
                // Existing companions are dismissed first (iterating a copy of the list), so the
                // nearest-companion pick in the next step finds the new one.
                foreach (FefHireling h in FefHire.Mine(player).ToList()) { h.Quit("selftest"); }
                home = player.transform.position;
                string r = Fef("companion spawn male Human Barbarian", Log);
                // Spawn success is recognised only by the "joins you" text in the command's reply.
                E(r.Contains("joins you"), "spawn failed: " + r);
            }, 2.0f);

            yield return Step("v146 orders window: open it", () =>
            {
                // Takes the companion closest to the player, which is the one just spawned beside
                // them.
                comp = FefHire.Mine(player).OrderBy(x => Vector3.Distance(x.transform.position, player.transform.position)).FirstOrDefault();
                E(comp != null, "no companion");
                FefHirelingWindow.Open(comp);
                E(FefHirelingWindow.Visible && FefHirelingWindow.Target == comp, "the orders window didn't open");
                // While its window is open the companion is expected to be held in place; the
                // walk-away step tests this.
                E(FefHirelingWindow.Holding(comp), "the companion isn't held while its window is open");
            }, 1.5f);

            yield return Step("v146 orders window: walk 30 m away", () =>
            {
                compAt = comp.transform.position;
                // The player is moved 30 m to their right, set 0.5 m above the ground height
                // there.
                away = home + player.transform.right * 30f;
                away.y = ZoneSystem.instance.GetGroundHeight(away) + 0.5f;
                player.transform.position = away;
                // The rigidbody gets the same position and its velocity is cleared, not just the
                // transform.
                if (player.m_body != null) { player.m_body.position = away; player.m_body.linearVelocity = Vector3.zero; }
            }, 2.0f);

            yield return Step("v146 orders window: still open, the companion didn't follow", () =>
            {
                // Only horizontal movement counts, so a companion settling onto the ground doesn't
                // fail the 1.5 m limit. The gap above 20 m proves the move actually happened.
                float gap = Vector3.Distance(player.transform.position, comp.transform.position);
                Vector3 step = comp.transform.position - compAt;
                step.y = 0f;
                Log("  player-companion " + gap.ToString("0.0") + " m, the companion moved " + step.magnitude.ToString("0.00") + " m");
                E(gap > 20f, "the player didn't get far away (" + gap.ToString("0.0") + " m) - the test didn't run");
                E(FefHirelingWindow.Visible && FefHirelingWindow.Target == comp, "the orders window closed by itself when the player walked away");
                E(step.magnitude < 1.5f, "the companion moved " + step.magnitude.ToString("0.00") + " m while its window was open");
            }, 0.1f);

            yield return Step("v146 orders window: Close closes it, then it follows again", () =>
            {
                // Closing must also release the hold, checked through Holding.
                FefHirelingWindow.Close();
                E(!FefHirelingWindow.Visible && !FefHirelingWindow.Holding(comp), "the window didn't close");
            }, 0.3f);

            yield return Step("v146 orders window: a companion going away closes its window", () =>
            {
                FefHirelingWindow.Open(comp);
                E(FefHirelingWindow.Visible, "didn't reopen");
                // The companion quits while its window is open; the next step, after the step's
                // number, expects the window closed on its own.
                comp.Quit("selftest");
            }, 0.8f);

            yield return Step("v146 orders window: closed with the companion; clean up", () =>
            {
                E(!FefHirelingWindow.Visible, "the window stayed open after its companion left");
                FefHirelingWindow.Close();
                foreach (FefHireling h in FefHire.Mine(player).ToList()) { h.Quit("selftest"); }
                // If TeleportTo reports false, the transform is set directly as a fallback.
                if (!player.TeleportTo(home, player.transform.rotation, false)) { player.transform.position = home; }
            }, 1.0f);

            // --- the party window on uGUI --------------------------------------------
            bool pwEn = true, pwSelf = false, pwHide = true;
            // Baselines of the party window's counters, taken once the cards are up and compared
            // one step later.
            int ref0 = 0, gui0 = 0, reb0 = 0;
            yield return Step("v146 party window: shown as UI objects, not OnGUI", () =>
            {
                // The three settings are saved before being forced, so the last party step can put
                // the user's values back.
                pwEn = FefPartyWindow.Enabled.Value;
                pwSelf = FefPartyWindow.ShowSelf.Value;
                pwHide = FefPartyWindow.HideInInventory.Value;
                FefPartyWindow.Enabled.Value = true;
                FefPartyWindow.ShowSelf.Value = true;
                FefPartyWindow.HideInInventory.Value = false;
            }, 0.8f);

            yield return Step("v146 party window: cards up, reads throttled, no OnGUI", () =>
            {
                // The log also shows whether the FEF_PartyWindowUI canvas object exists.
                Log("  cards " + FefPartyGui.LastCardCount + ", uGUI " + FefPartyGui.UsingUgui + ", canvas " + (GameObject.Find("FEF_PartyWindowUI") != null));
                E(FefPartyGui.UsingUgui && FefPartyGui.LastCardCount >= 1, "the party window isn't showing as UI");
                ref0 = FefPartyGui.Refreshes;
                gui0 = FefPartyGui.OnGuiCalls;
                reb0 = FefPartyGui.CardRebuilds;
            }, 1.0f);

            yield return Step("v146 party window: a second of standing still", () =>
            {
                // Refreshes over the interval must fall between 2 and 7: a few reads per second
                // pass, while a read every frame at 60 fps would give about 60 and fail.
                int n = FefPartyGui.Refreshes - ref0;
                Log("  reads " + n + ", OnGUI calls " + (FefPartyGui.OnGuiCalls - gui0) + ", rebuilds " + (FefPartyGui.CardRebuilds - reb0));
                E(n >= 2 && n <= 7, "reads per second out of range: " + n);
                // Any rise in the OnGUI call counter since the baseline fails the step.
                E(FefPartyGui.OnGuiCalls == gui0, "OnGUI still runs for the party window");
                // Disabled here so the next step can see that turning Enabled off stops the uGUI
                // cards.
                FefPartyWindow.Enabled.Value = false;
            }, 0.4f);

            yield return Step("v146 party window: off hides it; settings restored", () =>
            {
                E(!FefPartyGui.UsingUgui, "still showing after Enabled off");
                FefPartyWindow.Enabled.Value = pwEn;
                FefPartyWindow.ShowSelf.Value = pwSelf;
                FefPartyWindow.HideInInventory.Value = pwHide;
            }, 0.2f);

            // --- darkvision, by the light around you -----------------------------
            float dt0 = 0f;
            yield return Step("v146 darkvision by gaze: open sky at noon vs night", () =>
            {
                // Without EnvMan this step changes nothing and dt0 stays 0.
                if (EnvMan.instance == null) { return; }
                // The debug time and flag are saved for the darkvision cleanup.
                dt0 = EnvMan.instance.m_debugTime;
                s_dbgWas = EnvMan.instance.m_debugTimeOfDay;
                EnvMan.instance.m_debugTimeOfDay = true;   // or the world clock decides
                EnvMan.instance.m_debugTime = 0.5f;        // noon
            }, 1.0f);

            yield return Step("v146 darkvision: a point in the open at noon is light", () =>
            {
                // 10 m over the player
                Vector3 there = player.transform.position + Vector3.up * 10f;
                // A point 10 m above the player must read below 0.35 darkness at noon; the cover
                // value is logged to explain a failure.
                float n = FefRaceTraits.DarknessAt(there);
                Log("  noon, open: darkness " + n.ToString("0.00") + ", cover " + FefRaceTraits.CoverAt(there).ToString("0.00"));
                E(n < 0.35f, "an open point at noon reads dark (" + n.ToString("0.00") + ")");
                // Switches to midnight now, so the next step measures the same point in the dark.
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTime = 0f; }   // midnight
            }, 1.0f);

            yield return Step("v146 darkvision: the same point at midnight is dark; a lit fire brightens its own spot", () =>
            {
                float n = FefRaceTraits.DarknessAt(player.transform.position + Vector3.up * 10f);
                Log("  midnight, open: darkness " + n.ToString("0.00"));
                E(n > 0.6f, "an open point at midnight reads light (" + n.ToString("0.00") + ")");

                // Without the prefab s_fire stays null and the next step only logs.
                GameObject prefab = ZNetScene.instance.GetPrefab("fire_pit");
                if (prefab != null)
                {
                    Vector3 p = player.transform.position + player.transform.forward * 6f;
                    // The pit is placed 6 m ahead of the player, on the ground.
                    p.y = ZoneSystem.instance.GetGroundHeight(p);
                    GameObject go = UnityEngine.Object.Instantiate(prefab, p, Quaternion.identity);
                    Fireplace fp = go.GetComponent<Fireplace>();
                    if (fp != null && fp.m_nview != null && fp.m_nview.IsValid())
                    {
                        // Fuel is set to the pit's maximum through its network data, so the fire
                        // counts as lit.
                        fp.m_nview.GetZDO().Set(ZDOVars.s_fuel, fp.m_maxFuel);
                    }
                    s_fire = go;
                }
            }, 2.0f);

            yield return Step("v146 darkvision: next to the fire it's lighter than 40 m away", () =>
            {
                if (s_fire == null) { Log("  (no fire_pit prefab)"); return; }
                // Lights are refreshed around the fire before the two readings.
                FefRaceTraits.RefreshLights(s_fire.transform.position, true);
                float here = FefRaceTraits.DarknessAt(s_fire.transform.position + Vector3.up * 1f);
                // The spot 1 m above the fire must be more than 0.1 less dark than the same height
                // 40 m east: 0.5 against 0.8 passes, 0.75 against 0.8 fails.
                float far = FefRaceTraits.DarknessAt(s_fire.transform.position + Vector3.up * 1f + Vector3.right * 40f);
                Log("  light sources " + FefRaceTraits.LightSources + ", by the fire " + here.ToString("0.00") + ", 40 m off " + far.ToString("0.00")
                    + ", gaze samples " + FefRaceTraits.GazeSamples);
                E(here < far - 0.1f, "the fire doesn't light its own spot (" + here.ToString("0.00") + " vs " + far.ToString("0.00") + ")");
            }, 0.2f);

            yield return Step("v146 darkvision: turning round doesn't change it (it goes by where you stand)", () =>
            {
                // Gaze is read, the player turned 180 degrees about the vertical axis and read
                // again, then the rotation is restored; the two readings must differ by less than
                // 0.05.
                float straight = FefRaceTraits.GazeNow(player);
                Quaternion keep = player.transform.rotation;
                player.transform.rotation = keep * Quaternion.Euler(0f, 180f, 0f);
                float back = FefRaceTraits.GazeNow(player);
                player.transform.rotation = keep;
                Log("  facing one way " + straight.ToString("0.00") + ", the other way " + back.ToString("0.00"));
                E(Mathf.Abs(straight - back) < 0.05f, "darkvision changes with where you face");
            }, 0.2f);

            yield return Step("v146 darkvision: clean up", () =>
            {
                if (s_fire != null)
                {
                    ZNetView nv = s_fire.GetComponent<ZNetView>();
                    // A valid network view is destroyed through the network; otherwise the object
                    // is destroyed locally.
                    if (nv != null && nv.IsValid()) { nv.Destroy(); } else { UnityEngine.Object.Destroy(s_fire); }
                    s_fire = null;
                }
                if (EnvMan.instance != null)
                {
                    // The saved clock and flag are restored only when EnvMan exists.
                    EnvMan.instance.m_debugTime = dt0;
                    EnvMan.instance.m_debugTimeOfDay = s_dbgWas;
                }
            }, 0.5f);
        }
    }
}
