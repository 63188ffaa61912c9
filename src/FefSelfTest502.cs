/*
 * Tests the extra equipment slots from the player's side. The test gives the player fresh rings,
 * an amulet, a belt, boots and a plain leather chest, records them in a list, and runs ordered
 * steps that each depend on the gear state left by the step before. The checks cover slot
 * classification, wearing all five at once, single unequips, ring displacement, the hide toggles
 * on the local visual and the network ZDO, and a save round trip followed by the game's own
 * re-equip pass. A screenshot of the open panel is written to disk. Cleanup removes every given
 * item and restores the saved hide string.
 */
using BepInEx;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FairyRace
{
    /// <summary>
    /// Extra equippable slots: two rings, an amulet, a belt and boots. The effect
    /// must follow the slot (take one ring off and exactly one effect goes, a third
    /// ring replaces one ring and never makes three, the same ring is not worn
    /// twice), the worn state must survive a save/load round trip, and the hide
    /// toggles must remove only the visual.
    /// </summary>
    public static class FefSelfTest502
    {
        /// <summary>
        /// Throws with the message when a check fails; each step relies on this to stop and report.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        [FefScope("equipslots", "v502",
            Doc = "two rings + amulet + belt + boots worn together with all effects; unequip removes only its effect; hide toggle keeps the effect and drops the visual; worn state survives a save/load round trip; nothing duplicated")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            Inventory inv = player.GetInventory();
            List<ItemDrop.ItemData> given = new List<ItemDrop.ItemData>();
            ItemDrop.ItemData ringA = null, ringB = null, ringC = null, ringD = null, amulet = null, belt = null, boots = null, chest = null;
            string shotErr = null, shotDir = null;
            string savedHideValue;
            // Null means the player had no hide entry at all, so cleanup removes the key rather
            // than writing a value back.
            string savedHide = player.m_customData.TryGetValue("fef_hide", out savedHideValue) ? savedHideValue : null;

            // Looks up the prefab and adds one copy. It takes the last inventory item with that
            // drop-prefab name and records it in the given list, which cleanup later empties from
            // the inventory.
            Func<string, ItemDrop.ItemData> give = delegate (string prefab)
            {
                var p = ObjectDB.instance.GetItemPrefab(prefab);
                E(p != null, prefab + " missing");
                E(inv.AddItem(p, 1), "no room for " + prefab);
                var it = inv.GetAllItems().Last(delegate (ItemDrop.ItemData i)
                { return i.m_dropPrefab != null && i.m_dropPrefab.name == prefab; });
                given.Add(it);
                return it;
            };
            // False when the item has no equip effect at all, so a check that an effect is gone
            // also passes for such an item.
            Func<ItemDrop.ItemData, bool> hasEffect = delegate (ItemDrop.ItemData it)
            {
                return it.m_shared.m_equipStatusEffect != null
                    && player.GetSEMan().HaveStatusEffect(it.m_shared.m_equipStatusEffect.NameHash());
            };
            // Counts only rings this test handed out, so rings the player already owned do not
            // change the count.
            Func<int> ringsWorn = delegate ()
            {
                return given.Count(delegate (ItemDrop.ItemData i)
                { return FefExtraSlots.IsRing(i) && player.IsItemEquiped(i); });
            };

            yield return Step("equipslots: items classify as ring / amulet", delegate
            {
                ringA = give("FEF_SRD_RingProtection");
                ringB = give("FEF_SRD_RingRegeneration");
                ringC = give("FEF_SRD_RingEvasion");
                ringD = give("FEF_SRD_RingJumping");
                amulet = give("FEF_SRD_AmuletHealth");
                belt = give("FEF_SRD_BeltHillGiant");
                boots = give("FEF_SRD_BootsSpeed");
                // The leather chest is a control item that must not be classed as ring or amulet,
                // and it is used later for the chest hide check.
                chest = give("ArmorLeatherChest");
                E(FefExtraSlots.IsRing(ringA) && FefExtraSlots.IsRing(ringB) && FefExtraSlots.IsAmulet(amulet),
                    "kind wrong: " + FefExtraSlots.KindOf(ringA) + "/" + FefExtraSlots.KindOf(ringB) + "/" + FefExtraSlots.KindOf(amulet));
                E(FefExtraSlots.KindOf(belt) == null && FefExtraSlots.KindOf(boots) == null && FefExtraSlots.KindOf(chest) == null,
                    "belt, boots or chest classed as a ring/amulet");
                // A ring fits either ring slot but not the amulet slot, and the utility slot takes
                // the belt but not a ring.
                E(FefInventoryUi.Fits("ring1", ringA) && FefInventoryUi.Fits("ring2", ringA) && !FefInventoryUi.Fits("amulet", ringA)
                    && FefInventoryUi.Fits("amulet", amulet) && !FefInventoryUi.Fits("util", ringA) && FefInventoryUi.Fits("util", belt),
                    "slot fit rules wrong");
                // take off whatever the player already has so the counts below are exact
                player.UnequipAllItems();
            }, 0f);

            yield return Step("equipslots: two rings, an amulet, a belt and boots at once, every effect on", delegate
            {
                // The first ring is expected to land in the vanilla trinket slot and the second in
                // the extra "ring2" slot, as the checks below confirm.
                player.EquipItem(ringA, false);
                player.EquipItem(ringB, false);
                player.EquipItem(amulet, false);
                player.EquipItem(belt, false);
                player.EquipItem(boots, false);
                // all five must be in their slots and flagged worn
                foreach (ItemDrop.ItemData it in new[] { ringA, ringB, amulet, belt, boots })
                {
                    E(player.IsItemEquiped(it) && it.m_equipped, it.m_shared.m_name + " not worn");
                }
                foreach (ItemDrop.ItemData it in new[] { ringA, ringB, amulet, belt, boots })
                {
                    E(it.m_shared.m_equipStatusEffect != null && hasEffect(it), it.m_shared.m_name + ": effect not active");
                }
                E(player.m_trinketItem == ringA && FefExtraSlots.Worn(player, "ring2") == ringB,
                    "rings in the wrong slots");
                E(FefExtraSlots.Worn(player, "amulet") == amulet && player.m_utilityItem == belt && FefBootsSlot.Worn(player) == boots,
                    "amulet / belt / boots in the wrong slots");
                // Guards against the amulet taking the trinket slot or a ring taking the utility
                // slot.
                E(player.m_trinketItem != amulet && player.m_utilityItem != ringA,
                    "a ring or amulet leaked into a vanilla slot");
            }, 0f);

            yield return Step("equipslots: taking one off removes only its own effect", delegate
            {
                // Ring B comes off first and then the amulet; after each, the other four effects
                // must still be active.
                player.UnequipItem(ringB, false);
                E(!player.IsItemEquiped(ringB) && !ringB.m_equipped && !hasEffect(ringB), "ring B stayed on / kept its effect");
                E(hasEffect(ringA) && hasEffect(amulet) && hasEffect(belt) && hasEffect(boots), "another effect was lost");
                player.UnequipItem(amulet, false);
                E(!hasEffect(amulet) && hasEffect(ringA) && hasEffect(belt) && hasEffect(boots), "amulet off lost another effect");
                // put them back for the next steps
                player.EquipItem(ringB, false);
                player.EquipItem(amulet, false);
                E(hasEffect(ringB) && hasEffect(amulet), "re-equip: effects missing");
            }, 0f);

            yield return Step("equipslots: a third ring replaces one ring, never makes three; the same ring is not worn twice", delegate
            {
                // three different rings, two slots: the new one goes in, exactly one old one comes off
                player.EquipItem(ringC, false);
                // Exactly two rings may be worn after a third is equipped, and the new ring must
                // be one of them.
                E(ringsWorn() == 2 && player.IsItemEquiped(ringC), "after a third ring " + ringsWorn() + " rings are worn");
                E(hasEffect(ringC), "third ring: no effect");
                // The test does not require which old ring goes, only that exactly one of A and B
                // came off.
                int oldOff = new[] { ringA, ringB }.Count(delegate (ItemDrop.ItemData r) { return !player.IsItemEquiped(r); });
                E(oldOff == 1, "exactly one old ring should be off, got " + oldOff);
                foreach (ItemDrop.ItemData r in new[] { ringA, ringB })
                {
                    // Only the displaced ring is checked for a lost effect; the remaining one
                    // keeps its effect.
                    if (!player.IsItemEquiped(r)) { E(!hasEffect(r), "the displaced ring kept its effect"); }
                }
                // a second copy of a ring the player already wears is a different item, so
                // it may go in: the pair must still be the TWO DIFFERENT rings
                ItemDrop.ItemData dupe = give("FEF_SRD_RingEvasion");
                player.EquipItem(dupe, false);
                // The duplicate may go in, but then it must have displaced ringC. With both
                // Evasion copies worn, the second condition fails.
                E(ringsWorn() == 2 && (!player.IsItemEquiped(dupe) || !player.IsItemEquiped(ringC)), "the same ring is worn twice");
                // Both Evasion copies come off before A and B go back, so the next steps start
                // with the original pair.
                player.UnequipItem(dupe, false);
                player.UnequipItem(ringC, false);
                player.EquipItem(ringA, false);
                player.EquipItem(ringB, false);
                E(ringsWorn() == 2 && hasEffect(ringA) && hasEffect(ringB), "could not restore the two rings");
            }, 0f);

            yield return Step("equipslots: hide toggle keeps the effect and drops the visual", delegate
            {
                player.EquipItem(chest, false);
                VisEquipment vis = player.m_visEquipment;
                ZDO zdo = ((Character)player).m_nview.GetZDO();
                // start from a known state so the check is about the toggle alone
                FefGearHide.Set(player, "util", false);
                FefGearHide.Set(player, "chest", false);
                // Visible gear is recorded as the stable hash of its drop-prefab name; a hidden
                // slot is expected to read 0.
                E(vis.m_utilityItem == belt.m_dropPrefab.name.GetStableHashCode()
                    && vis.m_chestItem == chest.m_dropPrefab.name.GetStableHashCode(),
                    "visible by default: utility " + vis.m_utilityItem + ", chest " + vis.m_chestItem);

                FefGearHide.Toggle(player, "util");
                FefGearHide.Toggle(player, "chest");
                // Only the toggled slots may report hidden, and "legs" serves as an untouched
                // control.
                E(FefGearHide.Hidden(player, "util") && FefGearHide.Hidden(player, "chest") && !FefGearHide.Hidden(player, "legs"),
                    "hidden flags wrong");
                E(player.IsItemEquiped(belt) && player.IsItemEquiped(chest) && hasEffect(belt),
                    "hiding took the item off or its effect away");
                // Hiding must clear the hash on the local VisEquipment.
                E(vis.m_utilityItem == 0 && vis.m_chestItem == 0,
                    "visual hashes not 0: " + vis.m_utilityItem + ", " + vis.m_chestItem);
                // The default of -1 makes a missing ZDO key fail instead of reading as a hidden 0.
                E(zdo.GetInt(ZDOVars.s_utilityItem, -1) == 0 && zdo.GetInt(ZDOVars.s_chestItem, -1) == 0,
                    "the ZDO (what other players see) still shows them");
                string saved;
                // The hide state is stored as a string under "fef_hide" in the player's custom
                // data and must name both hidden slots.
                E(player.m_customData.TryGetValue("fef_hide", out saved)
                    && saved.Contains("util") && saved.Contains("chest"), "hide state not in the player's saved data");

                FefGearHide.Toggle(player, "util");
                // Showing the belt again must leave the chest hidden, so the two toggles act on
                // their own slots.
                E(vis.m_utilityItem == belt.m_dropPrefab.name.GetStableHashCode() && vis.m_chestItem == 0,
                    "showing the belt again went wrong");
                FefGearHide.Toggle(player, "chest");
                E(vis.m_chestItem == chest.m_dropPrefab.name.GetStableHashCode()
                    && zdo.GetInt(ZDOVars.s_chestItem, -1) == vis.m_chestItem, "showing the chest again went wrong");

                // boots too: hidden boots must write 0 on their zdo key and keep the item worn
                FefGearHide.Set(player, "feet", true);
                E(FefGearHide.Hidden(player, "feet") && player.IsItemEquiped(boots) && hasEffect(boots)
                    && zdo.GetInt(FefGear.ZBoots, -1) == 0,
                    "boots hide: worn " + player.IsItemEquiped(boots) + ", zdo " + zdo.GetInt(FefGear.ZBoots, -1));
                FefGearHide.Set(player, "feet", false);
                // Unhiding the boots must write the boots' prefab hash back to their own ZDO key.
                E(zdo.GetInt(FefGear.ZBoots, -1) == boots.m_dropPrefab.name.GetStableHashCode(), "boots visual not back");
            }, 0f);

            yield return Step("equipslots: worn state survives a save/load round trip, re-equipped once each", delegate
            {
                FefGearHide.Set(player, "util", true);               // a hidden belt must stay hidden too
                ItemDrop.ItemData[] all = new[] { ringA, ringB, amulet, belt, boots, chest };
                ZPackage pkg = new ZPackage();
                // Saves the live inventory; the position is rewound to 0 so Load reads from the
                // start of the package.
                inv.Save(pkg);
                // the saved bits: exactly one stored copy per gear item, flag set
                pkg.SetPos(0);
                Inventory copy = new Inventory("fef502", null, inv.GetWidth(), inv.GetHeight() + 2);
                copy.Load(pkg);
                foreach (ItemDrop.ItemData w in all)
                {
                    // Each gear prefab appears once in this list, so exactly one loaded copy per
                    // prefab may carry the worn flag.
                    int flagged = copy.GetAllItems().Count(delegate (ItemDrop.ItemData i)
                    { return i.m_dropPrefab != null && i.m_dropPrefab.name == w.m_dropPrefab.name && i.m_equipped; });
                    E(flagged == 1, w.m_shared.m_name + ": " + flagged + " saved copies flagged worn (want 1)");
                }
                // the login path: empty the slots, set the worn flags as a load leaves
                // them, and let the re-equip pass put the gear back exactly once each.
                player.UnequipAllItems();
                foreach (ItemDrop.ItemData w in all) { w.m_equipped = true; }
                // The slots must be empty while the flags are set, so the pass below does the
                // actual equipping.
                E(!all.Any(delegate (ItemDrop.ItemData w) { return player.IsItemEquiped(w); }), "slots were not empty before the re-equip pass");
                // EquipInventoryItems is a non-public instance method, reached by reflection and
                // called with no arguments; the step fails if the lookup finds nothing.
                MethodInfo equip = typeof(Player).GetMethod("EquipInventoryItems", BindingFlags.Instance | BindingFlags.NonPublic);
                E(equip != null, "Player.EquipInventoryItems not found");
                equip.Invoke(player, null);
                foreach (ItemDrop.ItemData w in all)
                {
                    E(player.IsItemEquiped(w) && w.m_equipped, w.m_shared.m_name + " not worn after the re-equip pass");
                }
                E(ringsWorn() == 2 && FefExtraSlots.Worn(player, "amulet") == amulet && player.m_utilityItem == belt
                    && FefBootsSlot.Worn(player) == boots && player.m_chestItem == chest,
                    "slots wrong after the re-equip pass");
                foreach (ItemDrop.ItemData w in new[] { ringA, ringB, amulet, belt, boots })
                {
                    E(hasEffect(w), w.m_shared.m_name + ": effect missing after the re-equip pass");
                }
                // The belt was hidden before the save, and the re-equip pass must not make it
                // visible again.
                E(FefGearHide.Hidden(player, "util") && player.m_visEquipment.m_utilityItem == 0,
                    "the hidden belt is visible again after the re-equip pass");
                // Counts the worn flags among the given items only. Six are expected, one per item
                // in the list, so the Evasion copies and the Jumping ring must be unflagged.
                int flags = inv.GetAllItems().Count(delegate (ItemDrop.ItemData i) { return i.m_equipped && given.Contains(i); });
                bool flagsOk = flags == all.Length;
                E(flagsOk, "equipped flags: " + flags + " (want " + all.Length + ")");
            }, 0f);

            yield return Step("equipslots: photo, open the panel", delegate
            {
                // The chest is hidden as well, so the panel is photographed with both hide flags
                // set.
                FefGearHide.Set(player, "chest", true);
                if (InventoryGui.instance != null) { InventoryGui.instance.Show(null, 1); }
            }, 1.5f);

            // The photo goes into fef-photos/equipslots under the BepInEx root; CreateDirectory
            // does nothing if the folder already exists.
            shotDir = Path.Combine(Path.Combine(Paths.BepInExRootPath, "fef-photos"), "equipslots");
            Directory.CreateDirectory(shotDir);
            // Waiting for the end of the frame lets the capture read the fully drawn frame with
            // the panel open.
            yield return new WaitForEndOfFrame();

            shotErr = null;
            try
            {
                // The capture runs between steps, and any error is kept in shotErr so the next
                // step can report it.
                Texture2D tex = ScreenCapture.CaptureScreenshotAsTexture();
                File.WriteAllBytes(Path.Combine(shotDir, "panel.png"), tex.EncodeToPNG());
                // The captured texture is destroyed once its PNG bytes are written.
                Object.Destroy(tex);
            }
            catch (Exception e) { shotErr = e.Message; }

            yield return Step("equipslots: photo saved, panel closed", delegate
            {
                E(shotErr == null, "screenshot: " + shotErr);
                Log("  " + Path.Combine(shotDir, "panel.png"));
                if (InventoryGui.IsVisible()) { InventoryGui.instance.Hide(); }
            }, 0.3f);

            yield return Step("equipslots: cleanup (death unequip takes every extra slot off)", delegate
            {
                // The death unequip must also clear the extra ring, amulet and boots slots and
                // drop their effects.
                player.UnequipDeathDropItems();
                E(FefExtraSlots.Worn(player, "ring2") == null && FefExtraSlots.Worn(player, "amulet") == null
                    && FefBootsSlot.Worn(player) == null, "extra slots stayed on through the death unequip");
                E(!hasEffect(ringB) && !hasEffect(amulet) && !hasEffect(boots), "effects stayed after the death unequip");
                player.UnequipAllItems();
                // Every given item is unflagged and removed, including the duplicate and the
                // unused rings.
                foreach (ItemDrop.ItemData it in given) { it.m_equipped = false; inv.RemoveItem(it); }
                // restore the hide flags and the visual the tests changed
                if (savedHide == null) { player.m_customData.Remove("fef_hide"); }
                else { player.m_customData["fef_hide"] = savedHide; }
                // Refresh re-applies the restored hide state to the worn gear.
                FefGearHide.Refresh(player);
            }, 0f);
        }
    }
}
