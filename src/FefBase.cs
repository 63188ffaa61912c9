/*
 * Keeps one pair of boots per character in a slot of its own and routes the game's equip, unequip,
 * is-equipped, unequip-all and death-drop calls for those boots through that slot with Harmony
 * patches. Equipping records the item, sets its equipped flag, reruns SetupEquipment and hands the
 * boots to FefGear. The game's status-effect rebuild is wrapped on both sides, so the boots'
 * effect is pulled out of the list first and then re-applied by hand. Worn clears the slot on read
 * once the item has left the inventory.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    // Boots worn in a slot of their own, outside the game's equipment rows.
    public static class FefBootsSlot
    {
        /// <summary>
        /// Items that have a drop prefab are matched on its name; items without one are matched
        /// through the display names of these prefabs.
        /// </summary>
        public static readonly HashSet<string> BootsPrefabs = new HashSet<string>
        {
            "FEF_SRD_BootsSpeed", "FEF_SRD_BootsElvenkind", "FEF_SRD_BootsWinterlands",
            "FEF_SRD_BootsLevitation", "FEF_SRD_WingedBoots", "FEF_SRD_SlippersSpiderClimbing",
            "FEF_BootsOfStriding"
        };
        /// <summary>
        /// Stays null until ObjectDB exists, so building the set is retried on each call until
        /// then; before that, boots without a drop prefab are not recognised.
        /// </summary>
        static HashSet<string> s_names;
        /// <summary>
        /// Each slot lives only as long as its Humanoid key, so nothing has to remove entries for
        /// characters that are gone.
        /// </summary>
        static readonly ConditionalWeakTable<Humanoid, Slot> s_slots = new ConditionalWeakTable<Humanoid, Slot>();

        /// <summary>
        /// Effect is the status effect this slot last applied itself, kept so it can be removed or
        /// skipped on the next rebuild.
        /// </summary>
        sealed class Slot { public ItemDrop.ItemData Item; public StatusEffect Effect; }

        public static bool IsBoots(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return false;
            if (item.m_dropPrefab != null) return BootsPrefabs.Contains(item.m_dropPrefab.name);
            if (s_names == null && ObjectDB.instance != null)
            {
                s_names = new HashSet<string>();
                foreach (var name in BootsPrefabs)
                {
                    var prefab = ObjectDB.instance.GetItemPrefab(name);
                    var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop != null) s_names.Add(drop.m_itemData.m_shared.m_name);
                }
            }
            return s_names != null && s_names.Contains(item.m_shared.m_name);
        }

        public static ItemDrop.ItemData Worn(Humanoid h)
        {
            Slot s;
            if (h == null || !s_slots.TryGetValue(h, out s)) return null;
            // Boots that have been dropped or moved out of the inventory are cleared here with
            // their flag reset, so a stale item is never reported as worn.
            if (s.Item != null && (h.GetInventory() == null || !h.GetInventory().ContainsItem(s.Item)))
            {
                s.Item.m_equipped = false;
                s.Item = null;
            }
            return s.Item;
        }

        static Slot SlotOf(Humanoid h) { return s_slots.GetValue(h, _ => new Slot()); }

        /// <summary>
        /// Returning false tells the caller that nothing was equipped: the item is not in the
        /// inventory, the character is attacking or dodging, the item is broken, or it is already
        /// the worn item.
        /// </summary>
        internal static bool Equip(Humanoid h, ItemDrop.ItemData item, bool triggerEquipEffects)
        {
            var inv = h.GetInventory();
            if (inv == null || !inv.ContainsItem(item)) return false;
            if (h.InAttack() || h.InDodge()) return false;
            if (item.m_shared.m_useDurability && item.m_durability <= 0f) return false;
            var s = SlotOf(h);
            if (s.Item == item) return false;
            // Swapping boots takes the old pair off first, with its unequip effect, before the new
            // pair goes in.
            if (s.Item != null) Unequip(h, s.Item, triggerEquipEffects);
            s.Item = item;
            item.m_equipped = true;
            h.SetupEquipment();
            FefGear.SetBoots(h, item);
            // The equip effect appears only for player visuals and only when the start screen is
            // not open.
            if (h.m_visEquipment != null && h.m_visEquipment.m_isPlayer && FejdStartup.instance == null)
                item.m_shared.m_equipEffect.Create(h.transform.position + Vector3.up * 0.2f,
                    h.transform.rotation, null, 1f, -1, h.GetZDOID());
            return true;
        }

        internal static bool Unequip(Humanoid h, ItemDrop.ItemData item, bool triggerEquipEffects)
        {
            Slot s;
            // Only the item currently in the slot can be taken off; any other item returns false
            // with no change.
            if (h == null || item == null || !s_slots.TryGetValue(h, out s) || s.Item != item) return false;
            s.Item = null;
            item.m_equipped = false;
            h.SetupEquipment();
            FefGear.SetBoots(h, null);
            item.m_shared.m_unequipEffect.Create(h.transform.position, Quaternion.identity, null, 1f, -1, h.GetZDOID());
            return true;
        }

        /// <summary>
        /// Called after the game's own unequip-all and after the death drop.
        /// </summary>
        internal static void UnequipAny(Humanoid h)
        {
            var worn = Worn(h);
            if (worn != null) Unequip(h, worn, false);
        }

        // The boots' effect is taken out of the list before the game rebuilds it from the
        // equipped rows, and applied again afterwards.
        internal static void BeforeEffects(Humanoid h)
        {
            Slot s;
            if (!s_slots.TryGetValue(h, out s) || s.Effect == null) return;
            h.m_equipmentStatusEffects.Remove(s.Effect);
        }

        internal static void AfterEffects(Humanoid h)
        {
            var s = SlotOf(h);
            // The status effect of the boots worn now, or null when none are worn.
            var want = Worn(h)?.m_shared.m_equipStatusEffect;
            // The old effect is removed from the character only if it is no longer wanted and no
            // equipment row still lists it.
            if (s.Effect != null && s.Effect != want && !h.m_equipmentStatusEffects.Contains(s.Effect))
                h.GetSEMan()?.RemoveStatusEffect(s.Effect.NameHash(), false);
            // Clearing want here also leaves Effect null, so the slot will never remove an effect
            // that belongs to a row.
            if (want != null && h.m_equipmentStatusEffects.Contains(want)) want = null; // has its own row
            // Checking HaveStatusEffect first keeps the effect from being added a second time.
            if (want != null && h.GetSEMan() != null && !h.GetSEMan().HaveStatusEffect(want.NameHash()))
                h.GetSEMan().AddStatusEffect(want, false, 0, 0f, -1);
            s.Effect = want;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    public static class FefBootsSlot_Equip_Patch
    {
        [HarmonyPriority(Priority.Low)]
        static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects, ref bool __result, bool __runOriginal)
        {
            // If an earlier prefix has already skipped the original, this one does the same and
            // leaves the result alone; items that are not boots go on to the game's method. The
            // low priority lets other prefixes run first.
            if (!__runOriginal || !FefBootsSlot.IsBoots(item)) return __runOriginal;
            try { __result = FefBootsSlot.Equip(__instance, item, triggerEquipEffects); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Boots slot: equip: " + e.Message); __result = false; }
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
    public static class FefBootsSlot_Unequip_Patch
    {
        static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects)
        {
            // Only the boots that are in the slot right now are handled here; any other item,
            // boots included, goes through the game's method.
            if (item == null || !FefBootsSlot.IsBoots(item) || FefBootsSlot.Worn(__instance) != item) return true;
            try { FefBootsSlot.Unequip(__instance, item, triggerEquipEffects); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Boots slot: unequip: " + e.Message); }
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "IsItemEquiped")]
    public static class FefBootsSlot_IsEquipped_Patch
    {
        static void Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // The result can only be turned from false to true, and only for the worn boots.
            if (!__result && item != null && FefBootsSlot.Worn(__instance) == item) __result = true;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UpdateEquipmentStatusEffects")]
    public static class FefBootsSlot_Effects_Patch
    {
        /// <summary>
        /// Any error while removing the effect is dropped without logging.
        /// </summary>
        static void Prefix(Humanoid __instance) { try { FefBootsSlot.BeforeEffects(__instance); } catch { } }
        static void Postfix(Humanoid __instance)
        {
            try { FefBootsSlot.AfterEffects(__instance); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Boots slot: effects: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UnequipAllItems")]
    public static class FefBootsSlot_UnequipAll_Patch
    {
        static void Postfix(Humanoid __instance) { try { FefBootsSlot.UnequipAny(__instance); } catch { } }
    }

    // On death the boots come off as well as the row items.
    [HarmonyPatch(typeof(Player), "UnequipDeathDropItems")]
    public static class FefBootsSlot_Death_Patch
    {
        static void Postfix(Player __instance) { try { FefBootsSlot.UnequipAny(__instance); } catch { } }
    }
}
