/*
 * Runs a scripted in-game check of the Bestiary window, its region tabs and creature pages, the
 * Journal's tab set, the Settings window, and the Log's behaviour with the ribbon switched off.
 * Run hands the caller the objects from Steps, which are either what the caller's Step function
 * returns for a named delegate and a number, or the frame wait from Shot that leads to a
 * screenshot. The delegates share the locals declared at the top of Steps: the setup step fills
 * the creature ids, the chosen slain and unslain ids and the expected region list, and later steps
 * read them. Checks go through E, which throws with a message on failure. The last step puts back
 * the player's saved slain list and the ribbon setting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace FairyRace
{
    // PRE-RELEASE 198 SELF-TEST. Proves v198:
    // the Bestiary opens from its own ribbon button as a window of its own, on the
    // Hero Codex, with an "All" tab and then one tab per region in which creatures
    // are found. Each tab lists the creatures of that region and a slain count.
    // Clicking a slain creature shows its page right of the grid, with a large
    // portrait; a creature not slain shows as a silhouette named "???". The
    // Journal has no Bestiary, Settings or Spells tab any more, Settings opens as a
    // window of its own, and with the ribbon off the Log shows every tab and its
    // Bestiary tab opens the Bestiary window.
    public static class FefSelfTest198
    {
        /// <summary>
        /// Throws an Exception carrying the message when the condition is false, so the first
        /// failed check ends the delegate it runs in.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }
        /// <summary>
        /// Screenshots land in fef-photos/logtabs under the BepInEx root folder; Steps creates the
        /// folder before any shot is taken.
        /// </summary>
        private static string Dir => Path.Combine(Path.Combine(Paths.BepInExRootPath, "fef-photos"), "logtabs");

        /// <summary>
        /// Passes on each object from Steps unchanged, so the caller can drive the whole test as
        /// one IEnumerator coroutine.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var s in Steps(player, Step, Log)) yield return s;
        }

        // Drawn within the last few frames.
        private static bool Recent(int frame) { return frame >= UnityEngine.Time.frameCount - 5; }

        /// <summary>
        /// Steps is an iterator, so code between yields runs only when the caller asks for the next
        /// object. The loop over regions reads expected, which the setup delegate fills, so the
        /// setup step must have run by the time the enumerator resumes.
        /// </summary>
        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // CreateDirectory also succeeds when the folder already exists.
            Directory.CreateDirectory(Dir);
            // savedKnown and hadKnown keep the player's own fef_bestiary entry, so the restore
            // step can put it back or remove it.
            string savedKnown = null; bool hadKnown = false;
            var ids = new List<string>();
            string knownId = null, unknownId = null;
            var expected = new List<Heightmap.Biome>();
            // Set just before the ribbon-off steps and written back by each of them, so the ribbon
            // setting ends as it began.
            bool ribbon0 = false;

            // Every third creature counts as slain, keeping at least one that
            // isn't: one known and one not.
            yield return Step("v198 setup", delegate
            {
                // A null Enabled setting counts as the ribbon being on.
                E(FefRibbon.Enabled == null || FefRibbon.Enabled.Value, "[UI] Ribbon is off");
                FefRibbon.CloseExcept(null);

                FairyAdventurersLog.Close();
                // The ids keep the order of FefPortraits.Shown(), and the grid checks compare
                // against that same order.
                ids = FefPortraits.Shown().Select(d => d.Id).ToList();
                E(ids.Count > 0, "no bestiary creatures registered on this world");
                hadKnown = player.m_customData.TryGetValue("fef_bestiary", out savedKnown);
                // The stored value is a comma-separated id list; empty pieces are dropped, and a
                // missing entry gives an empty set.
                var mine = new HashSet<string>((savedKnown ?? "").Split(',').Where(s => s.Length > 0));
                // Marks ids at index 0, 3, 6 and so on: with 7 creatures that is indices 0, 3 and
                // 6.
                for (int i = 0; i < ids.Count; i += 3) mine.Add(ids[i]);
                // If every id is now marked, for instance when the saved list already held them
                // all, the last id is dropped so at least one creature stays unslain.
                if (mine.Count >= ids.Count) mine.Remove(ids[ids.Count - 1]);
                // This replaces the player's stored entry until the restore step.
                player.m_customData["fef_bestiary"] = string.Join(",", mine);
                // When there are two or more creatures, index 0 is always marked and never the one
                // dropped, so knownId is ids[0].
                knownId = ids.First(x => mine.Contains(x));
                unknownId = ids.First(x => !mine.Contains(x));
                // Regions in this fixed order come first in the tab list, each only if some shown
                // creature's Biome flags include it.
                var regionsOf = new[] { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
                    Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth, Heightmap.Biome.Ocean };
                var shown = FefPortraits.Shown();
                foreach (var b in regionsOf)
                    if (shown.Any(d => (d.Biome & b) != 0)) expected.Add(b);
                // Any other single-bit flag a creature carries is then added after them, lowest
                // bit first, so regions outside the fixed list still get a tab.
                foreach (var d in shown)
                    for (int i = 0; i < 31; i++)
                    {
                        var b = (Heightmap.Biome)(1 << i);
                        if (((int)d.Biome & (1 << i)) != 0 && !expected.Contains(b)) expected.Add(b);
                    }
                Log("  " + ids.Count + " creatures, regions: "
                    + string.Join(", ", expected.Select(b => b.ToString()).ToArray())
                    + "; slain " + knownId + ", not slain " + unknownId);
                // Clears the selected creature and picks region 0, the All tab, so the first views
                // start from a known state.
                FefPortraits.Select(null); FefBestiaryWindow.SetRegion(0);
            }, 0.6f);

            yield return Step("v198 go bestiary", delegate
            {
                FefRibbon.Go("bestiary");
            }, 1.0f);
            yield return Step("v198 bestiary: own window, region tabs", delegate
            {
                E(FefBestiaryWindow.IsOpen, "the Bestiary window didn't open");
                E(FefRibbon.Active == "bestiary", "the ribbon says " + (FefRibbon.Active ?? "nothing"));
                E(!FairyAdventurersLog.LogOpen, "the Adventurer's Log is up with the Bestiary");
                E(Recent(FefBestiaryWindow.LastDrawFrame), "the Bestiary isn't drawing");
                E(!Recent(FairyAdventurersLog.DrawnFrame), "a Log tab bar is drawing");
                var rib = FefRibbon.CodexPixels();
                var win = FefBestiaryWindow.LastWindowPx;
                Log("  window " + win + ", Codex " + rib);
                // Each edge of the window must lie within 2 pixels of the same edge of the Hero
                // Codex area.
                E(Mathf.Abs(win.xMin - rib.xMin) <= 2 && Mathf.Abs(win.yMin - rib.yMin) <= 2
                    && Mathf.Abs(win.xMax - rib.xMax) <= 2 && Mathf.Abs(win.yMax - rib.yMax) <= 2,
                    "the Bestiary " + win + " isn't on the Hero Codex " + rib);
                // The expected tabs are the All label followed by the regions in expected's order;
                // SequenceEqual checks order as well as content.
                var names = new List<string> { FefBestiaryWindow.RegionName(0) };
                names.AddRange(expected.Select(FefBestiaryWindow.RegionName));
                var got = FefBestiaryWindow.LastTabNames.ToList();
                Log("  tabs: " + string.Join(" | ", got.ToArray()));
                E(got.SequenceEqual(names), "the tabs are [" + string.Join(", ", got.ToArray())
                    + "], expected [" + string.Join(", ", names.ToArray()) + "]");
                // No label of a Log tab other than Bestiary may show up among the Bestiary tabs.
                foreach (FairyAdventurersLog.Tab t in Enumerable.Cast<FairyAdventurersLog.Tab>(Enum.GetValues(typeof(FairyAdventurersLog.Tab))))
                    E(t == FairyAdventurersLog.Tab.Bestiary || !got.Contains(FairyAdventurersLog.TabLabel(t)),
                        "a Log tab (" + t + ") on the Bestiary");
            }, 0.1f);
            // Shot yields a frame wait first, and the capture follows when the enumerator resumes.
            foreach (object step in Shot("bestiary_all"))
                yield return step;

            // Region 0 stands for the All tab and is checked first, ahead of the real regions.
            var regions = new List<Heightmap.Biome> { (Heightmap.Biome)0 };
            regions.AddRange(expected);
            foreach (var b in regions)
            {
                // The name feeds step labels and file names, e.g. "all" or "blackforest".
                string nm = b == 0 ? "all" : b.ToString().ToLowerInvariant();
                // The lambda captures this iteration's b, so each step switches to its own region.
                yield return Step("v198 tab " + nm, () => FefBestiaryWindow.SetRegion(b), 0.4f);
                yield return Step("v198 tab " + nm + " holds its region", delegate
                {
                    E(FefBestiaryWindow.Region == b, "the tab didn't switch");
                    var grid = FefBestiaryWindow.LastGridIds.ToList();
                    // A creature belongs to a tab when its Biome flags overlap the region; the All
                    // tab takes every shown creature, in Shown order.
                    var exp = FefPortraits.Shown().Where(d => b == 0 || (d.Biome & b) != 0).Select(d => d.Id).ToList();
                    int slain = exp.Count(x => FefBestiary.Known(player, x));
                    Log("  " + nm + ": " + grid.Count + " creatures, \"" + FefBestiaryWindow.LastCountText + "\"");
                    E(grid.Count > 0, "an empty region tab");
                    E(grid.SequenceEqual(exp), "the grid holds [" + string.Join(",", grid.ToArray()) +
                        "], expected [" + string.Join(",", exp.ToArray()) + "]");
                    foreach (string id in grid)
                    {
                        var def = FefBestiary.ById(id);
                        E(def != null && (b == 0 || (def.Biome & b) != 0), id + " isn't found in " + nm);
                    }
                    // The count text must contain "slain / total": with 3 of 8 creatures slain it
                    // must include "3 / 8".
                    E(FefBestiaryWindow.LastCountText != null && FefBestiaryWindow.LastCountText.Contains(slain + " / " + exp.Count),
                        "the count reads \"" + FefBestiaryWindow.LastCountText + "\", expected " + slain + " / " + exp.Count);
                }, 0.1f);
                // The All tab already has its screenshot as bestiary_all, so only real regions get
                // one here.
                if (b != 0)
                    foreach (object step in Shot("bestiary_" + nm))
                        yield return step;
            }

            yield return Step("v198 click a slain creature", delegate
            {
                // Switching back to All first makes sure the slain creature is in the grid when it
                // is clicked.
                FefBestiaryWindow.SetRegion(0);
                FefBestiaryWindow.Click(knownId);
            }, 1.2f);
            yield return Step("v198 its page shows", delegate
            {
                var def = FefBestiary.ById(knownId);
                E(FefPortraits.Selected == knownId, "the click didn't pick " + knownId);
                E(FefBestiaryWindow.LastPreviewId == knownId, "the page shows " + (FefBestiaryWindow.LastPreviewId ?? "nothing"));
                E(!FefBestiaryWindow.LastPreviewSilhouette, "a slain creature shows as a silhouette");
                E(FefBestiaryWindow.LastPreviewName == FefPortraits.NameOf(def), "the page's name is " + FefBestiaryWindow.LastPreviewName);
                var rib = FefRibbon.CodexPixels();
                var grid = FefBestiaryWindow.LastGridPx;
                var page = FefBestiaryWindow.LastPreviewPx;
                var portrait = FefBestiaryWindow.LastPortraitPx;
                Log("  grid " + grid + ", page " + page + ", portrait " + portrait + ", Codex " + rib);
                // The page must sit wholly to the right of the grid and in the right half of the
                // Codex.
                E(!page.Overlaps(grid), "the page overlaps the grid");
                E(page.xMin >= grid.xMax, "the page isn't right of the grid");
                E(page.center.x > rib.center.x, "the page isn't in the right part of the Codex");
                // Up to 1 pixel of slack is allowed on each edge of the Codex.
                E(page.xMin >= rib.xMin - 1f && page.xMax <= rib.xMax + 1f
                    && page.yMin >= rib.yMin - 1f && page.yMax <= rib.yMax + 1f,
                    "the page runs out of the Codex");
                // The portrait counts as large when it is wider than 15% of the grid's width; it
                // must also lie inside the page, with 1 pixel of slack.
                E(portrait.width > grid.width * 0.15f
                    && portrait.xMin >= page.xMin - 1f && portrait.xMax <= page.xMax + 1f
                    && portrait.yMin >= page.yMin - 1f && portrait.yMax <= page.yMax + 1f,
                    "the large portrait " + portrait + " isn't inside the page");
                // Only logged: a portrait that has not finished rendering is reported here but
                // does not fail the step.
                Log("  page: " + FefBestiaryWindow.LastPreviewName + ", found in " + FefBestiaryWindow.WhereFound(def)
                    + ", slain " + FefBestiary.KillCount(player, knownId) + ", " + def.Abilities.Count + " abilities"
                    + (FefPortraits.Has(knownId) ? "" : " (portrait still rendering)"));
            }, 0.1f);
            foreach (object step in Shot("bestiary_page"))
                yield return step;

            // The region is still All from the previous click, so the unslain creature is in the
            // grid.
            yield return Step("v198 click a creature not slain", () => FefBestiaryWindow.Click(unknownId), 1.2f);
            yield return Step("v198 silhouette and ???", delegate
            {
                E(FefBestiaryWindow.LastPreviewId == unknownId, "the page shows " + (FefBestiaryWindow.LastPreviewId ?? "nothing"));
                E(FefBestiaryWindow.LastPreviewSilhouette, "an unslain creature isn't a silhouette");
                E(FefBestiaryWindow.LastPreviewName == "???", "an unslain creature is named " + FefBestiaryWindow.LastPreviewName);
            }, 0.1f);
            foreach (object step in Shot("bestiary_unknown"))
                yield return step;

            yield return Step("v198 go journal", () => FefRibbon.Go("journal"), 0.9f);
            yield return Step("v198 journal tabs", delegate
            {
                E(FefRibbon.Active == "journal", "the ribbon says " + (FefRibbon.Active ?? "nothing"));
                E(FairyAdventurersLog.LogOpen && !FefSettingsWindow.Visible, "the Log isn't up as the Journal");
                E(!FefBestiaryWindow.IsOpen, "the Bestiary stayed open");
                E(Recent(FairyAdventurersLog.DrawnFrame), "the Log isn't drawing");
                var tabs = FairyAdventurersLog.DrawnTabs.ToList();
                Log("  tabs: " + string.Join(" ", tabs.Select(t => FairyAdventurersLog.TabLabel(t)).ToArray()));
                E(!tabs.Contains(FairyAdventurersLog.Tab.Bestiary), "the Journal still has a Bestiary tab");
                E(!tabs.Contains(FairyAdventurersLog.Tab.Settings), "the Journal still has a Settings tab");
                E(!tabs.Contains(FairyAdventurersLog.Tab.Spells), "the Journal still has a Spells tab ("
                    + (PlayerClass.Get(player) ?? "no class") + ")");
                E(!tabs.Any(t => FairyAdventurersLog.TabLabel(t) == FefLoc.L("Spellbook")), "the Journal has a Spellbook tab");
                // Every other Tab value must still be drawn, so removing the three tabs loses
                // nothing else.
                foreach (FairyAdventurersLog.Tab t in Enumerable.Cast<FairyAdventurersLog.Tab>(Enum.GetValues(typeof(FairyAdventurersLog.Tab))))
                    if (t != FairyAdventurersLog.Tab.Bestiary && t != FairyAdventurersLog.Tab.Settings && t != FairyAdventurersLog.Tab.Spells)
                        E(tabs.Contains(t), "the " + t + " tab can't be reached any more");
                // Each tab may appear only once.
                E(tabs.Distinct().Count() == tabs.Count, "a tab shows twice");
            }, 0.1f);
            foreach (object step in Shot("journal"))
                yield return step;

            yield return Step("v198 go settings", () => FefRibbon.Go("settings"), 0.9f);
            yield return Step("v198 settings alone", delegate
            {
                E(FefRibbon.Active == "settings", "the ribbon says " + (FefRibbon.Active ?? "nothing"));
                E(FefSettingsWindow.Visible && !FairyAdventurersLog.LogOpen, "the Settings window isn't up on its own");
                E(Recent(FefSettingsWindow.DrawnFrame), "the Settings window isn't drawing");
                E(FefSettingsWindow.DrawnPages.Count > 0 && FefSettingsWindow.DrawnRows.Count > 0, "no pages or settings drawn");
                E(FefSettingsWindow.DrawnTitle == FefLoc.L("Settings"), "the window is titled " + FefSettingsWindow.DrawnTitle);
            }, 0.1f);
            foreach (object step in Shot("settings"))
                yield return step;

            // A null Enabled counts as on, and each write-back below only touches Enabled when it
            // exists.
            ribbon0 = FefRibbon.Enabled == null || FefRibbon.Enabled.Value;
            yield return Step("v198 ribbon off: the Log", delegate
            {
                FefRibbon.CloseExcept(null);
                if (FefRibbon.Enabled != null) FefRibbon.Enabled.Value = false;
                // With the ribbon off, the Log opens in its own layout with every tab.
                FairyAdventurersLog.Open(FairyAdventurersLog.Tab.Journal);
            }, 0.9f);
            yield return Step("v198 ribbon off: every tab", delegate
            {
                // The finally closes the Log and restores the ribbon setting even when a check
                // throws.
                try
                {
                    var tabs = FairyAdventurersLog.DrawnTabs.ToList();
                    Log("  legacy tabs: " + tabs.Count);
                    E(Recent(FairyAdventurersLog.DrawnFrame), "the Log isn't drawing");
                    foreach (FairyAdventurersLog.Tab t in Enumerable.Cast<FairyAdventurersLog.Tab>(Enum.GetValues(typeof(FairyAdventurersLog.Tab))))
                        E(tabs.Contains(t), "the legacy Log has no " + t + " tab");
                }
                finally
                {
                    FairyAdventurersLog.Close();
                    if (FefRibbon.Enabled != null) FefRibbon.Enabled.Value = ribbon0;
                }
            }, 0.1f);
            // The ribbon is turned off again because the previous step put the setting back.
            yield return Step("v198 ribbon off: the Bestiary tab opens the window", delegate
            {
                if (FefRibbon.Enabled != null) FefRibbon.Enabled.Value = false;
                FairyAdventurersLog.Open(FairyAdventurersLog.Tab.Bestiary);
            }, 0.8f);
            yield return Step("v198 ribbon off: Bestiary up", delegate
            {
                try
                {
                    E(FefBestiaryWindow.IsOpen && !FairyAdventurersLog.LogOpen, "the Bestiary window isn't up on its own");
                    // IsOpen must count the Bestiary window as open even though LogOpen is false.
                    E(FairyAdventurersLog.IsOpen, "FairyAdventurersLog.IsOpen doesn't cover the Bestiary (other windows key off it)");
                    E(Recent(FefBestiaryWindow.LastDrawFrame), "the Bestiary isn't drawing");
                }
                finally
                {
                    FairyAdventurersLog.Close();
                    if (FefRibbon.Enabled != null) FefRibbon.Enabled.Value = ribbon0;
                }
            }, 0.1f);
            // Puts the ribbon setting, open windows, selection and region back as setup found
            // them.
            yield return Step("v198 restore", delegate
            {
                if (FefRibbon.Enabled != null) FefRibbon.Enabled.Value = ribbon0;
                FefRibbon.CloseExcept(null);
                FairyAdventurersLog.Close();
                FefPortraits.Select(null);
                FefBestiaryWindow.SetRegion(0);
                // With no saved entry, the key is removed rather than left holding the test's
                // list.
                if (hadKnown) player.m_customData["fef_bestiary"] = savedKnown;
                else player.m_customData.Remove("fef_bestiary");
                Log("  screenshots in " + Dir);
            }, 0.3f);
        }

        /// <summary>
        /// Waits for the end of the frame so the capture holds the finished UI, then writes
        /// name.png into Dir, replacing an older file of that name. Any exception is logged as a
        /// warning instead of thrown, so a failed screenshot never fails the test.
        /// </summary>
        private static IEnumerable<object> Shot(string name)
        {
            yield return new WaitForEndOfFrame();
            try
            {
                Texture2D tex = ScreenCapture.CaptureScreenshotAsTexture();
                File.WriteAllBytes(Path.Combine(Dir, name + ".png"), ImageConversion.EncodeToPNG(tex));
                UnityEngine.Object.Destroy(tex);
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("[v198] screenshot " + name + ": " + e.Message);
            }
        }
    }
}
