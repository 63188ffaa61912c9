/*
 * Keeps item equipped flags and equipped icons consistent with what a hireling actually wears as
 * items move between its body inventory or pack and other inventories. Harmony prefixes on moves
 * call BeginMove, which takes the moving items off their current wearer and snapshots the
 * destination. The original move then runs, and the postfix calls EndMove with the MoveState
 * handed over through Harmony's __state. EndMove clears stray flags on new arrivals and re-equips
 * released items that stayed behind. Right-clicks in a hireling's pack toggle its gear, and every
 * grid redraw repaints the equipped icons.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace FairyRace
{
    public static class FefCompanionEquip
    {
        /// <summary>
        /// Matches by reference against each hireling's body inventory, then its pack, in
        /// FefHireling.All order. The first match wins, and the result is null when nothing
        /// matches.
        /// </summary>
        public static FefHireling Of(Inventory inv)
        {
            if (inv == null) return null;
            var all = FefHireling.All;
            for (int i = 0; i < all.Count; i++)
            {
                var h = all[i];
                if (h == null || h.Hum == null) continue;
                if (h.Hum.GetInventory() == inv) return h;
                if (h.Pack != null && h.Pack.GetInventory() == inv) return h;
            }
            return null;
        }

        /// <summary>
        /// A container that carries a FefHireling component but is not that hireling's Pack yields
        /// null, as does a hidden inventory screen.
        /// </summary>
        public static FefHireling OpenPack()
        {
            var gui = InventoryGui.instance;
            if (gui == null || gui.m_currentContainer == null || !InventoryGui.IsVisible())
                return null;
            var c = gui.m_currentContainer.GetComponent<FefHireling>();
            if (c == null || c.Pack != gui.m_currentContainer) return null;
            return c;
        }

        public static bool Equippable(ItemDrop.ItemData it)
        {
            if (it == null || it.m_shared == null) return false;
            // Ammo counts as equippable even when IsEquipable reports false.
            return it.IsEquipable() ||
                   it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo;
        }

        public static bool Worn(FefHireling h, ItemDrop.ItemData it)
        {
            if (h == null || h.Hum == null || it == null) return false;
            // On a peer that is not the owner, the item's own m_equipped flag also counts as worn,
            // so the icon does not depend only on the local humanoid's state.
            return h.Hum.IsItemEquiped(it) ||
                   (!h.IsOwner && it.m_equipped);
        }

        /// <summary>
        /// Returning true means the right-click was consumed. That happens only for the open
        /// container grid of a hireling owned by the local player, with an equippable item that is
        /// really in that grid's inventory and a valid network view.
        /// </summary>
        public static bool TryUse(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item)
        {
            if (gui == null || grid == null || item == null ||
                grid != gui.m_containerGrid) return false;
            var h = Of(grid.GetInventory());
            var p = Player.m_localPlayer;
            if (h == null || p == null) return false;
            if (h.OwnerId != p.GetPlayerID()) return false;
            if (!Equippable(item) || !grid.GetInventory().ContainsItem(item)) return false;
            if (h.View == null || !h.View.IsValid()) return false;
            h.ToggleEquip(item);
            return true;
        }

        /// <summary>
        /// Returns true only when the humanoid really had the item equipped. A stale flag on an
        /// unworn item is just cleared and reported false, so Restore never tries to re-equip it.
        /// </summary>
        public static bool Release(FefHireling h, ItemDrop.ItemData it)
        {
            if (h == null || h.Hum == null || it == null) return false;
            if (!h.Hum.IsItemEquiped(it))
            {
                it.m_equipped = false;
                return false;
            }
            // Ownership of a valid network view held by another peer is claimed before
            // unequipping.
            if (h.View != null && h.View.IsValid() && !h.View.IsOwner())
                h.View.ClaimOwnership();
            try { h.Hum.UnequipItem(it, false); }
            catch (Exception e)
            { Logger.LogWarning("Companions: couldn't take off " + it.m_shared?.m_name + ": " + e.Message); }
            // The flag is cleared even if UnequipItem threw, so the item never leaves still marked
            // as equipped.
            it.m_equipped = false;
            return true;
        }

        // Re-equip what was taken off for the move, then save the pack
        public static void Restore(FefHireling h, List<ItemDrop.ItemData> released)
        {
            if (h == null || released == null || released.Count == 0) return;
            var inv = h.Hum.GetInventory();
            bool did = false;
            foreach (var it in released)
            {
                // Only released items still in the hireling's body inventory and not already worn
                // are equipped again; items that actually left are skipped.
                if (it == null || inv == null || !inv.ContainsItem(it) ||
                    h.Hum.IsItemEquiped(it)) continue;
                h.Hum.EquipItem(it, false);
                did = true;
            }
            if (!did) return;
            // The pack is saved only when something was re-equipped, and save errors are
            // swallowed.
            try { h.Pack?.Save(); } catch { }
        }

        // Anything newly arrived that is still marked "equipped" but not worn
        // by the bag's owner is cleared here
        public static void Scrub(Inventory dest, HashSet<ItemDrop.ItemData> before)
        {
            if (dest == null || before == null) return;
            var p = Player.m_localPlayer;
            // The wearer is the local player when dest is the player's own inventory, otherwise
            // the hireling owning dest. With no wearer, every newly arrived flagged item is
            // cleared; for example, a flagged sword moved from a pack into a plain chest loses its
            // flag.
            var equip = (p != null && p.GetInventory() == dest) ? (Humanoid)p : Of(dest)?.Hum;
            foreach (var it in dest.GetAllItems())
            {
                // Items in the pre-move snapshot are left alone, so gear already worn from dest
                // keeps its mark.
                if (it == null || !it.m_equipped || before.Contains(it)) continue;
                if (equip == null || !equip.IsItemEquiped(it))
                    it.m_equipped = false;
            }
        }

        public static void UpdateGrid(InventoryGrid grid)
        {
            var gui = InventoryGui.instance;
            // Returns early for any grid other than the container grid, or when no hirelings
            // exist, since this runs on every redraw.
            if (gui == null || grid != gui.m_containerGrid || FefHireling.All.Count == 0) return;
            var inv = grid.GetInventory();
            var h = Of(inv);
            if (h == null) return;
            int w = inv.GetWidth();
            foreach (var it in inv.GetAllItems())
            {
                if (it == null) continue;
                // The slot element is located from the item's grid position and the inventory's
                // row width.
                var el = grid.GetElement(it.m_gridPos.x, it.m_gridPos.y, w);
                if (el == null || el.m_equiped == null) continue;
                bool want = Worn(h, it);
                // The icon is written only when it differs from Worn.
                if (el.m_equiped.enabled != want) el.m_equiped.enabled = want;
            }
        }

        public static bool SlotShowsEquipped(InventoryGrid grid, ItemDrop.ItemData it)
        {
            if (grid == null || it == null || grid.GetInventory() == null) return false;
            var el = grid.GetElement(it.m_gridPos.x, it.m_gridPos.y, grid.GetInventory().GetWidth());
            // Reads back the icon state that UpdateGrid set, and gives false when the slot or icon
            // is missing.
            return el != null && el.m_equiped != null && el.m_equiped.enabled;
        }

        /// <summary>
        /// From is the source hireling or null, Released holds items that were really unequipped
        /// from it, and Before is the destination's contents before the move.
        /// </summary>
        public class MoveState
        {
            public FefHireling From;
            public List<ItemDrop.ItemData> Released;
            public HashSet<ItemDrop.ItemData> Before;
        }

        public static MoveState BeginMove(Inventory dest, Inventory from, IEnumerable<ItemDrop.ItemData> items)
        {
            // A null result makes EndMove do nothing. That happens for a move within one
            // inventory, when no hirelings exist, or when neither side belongs to a hireling.
            if (dest == null || from == null || dest == from || FefHireling.All.Count == 0)
                return null;
            var fromHire = Of(from);
            var destHire = Of(dest);
            if (fromHire == null && destHire == null) return null;
            // The snapshot must be taken before the move runs, so Scrub can tell new arrivals from
            // items already present.
            var st = new MoveState { From = fromHire, Before = new HashSet<ItemDrop.ItemData>(dest.GetAllItems()) };
            if (fromHire != null)
            {
                st.Released = new List<ItemDrop.ItemData>();
                foreach (var it in items)
                    if (Release(fromHire, it)) st.Released.Add(it);
            }
            else
            {
                var pl = Player.m_localPlayer;
                // When moving from the local player's inventory into a hireling's, the player
                // first takes off any moving item it wears.
                if (pl != null && pl.GetInventory() == from)
                    foreach (var it in items)
                        if (it != null && pl.IsItemEquiped(it)) pl.UnequipItem(it, false);
            }
            return st;
        }

        public static void EndMove(Inventory dest, MoveState st)
        {
            if (st == null) return;
            // Scrub and Restore are guarded separately, so a failure in one still lets the other
            // run.
            try { Scrub(dest, st.Before); }
            catch (Exception e)
            { Logger.LogWarning("Companions: equip flags after a move: " + e.Message); }
            try { Restore(st.From, st.Released); }
            catch (Exception e)
            { Logger.LogWarning("Companions: re-equip after a move: " + e.Message); }
        }
    }

    // Keep the equipped marks in a hireling's pack in step with what it wears
    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    public static class FefCompanionEquip_Grid_Patch
    {
        static bool s_failed;

        static void Postfix(InventoryGrid __instance)
        {
            // After the first exception, s_failed stays set and icons are no longer touched for
            // the rest of the session.
            if (s_failed) return;
            try
            {
                FefCompanionEquip.UpdateGrid(__instance);
            }
            catch (Exception e)
            {
                s_failed = true;
                Logger.LogWarning("Companion equipped marks turned off: " + e);
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
    public static class FefCompanionEquip_Use_Patch
    {
        static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
        {
            // Returning false skips the game's own right-click handling, which happens only when
            // TryUse handled the click; on an exception the original runs.
            try { return !FefCompanionEquip.TryUse(__instance, grid, item); }
            catch (Exception e)
            {
                Logger.LogWarning("Companions: equip from the pack: " + e.Message);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(Inventory), "MoveItemToThis", typeof(Inventory), typeof(ItemDrop.ItemData))]
    public static class FefCompanionEquip_Move_Patch
    {
        static void Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item, out FefCompanionEquip.MoveState __state)
        {
            // The state is set to null first, so the postfix receives null if BeginMove throws.
            __state = null;
            try { __state = FefCompanionEquip.BeginMove(__instance, fromInventory, new[] { item }); }
            catch (Exception e) { Logger.LogWarning("Companions: move: " + e.Message); }
        }
        static void Postfix(Inventory __instance, FefCompanionEquip.MoveState __state)
        { FefCompanionEquip.EndMove(__instance, __state); }
    }

    [HarmonyPatch(typeof(Inventory), "MoveItemToThis", typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int))]
    public static class FefCompanionEquip_MoveTo_Patch
    {
        static void Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, out FefCompanionEquip.MoveState __state)
        {
            __state = null;
            // For a partial stack, such as 5 of 20 arrows, no items are passed and the worn stack
            // stays on. The destination snapshot is still taken, so Scrub can clear a flag on
            // anything new.
            try { __state = FefCompanionEquip.BeginMove(__instance, fromInventory, item != null && amount < item.m_stack ? Array.Empty<ItemDrop.ItemData>() : new[] { item }); }
            catch (Exception e) { Logger.LogWarning("Companions: move: " + e.Message); }
        }
        static void Postfix(Inventory __instance, FefCompanionEquip.MoveState __state)
        { FefCompanionEquip.EndMove(__instance, __state); }
    }

    [HarmonyPatch(typeof(Inventory), "MoveAll")]
    public static class FefCompanionEquip_MoveAll_Patch
    {
        static void Prefix(Inventory __instance, Inventory fromInventory, out FefCompanionEquip.MoveState __state)
        {
            __state = null;
            try
            {
                // A copy of the source's items is passed, so BeginMove iterates a fixed list
                // rather than the inventory's own.
                if (fromInventory != null)
                    __state = FefCompanionEquip.BeginMove(__instance, fromInventory, new List<ItemDrop.ItemData>(fromInventory.GetAllItems()));
            }
            catch (Exception e) { Logger.LogWarning("Companions: take all: " + e.Message); }
        }
        static void Postfix(Inventory __instance, FefCompanionEquip.MoveState __state)
        { FefCompanionEquip.EndMove(__instance, __state); }
    }

    [HarmonyPatch(typeof(Humanoid), "DropItem")]
    public static class FefCompanionEquip_Drop_Patch
    {
        static void Prefix(Inventory inventory, ItemDrop.ItemData item, int amount)
        {
            try
            {
                if (inventory == null || item == null || FefHireling.All.Count == 0) return;
                var h = FefCompanionEquip.Of(inventory);
                // Only a whole-stack drop releases the item: dropping 10 of 10 arrows unequips
                // them, while 3 of 10 leaves them worn.
                if (h != null && amount >= item.m_stack)
                    FefCompanionEquip.Release(h, item);
            }
            catch (Exception e) { Logger.LogWarning("Companions: drop from the pack: " + e.Message); }
        }
    }
}
