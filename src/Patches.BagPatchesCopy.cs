using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    public static class BagOfHolding_UseItem_Patch
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (!FairyBagOfHolding.IsBagItem(item) || __instance != Player.m_localPlayer)
                return true;
            if (FairyBagOfHolding.IsOpen) FairyBagOfHolding.Close();
            else FairyBagOfHolding.Open();
            return false;                                // block the real (drink/read) use path
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    public static class BagOfHolding_PlayerLoad_Patch
    {
        private static void Postfix(Player __instance)
        {
            // The local player may not be set yet during the first load, so the load still goes
            // through in that case.
            if (__instance == Player.m_localPlayer || Player.m_localPlayer == null)
                FairyBagOfHolding.Load(__instance);
        }
    }

    /// <summary>A move-click in the player inventory deposits an item into the bag.</summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
    public static class BagOfHolding_ShiftClick_Patch
    {
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
        {
            if (!FairyBagOfHolding.IsOpen || item == null || mod != InventoryGrid.Modifier.Move)
                return true;
            if (__instance.m_dragGo != null) return true;        // don't interfere while dragging
            if (!FairyBagOfHolding.IsLocalPlayerInventory(grid.GetInventory())) return true;
            FairyBagOfHolding.Deposit(item, -1);
            return false;
        }
    }

    /// <summary>In favorite mode, a plain click on an item in the player inventory toggles its Favorite state.</summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
    [HarmonyPriority(Priority.High)]
    public static class BagOfHolding_FavoriteClick_Patch
    {
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
        {
            if (!FairyBagOfHolding.IsOpen || !FairyBagOfHolding.FavoriteMode || item == null || mod != InventoryGrid.Modifier.Select)
                return true;
            if (__instance.m_dragGo != null || !FairyBagOfHolding.IsLocalPlayerInventory(grid.GetInventory()))
                return true;
            FairyBagOfHolding.ToggleFavorite(item);
            return false;                                        // do not pick up / equip the item
        }
    }

    /// <summary>Build costs count the Bag of Holding's contents too: the "in inventory" number
    /// (and its hover tooltip) shows inventory + bag, so the Build choice reads correctly.</summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
    public static class BagOfHolding_RequirementCount_Patch
    {
        private static void Postfix(bool __result, Transform elementRoot, Piece.Requirement req,
            Player player, int quality, int craftMultiplier)
        {
            try
            {
                if (!__result || req == null || req.m_resItem == null || player == null
                    || player != Player.m_localPlayer) return;

                int needed = req.GetAmount(quality) * craftMultiplier;
                if (needed <= 0) return;

                string resName = req.m_resItem.m_itemData.m_shared.m_name;
                // This takes raw counts straight from the inventory and the Bag. Going through
                // CountItems could add the Bag in a second time while inside SetupRequirement's
                // craft scope.
                int inv = FairyBagOfHolding.RawCount(((Humanoid)player).GetInventory(), resName, -1, true);
                Inventory bag = FairyBagOfHolding.Bag;
                int bagN = bag != null ? FairyBagOfHolding.RawCount(bag, resName, -1, true) : 0;

                var amount = elementRoot.Find("res_amount")?.GetComponent<TMPro.TMP_Text>();
                // Example: a need of 5 with 2 carried and 4 in the Bag shows "5/6".
                if (amount != null) amount.text = FefLoc.L(needed + "/" + (inv + bagN));

                var tooltip = elementRoot.GetComponent<UITooltip>();
                if (tooltip != null)
                    tooltip.m_text = FefLoc.L(Localization.instance.Localize(resName) + "\nNeeded: " + needed
                        + "\nIn inventory: " + inv
                        + ((bagN > 0 || (bag != null && bag.NrOfItems() > 0)) ? "\nIn Bag of Holding: " + bagN : ""));
            }
            catch (Exception)
            {
                // purely cosmetic - never let it break the requirement list
            }
        }
    }

    /// <summary>Dropping an item over the bag window deposits it instead of throwing it on the
    /// ground. Dropping it over the trash can still trashes it (subject to the usual confirm).</summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnDropOutside))]
    public static class BagOfHolding_DropOnWindow_Patch
    {
        private static bool Prefix(InventoryGui __instance)
        {
            if (!FairyBagOfHolding.IsOpen || __instance.m_dragGo == null
                || !FairyBagOfHoldingGui.MouseOverWindow()) return true;

            var dragged = __instance.m_dragItem;
            var from = __instance.m_dragInventory;
            int amount = __instance.m_dragAmount;
            if (dragged != null && FairyBagOfHolding.IsLocalPlayerInventory(from) && from.ContainsItem(dragged))
            {
                if (FairyBagOfHoldingGui.MouseOverTrash())
                    FairyBagOfHoldingGui.AskTrash(dragged, from, amount, false);
                else
                    FairyBagOfHolding.Deposit(dragged, amount);
            }

            // The drag is always cancelled, even when nothing was moved, so the item never falls
            // through to the normal drop-on-ground path.
            __instance.SetupDragItem(null, null, 1);             // cancel the drag either way
            return false;
        }
    }

    /// <summary>Stops the inventory GUI from reacting to keys while the Bag's search box has focus.</summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
    public static class BagOfHolding_TypingBlocksInventoryKeys_Patch
    {
        /// <summary>
        /// Returning false skips the whole inventory GUI update for as long as the search box has
        /// focus.
        /// </summary>
        private static bool Prefix() => !FairyBagOfHolding.SearchFocused;
    }

    /// <summary>
    /// While crafting/building, the Bag is counted as if it were inventory, and a shortfall
    /// is taken from the Bag when the resources are consumed.
    /// </summary>
    [HarmonyPatch]
    public static class BagOfHolding_CraftScope_Patch
    {
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Player), nameof(Player.HaveRequirementItems));
            yield return AccessTools.Method(typeof(Player), nameof(Player.HaveRequirements),
                new[] { typeof(Piece), typeof(Player.RequirementMode) });
            yield return AccessTools.Method(typeof(Player), nameof(Player.ConsumeResources));
            yield return AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement));
        }

        /// <summary>
        /// Counts how deep we are inside crafting or building calls, so the Bag's contents count
        /// only there. The finalizer always runs, even when the patched method throws, so the
        /// counter cannot stay raised and leave the Bag counting everywhere. It never goes below
        /// zero.
        /// </summary>
        private static void Prefix() => FairyBagOfHolding.CraftScope++;
        private static Exception Finalizer(Exception __exception)
        {
            if (FairyBagOfHolding.CraftScope > 0) FairyBagOfHolding.CraftScope--;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems))]
    public static class BagOfHolding_CountItems_Patch
    {
        private static void Postfix(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
        {
            // BagCounts decides whether this inventory and item should include the Bag.
            if (!FairyBagOfHolding.BagCounts(__instance, name)) return;
            Inventory bag = FairyBagOfHolding.Bag;
            if (bag != null) __result += FairyBagOfHolding.RawCount(bag, name, quality, matchWorldLevel);
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveItem), new[] { typeof(string), typeof(bool) })]
    public static class BagOfHolding_HaveItem_Patch
    {
        private static void Postfix(Inventory __instance, string name, bool matchWorldLevel, ref bool __result)
        {
            // The Bag is checked only when the inventory alone came up short.
            if (__result || !FairyBagOfHolding.BagCounts(__instance, name)) return;
            Inventory bag = FairyBagOfHolding.Bag;
            if (bag != null && FairyBagOfHolding.RawCount(bag, name, -1, matchWorldLevel) > 0) __result = true;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(string), typeof(int), typeof(int), typeof(bool) })]
    public static class BagOfHolding_RemoveItem_Patch
    {
        private static void Prefix(Inventory __instance, string name, ref int amount, int itemQuality, bool worldLevelBased)
        {
            if (!FairyBagOfHolding.BagCounts(__instance, name)) return;
            Inventory bag = FairyBagOfHolding.Bag;
            if (bag == null) return;

            int inv = FairyBagOfHolding.RawCount(__instance, name, itemQuality, worldLevelBased);
            // Only the shortfall comes from the Bag. The inventory is used first. Example: ask 10,
            // inventory 4, Bag 3 takes 3 and lowers the ask to 7. The original call then removes
            // what the inventory has.
            if (inv >= amount) return;                                    // inventory covers it
            int need = amount - inv, bagN = FairyBagOfHolding.RawCount(bag, name, itemQuality, worldLevelBased);
            // The amount is capped at what the Bag holds, so the Bag never goes negative. Whatever
            // remains uncovered is left for the original call to handle.
            int take = Mathf.Min(need, bagN);
            if (take > 0)
            {
                bag.RemoveItem(name, take, itemQuality, worldLevelBased);
                // lower the ask by what was taken from the Bag; the inventory covers the rest
                amount -= take;
            }
        }
    }

    /// <summary>For a recipe that needs only one of its ingredients: unless the inventory already
    /// covers one of them, the shortfall of the first ingredient the Bag can cover (including the
    /// multi-craft copies) is pulled into the inventory before crafting.</summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
    public static class BagOfHolding_DoCrafting_Patch
    {
        private static void Prefix(InventoryGui __instance, Player player)
        {
            Recipe recipe = __instance.m_craftRecipe;
            if (recipe == null || !recipe.m_requireOnlyOneIngredient || player != Player.m_localPlayer) return;
            Inventory bag = FairyBagOfHolding.Bag;
            if (bag == null) return;

            // An upgrade needs the next quality level's amounts. A new craft uses quality 1.
            int quality = __instance.m_craftUpgradeItem == null ? 1 : __instance.m_craftUpgradeItem.m_quality + 1;
            int crafts = __instance.m_multiCrafting ? __instance.m_multiCraftAmount : 1;
            Inventory orig = ((Humanoid)player).GetInventory();
            foreach (var res in recipe.m_resources)
            {
                if (res.m_resItem == null) continue;
                string resName = res.m_resItem.m_itemData.m_shared.m_name;
                int need = res.GetAmount(quality) * crafts;
                if (need <= 0) continue;
                int inInv = FairyBagOfHolding.RawCount(orig, resName, -1, true);
                // If the inventory already covers any one ingredient, the recipe can go ahead as
                // it is. Nothing is pulled from the Bag in that case.
                if (inInv >= need) return;                          // this ingredient is covered
                // The first ingredient whose shortfall the Bag can cover in full gets pulled.
                // Example: need 5, inventory 2, so the Bag must hold at least 3, and exactly 3
                // move.
                if (FairyBagOfHolding.RawCount(bag, resName, -1, true) >= need - inInv)
                {
                    FairyBagOfHolding.PullToInventory(resName, need - inInv);
                    return;
                }
            }
        }
    }
}
