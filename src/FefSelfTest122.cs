/*
 * Runs a scripted in-game self-test that covers the action bar, rune rules and inventory badges,
 * character sheet pages, short rest timing, free undo of cantrip picks, spell ordering, the end of
 * flight with feather falling, and darkvision at night. Run hands out the stages of Steps one by
 * one; each stage is passed to the caller's Step function with a label, an action and a wait in
 * seconds. Every check goes through E, which throws with a message when it fails. Locals such as
 * knife, ring, parked and hp0 carry state from one stage to the next, so the stages depend on
 * running in this order. Race, class and the two hotbar keys are captured at the start and put
 * back by the final cleanup stage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace FairyRace;

// v1.2.2 self-test: the action bar, item badges, the character sheet, rests, flight and darkvision.
public static class FefSelfTest122
{
    /// <summary>
    /// Throws an Exception carrying the message whenever the condition is false.
    /// </summary>
    static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

    /// <summary>
    /// Exposes Steps as an IEnumerator so it can run as a coroutine, passing every value through
    /// unchanged.
    /// </summary>
    public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
    {
        foreach (var b in Steps(player, Step, Log)) yield return b;
    }

    /// <summary>
    /// An iterator, so none of its code runs until enumeration starts, and each block runs only
    /// when the enumerator reaches it.
    /// </summary>
    static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
    {
        // Screenshots go into a "fef-photos" folder under the BepInEx root.
        var dir = Path.Combine(Paths.BepInExRootPath, "fef-photos");
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(dir);
        // Prefixes the name and adds .png. For example, Shot("hotbar") writes
        // fef-photos/v122_hotbar.png, and Unity saves the capture at the end of the frame.
        void Shot(string n) => ScreenCapture.CaptureScreenshot(Path.Combine(dir, "v122_" + n + ".png"));

        // Snapshot for the final cleanup stage.
        var race0 = Race.Get(player); var cls0 = PlayerClass.Get(player);
        // Null when the key is absent, so cleanup removes the key instead of writing a null into
        // it.
        var layout0 = player.m_customData.TryGetValue("fef_hotbar", out var a0) ? a0 : null;
        var seen0 = player.m_customData.TryGetValue("fef_hotbar_seen", out var a1) ? a1 : null;
        var tr = player.GetComponent<FairyTraits>();

        // Pins the clock at 0.5 until the darkvision stages move it to 0.
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.5f;

        // Open ground for the steps below.
        void Open()
        {
            // Moves to a spot found by the older self-test, raised 0.3 units above it.
            var spot = FefSelfTest120.OpenSpot(player);
            player.TeleportTo(spot + Vector3.up * 0.3f, player.transform.rotation, false);
        }
        yield return Step("v122 open ground", Open, 5f);

        // ============ The action bar ============================================

        yield return Step("v122 hotbar: fresh layout", () =>
        {
            // With the bar turned off, the whole action-bar section fails here.
            E(FefHotbar.On, "hotbar off");
            // Forces a HighElf Warlock and fills empty spell picks, then clears the bar and
            // refills it, so the expected layout is known.
            Race.Set(player, "HighElf"); PlayerClass.Set(player, "Warlock");
            FefSpellPrep.DebugFillEmpty(player);
            FefHotbar.Clear(player);
            FefHotbar.PlaceNewAbilities(player);
            var L = FefHotbar.Layout(player);
            Log("  layout: " + string.Join(" | ", L.Select(x => x ?? "-")));
            Log("  keys: " + string.Join(" ", Enumerable.Range(0, 10).Select(FefHotbar.KeyLabel)));
            // Index 0 is kept empty for the Cast spell key, and class ability 1 must land at index
            // 1.
            E(L[0] is null, "slot 1 (cast spell) holds an action");
            E(L[1] == "C1", "class ability 1 not in slot 2");
            // Slot 1's label must match the description of the Cast spell key binding.
            E(FefHotbar.KeyLabel(0) == FairyKeybinds.Describe(FairyRacePlugin.CastSpellKey), "slot 1 isn't the Cast spell key");
            E(FefHotbar.KeyLabel(1).Length > 0, "slot 2 has no key");

            // The palette must not list S:EldritchBlast, since class ability 1 already covers it.
            E(!FefHotbar.Available(player).Any(a => a.Id == "S:EldritchBlast"), "warlock palette lists Eldritch Blast twice");
            // Class ability 1 is on the bar, so the blast is left out of the
            // Next spell / Previous spell cycle...
            E(!tr.DebugSelectSpell(FairyAbility.EldritchBlast), "Eldritch Blast in Next/Previous while class ability 1 is on the bar");
            // ...and back in once class ability 1 is off the bar.
            var pre = (string[])L.Clone(); pre[1] = null;
            // Saves a copy with slot 2 emptied. L itself is left as it was, so the next save can
            // put the original layout back.
            FefHotbar.Save(player, pre);
            E(tr.DebugSelectSpell(FairyAbility.EldritchBlast), "Eldritch Blast missing from Next/Previous with class ability 1 off the bar");
            FefHotbar.Save(player, L);
            // HotbarSelectedSpell is the spell slot 1 would cast.
            E(tr.HotbarSelectedSpell() != null, "nothing selected for slot 1");
            Log("  slot 1 casts " + tr.HotbarSelectedSpell().Id);
            var avail = FefHotbar.Available(player);
            Log("  available: " + string.Join(", ", avail.Select(a => a.Id + "=" + a.Name)));
            // Palette ids that start with "S:" are spells.
            E(avail.Any(a => a.Id.StartsWith("S:")), "no spells in the palette");
        }, 1.5f);

        yield return Step("v122 hotbar: spell in slot 10", () =>
        {
            // Picks a known cantrip (level 0) that is off cooldown and is not Eldritch Blast. If
            // none matches, it takes any cantrip.
            var spell = tr.HotbarKnownSpells().FirstOrDefault(d => SpellAccess.SpellLevel(d.Id) == 0
                && tr.GetCantripCooldownRemaining(d.Id) <= 0f && d.Id != FairyAbility.EldritchBlast)
                        ?? tr.HotbarKnownSpells().FirstOrDefault(d => SpellAccess.SpellLevel(d.Id) == 0);
            E(spell != null, "warlock knows no cantrip");
            var L = (string[])FefHotbar.Layout(player).Clone();
            // Index 9 is slot 10. Bar entries store spells as "S:" plus the spell id.
            L[9] = "S:" + spell.Id;
            FefHotbar.Save(player, L);
            Log("  slot 10 = " + spell.Id + " (cooldown " + tr.GetCantripCooldownRemaining(spell.Id).ToString("0.0") + ")");
        }, 1f);

        // A spell on the bar leaves the Next/Previous cycle and comes back
        // once it's taken off the bar.
        yield return Step("v122 hotbar: bar spell leaves the cycle", () =>
        {
            // SpellOf reads the "S:" entry. .Value throws if slot 10 holds no spell, so this
            // relies on the stage before it.
            var spell = FefHotbar.SpellOf(FefHotbar.Layout(player)[9]).Value;
            E(!tr.DebugSelectSpell(spell), "spell on the bar is still in Next/Previous");
            var L = (string[])FefHotbar.Layout(player).Clone();
            L[9] = null;
            FefHotbar.Save(player, L);
            E(tr.DebugSelectSpell(spell), "spell taken off the bar didn't come back to the cycle");
            // Puts the spell back in slot 10 for the cast stage.
            L[9] = "S:" + spell;
            FefHotbar.Save(player, L);
        }, 0.3f);

        // A class ability and the cantrip it comes from share their cooldown.
        yield return Step("v122 warlock blast cooldown", () =>
        {
            // Clears both sides of the cooldown: the C1 bar cooldown, and the private ready time
            // set through Harmony's Traverse. With both cleared, the trigger isn't blocked by an
            // earlier cast.
            FefAbilityCd.Clear("C1");
            var cs = player.GetComponent<FairyClassState>();
            Traverse.Create(cs).Field("_eldritchBlastReadyAt").SetValue(0f);
            cs.TriggerClassKeys("Warlock", true, false);
            var cls = FefAbilityCd.Remaining("C1");
            // Passes when the two values are within 0.3 s. For example, a class value of 7.9
            // against a cantrip value of 8.0 differs by 0.1 and passes.
            var cant = tr.CantripCooldownFor(FairyAbility.EldritchBlast, 8f);
            Log("  class Eldritch Blast cooldown " + cls.ToString("0.00") + " (cantrip " + cant.ToString("0.00") + ")");
            E(Mathf.Abs(cls - cant) < 0.3f, "cooldown doesn't match the cantrip");
        }, 0.5f);

        yield return Step("v122 hotbar: cast from slot", () =>
        {
            var spell = FefHotbar.SpellOf(FefHotbar.Layout(player)[9]).Value;
            var before = tr.GetCantripCooldownRemaining(spell);
            // FireSpellSlot returns false when slot index 9 doesn't cast.
            E(FefHotbarHud.FireSpellSlot(player, 9), "slot didn't cast");
            var after = tr.GetCantripCooldownRemaining(spell);
            Log("  cooldown " + before.ToString("0.0") + " -> " + after.ToString("0.0"));
            // A cooldown above 0.1 s right after the cast shows that the cast really started it.
            E(after > 0.1f, "no cooldown after the cast");
        }, 0.6f);

        yield return Step("v122 hotbar: photo", () =>
        {
            // Closes the inventory so the photo shows the bar alone.
            InventoryGui.instance?.Hide();
            Log("  bar rect " + FefHotbarHud.BarRect + " screen " + Screen.width + "x" + Screen.height);
            var hud = Hud.instance;
            foreach (var r in new[] { hud.m_staminaBar2Root, hud.m_eitrBarRoot, hud.m_healthBarRoot })
            {
                if (r == null) continue;
                // Unity fills the corners in the order bottom-left, top-left, top-right,
                // bottom-right.
                var c = new Vector3[4]; r.GetWorldCorners(c);
                // Flips y to GUI coordinates, where y grows downwards, so the top-left corner
                // gives the meter's upper edge.
                Log("  " + r.name + " gui y " + (Screen.height - c[1].y).ToString("0") + ".." + (Screen.height - c[0].y).ToString("0")
                    + " x " + c[0].x.ToString("0") + ".." + c[2].x.ToString("0"));
            }
            Shot("hotbar");
        }, 1f);

        yield return Step("v122 hotbar: bar clear of the meters", () =>
        {
            // BarRect is in GUI coordinates, so yMax is the bar's bottom edge on screen.
            var b = FefHotbarHud.BarRect;
            E(b.width > 10f, "bar not drawn");
            var hud = Hud.instance;
            foreach (var r in new[] { hud.m_staminaBar2Root, hud.m_eitrBarRoot })
            {
                if (r == null) continue;
                var cg = r.GetComponent<CanvasGroup>();
                // A meter faded out by its CanvasGroup cannot overlap anything.
                if (cg != null && cg.alpha < 0.01f) { Log("  " + r.name + " hidden (compact HUD)"); continue; }
                var c = new Vector3[4]; r.GetWorldCorners(c);
                var top = Screen.height - c[1].y;
                // Skips meters that don't share any x range with the bar, and meters whose top
                // lies in the upper half of the screen.
                if (c[2].x < b.x || c[0].x > b.xMax || top <= Screen.height * 0.5f) continue;
                // The bar's bottom must sit at or above the meter's top. With a 1080-pixel screen
                // and a meter top at 1000, a yMax of 990 passes and 1010 fails.
                E(b.yMax <= top, r.name + " overlaps the hotbar");
            }
        }, 0.2f);

        yield return Step("v122 hotbar: inventory + palette", () =>
        {
            // The palette is shown alongside the open inventory for the photo.
            InventoryGui.instance?.Show(null, 1);
            FefHotbarHud.DebugPalette(true);
        }, 1.2f);
        yield return Step("v122 hotbar: palette photo", () => Shot("hotbar_palette"), 1f);
        yield return Step("v122 hotbar: close", () =>
        {
            FefHotbarHud.DebugPalette(false);
            InventoryGui.instance?.Hide();
        }, 0.8f);

        // ============ Runes + badges ============================================

        // A knife already carrying magic can't be runed.
        var parked = new List<ItemDrop.ItemData>();
        // Shared with the badge stages and with cleanup, which checks each for null.
        ItemDrop.ItemData knife = null, ring = null;
        yield return Step("v122 make room", () =>
        {
            var inv = player.GetInventory();
            foreach (var it in inv.GetAllItems().ToList())
            {
                // Stops once 4 slots are free. Equipped items stay; every removed item is kept in
                // parked and added back in the badge cleanup.
                if (inv.GetEmptySlots() >= 4) break;
                if (it.m_equipped) continue;
                inv.RemoveItem(it); parked.Add(it);
            }
            Log("  parked " + parked.Count + ", empty " + inv.GetEmptySlots());
        }, 0.3f);

        yield return Step("v122 runes: magical knife", () =>
        {
            // AddItem gives null when the item can't be added.
            knife = player.GetInventory().AddItem("KnifeFlint", 1, 1, 0, 0L, "", false, false);
            E(knife != null, "no knife");
            // The "fef_ench" custom data key holds the enchantment id, and "Venom" makes the knife
            // magical.
            knife.m_customData["fef_ench"] = "Venom";
            player.EquipItem(knife, true);
        }, 0.6f);

        yield return Step("v122 runes: +1 rune refused", () =>
        {
            // Rune rules: a rune is refused on an item with other magic and leaves that magic in
            // place, a lower rune can't replace a higher one, and a higher rune replaces a lower
            // one.
            E(!FefSrdItems.ApplyRune(player, "Weapon1"), "rune applied to a magical item");
            E(FefSrdItems.EnchOf(knife)?.Id == "Venom", "magic was overwritten");
            knife.m_customData["fef_ench"] = "Weapon2";
            E(!FefSrdItems.ApplyRune(player, "Weapon1"), "+1 lowered a +2");
            E(FefSrdItems.ApplyRune(player, "Weapon3"), "+3 didn't raise a +2");
            E(FefSrdItems.EnchOf(knife)?.Id == "Weapon3", "not +3");
            // Leaves the knife magical with a non-rune enchantment for the badge count.
            knife.m_customData["fef_ench"] = "FlameTongue";
        }, 0.5f);

        yield return Step("v122 badges: ring", () =>
        {
            ring = player.GetInventory().AddItem("FEF_SRD_RingWarmth", 1, 1, 0, 0L, "", false, false);
            // The ring stays null when it can't be added, and later stages allow for that.
            if (ring != null) player.EquipItem(ring, true);
            Log("  ring " + (ring != null) + " equipped=" + (ring != null && player.IsItemEquiped(ring)));
            // The inventory must be open for the grid badges to be drawn.
            InventoryGui.instance?.Show(null, 1);
        }, 1.2f);

        yield return Step("v122 badges: photo", () =>
        {
            var grid = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;
            int equipped = 0, magical = 0;
            if (grid != null)
                foreach (Transform e in grid.m_gridRoot)
                {
                    // Only grid elements with an active FEF_Badges child are counted.
                    var badges = e.Find("FEF_Badges");
                    if (badges == null || !badges.gameObject.activeSelf) continue;
                    // An enabled Edge0 image counts as an equipped frame, and an enabled Gem image
                    // counts as a magic gem.
                    if (badges.Find("Edge0")?.GetComponent<Image>()?.enabled == true) equipped++;
                    if (badges.Find("Gem")?.GetComponent<Image>()?.enabled == true) magical++;
                }
            Log("  equipped frames " + equipped + ", magic gems " + magical);
            var inv = player.GetInventory();
            // Logs item positions and grid size for diagnosis only; none of it is asserted.
            Log("  knife " + (knife == null ? "-" : knife.m_gridPos + (player.IsItemEquiped(knife) ? " equipped" : ""))
                + ", ring " + (ring == null ? "-" : ring.m_gridPos + (player.IsItemEquiped(ring) ? " equipped" : ""))
                + ", grid " + (grid == null ? "-" : grid.m_elements.Count + " elements, " + grid.GetInventory()?.GetWidth() + "x" + grid.GetInventory()?.GetHeight()
                    + (grid.GetInventory() == inv ? "" : " (not the player's)"))
                + ", inventory " + inv.GetWidth() + "x" + inv.GetHeight() + " " + inv.GetEmptySlots() + " empty");
            // The equipped magical knife should give at least one of each.
            E(equipped >= 1, "no equipped frame");
            E(magical >= 1, "no magic gem");
            Shot("badges");
        }, 0.8f);

        yield return Step("v122 badges: cleanup", () =>
        {
            InventoryGui.instance?.Hide();
            // Unequips before removing, then returns the parked items to the inventory.
            if (knife != null) { player.UnequipItem(knife, false); player.GetInventory().RemoveItem(knife); }
            if (ring != null) { player.UnequipItem(ring, false); player.GetInventory().RemoveItem(ring); }
            foreach (var it in parked) player.GetInventory().AddItem(it);
        }, 0.5f);

        // ============ The character sheet ========================================

        var sheetT = typeof(FairyCharacterSheetPanel);
        // Sets the panel's private static tab and page fields by reflection, then calls its static
        // RefreshContent with a null target. Page indices start at 0, so a spellPage of 2 is the
        // third page.
        void Page(int tab, int featPage, int spellPage)
        {
            AccessTools.Field(sheetT, "s_activeTab").SetValue(null, tab);
            AccessTools.Field(sheetT, "s_featPage").SetValue(null, featPage);
            AccessTools.Field(sheetT, "s_spellPage").SetValue(null, spellPage);
            AccessTools.Method(sheetT, "RefreshContent").Invoke(null, new object[] { player });
        }

        // Opens the sheet. The matching toggle in the close stage shuts it again.
        yield return Step("v122 sheet: open", () => FairyCharacterSheetGui.ToggleForLocalPlayer(), 1f);
        yield return Step("v122 sheet: feats p1", () => Page(1, 0, 0), 0.6f);
        yield return Step("v122 sheet: feats p1 photo", () => Shot("sheet_feats_p1"), 0.5f);
        yield return Step("v122 sheet: feats p2", () => Page(1, 1, 0), 0.6f);
        yield return Step("v122 sheet: feats p2 photo", () => Shot("sheet_feats_p2"), 0.5f);
        yield return Step("v122 sheet: spells p1", () => Page(2, 0, 0), 0.6f);
        yield return Step("v122 sheet: spells p1 photo", () => Shot("sheet_spells_p1"), 0.5f);
        yield return Step("v122 sheet: spells p3", () => Page(2, 0, 2), 0.6f);
        yield return Step("v122 sheet: spells p3 photo", () => Shot("sheet_spells_p3"), 0.5f);
        yield return Step("v122 sheet: races", () => Page(3, 0, 0), 0.6f);
        yield return Step("v122 sheet: races photo", () => Shot("sheet_races"), 0.5f);
        yield return Step("v122 sheet: close", () =>
        {
            // Resets the tab and pages to 0 before closing.
            Page(0, 0, 0);
            FairyCharacterSheetGui.ToggleForLocalPlayer();
            InventoryGui.instance?.Hide();
        }, 0.8f);

        // ============ Short rest by comfort, spells undone for free ==============

        yield return Step("v122 short rest by comfort", () =>
        {
            // The player's rest time must lie between 35% and 100% of the configured value, with
            // 0.01 s slack. For example, a configured 60 s allows 21 to 60 s.
            var full = FifthEd.ShortRestSeconds.Value;
            var mine = FifthEd.ShortRestSecondsFor(player);
            Log("  comfort " + player.GetComfortLevel() + ": " + mine.ToString("0.0") + " s of " + full);
            E(mine <= full + 0.01f && mine >= full * 0.35f - 0.01f, "short rest time out of range");
        }, 0.2f);

        yield return Step("v122 spell picks undo for free", () =>
        {
            // Only runs when spell slots mode is active.
            if (!FefSpellPrep.Active(player)) { Log("  (slots mode off - skipped)"); return; }
            // Everything touched here is put back afterwards.
            var snap = new[] { "fef_cantrips", "fef_cswap", "fef_cswap_spell", "fef_spell_fresh" };
            // Missing keys are stored as null, so the finally block removes them instead of
            // writing null.
            var saved = snap.ToDictionary(k => k, k => player.m_customData.TryGetValue(k, out var v) ? v : null);
            try
            {
                var sel = FefSpellPrep.CantripSelection(player).ToList();
                var offer = FefSpellPrep.CantripCandidates(player);
                Log("  cantrips " + string.Join(",", sel) + " of " + offer.Count);
                // Returning here still runs the finally block.
                if (offer.Count == 0 || FefSpellPrep.CantripLimit(player) <= 0) return;
                // Removing the selection makes the pick count as fresh for this level.
                player.m_customData.Remove("fef_cantrips");    // none yet this level
                var pick = offer[0];
                var swap = player.m_customData.TryGetValue("fef_cswap", out var s) ? s : null;
                // Choose returns null on success. Calling it twice with the same cantrip learns it
                // and then undoes it.
                E(FefSpellPrep.Choose(player, pick) is null, "couldn't learn " + pick);
                E(FefSpellPrep.CantripSelection(player).Contains(pick), "learned cantrip not in the list");
                E(FefSpellPrep.Choose(player, pick) is null, "couldn't undo a fresh pick");
                E(!FefSpellPrep.CantripSelection(player).Contains(pick), "undo didn't remove it");
                var swap2 = player.m_customData.TryGetValue("fef_cswap", out var s2) ? s2 : null;
                // Undoing a fresh pick must leave fef_cswap unchanged.
                E(swap == swap2, "undoing a fresh pick used up the level's swap");
            }
            finally
            {
                // Restores every snapshot key whether or not a check threw.
                foreach (var kv in saved)
                    if (kv.Value is not null) player.m_customData[kv.Key] = kv.Value;
                    else player.m_customData.Remove(kv.Key);
            }
        }, 0.3f);

        yield return Step("v122 spell order A-Z inside a level", () =>
        {
            var all = tr.HotbarKnownSpells();
            // Known spells must be sorted by level, then by localized name within a level,
            // compared ordinally without regard to case.
            for (int i = 1; i < all.Count; i++)
            {
                int a = SpellAccess.SpellLevel(all[i - 1].Id), b = SpellAccess.SpellLevel(all[i].Id);
                E(a <= b, "levels out of order");
                if (a != b) continue;
                var x = Localization.instance.Localize(all[i - 1].DisplayNameToken);
                var y = Localization.instance.Localize(all[i].DisplayNameToken);
                E(string.Compare(x, y, StringComparison.OrdinalIgnoreCase) <= 0, "not alphabetical: " + x + " / " + y);
            }
            Log("  " + all.Count + " spells in order");
        }, 0.2f);

        // ============ Flight -> feather falling -> darkvision ====================

        var flight = player.GetComponent<FairyFlight>();
        yield return Step("v122 fly: take off (Human + Fly spell)", () =>
        {
            // Clears the race, so flight comes only from the Fly spell timer set next.
            Race.Set(player, null);
            tr.DebugSetFlyUntil(Time.time + 60f);
            // Lifts the player 25 units so there is height left to fall after the spell ends.
            player.TeleportTo(player.transform.position + Vector3.up * 25f, player.transform.rotation, false);
            flight.DebugSetActive(true);
        }, 2.5f);

        yield return Step("v122 fly: spell ends mid-air", () =>
        {
            E(flight.Active, "not flying");
            // Moves the spell's end time into the past to end it mid-air.
            tr.DebugSetFlyUntil(Time.time - 1f);
        }, 0.6f);

        ItemDrop.ItemData ff = null;
        float hp0 = 0f;
        yield return Step("v122 fly: feather falling", () =>
        {
            // Once the spell ends, flight stops but feather falling keeps the wings out until
            // landing.
            E(!flight.Active, "still flying");
            E(flight.FeatherFalling, "not feather falling");
            E(flight.ShowsWings, "wings gone before landing");
            Log("  fall speed " + player.m_body.linearVelocity.y.ToString("0.0"));
            // The fall must be slower than 6 units per second downwards.
            E(player.m_body.linearVelocity.y > -6f, "falling too fast");
            // Health is recorded mid-air, and the 8 s wait gives the player time to land.
            hp0 = player.GetHealth();
        }, 8f);

        yield return Step("v122 fly: landed", () =>
        {
            Log("  on ground " + player.IsOnGround() + ", health " + hp0.ToString("0") + " -> " + player.GetHealth().ToString("0"));
            E(player.IsOnGround(), "never landed");
            E(!flight.FeatherFalling && !flight.ShowsWings, "wings still out after landing");
            // Allows 0.5 of slack when checking for fall damage.
            E(player.GetHealth() >= hp0 - 0.5f, "took fall damage");
        }, 0.3f);

        // ============ Darkvision (needs night) ===================================

        yield return Step("v122 darkvision: night", () =>
        {
            Race.Set(player, "Dwarf");
            // Moves the clock to 0 and waits 3 s before the ambient check.
            EnvMan.instance.m_debugTime = 0f;
        }, 3f);

        Color amb = default;
        yield return Step("v122 darkvision: ambient floor", () =>
        {
            amb = RenderSettings.ambientLight;
            Log("  dark=" + FefRaceTraits.IsDark(player) + " active=" + FefDarkvisionEnv.Active + " ambient " + amb);
            // The checks apply only when the player counts as in the dark. The photo is taken
            // either way.
            if (FefRaceTraits.IsDark(player))
            {
                E(FefDarkvisionEnv.Active, "darkvision not active at night");
                // Only the red channel of the ambient light is compared with the floor.
                E(amb.r >= FefDarkvisionEnv.Floor.r - 0.01f, "ambient below the darkvision floor");
                var l = player.transform.Find("FEF_Darkvision")?.GetComponent<Light>();
                // The darkvision light may be absent. If it is present, its intensity must be no
                // more than 0.36.
                E(l == null || l.intensity <= 0.36f, "darkvision light still bright");
            }
            Shot("darkvision_night");
        }, 0.8f);

        yield return Step("v122 cleanup", () =>
        {
            // Turning off the debug time of day returns control of the clock to the environment.
            EnvMan.instance.m_debugTime = 0.5f; EnvMan.instance.m_debugTimeOfDay = false;
            Race.Set(player, race0); PlayerClass.Set(player, cls0);
            // Restores both hotbar keys, or removes them if they were absent at the start.
            if (layout0 != null) player.m_customData["fef_hotbar"] = layout0; else player.m_customData.Remove("fef_hotbar");
            if (seen0 != null) player.m_customData["fef_hotbar_seen"] = seen0; else player.m_customData.Remove("fef_hotbar_seen");
        }, 0.5f);
    }
}
