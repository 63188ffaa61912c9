/*
 * Runs an in-game UI self-test of the section ribbon as a coroutine. Run forwards every object
 * that Steps yields, and Steps builds each one through the supplied StepFn from a label, a
 * delegate and a delay. The steps share local state through closures: the shown section ids, the
 * skip flag, the counters and the spawned companion. Check is the common assertion. It compares
 * the ribbon's idea of the active section with what each window reports, and E turns any failed
 * condition into an exception with a readable message. The phases run in order: every ordered pair
 * of sections, tab and mode memory, module keys, Info panel layout, the Companions list and
 * window, the DM chat, and finally a restore.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The class has no static fields; every piece of run state lives in locals of Steps, so each
    /// call to Run starts fresh.
    /// </summary>
    public static class FefSelfTest199
    {
        /// <summary>
        /// Assertion helper. Any false condition aborts the current step by throwing a plain
        /// Exception whose message is what. Callers build that message from the observed state, so
        /// a failure reads as a diagnosis.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok)
            {
                throw new Exception(what);
            }
        }

        /// <summary>
        /// Yields the same sequence as Steps, in order, as a non-generic IEnumerator. The Step
        /// function decides what each yielded object does, and Log receives the progress lines.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (object step in Steps(player, Step, Log))
            {
                yield return step;
            }
        }

        /// <summary>
        /// These are the sections that live in the inventory screen: the three character-sheet tabs
        /// plus inventory and crafting. Check uses this to decide when the inventory animator must
        /// be down and when a section must be hosted in the Hero Codex.
        /// </summary>
        private static bool InvGroup(string id)
        {
            return id == "character" || id == "inventory" || id == "crafting"
                   || id == "spells" || id == "feats";
        }

        /// <summary>
        /// Returns true only while the inventory GUI exists, has an animator, and that animator's
        /// visible flag is set. Any missing piece counts as not up rather than throwing.
        /// </summary>
        private static bool InvAnimUp()
        {
            InventoryGui inv = InventoryGui.instance;
            return inv != null && inv.m_animator != null && inv.m_animator.GetBool("visible");
        }

        /// <summary>
        /// Returns the comma-joined ids of the open sections, used only inside failure and log
        /// messages. An empty result means nothing is open.
        /// </summary>
        private static string OpenList()
        {
            return string.Join(",", FefRibbon.OpenIds().ToArray());
        }

        /// <summary>
        /// Asserts that section id is the one thing up. settled false is for a check made right
        /// after a click. In that case a lingering inventory is tolerated, and the highlight,
        /// hosting, inventory-underneath and Codex-placement checks are skipped. The first failed
        /// condition throws, so each later line assumes the earlier ones held.
        /// </summary>
        private static void Check(string id, string what, bool settled)
        {
            string act = FefRibbon.Active;
            E(act == id, what + ": the ribbon says " + (act ?? "nothing") + " (open: " + OpenList() + ")");
            // Every open id other than the target is a stray, except that inventory is exempt when
            // not settled. Example: for id spells, an open list of spells,inventory passes
            // unsettled but fails settled.
            E(FefRibbon.OpenIds().Where(delegate(string o) { return o != id && (settled || o != "inventory"); }).ToList().Count == 0,
                what + ": open sections " + OpenList() + " (want only " + id + ")");
            E(FefRibbon.Visible, what + ": no ribbon");
            if (settled)
            {
                // The highlight must name the section and have been drawn within the last five
                // frames. At frame 100, a HighlightedFrame of 95 passes and 94 fails, so a stale
                // highlight is caught.
                E(FefRibbon.Highlighted == id && !(FefRibbon.HighlightedFrame < Time.frameCount - 5),
                    what + ": the ribbon highlights " + (FefRibbon.Highlighted ?? "nothing")
                    + " (drawn frame " + FefRibbon.HighlightedFrame + ", now " + Time.frameCount + ")");
            }

            // The sheet's tab numbers as this test reads them: 0 Character, 1 Feats, 2 Spells. Tab
            // 3 is opened as the Race tab in phase (b).
            bool sheet = FairyCharacterSheetPanel.IsOpen;
            int tab = FairyCharacterSheetPanel.ActiveTab;
            switch (id)
            {
                case "character":
                    E(sheet && tab == 0, what + ": the sheet " + (sheet ? "is on tab " + tab : "is closed")
                        + " (want the Character tab)");
                    break;
                case "spells":
                    E(sheet && tab == 2, what + ": the sheet "
                        + (sheet ? "is on tab " + tab : "is closed") + " (want Spells)");
                    // Copy mode is a separate flag on the sheet. Phase (b) sets it while on Feats,
                    // so Spells must still show the spell list and not the copying list.
                    E(!FairyCharacterSheetPanel.SelfTestCopyMode, what
                        + ": the scroll copying list is up instead of the spells");
                    break;
                case "feats":
                    E(sheet && tab == 1, what + ": the sheet "
                        + (sheet ? "is on tab " + tab : "is closed") + " (want Feats)");
                    break;
                case "inventory":
                case "crafting":
                    E(!sheet, what + ": the sheet is up over the inventory");
                    E(InvAnimUp(), what + ": the inventory isn't up");
                    // When the inventory window isn't built, the tab comparison is skipped, and
                    // only the closed sheet and the raised animator are required.
                    if (FefInventoryUi.Built)
                    {
                        E(FefInventoryUi.CurrentTab == id, what + ": the inventory window is on "
                            + FefInventoryUi.CurrentTab);
                    }
                    break;
                case "journal":
                    // The Journal needs the Log open with the Settings window down, on the Journal
                    // tab, and with the Bestiary closed.
                    E(FairyAdventurersLog.LogOpen && !FefSettingsWindow.Visible, what + ": the Log isn't up as the Journal");
                    E(FairyAdventurersLog.Current == FairyAdventurersLog.Tab.Journal,
                        what + ": the Log is on " + FairyAdventurersLog.Current);
                    E(!FefBestiaryWindow.IsOpen, what + ": the Bestiary is up too");
                    break;
                case "settings":
                    E(FefSettingsWindow.Visible && !FairyAdventurersLog.LogOpen, what + ": the Settings window isn't up on its own");
                    if (settled)
                    {
                        E(FefSettingsWindow.Hosted, what + ": the Settings window isn't drawn in the Hero Codex");
                    }
                    E(!FefBestiaryWindow.IsOpen, what + ": the Bestiary is up too");
                    break;
                case "bestiary":
                    E(FefBestiaryWindow.IsOpen && !FairyAdventurersLog.LogOpen, what + ": the Bestiary isn't up on its own");
                    break;
                case "companions":
                    // Either the list or a single companion's window satisfies the Companions
                    // section.
                    E(FefInventoryUi.CompanionsOpen || FefHirelingWindow.Visible, what + ": the Companions list isn't up");
                    break;
                case "party":
                    E(FefPartyWindowSettings.IsOpen, what + ": the Party window isn't up");
                    break;
                case "map":
                    E(FefWorldMap.Visible, what + ": the world map isn't up");
                    break;
                case "dm":
                    E(FefDmWindow.IsOpen, what + ": the DM window isn't up");
                    break;
                case "talk":
                    E(FefDmTalkWindow.Visible, what + ": the DM chat isn't up");
                    if (settled)
                    {
                        E(FefDmTalkWindow.Hosted, what + ": the DM chat isn't drawn in the Hero Codex");
                    }
                    break;
            }

            // Outside the three sheet sections the sheet must be closed, whatever the switch above
            // checked.
            if (id != "character" && id != "spells" && id != "feats")
            {
                E(!sheet, what + ": the character sheet is still up");
            }
            // Once settled, a section outside the inventory group must not leave the inventory
            // animator visible underneath it.
            if (settled && !InvGroup(id))
            {
                E(!InvAnimUp(), what + ": the inventory stayed up under " + id);
            }
            // Settled sections drawn in the Hero Codex (all except the inventory group, Journal,
            // Bestiary and Map) must report a host rect. Its top-left corner must be within one
            // pixel of the Codex's; width and height aren't compared.
            if (settled && !InvGroup(id) && id != "journal" && id != "bestiary" && id != "map")
            {
                Rect host;
                E(FefInventoryUi.HostRect(out host), what + ": no Hero Codex rect for " + id);
                Rect codex = FefRibbon.CodexPixels();
                E(Mathf.Abs(host.x - codex.x) < 1f && Mathf.Abs(host.y - codex.y) < 1f,
                    what + ": " + id + " isn't hosted in the Codex");
            }
        }
        /// <summary>
        /// Builds an Eulerian circuit of the complete directed graph on n vertices using
        /// Hierholzer's algorithm. Each ordered pair (v, w) with v different from w is one edge,
        /// walked exactly once, and the walk starts and ends at vertex 0. The result has n(n-1)+1
        /// entries, so consecutive entries cover every transition once. For n = 3 it returns
        /// 0,1,0,2,1,2,0, covering all six pairs.
        /// </summary>
        private static List<int> Circuit(int n)
        {
            // used marks edges already walked. next[v] is the lowest target of v not yet tried, so
            // each row is scanned only once in total and the work is O(n squared).
            bool[,] used = new bool[n, n];
            int[] next = new int[n];
            Stack<int> stack = new Stack<int>();
            List<int> path = new List<int>();
            stack.Push(0);
            while (stack.Count > 0)
            {
                int v = stack.Peek();
                // Self loops and walked edges are skipped. Once next[v] reaches n, every outgoing
                // edge of v is spent.
                while (next[v] < n && (next[v] == v || used[v, next[v]]))
                {
                    next[v]++;
                }
                if (next[v] < n)
                {
                    int w = next[v];
                    used[v, w] = true;
                    stack.Push(w);
                }
                else
                {
                    // A vertex with no edges left is finished. Vertices come off the stack in
                    // reverse walking order, which is why the path is reversed below.
                    path.Add(stack.Pop());
                }
            }
            path.Reverse();
            return path;
        }

        /// <summary>
        /// Clicks the ribbon to go to section to. If the sheet was up before the click, its
        /// click-outside catcher is pressed both before and after the ribbon click, so the new
        /// section must survive the catcher firing on either side. backdrops keeps the largest
        /// value a catcher press returns, and the summary requires it to be above zero.
        /// </summary>
        private static void RibbonClick(string to, Action<string> Log, ref int backdrops)
        {
            bool sheet = FairyCharacterSheetPanel.IsOpen;
            if (sheet)
            {
                backdrops = Math.Max(backdrops, FairyCharacterSheetPanel.SelfTestClickBackdrop());
            }
            FefRibbon.Click(to);
            if (sheet)
            {
                FairyCharacterSheetPanel.SelfTestClickBackdrop();
            }
        }

        /// <summary>
        /// Asserts that the Companions list is open, no single companion window is over it, and the
        /// ribbon shows companions as active.
        /// </summary>
        internal static void CheckListUp(string what)
        {
            E(FefInventoryUi.CompanionsOpen, what + ": the Companions list isn't open");
            E(!FefHirelingWindow.Visible, what + ": a companion's window is still up");
            E(FefRibbon.Visible && FefRibbon.Active == "companions", what + ": the ribbon says " + (FefRibbon.Active ?? "nothing"));
        }

        /// <summary>
        /// Asserts that neither the list nor a companion window is up, no section is open, and the
        /// ribbon itself is hidden.
        /// </summary>
        internal static void CheckAllClosed(string what)
        {
            E(!FefInventoryUi.CompanionsOpen && !FefHirelingWindow.Visible,
                what + ": list " + FefInventoryUi.CompanionsOpen + ", companion window " + FefHirelingWindow.Visible);
            E(FefRibbon.OpenIds().Count == 0, what + ": still open " + OpenList());
            E(!FefRibbon.Visible, what + ": the ribbon is still up");
        }

        /// <summary>
        /// skip, ids and backdrops are written inside step delegates and read by plain code between
        /// yields. That works only if each delegate has run by the time the iterator resumes.
        /// </summary>
        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            bool skip = false;
            List<string> ids = new List<string>();
            int backdrops = 0;
            // Starts from a known state with every ribbon section, the Log and the Party window
            // closed. If the ribbon is switched off, the test ends after this step without
            // failing.
            yield return Step("v199 setup", delegate
            {
                if (!FefRibbon.On)
                {
                    skip = true;
                    Log("  [UI] Ribbon is off - no ribbon to navigate (skipped)");
                    return;
                }
                FefRibbon.CloseExcept(null);
                FairyAdventurersLog.Close();
                FefPartyWindowSettings.Close();
            }, 0.8f);
            // This is read after the yield, so it sees the value the setup delegate set.
            if (skip)
            {
                yield break;
            }
            // Captures the shown section ids that every later phase iterates over. At least two
            // are needed for any transition to exist.
            yield return Step("v199 sections", delegate
            {
                E(FefRibbon.Active == null, "still open after closing everything: " + OpenList());
                ids = FefRibbon.ShownIds();
                Log("  ribbon: " + FefRibbon.Describe());
                E(ids.Count >= 2, "only " + ids.Count + " sections on the ribbon");
                E(FairyCharacterSheetPanel.PanelObject != null, "the character sheet panel isn't built");
            }, 0.1f);

            // Phase (a) walks the circuit, so every ordered pair of sections is clicked exactly
            // once. The walk starts on the circuit's first entry, which Circuit always makes
            // vertex 0.
            List<int> path = Circuit(ids.Count);
            string first = ids[path[0]];
            yield return Step("v199 (a) open " + first, delegate { FefRibbon.Click(first); }, 0.8f);
            yield return Step("v199 (a) " + first + " is up", delegate { Check(first, first, true); }, 0.05f);

            // pairs counts the ribbon clicks made in the walk, and recovered counts how often a
            // broken screen had to be reset. upOk is cleared before each transition's Check and
            // set again only once that Check returns, so it stays false only after a transition's
            // Check threw.
            int pairs = 0;
            int recovered = 0;
            bool upOk = true;
            for (int step = 1; step < path.Count; step++)
            {
                // needRecover is set before the settled check and cleared only if the check
                // passes. Whenever the check fails it stays set, which triggers the three recovery
                // steps below.
                bool needRecover = false;
                string from = ids[path[step - 1]];
                string to = ids[path[step]];
                yield return Step("v199 (a) " + from + " settled", delegate
                {
                    needRecover = true;
                    try
                    {
                        Check(from, "before the click on " + to, true);
                        needRecover = false;
                    }
                    catch
                    {
                        if (upOk)
                        {
                            // A real failure, not the recovery itself: the report says
                            // which click broke, not what the screen looked like after.
                            throw;
                        }
                    }
                }, 0.01f);
                // Recovery resets to a clean screen and reopens from, so one broken transition
                // doesn't make every later pair fail for the same reason.
                if (needRecover)
                {
                    recovered++;
                    yield return Step("v199 (a) recover: close everything", delegate { FefRibbon.CloseExcept(null); }, 0.5f);
                    yield return Step("v199 (a) recover: reopen " + from, delegate { FefRibbon.Click(from); }, 0.6f);
                    yield return Step("v199 (a) recover: " + from + " is up",
                        delegate { Check(from, "reopened " + from, true); }, 0.01f);
                }
                // Uses RibbonClick rather than a bare click, so the catcher runs on every
                // transition that leaves the sheet.
                yield return Step("v199 (a) " + from + " -> " + to, delegate
                {
                    RibbonClick(to, Log, ref backdrops);
                    pairs++;
                }, 0.1f);
                // This check runs unsettled shortly after the click, so a fading inventory is
                // still tolerated.
                yield return Step("v199 (a) " + from + " -> " + to + ": " + to + " is up", delegate
                {
                    upOk = false;
                    Check(to, from + " -> " + to, false);
                    upOk = true;
                }, 0.35f);
            }
            // Checks the end state and the totals. With 5 sections the circuit has 21 entries and
            // produces exactly 20 clicks, each counted once in pairs. backdrops must be positive,
            // so the catcher really took part in transitions away from the sheet.
            yield return Step("v199 (a) all pairs walked", delegate
            {
                Check(ids[path[path.Count - 1]], "the last section", true);
                Log("  " + pairs + " transitions (" + ids.Count
                    + " sections); the sheet's click-outside catchers: " + backdrops + "; recovered "
                    + recovered + " times");
                E(pairs == ids.Count * (ids.Count - 1), pairs + " transitions, want " + (ids.Count * (ids.Count - 1)));
                E(backdrops > 0, "no click-outside catcher found on the sheet "
                    + "(the selftest can't stand in for the click under the ribbon)");
            }, 0.1f);

            // Phase (b) checks that sections reopen on the right view. After opening Race (tab 3)
            // under Character, going to Spells and coming back must land on the Character tab, not
            // on Race.
            yield return Step("v199 (b) Character, then its Race tab", delegate
            {
                FefRibbon.Click("character");
                FairyCharacterSheetPanel.OpenTab(3);
            }, 0.5f);
            yield return Step("v199 (b) Race tab is the Character section", delegate
            {
                E(FefRibbon.Active == "character" && FairyCharacterSheetPanel.ActiveTab == 3,
                    "not on the Race tab: " + FefRibbon.Active + " tab " + FairyCharacterSheetPanel.ActiveTab);
                FefRibbon.Click("spells");
            }, 0.4f);
            yield return Step("v199 (b) back to Character: the Character tab", delegate
            {
                FefRibbon.Click("character");
                Check("character", "Character after Race -> Spells", false);
            }, 0.4f);
            // SelfTestCopyMode is set only after Feats is up, and it isn't cleared until the
            // restore step.
            yield return Step("v199 (b) Feats with the copying list left on", delegate
            {
                FefRibbon.Click("feats");
                FairyCharacterSheetPanel.SelfTestCopyMode = true;
            }, 0.3f);
            yield return Step("v199 (b) Spells shows the spells", delegate
            {
                FefRibbon.Click("spells");
                Check("spells", "Spells after the copying list", false);
            }, 0.4f);
            // Runs only when both Journal and Settings are shown. Going Titles, then Settings,
            // then Journal must land back on the Journal tab rather than on Titles.
            if (ids.Contains("journal") && ids.Contains("settings"))
            {
                yield return Step("v199 (b) Journal on its Titles tab", delegate
                {
                    FefRibbon.Click("journal");
                    FairyAdventurersLog.Open(FairyAdventurersLog.Tab.Titles);
                }, 0.3f);
                yield return Step("v199 (b) Settings, then the Journal", delegate
                {
                    E(FefRibbon.Active == "journal" && FairyAdventurersLog.Current == FairyAdventurersLog.Tab.Titles,
                        "the Titles tab didn't open: " + FefRibbon.Active);
                    FefRibbon.Click("settings");
                    Check("settings", "Settings from Titles", false);
                    FefRibbon.Click("journal");
                }, 0.4f);
                yield return Step("v199 (b) the Journal tab", delegate
                {
                    Check("journal", "Journal after Titles -> Settings", true);
                }, 0.1f);
            }

            // Click-outside: the sheet catches a click that misses its own panel and closes.
            // The recovery above (close everything, click again) must not mask a broken
            // catcher - if the ribbon's click passes through the sheet, Check fails.
            yield return Step("v199 (b) the click-outside catcher leaves the sheet up", delegate
            {
                FefRibbon.Click("feats");
                // The selftest stands in for the click under the ribbon: it presses the
                // sheet's own catcher.
                FairyCharacterSheetPanel.SelfTestClickBackdrop();
            }, 0.3f);
            // The settled Check must still find Feats active, with the sheet on tab 1 and no other
            // section open.
            yield return Step("v199 (b) still on Feats", delegate
            {
                Check("feats", "Feats after a click outside it", true);
            }, 0.1f);

            // Module keys: each keys its own window, and must close something opened from
            // the ribbon rather than stop at it.
            string[] onSheet = { "spells", "feats", "character", "inventory", "settings", "bestiary", "map", "journal" };
            // Each entry pairs a section with the action its module key performs. The map and dm
            // entries toggle by hand, opening the window when closed and closing it when open.
            foreach (KeyValuePair<string, Action> key in new List<KeyValuePair<string, Action>>
            {
                new KeyValuePair<string, Action>("character", delegate { FairyCharacterSheetGui.ToggleForLocalPlayer(); }),
                new KeyValuePair<string, Action>("journal", delegate { FairyAdventurersLog.KeyToggle(); }),
                new KeyValuePair<string, Action>("talk", delegate { FefDmTalkWindow.KeyToggle(); }),
                new KeyValuePair<string, Action>("party", delegate { FefPartyWindowSettings.Toggle(); }),
                new KeyValuePair<string, Action>("companions", delegate { FefInventoryUi.ToggleCompanions(); }),
                new KeyValuePair<string, Action>("map", delegate
                {
                    if (FefWorldMap.Visible)
                    {
                        FefWorldMap.Close();
                        return;
                    }
                    FefWorldMap.Open(FefWorldMap.Mode.View);
                }),
                new KeyValuePair<string, Action>("dm", delegate
                {
                    if (FefDmWindow.IsOpen)
                    {
                        FefDmWindow.CloseWindow();
                        return;
                    }
                    FefDmWindow.OpenWindow();
                })
            })
            {
                string target = key.Key;
                Action press = key.Value;
                // Each key is pressed from every other section in onSheet that the ribbon shows,
                // and must switch to its own section. It is then pressed on its own section, where
                // it must close it.
                if (!ids.Contains(target))
                {
                    // A section can be missing by design - its key is skipped there.
                    Log("  " + target + " isn't on the ribbon here - its key skipped");
                    continue;
                }
                // Only these sections serve as starting points, so no key is tried from Talk,
                // Party, Companions, DM or Crafting.
                string[] froms = onSheet;
                foreach (string from in froms)
                {
                    if (from == target || !ids.Contains(from))
                    {
                        continue;
                    }
                    yield return Step("v199 (c) " + from + " up", delegate { FefRibbon.Click(from); }, 0.4f);
                    yield return Step("v199 (c) " + from + ": the " + target + " key", delegate
                    {
                        // The starting section is checked settled first, so a failure here belongs
                        // to the opening click and not to the key.
                        Check(from, "before the " + target + " key", true);
                        press();
                    }, 0.4f);
                    yield return Step("v199 (c) " + from + ": the " + target + " key went to " + target,
                        delegate { Check(target, "the " + target + " key from " + from, true); }, 0.05f);
                }
                yield return Step("v199 (c) the " + target + " key on " + target, delegate { FefRibbon.Click(target); }, 0.4f);
                yield return Step("v199 (c) the " + target + " key closes it", delegate { press(); }, 0.4f);
                yield return Step("v199 (c) the " + target + " key closed it", delegate
                {
                    string act = FefRibbon.Active;
                    // The character key is the exception: on Character it closes the sheet but
                    // leaves the inventory section active. Every other key must leave nothing
                    // active.
                    if (target == "character")
                    {
                        E(act == "inventory" && !FairyCharacterSheetPanel.IsOpen,
                            "the sheet key on Character left " + (act ?? "nothing") + " (want the sheet closed, the inventory up)");
                    }
                    else
                    {
                        E(act == null, "the " + target + " key on its own section left " + (act ?? "nothing") + " up (open: " + OpenList() + ")");
                    }
                    // Closes everything, so the next key's first start section opens from a clean
                    // screen.
                    FefRibbon.CloseExcept(null);
                }, 0.4f);
            }

            yield return Step("v199 (c) the party chip", delegate
            {
                // Takes the first space-separated token of the ribbon description that starts with
                // party. The Shift+ rule applies only when that token shows a key in brackets.
                string partyChip = FefRibbon.Describe().Split(' ').FirstOrDefault(delegate(string p) { return p.StartsWith("party"); });
                Log("  party on the ribbon: " + (partyChip ?? "(not shown)"));
                if (partyChip != null && partyChip.Contains("["))
                {
                    E(partyChip.Contains("[Shift+"), "the Party chip doesn't say Shift+ (the party key alone only shows / hides the party frames)");
                }
                Log("  (the inventory key is the game's own: it opens the Inventory from "
                    + "nothing and closes the inventory screen, sheet included - not driven here)");
            }, 0.1f);

            // The Info panel: with the ribbon up it must clear the ribbon, the minimap
            // and the inventory window.
            foreach (string sid in new string[] { "inventory", "crafting" })
            {
                // Phase (d): for inventory and crafting, the Info panel's placement is measured
                // against the ribbon, the screen edges, the minimap and the inventory window.
                if (!ids.Contains(sid))
                {
                    continue;
                }
                // Closing first and waiting longer give the inventory screen time to open fully
                // before the rects are read.
                yield return Step("v199 (d) " + sid + " up", delegate
                {
                    FefRibbon.CloseExcept(null);
                    FefRibbon.Click(sid);
                }, 1.4f);
                yield return Step("v199 (d) " + sid + ": the Info panel clears the ribbon, the minimap and the window",
                    delegate
                {
                    Check(sid, sid + " for the Info panel", true);
                    Rect info = FefRibbon.InfoPx;
                    Rect map = FefRibbon.InfoMapPx;
                    Rect win = FefRibbon.InfoWindowPx;
                    // The ribbon band grows with the GUI scale. At Scale 1.5 it is 54 pixels, and
                    // the Info panel's top must sit at 53 or lower.
                    float band = 36f * FefImgui.Scale;
                    Log("  " + Screen.width + "x" + Screen.height + ": Info " + info + " x" + FefRibbon.InfoScale.ToString("0.00")
                        + ", ribbon bottom " + band.ToString("0") + ", minimap " + map + ", window " + win
                        + (InventoryGui.instance != null && InventoryGui.instance.IsContainerOpen() ? " (container open)" : ""));
                    E(FefRibbon.InfoPlaced, "the Info panel wasn't placed");
                    E(info.width > 10f && info.height > 10f, "no Info panel on screen (" + info + ")");
                    E(info.yMin >= band - 1f, "the Info panel's top " + info.yMin.ToString("0")
                        + " runs under the ribbon (bottom " + band.ToString("0") + ")");
                    // One pixel of slack on each screen edge absorbs rounding in the layout.
                    E(info.xMin >= -1f && info.xMax <= Screen.width + 1f && info.yMax <= Screen.height + 1f,
                        "the Info panel is off screen: " + info);
                    // Example: a panel spanning x 0 to 100 becomes 1 to 99, so a neighbour
                    // starting at x 100 doesn't count.
                    Func<Rect, Rect> core = delegate(Rect r)
                    {
                        return Rect.MinMaxRect(r.xMin + 1f, r.yMin + 1f, r.xMax - 1f, r.yMax - 1f);
                    };
                    // Touching an edge isn't covering it: the panel is shrunk by a pixel all round.
                    if (map.width > 1f)
                    {
                        E(!core(info).Overlaps(map), "the Info panel " + info + " covers the minimap " + map);
                    }
                    // As with the minimap, a rect one pixel wide or less counts as absent, and its
                    // overlap test is skipped.
                    if (win.width > 1f)
                    {
                        E(!core(info).Overlaps(win), "the Info panel " + info + " overlaps the inventory window " + win);
                    }
                    Minimap mm = Minimap.instance;
                    // Besides the rect the ribbon reports, the live small minimap is measured
                    // directly whenever it is active.
                    if (mm != null && mm.m_smallRoot != null && mm.m_smallRoot.activeInHierarchy)
                    {
                        Vector3[] c = new Vector3[4];
                        ((RectTransform)mm.m_smallRoot.transform).GetWorldCorners(c);
                        // World corners come bottom-left first and top-right third, with y
                        // counting up from the bottom. Subtracting from Screen.height turns them
                        // into top-down GUI coordinates. With height 1080 and corners at y 840 and
                        // 1040, the rect spans y 40 to 240.
                        Rect small = Rect.MinMaxRect(c[0].x, Screen.height - c[2].y, c[2].x, Screen.height - c[0].y);
                        E(!core(info).Overlaps(small), "the Info panel " + info + " covers the minimap " + small);
                    }
                }, 0.1f);
            }
            // Turning the ribbon off must undo the Info panel's move. The flag is left alone when
            // no Enabled setting exists.
            yield return Step("v199 (d) ribbon off: the Info panel goes back", delegate
            {
                if (FefRibbon.Enabled != null)
                {
                    FefRibbon.Enabled.Value = false;
                }
            }, 0.5f);
            yield return Step("v199 (d) put back as built", delegate
            {
                // The finally puts the ribbon back on even if the assertion throws, so a failure
                // here doesn't leave the later phases without a ribbon.
                try
                {
                    E(!FefRibbon.InfoPlaced, "the Info panel is still moved with the ribbon off");
                }
                finally
                {
                    if (FefRibbon.Enabled != null)
                    {
                        FefRibbon.Enabled.Value = true;
                    }
                }
            }, 0.5f);

            // Companions: the list first, a companion's window below it.
            FefHireling ch = null;
            // Evaluated once ids is filled. The first step reads it inside its delegate, and the
            // if below reads it to decide whether the rest of phase (e) runs.
            bool compSkip = !ids.Contains("companions");
            // Phase (e): spawns a companion 2.5 units ahead along the player's facing and opens
            // the Companions list. ch is kept for the later steps.
            yield return Step("v199 (e) a companion and the Companions list", delegate
            {
                if (compSkip)
                {
                    Log("  no Companions section on the ribbon (skipped)");
                    return;
                }
                E(ZNetScene.instance.GetPrefab("FEF_Companion") != null, "no companion prefab (" + FefHire.LastBuildError + ")");
                Vector3 at = player.transform.position + player.transform.forward * 2.5f;
                Character c = FefHire.Spawn(player, new HireSpec { Name = "Testa Nav", Race = "Human", Class = "Fighter" }, at, at);
                E(c != null, "the companion couldn't be spawned");
                ch = c.GetComponent<FefHireling>();
                FefRibbon.CloseExcept(null);
                FefRibbon.Click("companions");
            }, 1.2f);
            if (!compSkip)
            {
                // Shared by three steps, it fails with a clear message if the spawn step never
                // produced a companion.
                Action openCompanion = delegate
                {
                    E(ch != null, "no companion");
                    FefInventoryUi.Instance.OpenCompanion(ch, false);
                };
                yield return Step("v199 (e) the list is up; open the companion", delegate
                {
                    CheckListUp("Companions");
                    openCompanion();
                }, 0.6f);
                yield return Step("v199 (e) its window, opened from the list", delegate
                {
                    // FromMenu gives the window its way back to the list, and Back must then show
                    // the list again without the companion window.
                    E(FefHirelingWindow.Visible && FefHirelingWindow.Target == ch, "the companion's window isn't up");
                    E(FefHirelingWindow.FromMenu, "the window doesn't know it came from the list (no way back)");
                    FefHirelingWindow.Back();
                }, 0.6f);
                yield return Step("v199 (e) < Companions went back to the list", delegate
                {
                    CheckListUp("after Back");
                    openCompanion();
                }, 0.6f);
                yield return Step("v199 (e) Close in the companion's window", delegate
                {
                    E(FefHirelingWindow.Visible, "the companion's window didn't open again");
                    FefHirelingWindow.CloseAll();
                }, 0.8f);
                yield return Step("v199 (e) ...closed everything, the ribbon too", delegate
                {
                    CheckAllClosed("after Close");
                }, 0.1f);
                // The longer wait lets the list and the ribbon come fully back up before the
                // Escape sequence.
                yield return Step("v199 (e) Escape: list and companion up", delegate { FefRibbon.Click("companions"); }, 1.0f);
                yield return Step("v199 (e) Escape in the companion's window", delegate
                {
                    CheckListUp("before Escape");
                    openCompanion();
                }, 0.6f);
                // ListEscCloses(true) is asked in the same frame as the window's Escape and must
                // report that the list stays. The next step asks again and must get true, so one
                // key press unwinds only one level.
                yield return Step("v199 (e) one Escape goes back one level", delegate
                {
                    E(FefHirelingWindow.Visible, "the companion's window isn't up");
                    FefHirelingWindow.EscPressed();
                    E(!FefInventoryUi.ListEscCloses(true), "the same Escape would close the list behind it too");
                }, 0.4f);
                yield return Step("v199 (e) ...the list is still up; a second Escape closes it", delegate
                {
                    CheckListUp("after one Escape");
                    E(FefInventoryUi.ListEscCloses(true), "an Escape on the list (next frame) wouldn't close it");
                }, 0.1f);
                yield return Step("v199 (e) Close on the list", delegate { FefInventoryUi.CloseAllCompanions(); }, 0.8f);
                yield return Step("v199 (e) ...closed everything", delegate
                {
                    CheckAllClosed("after the list's Close");
                }, 0.1f);
                // A window opened directly, not from the list, must not think a list is behind it.
                // Its Close must neither open nor leave the ribbon or the list.
                yield return Step("v199 (e) opened in the world: a single Close", delegate
                {
                    FefHirelingWindow.Open(ch);
                    E(FefHirelingWindow.Visible && !FefHirelingWindow.FromMenu, "opened in the world, the window thinks it came from the list");
                    FefHirelingWindow.CloseAll();
                    E(!FefHirelingWindow.Visible, "Close didn't close it");
                    E(!FefRibbon.Visible && !FefInventoryUi.CompanionsOpen, "Close opened or left something: " + OpenList());
                }, 0.4f);
                // Removes the spawned companion when one was made.
                yield return Step("v199 (e) clean-up", delegate { if (ch != null) ch.Quit("selftest"); }, 0.6f);
            }

            // The DM chat is the Journal's next-door tab (right after it), and the
            // admin section is the DM tools.
            yield return Step("v199 (f) the DM chat on the ribbon", delegate
            {
                FefRibbon.CloseExcept(null);
                // Phase (f): talk must be on the ribbon and, when the Journal is shown, sit at the
                // index right after it. The DM section must be named DM Tools, and the talk
                // section DM with key DmTalk.
                int log = ids.IndexOf("journal");
                int chat = ids.IndexOf("talk");
                E(chat >= 0, "no DM chat (talk) on the ribbon: " + string.Join(",", ids.ToArray()));
                if (log >= 0)
                {
                    E(chat == log + 1, "the DM chat isn't right after the Journal: " + string.Join(",", ids.ToArray()));
                }
                FefRibbon.Section admin = FefRibbon.Sections.Find(delegate(FefRibbon.Section s) { return s.Id == "dm"; });
                E(admin != null && admin.Name == "DM Tools", "the admin section is called " + (admin != null ? admin.Name : "(missing)") + ", want DM Tools");
                FefRibbon.Section talk = FefRibbon.Sections.Find(delegate(FefRibbon.Section s) { return s.Id == "talk"; });
                E(talk.Name == "DM" && talk.Key == "DmTalk", "the DM chat section is " + talk.Name + " / " + talk.Key);
            }, 0.4f);
            // F10 from a closed chat opens it, its input takes focus, and typing blocks
            // the hotkeys - a typed K must not open the Journal. The chat then closes
            // by its X.
            yield return Step("v199 (f) F10 from nothing", delegate { FefDmTalkWindow.KeyToggle(); }, 0.5f);
            // Typing must stay false until the input box is focused. FefKeys.Why is logged so any
            // other typing source shows up in the output.
            yield return Step("v199 (f) ...the DM chat is up, hosted; focus its input box", delegate
            {
                Check("talk", "F10 from nothing", true);
                E(!FefDmTalkWindow.Typing, "the DM chat says typing before its input box took focus");
                Log("  with the DM chat up, before typing: " + (FefKeys.Why().Length > 0 ? FefKeys.Why() : "nothing counts as typing"));
                FefDmTalkWindow.SelfTestFocusInput(true);
            }, 0.3f);
            // With focus on, both the chat and the global key guard must report typing, and a K
            // pressed now must not count as down.
            yield return Step("v199 (f) typing in the input box blocks the hotkeys", delegate
            {
                E(FefDmTalkWindow.Typing, "the input box didn't take focus");
                E(FefKeys.Typing, "FefKeys.Typing is false while typing in the DM chat (a typed K would open the Journal)");
                E(!FefKeys.Down(KeyCode.K), "FefKeys.Down lets a key through while typing");
                FefDmTalkWindow.SelfTestFocusInput(false);
            }, 0.3f);
            // Removing focus must clear typing in both places, and the guard's reason text must no
            // longer mention the DM chat.
            yield return Step("v199 (f) ...focus off: the DM chat no longer types", delegate
            {
                E(!FefDmTalkWindow.Typing, "the DM chat still says typing after its input box lost focus");
                E(!FefKeys.Why().Contains("DM chat"), "the hotkey guard still counts the DM chat as typing: " + FefKeys.Why());
            }, 0.1f);
            yield return Step("v199 (f) its X", delegate { FefDmTalkWindow.SelfTestClickX(); }, 0.5f);
            // The X must close the chat and the ribbon with it, leaving no section active.
            yield return Step("v199 (f) its X closed everything", delegate
            {
                E(!FefDmTalkWindow.Visible, "the DM chat is still up after its X");
                E(FefRibbon.Active == null && !FefRibbon.Visible, "its X left " + OpenList() + " / the ribbon up");
            }, 0.1f);

            // Clears the copy mode set in phase (b) and closes everything the test opened. The
            // final step confirms that no section is active.
            yield return Step("v199 restore", delegate
            {
                FairyCharacterSheetPanel.SelfTestCopyMode = false;
                FefRibbon.CloseExcept(null);
                FairyAdventurersLog.Close();
                FefPartyWindowSettings.Close();
            }, 0.6f);
            yield return Step("v199 closed", delegate { E(FefRibbon.Active == null, "still open: " + OpenList()); }, 0.1f);
        }
    }
}
