using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// File-transfer, equipped-state and mixed-rack checks for a companion's pack:
    ///   a: the pack's grid shows its worn items with the equipped background;
    ///   b: right-clicking a worn weapon puts it down in the hand and back, and
    ///      the saved pack still says who wears what;
    ///   d: dragging a worn item out takes it off first, and a refused move leaves it where it was;
    ///   e: whatever it wears stays its own, and handing it things back works.
    public static class FefSelfTest200
    {
        static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        static string Dir
            => Path.Combine(Path.Combine(Paths.BepInExRootPath, "fef-photos"), "compequip");

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var b in Steps(player, Step, Log)) yield return b;
        }

        /// The Item a move landed in the other inventory as: the same object, or (after a merge into an
        /// item already there) the last one of the same name. Callers keep track of whatever this finds.
        static ItemDrop.ItemData Moved(Inventory inv, ItemDrop.ItemData it)
        {
            if (inv.ContainsItem(it)) return it;
            return inv.GetAllItems().LastOrDefault(i => i.m_shared.m_name == it.m_shared.m_name);
        }

        static string N(ItemDrop.ItemData it) =>
            it == null ? "nothing" : Localization.instance.Localize(it.m_shared.m_name);

        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            Directory.CreateDirectory(Dir);
            FefHireling h = null;
            ItemDrop.ItemData iron = null, bronze = null, chest = null;
            var toPlayer = new List<ItemDrop.ItemData>();
            bool skip = false;
            bool autoPickup0 = Player.m_enableAutoPickup;
            var stash = new List<ItemDrop.ItemData>();
            var layout = new Dictionary<ItemDrop.ItemData, Vector2i>();
            var gui = InventoryGui.instance;

            // Set aside some of your own items, from the bottom right, until enough cells are free
            // for the moves. Whatever was set aside is put back at the end.
            Inventory PlayerInv() => player.GetInventory();
            void Aside(Inventory inv, ItemDrop.ItemData it) { stash.Add(it); inv.m_inventory.Remove(it); }
            void SetAside(int want, bool log)
            {
                // Cells are freed from the bottom-right upwards, so your items near the top-left
                // stay where they are. Rows at or below the grid height, worn items, items the
                // test already moved to you and the three test items are never set aside.
                var inv = PlayerInv();
                int before = stash.Count;
                foreach (var it in inv.GetAllItems()
                    .Where(i => i != null && !i.m_equipped
                             && !player.IsItemEquiped(i)
                             && i.m_gridPos.y < inv.GetHeight() && !toPlayer.Contains(i)
                             && i != iron && i != bronze && i != chest)
                    .OrderByDescending(i => i.m_gridPos.y).ThenByDescending(i => i.m_gridPos.x).ToList())
                {
                    // The free count is checked before each removal, so nothing is set aside once
                    // "want" cells are empty. With want 3 and 1 cell free, at most 2 items go.
                    if (FreeCells(inv) >= want) break;
                    Aside(inv, it);
                }
                if (stash.Count > before)
                {
                    // Items are taken straight out of m_inventory, which bypasses the inventory's
                    // own bookkeeping. Changed is raised once afterwards so the grid and any
                    // listeners catch up.
                    inv.Changed(false, false);
                    if (log) Log("  set aside " + (stash.Count - before) + " more of your "
                        + "items: something filled the room made at the start");
                }
            }

            // Records the layout, sets aside what lies below the grid (unless worn or in a pouch),
            // then frees the wanted number of cells.
            void SetAsideForBag(int want)
            {
                var inv = PlayerInv();
                layout.Clear();
                // The layout has to be recorded before anything is set aside. Restore treats every
                // item not in this map as a stray, and checks every item in it against its old
                // cell.
                foreach (var it in inv.GetAllItems())
                    if (it != null) layout[it] = it.m_gridPos;
                // Rows from GetHeight() down are below the visible grid. Items there are set aside
                // unless they are worn or belong to a pouch (PouchOf < 0 means no pouch).
                int topRow = inv.GetHeight();
                foreach (var it in inv.GetAllItems().ToList())
                    if (it != null && it.m_gridPos.y >= topRow && !player.IsItemEquiped(it)
                        && FefWornStash.PouchOf(it) < 0) Aside(inv, it);
                SetAside(want, false);
                inv.Changed(false, false);
                Log("  " + FreeCells(inv) + " free cells; set aside " + stash.Count + " of your "
                    + "items (put back at the end)");
            }

            // Puts it back where it was and checks.
            void Restore(IEnumerable<ItemDrop.ItemData> testItems)
            {
                var inv = PlayerInv();
                // The test's own items that ended up with you go.
                foreach (var it in testItems)
                {
                    // Items that were yours before the test are in the layout and are kept. Only
                    // test items that ended up with you are taken off and removed.
                    if (it == null || !inv.ContainsItem(it) || layout.ContainsKey(it)) continue;
                    if (player.IsItemEquiped(it)) player.UnequipItem(it, false);
                    inv.m_inventory.Remove(it);
                }
                // The set-aside items go back before the cells are reassigned. Otherwise their
                // recorded positions would not be reapplied, and they would count as strays.
                foreach (var it in stash) if (!inv.ContainsItem(it)) inv.m_inventory.Add(it);
                foreach (var kv in layout)
                    if (inv.ContainsItem(kv.Key)) kv.Key.m_gridPos = kv.Value;
                // Whatever else turned up in your inventory is put in a free cell, with a warning.
                var used = new HashSet<Vector2i>(layout.Where(kv => inv.ContainsItem(kv.Key))
                    .Select(kv => kv.Value));
                int strays = 0;
                foreach (var it in inv.GetAllItems().Where(i => i != null && !layout.ContainsKey(i)).ToList())
                {
                    strays++;
                    var pos = new Vector2i(-1, -1);
                    // The search runs two rows past the grid height, so a stray can still land
                    // below the grid when every visible cell is taken. If even those rows are
                    // full, the stray keeps its cell and only the warning is logged.
                    for (int r = 0; r < inv.GetHeight() + 2 && pos.x < 0; r++)
                        for (int c = 0; c < inv.GetWidth() && pos.x < 0; c++)
                            if (!used.Contains(new Vector2i(c, r))) pos = new Vector2i(c, r);
                    if (pos.x >= 0) { it.m_gridPos = pos; used.Add(pos); }
                    Jotunn.Logger.LogWarning("v200: " + it.m_shared.m_name
                        + " turned up in your inventory during the test; put at "
                        + it.m_gridPos.x + "," + it.m_gridPos.y);
                }
                inv.Changed(false, false);
                // An item counts as out of place if it has left your inventory or sits in a
                // different cell from the one recorded.
                int moved = layout.Count(kv => !inv.ContainsItem(kv.Key) || kv.Key.m_gridPos.x != kv.Value.x
                    || kv.Key.m_gridPos.y != kv.Value.y);
                Log("  put back " + stash.Count + " set-aside items; layout of " + layout.Count
                    + " items restored" + (moved > 0 ? ", " + moved + " NOT where they were" : " exactly")
                    + (strays > 0 ? "; " + strays + " other items placed" : ""));
                stash.Clear(); layout.Clear();
                // The stash and layout are cleared before this check may throw. A failed restore
                // therefore never puts the same items back twice.
                E(moved == 0, moved + " of your items aren't back where they were");
            }

            // 0. setup: a companion with a pack to look at and things on both sides.
            yield return Step("v200 setup: spawn a companion", () =>
            {
                E(gui != null, "no inventory window");
                E(ZNetScene.instance.GetPrefab("FEF_Companion") != null,
                    "no companion prefab (" + FefHire.LastBuildError + ")");
                foreach (var item in new[] { "SwordIron", "SwordBronze", "ArmorBronzeChest" })
                    E(ObjectDB.instance.GetItemPrefab(item) != null, "no " + item);
                if (InventoryGui.IsVisible()) gui.Hide();
                // Auto pickup is turned off for the test, so nothing picked up from the ground can
                // fill the freed cells. It is put back to its first value in clean up, or on a skip.
                Player.m_enableAutoPickup = false;
                // free a few cells of your own for the move checks.
                SetAsideForBag(4);
                if (FreeCells(PlayerInv()) < 3)
                {
                    skip = true;
                    Player.m_enableAutoPickup = autoPickup0;
                    Restore(new ItemDrop.ItemData[0]);
                    Log("  couldn't free 3 slots in your inventory for the move checks (skipped)");
                    return;
                }
                var pos = player.transform.position + player.transform.forward * 2.5f;
                var c = FefHire.Spawn(player, new HireSpec { Name = "Testa Kit", Race = "Human",
                    Class = "Fighter" }, pos, pos);
                E(c != null, "the companion couldn't be spawned");
                h = c.GetComponent<FefHireling>();
                E(h != null, "no FefHireling on it");
                // Clearing the follow target and setting Stay keeps the companion in front of you
                // while the pack is open.
                h.Ai.SetFollowTarget(null);
                var t = h.Settings; t.Stay = true; h.SaveSettings(t);
            }, 2f);
            if (skip) yield break;

            // 1. a kit on it: an iron sword and armour on, a bronze sword spare.
            yield return Step("v200 kit: an iron sword and bronze armour on, a bronze sword spare", () =>
            {
                E(h != null, "no companion");
                var hum = h.Hum; var inv = Pack();
                hum.UnequipAllItems();
                inv.RemoveAll();
                // All three items go in through AddItem before anything is equipped. The companion
                // then puts on the iron sword and the chest piece through its own ToggleEquip, so
                // the m_equipped flags come from that path.
                iron = inv.AddItem("SwordIron", 1, 1, 0, 0, "", false, false);
                bronze = inv.AddItem("SwordBronze", 1, 1, 0, 0, "", false, false);
                chest = inv.AddItem("ArmorBronzeChest", 1, 1, 0, 0, "", false, false);
                E(iron != null && bronze != null && chest != null, "couldn't hand over the kit");
                h.ToggleEquip(iron);
                h.ToggleEquip(chest);
                E(hum.IsItemEquiped(iron) && hum.IsItemEquiped(chest), "the companion didn't put on the kit");
                E(iron.m_equipped && chest.m_equipped && !bronze.m_equipped,
                    "equipped flags: iron " + iron.m_equipped + ", chest " + chest.m_equipped
                    + ", bronze " + bronze.m_equipped);
                var t = h.transform;
                t.position = player.transform.position + player.transform.forward * 2.5f;
                t.rotation = Quaternion.LookRotation(-player.transform.forward);
            }, 0.5f);

            // 2a. the pack's grid shows what it wears, with the same background as yours.
            yield return Step("v200 open its pack", () =>
            {
                E(h != null && h.Pack != null, "no pack");
                FefChestTags.RemotePack = h.Pack;
                // The pack's ZDO is read and written later, and claiming ownership first lets this
                // client save it.
                if (h.View != null && h.View.IsValid() && !h.View.IsOwner()) h.View.ClaimOwnership();
                h.Pack.Interact(player, false, false);
            }, 1.2f);
            void Worn(string what, ItemDrop.ItemData[] on, ItemDrop.ItemData[] off)
            {
                var grid = gui.m_containerGrid;
                E(grid != null && grid.GetInventory() == Pack(), what + ": the container panel doesn't show the companion's pack");
                foreach (var it in on)
                {
                    E(FefCompanionEquip.Worn(h, it), what + ": " + N(it) + " doesn't read as worn");
                    E(FefCompanionEquip.SlotShowsEquipped(grid, it),
                        what + ": " + N(it) + "'s slot has no equipped background");
                }
                foreach (var it in off)
                {
                    // An item that has left the pack is skipped. Only items still in it are
                    // checked for showing unworn.
                    if (it == null || !Pack().ContainsItem(it)) continue;
                    E(!FefCompanionEquip.Worn(h, it), what + ": " + N(it) + " reads as worn");
                    E(!FefCompanionEquip.SlotShowsEquipped(grid, it),
                        what + ": " + N(it) + "'s slot shows the equipped background");
                }
            }
            yield return Step("v200 (a) worn items show as equipped", () =>
            {
                E(InventoryGui.IsVisible() && gui.m_currentContainer == h.Pack,
                    "the pack isn't open (container " + (gui.m_currentContainer != null ? gui.m_currentContainer.name : "none") + ")");
                E(FefCompanionEquip.OpenPack() == h, "OpenPack doesn't find the companion");
                Worn("(a)", new[] { iron, chest }, new[] { bronze });
                ScreenCapture.CaptureScreenshot(Path.Combine(Dir, "pack_open.png"));
            }, 0.5f);

            // 2b1. right-click the bronze sword: it goes into the hand. The click goes through
            // the grid's OnRightClickItem, which is what a right-click is.
            yield return Step("v200 (b) right-click the bronze sword: wields it", () =>
            {
                gui.OnRightClickItem(gui.m_containerGrid, bronze, bronze.m_gridPos);
            }, 0.4f);
            yield return Step("v200 (b) bronze in hand, iron off", () =>
            {
                E(h.Hum.m_rightItem == bronze, "right hand: " + N(h.Hum.m_rightItem));
                E(!h.Hum.IsItemEquiped(iron) && !iron.m_equipped, "the iron sword is still worn");
                Worn("(b) swap", new[] { bronze, chest }, new[] { iron });
                // The networked right hand holds the item prefab's stable name hash, so it is
                // compared with "SwordBronze".GetStableHashCode(). A value of 0 means the hand is
                // empty.
                int held = h.View.GetZDO().GetInt(ZDOVars.s_rightItem, 0);
                Log("  model's right hand: zdo " + held + ", vis "
                    + h.GetComponent<VisEquipment>()?.m_rightItem + " (SwordBronze "
                    + "SwordBronze".GetStableHashCode() + ")");
                E(held == "SwordBronze".GetStableHashCode(),
                    "the networked right hand is item hash " + held);
            }, 0.1f);

            // 2b2. right-click it again: the hand empties.
            yield return Step("v200 (b) right-click it again: put away", () =>
            {
                gui.OnRightClickItem(gui.m_containerGrid, bronze, bronze.m_gridPos);
            }, 0.4f);
            yield return Step("v200 (b) empty hand", () =>
            {
                E(h.Hum.m_rightItem == null, "right hand: " + N(h.Hum.m_rightItem));
                E(!bronze.m_equipped, "the bronze sword is still flagged");
                Worn("(b) off", new[] { chest }, new[] { bronze, iron });
                int held = h.View.GetZDO().GetInt(ZDOVars.s_rightItem, 0);
                E(held == 0, "the networked right hand still holds item hash " + held);
                // The sword is right-clicked back on here, so the next step can check it is
                // wielded again and compare the saved pack against that state.
                gui.OnRightClickItem(gui.m_containerGrid, bronze, bronze.m_gridPos);
            }, 0.4f);

            yield return Step("v200 (b) back on; (c) the saved pack agrees", () =>
            {
                E(h.Hum.m_rightItem == bronze, "right hand: " + N(h.Hum.m_rightItem));
                Worn("(b) on again", new[] { bronze, chest }, new[] { iron });
                // (c) read what the pack saved, and compare it with what it knows.
                var bytes = h.Pack.m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
                E(bytes != null, "the pack was never saved");
                // A scratch inventory of the same size loads the saved bytes. Dump sorts by name
                // and marks equipped items with "*", so the saved and live packs compare as plain
                // text.
                var load = new Inventory("check", null, Pack().GetWidth(), Pack().GetHeight());
                load.Load(new ZPackage(bytes));
                Log("  saved: " + Dump(load) + "   live: " + Dump(Pack()));
                E(Dump(load) == Dump(Pack()), "the saved equipped flags differ from what it wears");
            }, 0.1f);

            // 2d1. move the chest piece it wears out, to you. Your inventory has to have room.
            yield return Step("v200 (d) move the worn chest piece to you", () =>
            {
                var mine = player.GetInventory();
                // Before setting aside, three cells are asked for, and the move checks then
                // require two. Something may have filled the cells freed at setup.
                SetAside(3, true);
                E(FreeCells(mine) >= 2, "only " + FreeCells(mine) + " free cells in your inventory");
                mine.MoveItemToThis(Pack(), chest);
                // The chest piece is recorded as yours before any check can throw. Restore then
                // still removes it from your inventory if a later check fails.
                toPlayer.Add(chest);
                if (Pack().ContainsItem(chest))
                {
                    // The companion still has it: a refused move must leave it worn and flagged.
                    // Name which before the move fails, so a red line reads truthfully.
                    E(h.Hum.m_chestItem == chest && chest.m_equipped,
                        "a refused move left the companion's chest piece "
                        + (h.Hum.m_chestItem == chest ? "worn but unflagged" : "taken off"));
                    E(false, "the chest piece didn't move (still worn by the companion; "
                        + FreeCells(mine) + " free cells, CanAddItem "
                        + mine.CanAddItem(chest, chest.m_stack) + ")");
                }
                E(mine.ContainsItem(chest), "the chest piece is in neither inventory");
                E(h.Hum.m_chestItem == null, "the companion still wears " + N(h.Hum.m_chestItem));
                E(!chest.m_equipped, "it arrived flagged as equipped");
                E(!player.IsItemEquiped(chest), "you're wearing it");
            }, 0.5f);

            // 2d2. drag a worn item out of the pack into your own grid: it comes off first. Via
            // OnSelectedItem's drop.
            yield return Step("v200 (d) drag the worn sword to you", () =>
            {
                int chestNow = h.View.GetZDO().GetInt(ZDOVars.s_chestItem, 0);
                E(chestNow == 0, "the networked chest still wears item hash " + chestNow);
                var mine = player.GetInventory();
                SetAside(2, true);
                var slot = mine.FindEmptySlot(false);
                E(slot.x >= 0, "no free slot (" + FreeCells(mine) + " free cells, "
                    + FefWornStash.Waiting(player) + " items waiting below the grid)");
                // The refusal check first: a move to an impossible cell must leave it worn.
                try { mine.MoveItemToThis(Pack(), bronze, bronze.m_stack, -1, -1); } catch { }
                if (Pack().ContainsItem(bronze))
                {
                    E(h.Hum.m_rightItem == bronze && bronze.m_equipped,
                        "a failed move left the companion holding " + N(h.Hum.m_rightItem)
                        + " (flag " + bronze.m_equipped + ")");
                }
                else
                {
                    // A move may merge the item into a stack already there, so what arrived is
                    // looked up through Moved rather than assumed to be the same object.
                    var back = Moved(mine, bronze);
                    if (back != null) toPlayer.Add(back);
                    E(false, "a move to cell -1,-1 went through (" + N(back) + ")");
                }
                // The drag, then OnSelectedItem's drop at an ordinary cell of yours.
                gui.SetupDragItem(bronze, Pack(), bronze.m_stack);
                E(gui.m_dragItem == bronze, "couldn't pick the sword up");
                gui.OnSelectedItem(gui.m_playerGrid, null, slot,
                    InventoryGrid.Modifier.Select);
                // A drag left hanging after the drop is cleared, so it cannot carry over into
                // later steps.
                if (gui.m_dragItem != null) gui.SetupDragItem(null, null, 1);
                var at = mine.GetItemAt(slot.x, slot.y);
                if (at != null) toPlayer.Add(at);
                E(!Pack().ContainsItem(bronze), "the sword is still in the pack");
                E(at != null && at.m_shared.m_name == bronze.m_shared.m_name,
                    "no sword in the cell you dropped it on (" + N(at) + ")");
                E(h.Hum.m_rightItem == null, "the companion still wields " + N(h.Hum.m_rightItem));
                E(!at.m_equipped && !player.IsItemEquiped(at), "it arrived flagged / worn");
                // From here on "bronze" is the object that landed in your cell, which may differ
                // from the one that left the pack.
                bronze = at;
            }, 0.5f);

            // 2e. a sword comes back to its hand along a real move; putting things back works.
            yield return Step("v200 (e) the bronze sword back in its hand; the iron one handed "
                + "back with a stale flag", () =>
            {
                var mine = player.GetInventory();
                E(mine.ContainsItem(bronze), "the bronze sword isn't in your inventory "
                    + "(the drag above didn't happen)");
                var slot = Pack().FindEmptySlot(false);
                E(slot.x >= 0, "the pack is full");
                E(Pack().MoveItemToThis(mine, bronze, bronze.m_stack, slot.x, slot.y),
                    "couldn't give the bronze sword back");
                // The item is read back from the target cell, so "bronze" follows whatever object
                // the pack now holds.
                bronze = Pack().GetItemAt(slot.x, slot.y);
                E(bronze != null && !mine.GetAllItems().Any(i => i.m_shared.m_name
                    == "$item_sword_bronze" && toPlayer.Contains(i)),
                    "the bronze sword didn't arrive in the pack");
                E(!bronze.m_equipped, "the bronze sword arrived flagged");
                gui.OnRightClickItem(gui.m_containerGrid, bronze, bronze.m_gridPos);
                E(h.Hum.m_rightItem == bronze, "right hand: " + N(h.Hum.m_rightItem));
                // The reverse move: the iron sword to you and back into the pack with a stale flag.
                mine.MoveItemToThis(Pack(), iron);
                E(mine.ContainsItem(iron), "couldn't take the iron sword");
                toPlayer.Add(iron);
                // The flag is set by hand to fake an item arriving with a leftover equipped mark.
                // The move into the pack must clear it.
                iron.m_equipped = true;     // As travelling with a stale flag.
                Pack().MoveItemToThis(mine, iron);
                E(Pack().ContainsItem(iron), "couldn't hand the iron sword back");
                E(!iron.m_equipped, "the iron sword arrived flagged as equipped");
            }, 1.6f);
            yield return Step("v200 (e) still the bronze sword", () =>
            {
                // This step runs 1.6 seconds after the iron sword came back. It checks that
                // nothing in that time re-equipped the iron sword in place of the bronze one.
                E(h.Hum.m_rightItem == bronze, "the gear check swapped its weapon to "
                    + N(h.Hum.m_rightItem));
                Worn("(e)", new[] { bronze }, new[] { iron });
                ScreenCapture.CaptureScreenshot(Path.Combine(Dir, "pack_after.png"));
            }, 0.5f);

            yield return Step("v200 clean up", () =>
            {
                try { if (InventoryGui.IsVisible()) gui.Hide(); } catch { }
                FefChestTags.RemotePack = null;
                if (h != null)
                {
                    // Unequipping and emptying the companion are wrapped, so a failure there still
                    // lets it quit, restores auto pickup, and puts your inventory back.
                    try { h.Hum.UnequipAllItems(); h.Hum.GetInventory().RemoveAll(); } catch { }
                    h.Quit("selftest");
                }
                Log("  screenshots in " + Dir);
                Player.m_enableAutoPickup = autoPickup0;
                // iron, bronze and chest are passed along with toPlayer, so whichever of them is
                // in your inventory is removed. Null entries are skipped.
                Restore(toPlayer.Concat(new[] { iron, bronze, chest }));
            }, 1f);
            yield break;

            // This returns null when there is no companion yet. Steps that use it before setup
            // succeeded would throw.
            Inventory Pack() => h != null && h.Hum != null ? h.Hum.GetInventory() : null;
        }

        static void SignatureCheck(Humanoid hum, Inventory inv, ItemDrop.ItemData it)
        {
            inv.MoveAll(inv);
            hum.DropItem(inv, it, 1);
        }

        internal static int FreeCells(Inventory inv)
        {
            int f = 0;
            // Only the visible rows are counted. Cells below the grid height are never counted as
            // free.
            for (int fa = 0; fa < inv.GetHeight(); fa++)
                for (int fb = 0; fb < inv.GetWidth(); fb++)
                    if (inv.GetItemAt(fb, fa) == null) f++;
            return f;
        }

        internal static string Dump(Inventory i) => string.Join(", ",
            i.GetAllItems().OrderBy(x => x.m_shared.m_name).Select(x => x.m_shared.m_name
                + (x.m_equipped ? "*" : "")).ToArray());
    }
}
