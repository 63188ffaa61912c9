/*
 * Lets a registered companion chest stand in for a stock Inventory by answering its calls from a
 * BagBox. Each Harmony prefix first calls BoxOf. When the inventory isn't in
 * FefCompanionChest.Facades, the prefix returns true and the stock method runs unchanged.
 * Otherwise it fills __result from the box and returns false, so the stock method is skipped. Fits
 * holds the capacity rule shared by CanAddItem, AddItem and MoveAll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Core.Logging;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
namespace FairyRace
{
/// <summary>Makes a companion chest pet behave like a container. The stock code asks its inventory for contents, room and emptiness in many places, and a companion chest's contents
/// live in our bag, so these patches answer those inventory calls (listing, counting, free room, adding, removing, moving all) from the bag.
/// Patches run only for a registered companion chest (the Facades set); normal inventories fall through untouched.</summary>
public static class FefChestFacade
{
    /// <summary>The box behind an inventory if it's a companion chest's facade, else null.</summary>
    internal static BagBox BoxOf(Inventory inv)
    {
        // Checking for an empty Facades first skips the dictionary lookup for every ordinary
        // inventory when no chest is registered.
        var f = FefCompanionChest.Facades;
        if (f.Count == 0 || inv == null) return null;
        return f.TryGetValue(inv, out BagBox b) ? b : null;
    }
    /// <summary>
    /// Non-chest boxes, and chests with CapStacks of zero or less, accept anything. Otherwise the
    /// used stacks plus the stacks this item would add must stay within the cap. Example: with a
    /// cap of 20 and 18 used, an item needing 3 stacks gives 21 &gt; 20, so it is refused.
    /// </summary>
    internal static bool Fits(BagBox b, ItemDrop.ItemData it) =>
        !b.IsChest || b.CapStacks <= 0 || b.S.StackSum + b.StacksIfAdded(it) <= b.CapStacks;
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.GetAllItems), new Type[]{})]
public static class FefChestFacade_GetAllItems
{
    private static bool Prefix(Inventory __instance, ref List<ItemDrop.ItemData> __result)
    {
        var b = FefChestFacade.BoxOf(__instance);
        if (b == null) return true;
        __result = b.GetAllItems();
        return false;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.NrOfItems))]
public static class FefChestFacade_NrOfItems
{
    private static bool Prefix(Inventory __instance, ref int __result)
    {
        var b = FefChestFacade.BoxOf(__instance);
        if (b == null) return true;
        __result = b.NrOfItems();
        return false;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.GetEmptySlots))]
public static class FefChestFacade_EmptySlots
{
    private static bool Prefix(Inventory __instance, ref int __result)
    {
        var b = FefChestFacade.BoxOf(__instance);
        if (b == null) return true;
        // Reports free slots as cap minus used, floored at 0. Example: cap 10 with 12 used gives
        // 0. An uncapped box reports 1000000, so stock free-slot checks always pass.
        __result = b.CapStacks > 0 ? (int)Math.Max(0, b.CapStacks - b.S.StackSum) : 1000000;
        return false;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems))]
public static class FefChestFacade_CountItems
{
    private static bool Prefix(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
    {
        var b = FefChestFacade.BoxOf(__instance);
        if (b == null) return true;
        // Quality and the world-level flag are passed through to the box's count.
        __result = b.RawCount(name, quality, matchWorldLevel);
        return false;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveItem), new Type[]{ typeof(string), typeof(bool) })]
public static class FefChestFacade_HaveItem
{
    private static bool Prefix(Inventory __instance, string name, bool matchWorldLevel, ref bool __result)
    {
        var b = FefChestFacade.BoxOf(__instance);
        if (b == null) return true;
        // Here HaveItem is simply a count above zero, with -1 passed as the quality.
        __result = b.RawCount(name, -1, matchWorldLevel) > 0;
        return false;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.ContainsItem))]
public static class FefChestFacade_ContainsItem
{
    private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
    {
        var b = FefChestFacade.BoxOf(__instance);
        if (b == null) return true;
        __result = b.ContainsItem(item);
        return false;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), new Type[]{ typeof(ItemDrop.ItemData), typeof(int) })]
public static class FefChestFacade_CanAdd
{
    private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
    {
        var b = FefChestFacade.BoxOf(__instance);
        if (b == null) return true;
        __result = item != null && FefChestFacade.Fits(b, item);   // item null = "any item?" — answered no
        return false;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), new Type[]{ typeof(GameObject), typeof(int) })]
public static class FefChestFacade_CanAddPrefab
{
    private static bool Prefix(Inventory __instance, ref bool __result)
    {
        var b = FefChestFacade.BoxOf(__instance);
        if (b == null) return true;
        // The prefab overload doesn't inspect the prefab. It only asks whether at least one more
        // stack is free, or whether the box has no cap.
        __result = b.CapStacks <= 0 || b.S.StackSum < b.CapStacks;
        return false;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new Type[]{ typeof(ItemDrop.ItemData) })]
public static class FefChestFacade_AddItem
{
    private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
    {
        var b = FefChestFacade.BoxOf(__instance);
        if (b == null) return true;
        // Fits is checked before AddItem, so a full capped chest refuses without touching the bag.
        // A null item yields false.
        __result = item != null && FefChestFacade.Fits(b, item) && b.AddItem(item);
        return false;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new Type[]{ typeof(ItemDrop.ItemData) })]
public static class FefChestFacade_RemoveItem
{
    private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
    {
        var b = FefChestFacade.BoxOf(__instance);
        if (b == null) return true;
        // This overload passes -1 as the amount to the box. The result is true only when the box
        // reports removing more than zero.
        __result = b.RemoveItem(item, -1) > 0;
        return false;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new Type[]{ typeof(ItemDrop.ItemData), typeof(int) })]
public static class FefChestFacade_RemoveItemN
{
    private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int amount, ref bool __result)
    {
        var b = FefChestFacade.BoxOf(__instance);
        if (b == null) return true;
        // The amount is forwarded as given. False means the box removed nothing.
        __result = b.RemoveItem(item, amount) > 0;
        return false;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new Type[]{ typeof(string), typeof(int), typeof(int), typeof(bool) })]
public static class FefChestFacade_RemoveByName
{
    private static bool Prefix(Inventory __instance, string name, int amount, int itemQuality, bool worldLevelBased)
    {
        var b = FefChestFacade.BoxOf(__instance);
        if (b == null) return true;
        // The stock method returns nothing, so skipping it is all that's needed; the box's own
        // return value is ignored.
        b.RemoveItem(name, amount, itemQuality, worldLevelBased);
        return false;
    }
}

/// <summary>Moving everything into the chest puts each item that fits into the bag and takes it out of the source inventory.</summary>
[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))]
public static class FefChestFacade_MoveAll
{
    /// <summary>
    /// Only a move into a companion chest is redirected. A move out of one still runs the stock
    /// code, which reads the chest through the patched calls above.
    /// </summary>
    private static bool Prefix(Inventory __instance, Inventory fromInventory)
    {
        var b = FefChestFacade.BoxOf(__instance);
        // A null source falls back to the stock method.
        if (b == null || fromInventory == null) return true;
        // ToList snapshots the source, because items are removed from it inside the loop.
        foreach (ItemDrop.ItemData it in fromInventory.GetAllItems().ToList())
            if (FefChestFacade.Fits(b, it))
            {
                // The stack is read before cloning, and the clone is given the same count, so the
                // bag receives its own item carrying the full amount.
                int stack = it.m_stack;
                ItemDrop.ItemData c = it.Clone();
                c.m_stack = stack;
                // The source item is removed only after the bag accepts the clone. Items that
                // don't fit, or that AddItem rejects, stay in the source.
                if (b.AddItem(c)) fromInventory.RemoveItem(it, stack);
            }
        // Returns false even when some items stayed behind, so the stock MoveAll never runs for a
        // chest.
        return false;
    }
}
}
