using System;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>The local player's spawn makes sure the alchemy ticker runs.</summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class FefMinorAlchemy_Spawn_Patch
    {
        static void Postfix(Player __instance)
        {
            // Only the local player's spawn starts the ticker; remote players spawning must not
            // start another one.
            if (__instance == Player.m_localPlayer) FefMinorAlchemyDriver.EnsureTicker();
        }
    }

    /// <summary>A transmuted item does not stack with the plain ones: a player who
    /// does not know what is in the pot should not know, and a cast should not
    /// merge into a pile it did not fill. Two routes reach a stack; both are cut,
    /// scoped by a flag set around the one place that asks.</summary>
    [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) })]
    public static class FefAlchemy_AddItem_Patch
    {
        static void Prefix(ItemDrop.ItemData item, out ItemDrop.ItemData __state)
        {
            // The previous value is saved so nested AddItem calls put back the outer item when
            // they return.
            __state = FefAlchemyStacking.s_adding;
            FefAlchemyStacking.s_adding = item;
        }
        // A finalizer runs even when AddItem throws, so the flag cannot stay pointing at a stale
        // item.
        static Exception Finalizer(Exception __exception, ItemDrop.ItemData __state) { FefAlchemyStacking.s_adding = __state; return __exception; }
    }

    [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
    public static class FefAlchemy_AddItemAt_Patch
    {
        static void Prefix(ItemDrop.ItemData item, out ItemDrop.ItemData __state)
        {
            __state = FefAlchemyStacking.s_adding;
            FefAlchemyStacking.s_adding = item;
        }
        static Exception Finalizer(Exception __exception, ItemDrop.ItemData __state) { FefAlchemyStacking.s_adding = __state; return __exception; }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.FindFreeStackItem))]
    public static class FefAlchemy_FindStack_Patch
    {
        static void Postfix(Inventory __instance, string name, int quality, float worldLevel, ref ItemDrop.ItemData __result)
        {
            // With no AddItem in progress, s_adding is null, so the tag compared is the one Tag
            // gives for null.
            string tag = FefMinorAlchemy.Tag(FefAlchemyStacking.s_adding);
            if (__result == null || FefMinorAlchemy.Tag(__result) == tag) return;
            // Only a stack of the same kind and tag is acceptable.
            __result = null;
            foreach (var it in __instance.m_inventory)
                if (it.m_shared.m_name == name && it.m_quality == quality && it.m_stack < it.m_shared.m_maxStackSize
                    && it.m_worldLevel == worldLevel && FefMinorAlchemy.Tag(it) == tag) { __result = it; return; }
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.IsSameType))]
    public static class FefAlchemy_SameType_Patch
    {
        static void Postfix(ItemDrop.ItemData __instance, ItemDrop.ItemData other, ref bool __result)
        {
            // Only narrows a true result, so items the game already calls different stay
            // different.
            if (__result && FefMinorAlchemy.Tag(__instance) != FefMinorAlchemy.Tag(other)) __result = false;
        }
    }

    /// <summary>When a container loads on its owner, or an item lies on the
    /// ground, anything still carrying a cantrip tag is checked and, once its
    /// time is up, changed back.</summary>
    [HarmonyPatch(typeof(Container), "Load")]
    public static class FefAlchemy_ContainerLoad_Patch
    {
        static void Postfix(Container __instance, bool __result)
        {
            // Only the owner reverts, so two clients never change the same chest at once.
            if (!__result || __instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
            Inventory inv = __instance.GetInventory();
            // Returns quickly when nothing is tagged, which keeps ordinary container loads cheap.
            if (inv == null || !inv.GetAllItems().Any(it => FefMinorAlchemy.Tag(it) != null)) return;
            // Items that cannot fit back are placed one unit above the container.
            try { FefMinorAlchemy.RevertIn(inv, FefMinorAlchemy.Now(), __instance.transform.position + Vector3.up, null); }
            catch (Exception ex) { Jotunn.Logger.LogWarning("Minor Alchemy revert (container): " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.SlowUpdate))]
    public static class FefAlchemy_DropUpdate_Patch
    {
        static void Postfix(ItemDrop __instance)
        {
            // Untagged drops skip the revert, since this runs on every slow update of every item
            // on the ground.
            if (__instance == null || FefMinorAlchemy.Tag(__instance.m_itemData) == null) return;
            try { FefMinorAlchemy.RevertDrop(__instance, FefMinorAlchemy.Now()); }
            catch (Exception ex) { Jotunn.Logger.LogWarning("Minor Alchemy revert (ground): " + ex.Message); }
        }
    }
}
