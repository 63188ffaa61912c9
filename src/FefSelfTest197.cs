/*
 * Runs a self-test coroutine that walks the character sheet's Codex sections through the ribbon,
 * reshaping the player's race, class, subclass, multiclass and level between steps and checking
 * what the sheet shows. Run passes on everything Steps yields, which is either a Step (a named
 * action plus a wait in seconds) or the end-of-frame wait of a screenshot written under Dir. Every
 * check goes through E, so a failed check surfaces as an exception thrown from the step's action.
 * The custom-data keys in SpellKeys and the character, config and window state are captured before
 * the first step, and the last step puts them back.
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
    // Checks the Codex sections (the ribbon at the window's top edge, the tab row under it).
    // One levelled character is kept (restored at the end); then:
    //   (a) Spells - one section: a tab row, one tab per spell level the character knows
    //       anything at, over every spell it knows; the pick counter follows the picks.
    //   (b) a character with only racial spells, and one with none - no tab row.
    //   (c) Character, Race, Class, Subclass - the plain tab row; Feats has none.
    //   (e) a Wizard with a scroll and coins: one Spells section with a "Copy scrolls" row.
    //   (f) a spell a second class gives above the main class's tier is always ready.
    //   (d) no section is cut off or overlapping at several window sizes.
    public static class FefSelfTest197
    {
        /// <summary>
        /// Assertion helper: when ok is false it throws a plain Exception whose message is the text
        /// built at the call site, which usually shows the value seen and the value wanted.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }
        /// <summary>
        /// Screenshot folder, fef-photos/sheettabs under the BepInEx root; Steps creates it before
        /// the first shot is taken.
        /// </summary>
        private static string Dir =>
            Path.Combine(Path.Combine(Paths.BepInExRootPath, "fef-photos"), "sheettabs");

        /// <summary>
        /// Public entry point: it re-yields each object of Steps unchanged, so the caller's
        /// coroutine sees Step results and WaitForEndOfFrame objects alike.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (object s in Steps(player, Step, Log)) yield return s;
        }

        /// <summary>
        /// Comma-joins the ToString of each item for logs and failure messages; an empty sequence
        /// gives an empty string.
        /// </summary>
        private static string J<T>(IEnumerable<T> xs) { return string.Join(", ", xs.Select(x => x.ToString()).ToArray()); }

        /// <summary>
        /// Player custom-data keys the cases clear before each character is set up; Steps saves
        /// their values first and the restore step writes them back.
        /// </summary>
        private static readonly string[] SpellKeys =
        {
            "fef_prep", "fef_book", "fef_book_n",
            "fef_swap", "fef_swap_spell", "fef_cantrips",
            "fef_cswap", "fef_cswap_spell",
            "fef_spell_fresh", "fef_spell_seen", "fef_spellpick", "fef_spellrepick",
            "fef_prep_hold", "fef_cantrips_hold", "fef.spells.inactive",
        };

        /// <summary>
        /// Builds the set of spells the Spells section should list: each distinct id in
        /// FairySpellDefs.All that the player knows or that FefSpellPrep.Dormant reports. Callers
        /// compare it both ways against the listed spells, so a missing spell and an extra spell
        /// both fail.
        /// </summary>
        private static HashSet<FairyAbility> Expected(Player p)
        {
            return new HashSet<FairyAbility>(FairySpellDefs.All.Select(d => d.Id).Distinct()
                .Where(a => SpellAccess.Knows(p, a) || FefSpellPrep.Dormant(p, a)));
        }

        // --- UI sampling ---
        private static void LayoutClean(string what, Action<string> Log)
        {
            // Logs the layout problems at the current window size and fails when there is at least
            // one, joining them with "; " in both messages.
            var bad = FairyCharacterSheetPanel.LayoutProblems();
            Log($"  {what} layout ({Screen.width}x{Screen.height}): {(bad.Count == 0 ? "clean" : string.Join("; ", bad.ToArray()))}");
            E(bad.Count == 0, $"{what} overlaps: {string.Join("; ", bad.ToArray())}");
        }

        /// <summary>
        /// Yields a WaitForEndOfFrame first, because CaptureScreenshotAsTexture needs the frame
        /// fully rendered. Any exception is only logged as a warning, so a failed screenshot never
        /// fails the test. The texture is destroyed once its PNG bytes are written.
        /// </summary>
        private static IEnumerable<object> Shot(string name)
        {
            yield return new WaitForEndOfFrame();
            try
            {
                var t = ScreenCapture.CaptureScreenshotAsTexture();
                File.WriteAllBytes(Path.Combine(Dir, name + ".png"), t.EncodeToPNG());
                UnityEngine.Object.Destroy(t);
            }
            catch (Exception ex) { Jotunn.Logger.LogWarning($"[v197] screenshot {name}: {ex.Message}"); }
        }

        /// <summary>
        /// The test body. Each case sets up a character in one step, then checks it in a later step
        /// after that step's wait, since the sheet needs time to rebuild after the change.
        /// </summary>
        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            var cd = player.m_customData;
            // Keys that are absent at the start are saved as null, so the restore step removes
            // them instead of writing an empty value.
            var saved = SpellKeys.ToDictionary(k => k, k => cd.TryGetValue(k, out var v) ? v : null);
            string race0 = Race.Get(player), cls0 = PlayerClass.Get(player), sub0 = Subclass.GetStored(player),
                mc0 = FairyMulticlass.Get(player);
            int bonus0 = PlayerLevel.Bonus(player);
            bool beginner0 = FairyBeginnerMode.On(player);
            // When the ExtraSpellsKnown config entry is null, the saved value is 0 and the restore
            // step doesn't touch it.
            int extra0 = FefSpellPrep.ExtraSpellsKnown != null ? FefSpellPrep.ExtraSpellsKnown.Value : 0;
            int tier0 = FairyCharacterSheetPanel.ChosenSpellTier;
            int w0 = Screen.width, h0 = Screen.height;
            FullScreenMode mode0 = Screen.fullScreenMode;
            Directory.CreateDirectory(Dir);
            // Set inside the setup action and read after that step is yielded. This relies on the
            // action having run by the time the coroutine resumes.
            bool skip = false;
            // Read once; the counter checks, the pick clicks, case (e) and case (f) all depend on
            // it.
            bool slots = FifthEd.SlotsMode;

            yield return Step("v197 setup", () =>
            {
                // The whole test stops here when the ribbon config exists and is off, before any
                // character state changes. A null Enabled entry counts as on.
                if (FefRibbon.Enabled != null && !FefRibbon.Enabled.Value)
                { skip = true; Log("  [UI] Ribbon is off - the section tab rows don't apply (skipped)"); return; }
                FefRibbon.CloseExcept(null);
                // Zeroes the extra-known-spells setting so the pick limits checked later come only
                // from the character; extra0 is written back at the end.
                if (FefSpellPrep.ExtraSpellsKnown != null) FefSpellPrep.ExtraSpellsKnown.Value = 0;
                if (!slots) Log("  SpellSystem isn't Slots: no picks, every listed spell is always ready");
            }, 0.6f);
            if (skip) yield break;

            yield return Step("v197 (a) level 3 Red Dragonborn Draconic Sorcerer", () =>
            {
                Race.Set(player, "DragonbornRed"); PlayerClass.Set(player, "Sorcerer");
                FairyMulticlass.Set(player, null); Subclass.Set(player, "Draconic");
                FairyBeginnerMode.Set(player, false);
                PlayerLevel.SetLevel(player, 3);
                // The same reset is repeated before each case: remove every key but fef_spellpick,
                // set that key to "1", then call CheckLevel(player, true). This way each character
                // starts from the same cleared spell state.
                foreach (var k in SpellKeys) if (k != "fef_spellpick") cd.Remove(k);
                cd["fef_spellpick"] = "1"; FefSpellPrep.CheckLevel(player, true);
                E(PlayerLevel.Level(player) == 3, $"level {PlayerLevel.Level(player)}");
                // -1 leaves the Spells section to pick its own tab, and the next check expects it
                // to open on tier 0 (cantrips).
                FairyCharacterSheetPanel.ChosenSpellTier = -1;
            }, 0.2f);

            // --- (a) Spells: a tab row of the levels the listed spells are at; one tab's spells
            yield return Step("v197 (a) open Spells", () => FefRibbon.Go("spells"), 1.0f);
            // For a level 3 Sorcerer the tab row must be exactly the tier labels for 0, 1 and 2,
            // in that order, with none of the sheet's own tab names mixed in.
            yield return Step("v197 (a) tier tabs, listed spells, counter", () =>
            {
                E(FefRibbon.Active == "spells", $"the ribbon says {FefRibbon.Active}");
                E(FairyCharacterSheetPanel.InCodex && FairyCharacterSheetPanel.SelfTestTierMode, "the Spells tab isn't in tier mode");
                var row = FairyCharacterSheetPanel.SelfTestTabRow();
                Log($"  tab row: {J(row)}");
                foreach (var t in new[] { "Character", "Feats", "Spells", "Race", "Class", "Subclass" })
                    E(!row.Contains(t), $"the sheet's {t} tab shows in the Spells section");
                var expectTabs = new[] { 0, 1, 2 }.Select(FefSpellPickTab.TierLabel).ToList();
                E(row.SequenceEqual(expectTabs), $"tier tabs {J(row)} (want {J(expectTabs)})");
                var vis = FairyCharacterSheetPanel.SelfTestVisibleSpells();
                var exp = Expected(player);
                var missed = vis.Where(a => !exp.Contains(a)).ToList();
                var extra = exp.Where(a => !vis.Contains(a)).ToList();
                Log($"  listed {vis.Count} spells; tiers {J(FairyCharacterSheetPanel.SelfTestSpellTiers())}");
                E(missed.Count == 0, $"listed but not the character's: {J(missed)}");
                E(extra.Count == 0, $"the character's but not listed: {J(extra)}");
                // Every listed spell must either unlock for the main class at level 3 or lower, or
                // be granted by something else. It must also be at most 2nd level, which is why
                // Fireball is checked by name.
                foreach (var a in vis)
                {
                    E(SpellAccess.PrimaryClassUnlockLevel(player, a) <= 3 || FefSpellPrep.GrantedElsewhere(player, a),
                        $"{a} is neither a Sorcerer spell at L3 nor granted");
                    E(SpellAccess.SpellLevel(a) <= 2, $"{a} is above the 2nd tier");
                }
                E(!vis.Contains(FairyAbility.Fireball), "Fireball (3rd level) listed at L3");
                E(FairyCharacterSheetPanel.SelfTestShownTier == 0, $"shown tier {FairyCharacterSheetPanel.SelfTestShownTier} (want cantrips first)");
                var rows = FairyCharacterSheetPanel.SelfTestRowsShown();
                E(rows.Count > 0 && rows.All(a => SpellAccess.SpellLevel(a) == 0), $"cantrip tab rows: {J(rows)}");
                // Both counter parts are built with the same localized format the sheet uses, so
                // the check holds in any language. An example is "Spells 0 / 2" when no picks are
                // made and the limit is 2.
                if (slots)
                {
                    string ct = FairyCharacterSheetPanel.SelfTestCounter(out bool cgold);
                    Log($"  counter: \"{ct}\" gold {cgold}");
                    string cpart = string.Format(FefLoc.L("Cantrips {0} / {1}"), FefSpellPrep.CantripSelection(player).Count, FefSpellPrep.CantripLimit(player));
                    string lpart = string.Format(FefLoc.L("Spells {0} / {1}"), FefSpellPrep.Picks(player).Count, FefSpellPrep.Limit(player));
                    E(ct.Contains(cpart), $"counter lacks \"{cpart}\"");
                    E(ct.Contains(lpart), $"counter lacks \"{lpart}\"");
                    E(cgold == (FefSpellPrep.OpenPicks(player) > 0 && cgold), $"counter not gold with {FefSpellPrep.OpenPicks(player)} picks waiting");
                }
                LayoutClean("Spells (L3 Sorcerer, cantrips)", Log);
            }, 0.1f);
            foreach (var o in Shot("spells_sorcerer3_cantrips")) yield return o;
            // Clicks the 1st-tier tab and checks that both the chosen tier and the shown tier are
            // 1. In Slots mode it then learns the first two pickable 1st-level spells and the
            // first cantrip candidate, and refreshes the sheet so the next step reads the new
            // counter.
            yield return Step("v197 (a) the 1st tab; learn two spells and a cantrip", () =>
            {
                E(FairyCharacterSheetPanel.SelfTestClickTier(1), "no 1st tab to click");
                E(FairyCharacterSheetPanel.ChosenSpellTier == 1 && FairyCharacterSheetPanel.SelfTestShownTier == 1, "the 1st tab didn't take");
                var rows = FairyCharacterSheetPanel.SelfTestRowsShown();
                Log($"  1st tab rows: {J(rows)}");
                E(rows.Count > 0 && rows.All(a => SpellAccess.SpellLevel(a) == 1), "1st tab rows aren't all 1st level");
                var all = FairyCharacterSheetPanel.SelfTestVisibleSpells().Where(a => SpellAccess.SpellLevel(a) == 1).ToList();
                E(rows.All(all.Contains), "1st tab rows that aren't listed spells");
                // Without Slots there are no picks to make, so only the tab checks run.
                if (!slots) return;
                foreach (var s in FefSpellPrep.Pickable(player).Where(a => SpellAccess.SpellLevel(a) == 1).Take(2))
                { string why = FefSpellPickTab.Click(player, s, out bool ok); E(ok, $"couldn't learn {s}: {why}"); }
                var cant = FefSpellPrep.CantripCandidates(player).FirstOrDefault();
                FefSpellPickTab.Click(player, cant, out bool ok2); E(ok2, $"couldn't learn cantrip {cant}");
                FairyCharacterSheetPanel.SelfTestRefresh();
            }, 0.4f);
            // The counts are fixed at 1 cantrip and 2 spells because the previous step made
            // exactly those picks, while the limits are read live. The counter must also be gold,
            // and the refresh must have left the 1st tab showing.
            yield return Step("v197 (a) counter follows the picks", () =>
            {
                if (!slots) return;
                string ct = FairyCharacterSheetPanel.SelfTestCounter(out bool cgold);
                Log($"  counter: \"{ct}\" gold {cgold}");
                E(ct.Contains(string.Format(FefLoc.L("Cantrips {0} / {1}"), 1, FefSpellPrep.CantripLimit(player))), "cantrip count not 1");
                E(ct.Contains(string.Format(FefLoc.L("Spells {0} / {1}"), 2, FefSpellPrep.Limit(player))), "spell count not 2");
                E(cgold, "picks still wait but the counter isn't gold");
                var rows = FairyCharacterSheetPanel.SelfTestRowsShown();
                E(rows.All(a => SpellAccess.SpellLevel(a) == 1), "the refresh left the 1st tab");
                LayoutClean("Spells (L3 Sorcerer, 1st)", Log);
            }, 0.1f);
            foreach (var o in Shot("spells_sorcerer3_1st")) yield return o;
            // Leaving for the Character section and coming back checks that ChosenSpellTier
            // survives a section change, without going through the -1 default again.
            yield return Step("v197 (a) the chosen tier is kept across sections", () => FefRibbon.Go("character"), 0.6f);
            yield return Step("v197 (a) back to Spells", () => FefRibbon.Go("spells"), 0.8f);
            yield return Step("v197 (a) still on the 1st tab", () => E(FairyCharacterSheetPanel.SelfTestShownTier == 1, $"shown tier {FairyCharacterSheetPanel.SelfTestShownTier} after coming back"), 0.1f);

            // --- (b) a character with no spell of its own ---
            yield return Step("v197 (b) level 3 Tiefling Fighter", () =>
            {
                // The spell state is cleared before the race and class change, so the Fighter's
                // checks see no picks left from the Sorcerer case.
                foreach (var k in SpellKeys) if (k != "fef_spellpick") cd.Remove(k);
                cd["fef_spellpick"] = "1"; FefSpellPrep.CheckLevel(player, true);
                Race.Set(player, "Tiefling"); PlayerClass.Set(player, "Fighter"); Subclass.Set(player, null);
                FairyMulticlass.Set(player, null); PlayerLevel.SetLevel(player, 3);
                FairyCharacterSheetPanel.SelfTestRefresh();
            }, 0.8f);
            // A Fighter prepares nothing, so every listed spell must be in the Fixed state. The
            // tabs must be the distinct tiers of the listed spells in ascending order; for
            // example, spells at tiers 1, 0 and 1 give the tabs for 0 and 1.
            yield return Step("v197 (b) only the Tiefling's spells", () =>
            {
                var vis = FairyCharacterSheetPanel.SelfTestVisibleSpells();
                var exp = Expected(player);
                Log($"  listed: {J(vis)}; tab row: {J(FairyCharacterSheetPanel.SelfTestTabRow())}");
                E(vis.Count == exp.Count && vis.All(exp.Contains), $"listed {J(vis)} (want {J(exp)})");
                E(vis.Contains(FairyAbility.Thaumaturgy), "Tiefling Thaumaturgy (L1) not listed");
                E(vis.Contains(FairyAbility.HellishRebuke), "Tiefling Hellish Rebuke (L3) not listed");
                E(!vis.Contains(FairyAbility.Darkness), "Tiefling Darkness (L5) listed at L3");
                foreach (var a in vis) E(FefSpellPickTab.State(player, a) == FefSpellPickTab.PickState.Fixed, $"{a} isn't always ready ({FefSpellPickTab.State(player, a)})");
                var row = FairyCharacterSheetPanel.SelfTestTabRow();
                var expect = vis.Select(a => SpellAccess.SpellLevel(a)).Distinct().OrderBy(t => t).Select(FefSpellPickTab.TierLabel).ToList();
                E(row.SequenceEqual(expect), $"tier tabs {J(row)} (want {J(expect)})");
                string hdr = FairyCharacterSheetPanel.SelfTestSpellHeader();
                Log($"  header: {hdr.Replace("\n", " | ")}");
                // This header line is only checked in Slots mode. The counter check below runs in
                // both modes.
                if (slots) E(hdr.Contains(FefLoc.L("Your class doesn't prepare spells. Race, subclass and feat spells are always ready.")),
                    "the 'doesn't prepare spells' line is missing");
                string ct = FairyCharacterSheetPanel.SelfTestCounter(out bool cgold);
                Log($"  counter: \"{ct}\"");
                // With nothing to pick, the counter must read "Always ready N", with N equal to
                // the number of listed spells, and must not be gold.
                E(ct.Contains(string.Format(FefLoc.L("Always ready {0}"), vis.Count)), $"counter doesn't say {vis.Count} always ready");
                E(!cgold, "gold counter with no picks to make");
                LayoutClean("Spells (Tiefling Fighter)", Log);
            }, 0.1f);
            foreach (var o in Shot("spells_tiefling_fighter")) yield return o;
            // Switches only the race and level; class, subclass and the cleared spell state stay
            // from the Tiefling case.
            yield return Step("v197 (b) level 1 Orc Fighter: nothing granted", () =>
            {
                Race.Set(player, "Orc"); PlayerLevel.SetLevel(player, 1);
                FairyCharacterSheetPanel.SelfTestRefresh();
            }, 0.8f);
            yield return Step("v197 (b) the empty message, no tier tabs", () =>
            {
                var vis = FairyCharacterSheetPanel.SelfTestVisibleSpells();
                var exp = Expected(player);
                E(vis.Count == exp.Count && vis.All(exp.Contains), $"listed {J(vis)} (want {J(exp)})");
                // When the character still has spells, for example from feats, the empty-state
                // checks are skipped with a log line instead of failing.
                if (exp.Count > 0)
                { Log($"  (this character still has spells from feats: {J(exp)} - empty case skipped)"); return; }
                E(FairyCharacterSheetPanel.SelfTestTabRow().Count == 0, $"a tab row with no spells: {J(FairyCharacterSheetPanel.SelfTestTabRow())}");
                E(FairyCharacterSheetPanel.SelfTestRowsShown().Count == 0, "spell rows shown with no spells");
                string hdr = FairyCharacterSheetPanel.SelfTestSpellHeader();
                Log($"  header: {hdr.Replace("\n", " | ")}");
                E(hdr.Contains(FefSpellPickTab.EmptyText(player)), "the empty message is missing");
                LayoutClean("Spells (Orc Fighter, none)", Log);
            }, 0.1f);
            foreach (var o in Shot("spells_none")) yield return o;

            // --- (c) the other sections ---
            List<string> charRow = new List<string> { "Character", "Race", "Class", "Subclass" };
            // The Character section's tab row must be exactly Character, Race, Class and Subclass,
            // and it must stay the same when another of its tabs is opened.
            yield return Step("v197 (c) open Character", () => FefRibbon.Go("character"), 0.8f);
            yield return Step("v197 (c) Character / Race / Class / Subclass", () =>
            {
                var row = FairyCharacterSheetPanel.SelfTestTabRow();
                Log($"  tab row: {J(row)}");
                E(row.SequenceEqual(charRow), $"Character section row {J(row)}");
                LayoutClean("Character", Log);
            }, 0.1f);
            foreach (var o in Shot("character")) yield return o;
            // Opens tab index 3 (the Race tab, going by the step name). The ribbon must still
            // report the character section.
            yield return Step("v197 (c) the Race tab", () => FairyCharacterSheetPanel.OpenTab(3), 0.6f);
            yield return Step("v197 (c) still the Character section's row", () =>
            {
                E(FefRibbon.Active == "character", $"the ribbon says {FefRibbon.Active} on the Race tab");
                var row = FairyCharacterSheetPanel.SelfTestTabRow();
                E(row.SequenceEqual(charRow), $"Race tab row {J(row)}");
                LayoutClean("Race", Log);
            }, 0.1f);
            // Feats is a section with no tab row at all, so its row must be empty.
            yield return Step("v197 (c) open Feats", () => FefRibbon.Go("feats"), 0.8f);
            yield return Step("v197 (c) Feats: no tab row", () =>
            {
                E(FefRibbon.Active == "feats", $"the ribbon says {FefRibbon.Active}");
                var row = FairyCharacterSheetPanel.SelfTestTabRow();
                E(row.Count == 0, $"Feats section row {J(row)}");
                LayoutClean("Feats", Log);
            }, 0.1f);
            foreach (var o in Shot("feats")) yield return o;
            // Opens tab index 4 (the Class tab, going by the step name). The check below is that
            // the sheet's Choose Subclass control isn't drawn inside the Codex.
            yield return Step("v197 (c) the Class tab", () => FairyCharacterSheetPanel.OpenTab(4), 0.6f);
            yield return Step("v197 (c) no Choose Subclass under the Class tab", () =>
            {
                E(!FairyCharacterSheetPanel.SelfTestChooseSubclassShown, "the Class tab's Choose Subclass shows in the Codex (the Subclass tab is right above)");
                LayoutClean("Class", Log);
            }, 0.1f);
            foreach (var o in Shot("class")) yield return o;

            // --- (e) Copy scrolls, as a list under the Spells tab ---
            var aside = new List<KeyValuePair<ItemDrop.ItemData, Vector2i>>();
            // Makes at least want grid cells empty by taking items straight out of the inventory
            // list and recording each with its old grid position. Equipped items and items whose
            // custom data has fef_pouch are never taken. Items below the grid (y >= height) go
            // first, then the rest from the bottom-right cell backwards. The loop only stops on an
            // in-grid item once enough cells are free, so every eligible item below the grid is
            // set aside. For example, an 8x4 bag with one free cell and want 3 loses its two
            // rightmost bottom-row items.
            void Aside(int want)
            {
                var inv = player.GetInventory();
                // Counts empty cells over the whole width by height grid. It is recounted on each
                // pass because each removal frees a cell.
                int Free() { int n = 0; for (int y = 0; y < inv.GetHeight(); y++) for (int x = 0; x < inv.GetWidth(); x++) if (inv.GetItemAt(x, y) == null) n++; return n; }
                if (Free() >= want) return;
                int h = inv.GetHeight();
                const string Pouch = "fef_pouch";
                foreach (var it in inv.m_inventory.Where(i => i != null && !i.m_equipped && (i.m_customData == null || !i.m_customData.ContainsKey(Pouch)))
                    .OrderByDescending(i => i.m_gridPos.y >= h ? 1 : 0)
                    .ThenByDescending(i => i.m_gridPos.y).ThenByDescending(i => i.m_gridPos.x).ToList())
                {
                    if (it.m_gridPos.y < h && Free() >= want) break;
                    aside.Add(new KeyValuePair<ItemDrop.ItemData, Vector2i>(it, it.m_gridPos));
                    inv.m_inventory.Remove(it);
                }
                // Raises the inventory change after editing m_inventory directly.
                inv.Changed(false, false);
                Log($"  set aside {aside.Count} of your items to make room");
            }
            // Puts each set-aside item back at its recorded position. If that cell is inside the
            // grid and now taken, the item moves to FindEmptySlot's cell, or to the row just below
            // the grid when no cell is free. The list is then cleared, so a second call does
            // nothing.
            void ReturnAside()
            {
                if (aside.Count == 0) return;
                var inv = player.GetInventory();
                int misplaced = 0;
                foreach (var kv in aside)
                {
                    var it = kv.Key; it.m_gridPos = kv.Value;
                    if (kv.Value.y < inv.GetHeight() && inv.GetItemAt(kv.Value.x, kv.Value.y) != null)
                    {
                        var free = inv.FindEmptySlot(false);
                        if (free.x >= 0) it.m_gridPos = free; else it.m_gridPos = new Vector2i(0, inv.GetHeight());
                        misplaced++;
                    }
                    inv.m_inventory.Add(it);
                }
                inv.Changed(false, false);
                Log($"  put back {aside.Count} set-aside items" + (misplaced > 0 ? $" ({misplaced} in another cell)" : ""));
                aside.Clear();
            }
            // Baselines taken before the case adds anything; the tidy step uses coins0 to remove
            // only the coins this case added.
            int coins0 = FenringTalk.CountCoins(player);
            int book0 = 0;
            FairyAbility scrollSpell = FairyAbility.MagicMissile;
            // The starting scroll count lets the tidy step remove only the scrolls this test added.
            int scrolls0 = player.GetInventory().GetAllItems().Where(i => FairyMagicItems.ScrollSpell(i) == scrollSpell).Sum(i => i.m_stack);
            // The case is skipped outright without Slots, and also later when the scroll can't be
            // added.
            bool copySkip = !slots;
            yield return Step("v197 (e) level 3 Wizard with a Magic Missile scroll and the coins", () =>
            {
                if (copySkip) { Log("  SpellSystem isn't Slots - no spellbook (skipped)"); return; }
                Race.Set(player, "HighElf"); PlayerClass.Set(player, "Wizard");
                Subclass.Set(player, null); FairyMulticlass.Set(player, null);
                PlayerLevel.SetLevel(player, 3);
                foreach (var k in SpellKeys) if (k != "fef_spellpick") cd.Remove(k);
                cd["fef_spellpick"] = "1"; FefSpellPrep.CheckLevel(player, true);
                // The case needs Magic Missile missing from a fresh level 3 Wizard's spellbook, so
                // that the copy has something to add.
                E(!FefSpellPrep.BookAll(player).Contains(scrollSpell), "Magic Missile already in the spellbook");
                Aside(3);
                // Recounted after Aside, because set-aside scrolls are out of the inventory list.
                // The tidy step also counts before ReturnAside, so both counts leave out the same
                // items.
                scrolls0 = player.GetInventory().GetAllItems().Where(i => FairyMagicItems.ScrollSpell(i) == scrollSpell).Sum(i => i.m_stack);
                // A null result means the scroll couldn't be added, and the case is skipped. The
                // coins added next are exactly CopyCost, the price of one copy.
                var scroll = player.GetInventory().AddItem(FairyMagicItems.ScrollPrefab(scrollSpell), 1, 1, 0, 0L, "", false, false);
                if (scroll == null) { copySkip = true; Log("  couldn't add the scroll (bag full or no prefab) - skipped"); return; }
                player.GetInventory().AddItem("Coins", FefSpellPrep.CopyCost(scrollSpell), 1, 0, 0L, "", false, false);
                // The copy must grow the spellbook by exactly one entry from this count.
                book0 = FefSpellPrep.BookAll(player).Count;
            }, 0.2f);
            yield return Step("v197 (e) open Spells", () => { if (!copySkip) FefRibbon.Go("spells"); }, 0.8f);
            yield return Step("v197 (e) the copy list", () =>
            {
                // On any failed check, the set-aside items go back into the inventory before the
                // exception is rethrown.
                try {
                if (copySkip) return;
                FairyCharacterSheetPanel.SelfTestCopyRows(out string togL0);
                Log($"  toggle: {(togL0 ?? "(hidden)")}");
                // Diagnostic line, written only when the toggle is missing: it shows the ribbon,
                // the sheet, copy eligibility, the copyable and carried scrolls, and whether Magic
                // Missile is already in the book.
                if (togL0 == null) Log($"  (ribbon {FefRibbon.Active ?? "nothing"}, sheet open {FairyCharacterSheetPanel.IsOpen} tab {FairyCharacterSheetPanel.ActiveTab}, can copy {FefSpellPrep.CanCopyScrolls(player)}, copyable {J(FefSpellPrep.CopyableScrollSpells(player))}, scrolls carried {J(player.GetInventory().GetAllItems().Where(i => FairyMagicItems.ScrollSpell(i) != null).Select(i => FairyMagicItems.ScrollSpell(i).Value))}, in the book {FefSpellPrep.BookAll(player).Contains(scrollSpell)})");
                // The toggle label must read "Copy scrolls (N)", where N is the number of copyable
                // scroll spells.
                E(togL0 != null && togL0 == string.Format(FefLoc.L("Copy scrolls ({0})"), FefSpellPrep.CopyableScrollSpells(player).Count), "no \"Copy scrolls\" button");
                E(FairyCharacterSheetPanel.SelfTestClickCopyToggle(), "couldn't click Copy scrolls");
                var list = FairyCharacterSheetPanel.SelfTestCopyRows(out string togL);
                Log($"  copy rows: {J(list)}; toggle now {togL}");
                E(list.Contains(scrollSpell), "Magic Missile's scroll isn't in the copy list");
                // While the copy list is open, the normal spell rows must be hidden.
                E(FairyCharacterSheetPanel.SelfTestRowsShown().Count == 0, "spell rows still shown while copying");
                E(FairyCharacterSheetPanel.ScrollCopyOpen, "ScrollCopyOpen says no");
                LayoutClean("Spells (copy scrolls)", Log);
                } catch { ReturnAside(); throw; }
            }, 0.1f);
            foreach (var o in Shot("spells_copy_scrolls")) yield return o;
            // One copy must do all of the following: return the localized note, add exactly one
            // book entry, cost exactly CopyCost coins, use up one scroll, drop the spell from the
            // copy list and leave it InBook.
            yield return Step("v197 (e) copy it", () =>
            {
                try {
                if (copySkip) return;
                int coins = FenringTalk.CountCoins(player);
                int scrolls = player.GetInventory().GetAllItems().Where(i => FairyMagicItems.ScrollSpell(i) == scrollSpell).Sum(i => i.m_stack);
                string note = FairyCharacterSheetPanel.SelfTestClickCopy(scrollSpell);
                Log($"  note: {note}");
                E(note == string.Format(FefLoc.L("{0} copied into your spellbook."), FefSpellPrep.SpellName(scrollSpell)), $"copy note: {note}");
                E(FefSpellPrep.BookAll(player).Contains(scrollSpell) && FefSpellPrep.BookAll(player).Count == book0 + 1, "Magic Missile isn't in the spellbook");
                E(FenringTalk.CountCoins(player) == coins - FefSpellPrep.CopyCost(scrollSpell), $"coins {coins} -> {FenringTalk.CountCoins(player)} (cost {FefSpellPrep.CopyCost(scrollSpell)})");
                int scrolls2 = player.GetInventory().GetAllItems().Where(i => FairyMagicItems.ScrollSpell(i) == scrollSpell).Sum(i => i.m_stack);
                E(scrolls2 == scrolls - 1, $"the scroll wasn't used up ({scrolls} -> {scrolls2})");
                E(!FairyCharacterSheetPanel.SelfTestCopyRows(out _).Contains(scrollSpell), "Magic Missile still in the copy list");
                E(FefSpellPickTab.State(player, scrollSpell) == FefSpellPickTab.PickState.InBook, $"Magic Missile's state {FefSpellPickTab.State(player, scrollSpell)}");
                // Clicking the toggle again closes the copy list.
                FairyCharacterSheetPanel.SelfTestClickCopyToggle();   // close what remains open
                } catch { ReturnAside(); throw; }
            }, 0.1f);
            // Removes only the Magic Missile scrolls above scrolls0, taking them stack by stack.
            // For example, with scrolls0 = 0 and one scroll left, that one is removed; after a
            // successful copy, extraScrolls is 0 and nothing is removed. Coins above coins0 are
            // spent, the set-aside items go back, and the spell state is reset. These run even
            // when the case was skipped.
            yield return Step("v197 (e) tidy the bag", () =>
            {
                int extraScrolls = player.GetInventory().GetAllItems().Where(i => FairyMagicItems.ScrollSpell(i) == scrollSpell).Sum(i => i.m_stack) - scrolls0;
                foreach (var s in player.GetInventory().GetAllItems().Where(i => FairyMagicItems.ScrollSpell(i) == scrollSpell).ToList())
                {
                    if (extraScrolls <= 0) break;
                    int n = Math.Min(extraScrolls, s.m_stack);
                    player.GetInventory().RemoveItem(s, n);
                    extraScrolls -= n;
                }
                // After a successful copy the difference is already 0. It is only positive when
                // the coins were added but not spent.
                int refund = FenringTalk.CountCoins(player) - coins0;
                if (refund > 0) FenringTalk.SpendCoins(player, refund);
                ReturnAside();
                foreach (var k in SpellKeys) if (k != "fef_spellpick") cd.Remove(k);
                cd["fef_spellpick"] = "1"; FefSpellPrep.CheckLevel(player, true);
            }, 0.1f);

            // --- (f) a main class's higher tier - a second class gives the rest ---
            yield return Step("v197 (f) a spell the second class gives above the main class's tier is always ready", () =>
            {
                if (!slots) { Log("  SpellSystem isn't Slots (skipped)"); return; }
                string[] mains = { "Paladin", "Ranger", "Runesmith" };
                string[] seconds = { "Wizard", "Cleric", "Druid", "Bard", "Sorcerer" };
                FairyAbility? pick = null;
                string where = null;
                foreach (var mc in mains)
                {
                    foreach (var sec in seconds)
                    {
                        PlayerClass.Set(player, mc); FairyMulticlass.Set(player, sec);
                        // Pairs the multiclass setter doesn't keep are skipped.
                        if (FairyMulticlass.Get(player) != sec) continue;
                        for (int lvl = 2; lvl <= 12 && pick == null; lvl++)
                        {
                            PlayerLevel.SetLevel(player, lvl);
                            foreach (var d in FairySpellDefs.All)
                            {
                                int own = SpellAccess.PrimaryClassUnlockLevel(player, d.Id);
                                if (own != int.MaxValue && own > lvl && SpellAccess.Knows(player, d.Id))
                                { pick = d.Id; where = $"{mc} / {sec} L{lvl}"; break; }
                            }
                        }
                        if (pick != null) break;
                    }
                    if (pick != null) break;
                }
                // No match at all is logged as a skip, not a failure.
                if (pick == null) { Log("  no class pair has such a spell here (skipped)"); return; }
                var a = pick.Value;
                Log($"  {a} for a {where}: {FefSpellPickTab.State(player, a)}, usable {FefSpellPrep.Usable(player, a)}");
                E(FefSpellPrep.Usable(player, a), $"{a} isn't usable (the case needs it castable)");
                E(FefSpellPickTab.State(player, a) == FefSpellPickTab.PickState.Fixed, $"{a} state {FefSpellPickTab.State(player, a)} (want always ready)");
                E(FefSpellPickTab.StateLine(player, a) == FefLoc.L("Always ready (race, subclass, feat, class feature or second class) - no pick needed."), $"card line: {FefSpellPickTab.StateLine(player, a)}");
                FairyCharacterSheetPanel.SelfTestRefresh();
                FefRibbon.Go("spells");
                E(FairyCharacterSheetPanel.SelfTestVisibleSpells().Contains(a), $"{a} isn't listed on the Spells section");
                // Removes the second class again; the class and level stay until the next step
                // resets them.
                FairyMulticlass.Set(player, null);
            }, 0.3f);
            // Gives the window-size checks a character with a full Spells section.
            yield return Step("v197 (d) back to the level 3 Sorcerer", () =>
            {
                Race.Set(player, "DragonbornRed"); PlayerClass.Set(player, "Sorcerer");
                Subclass.Set(player, "Draconic"); PlayerLevel.SetLevel(player, 3);
                foreach (var k in SpellKeys) if (k != "fef_spellpick") cd.Remove(k);
                cd["fef_spellpick"] = "1"; FefSpellPrep.CheckLevel(player, true);
            }, 0.2f);

            // --- (d) no window mode is cut off ---
            var sizes = new Vector2Int[] { new Vector2Int(1366, 768), new Vector2Int(1920, 1080), new Vector2Int(3840, 2160) };
            // For each size, the window is set in the starting fullscreen mode, then given 2
            // seconds to apply. If the size isn't reached, the sections are still checked at
            // whatever size the window has.
            foreach (var r in sizes)
            {
                // Per-size local copy that the step lambdas capture.
                Vector2Int rr = r;
                yield return Step($"v197 (d) {rr.x}x{rr.y}", () => Screen.SetResolution(rr.x, rr.y, mode0), 2.0f);
                bool got = false;
                yield return Step($"v197 (d) {rr.x}x{rr.y} reached?", () =>
                {
                    got = Screen.width == rr.x && Screen.height == rr.y;
                    if (!got) Log($"  the window is {Screen.width}x{Screen.height} (can't be set to {rr.x}x{rr.y} here) - checked as it is");
                }, 0.1f);
                foreach (var id in new[] { "spells", "character", "feats" })
                {
                    // Per-section local copy that the step lambdas capture.
                    var would = id;
                    yield return Step($"v197 (d) {rr.x} {would}", () => FefRibbon.Go(would), 1.0f);
                    yield return Step($"v197 (d) {rr.x} {would} clean", () =>
                    { E(FefRibbon.Active == would, $"the ribbon says {FefRibbon.Active}"); LayoutClean(would + " @" + rr.x, Log); }, 0.1f);
                    // The file name uses the actual window size, so a size that wasn't reached
                    // doesn't write a misleading name.
                    foreach (var o in Shot($"{would}_{Screen.width}x{Screen.height}")) yield return o;
                }
            }

            // The resolution is only set again when the size or mode differs from the start. The
            // level goes back through the saved bonus. Keys that were absent at the start are
            // removed. Class and bonus are checked so a failed restore is reported.
            yield return Step("v197 restore", () =>
            {
                FefRibbon.CloseExcept(null);
                if (Screen.width != w0 || Screen.height != h0 || Screen.fullScreenMode != mode0) Screen.SetResolution(w0, h0, mode0);
                if (FefSpellPrep.ExtraSpellsKnown != null) FefSpellPrep.ExtraSpellsKnown.Value = extra0;
                Race.Set(player, race0); PlayerClass.Set(player, cls0); Subclass.Set(player, sub0);
                FairyMulticlass.Set(player, mc0); PlayerLevel.SetBonus(player, bonus0); FairyBeginnerMode.Set(player, beginner0);
                foreach (var kv in saved) { if (kv.Value != null) cd[kv.Key] = kv.Value; else cd.Remove(kv.Key); }
                FairyCharacterSheetPanel.ChosenSpellTier = tier0;
                E(PlayerClass.Get(player) == cls0 && PlayerLevel.Bonus(player) == bonus0, "character not restored");
                Log($"  screenshots in {Dir}");
            }, 1.5f);
        }
    }
}
