using HarmonyLib;

namespace FairyRace
{
    /// <summary>
    /// Worn gear must never occupy a grid slot: it is parked in rows past the
    /// grid (grid y at or beyond the inventory height). Parked items are
    /// counted back as empty slots.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetEmptySlots))]
    public static class FefWornStash_EmptySlots_Patch
    {
        private static void Postfix(Inventory __instance, ref int __result)
        {
            // Each parked item sits outside the grid, so the base count never sees its cell.
            // Adding the parked count back keeps a full grid plus worn gear from reading as short
            // of space.
            __result += FefWornStash.Parked(__instance);
        }
    }

    /// <summary>
    /// A parked item is always worn, so the real "no empty slot" test is the
    /// grid's own occupancy against its cell count.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveEmptySlot))]
    public static class FefWornStash_HaveEmpty_Patch
    {
        private static void Postfix(Inventory __instance, ref bool __result)
        {
            // A true result from the base method is kept; only a false one is checked again.
            if (__result) return;
            int parked = FefWornStash.Parked(__instance);
            // Parked items are subtracted from the total so only items inside the grid are set
            // against width times height. Example: a 8x4 grid holding 33 items, 2 of them parked,
            // has 31 in-grid items against 32 cells, so a slot is free.
            if (parked > 0) __result = __instance.m_inventory.Count - parked < __instance.m_width * __instance.m_height;
        }
    }

    /// <summary>
    /// While a player's invalid items are dropped, the inventory height is
    /// raised past the parked rows so parked gear is not treated as out of
    /// bounds. The finalizer restores the height on every path.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropInvalidItems))]
    public static class FefWornStash_DropInvalid_Patch
    {
        private static void Prefix(Humanoid __instance, out int __state)
        {
            // -1 marks "height untouched" so the finalizer leaves the inventory alone when nothing
            // was raised.
            __state = -1;
            // Only players park gear; other humanoids keep the base behaviour.
            Inventory inv = (__instance as Player) != null ? __instance.GetInventory() : null;
            if (inv == null || FefWornStash.Parked(inv) == 0) return;
            __state = inv.m_height;
            // Two extra rows put the parked rows inside bounds for the duration of the drop check.
            inv.m_height += 2;
        }
        private static void Finalizer(Humanoid __instance, int __state)
        {
            // The finalizer also runs when the original method throws, so a raised height is
            // always put back.
            if (__state < 0) return;
            Inventory inv = __instance.GetInventory();
            if (inv != null) inv.m_height = __state;
        }
    }

    /// <summary>
    /// After the inventory moves to a grave, the grave's height is raised to
    /// cover any item that sits past its grid.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveInventoryToGrave))]
    public static class FefWornStash_Grave_Patch
    {
        private static void Postfix(Inventory __instance)
        {
            // Starting at -1 means an empty inventory leaves the height unchanged.
            int y = -1;
            foreach (ItemDrop.ItemData it in __instance.m_inventory)
                if (it.m_gridPos.y > y) y = it.m_gridPos.y;
            // Example: a grave of height 4 holding an item at y=5 becomes height 6, so no
            // carried-over parked item is out of bounds.
            if (y >= __instance.m_height) __instance.m_height = y + 1;
        }
    }

    /// <summary>
    /// Save and load logs behind the verbose option: which player is saved or
    /// loaded, whether it is the local one, and the parked or equipped items.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Save))]
    public static class FefWornStash_SaveLog_Patch
    {
        private static void Prefix(Player __instance)
        {
            if (!FefWornStash.Verbose) return;
            Jotunn.Logger.LogInfo("[FEF inv] save " + __instance.GetPlayerName() + " local=" + (__instance == Player.m_localPlayer) + ": " + FefWornStash.Describe(__instance));
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    public static class FefWornStash_LoadLog_Patch
    {
        private static void Postfix(Player __instance)
        {
            if (!FefWornStash.Verbose) return;
            Inventory inv = __instance.GetInventory();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (ItemDrop.ItemData it in inv.m_inventory)
            {
                // Only parked (past the grid) or equipped items are listed, to keep the log line
                // short.
                if (it.m_gridPos.y >= inv.m_height || it.m_equipped)
                    sb.Append(it.m_shared.m_name).Append('@').Append(it.m_gridPos.x).Append(',').Append(it.m_gridPos.y).Append(it.m_equipped ? "(eq)" : "").Append(' ');
            }
            Jotunn.Logger.LogInfo("[FEF inv] load " + __instance.GetPlayerName() + " local=" + (__instance == Player.m_localPlayer) + " items=" + inv.m_inventory.Count + ": " + sb);
        }
    }

    /// <summary>Logs the stack when a player unequips a parked item.</summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    public static class FefWornStash_UnequipLog_Patch
    {
        private static void Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (!FefWornStash.Verbose || item == null) return;
            if (!(__instance is Player p)) return;
            Inventory inv = p.GetInventory();
            // Only parked items that are still equipped are logged; grid items are skipped.
            if (inv == null || item.m_gridPos.y < inv.m_height || !p.IsItemEquiped(item)) return;
            Jotunn.Logger.LogInfo("[FEF inv] unequip parked " + item.m_shared.m_name + " on " + p.GetPlayerName()
                + " local=" + (p == Player.m_localPlayer) + "\n" + System.Environment.StackTrace);
        }
    }

    /// <summary>Logs the stack when a parked item is removed from an inventory.</summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new System.Type[] { typeof(ItemDrop.ItemData) })]
    public static class FefWornStash_RemoveLog_Patch
    {
        private static void Prefix(Inventory __instance, ItemDrop.ItemData item)
        {
            // Items inside the grid are ignored so only parked items log a stack.
            if (!FefWornStash.Verbose || item == null || item.m_gridPos.y < __instance.m_height) return;
            Jotunn.Logger.LogInfo("[FEF inv] remove parked " + item.m_shared.m_name + "\n" + System.Environment.StackTrace);
        }
    }
}
