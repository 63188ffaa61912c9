/*
 * Adds a separate boots slot to Humanoid by intercepting vanilla equip, unequip, is-equipped,
 * status-refresh, unequip-all and death-drop calls with Harmony. Each humanoid's slot lives in a
 * weak table and holds the worn item and the status effect it contributed. Equip and Unequip set
 * the item's m_equipped flag, call SetupEquipment and pass the item to FefGear.SetBoots. The
 * status patches take the boots' effect off the vanilla equipment list before the refresh runs,
 * then apply it straight through the SEMan afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Configuration;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Debug = UnityEngine.Debug;

namespace FairyRace {
    public static class FefBootsSlot {
        // the boots prefabs, by prefab NAME -- names, not references, so this
        // storage needs no dependency on the content set
        public static readonly HashSet<string> BootsPrefabs = new HashSet<string> {"FEF_SRD_BootsSpeed", "FEF_SRD_BootsElvenkind", "FEF_SRD_BootsWinterlands", "FEF_SRD_BootsLevitation", "FEF_SRD_WingedBoots", "FEF_SRD_SlippersSpiderClimbing", "FEF_BootsOfStriding"};
        /// <summary>
        /// Keyed weakly by the humanoid, so a slot never keeps its owner alive; Worn and Unequip
        /// only read it, and SlotOf is the only place that creates entries.
        /// </summary>
        private static readonly ConditionalWeakTable<Humanoid, Slot> s_slots = new ConditionalWeakTable<Humanoid, Slot>();

        private class Slot {
            /// <summary>
            /// The worn boots, or null; this field is the only record of what the boots slot holds.
            /// </summary>
            public ItemDrop.ItemData Item;
            // the status the worn boots contribute, kept off
            // equipmentStatusEffects and applied directly through the SEMan
            public StatusEffect Effect;
        }

        /// <summary>
        /// An item with no shared data is never boots; the `is` test also returns false for a null
        /// item.
        /// </summary>
        public static bool IsBoots(ItemDrop.ItemData item) {
            if (!(item?.m_shared is ItemDrop.ItemData.SharedData)) return false;
            // by drop prefab name when known, else by the item's shared name
            if (item.m_dropPrefab != null) return BootsPrefabs.Contains(item.m_dropPrefab.name);
            // The name set is filled once, from whichever boots prefabs ObjectDB has at that
            // moment; until ObjectDB exists it stays null and every name lookup returns false.
            if (s_names == null && ObjectDB.instance != null) {
                s_names = new HashSet<string>();
                foreach (string p in BootsPrefabs) { var go = ObjectDB.instance.GetItemPrefab(p); var it = go != null ? go.GetComponent<ItemDrop>() : null; if (it != null) s_names.Add(it.m_itemData.m_shared.m_name); }
            }
            return s_names != null && s_names.Contains(item.m_shared.m_name);
        }

        private static HashSet<string> s_names;

        // the boots in the slot, clearing a stale handle if the item left the inventory
        public static ItemDrop.ItemData Worn(Humanoid h) {
            // Returns null for a humanoid that never got a slot, without creating one.
            if (h == null || !s_slots.TryGetValue(h, out Slot s)) return null;
            // If the item has left the inventory, its flag and the slot are cleared here, without
            // calling SetupEquipment or FefGear.SetBoots.
            if (s.Item != null && (h.GetInventory() == null || !h.GetInventory().ContainsItem(s.Item))) { s.Item.m_equipped = false; s.Item = null; }
            return s.Item;
        }

        private static Slot SlotOf(Humanoid h) {
            return s_slots.GetValue(h, _ => new Slot());
        }

        // the boots half of Humanoid.EquipItem
        internal static bool Equip(Humanoid h, ItemDrop.ItemData item, bool triggerEquipEffects) {
            // Each refusal returns false before any state changes: item not held, mid attack or
            // dodge, durability used up, or the same item already worn.
            Inventory inven = h.GetInventory();
            if (inven == null || !inven.ContainsItem(item)) return false;
            if (h.InAttack() || h.InDodge()) return false;
            if (item.m_shared.m_useDurability && item.m_durability <= 0f) return false;
            Slot slot = SlotOf(h);
            if (slot.Item == item) return false;
            // A swap unequips the old pair first, so its unequip effect plays and the slot never
            // holds two items.
            if (slot.Item != null) Unequip(h, slot.Item, triggerEquipEffects);
            slot.Item = item;
            item.m_equipped = true;
            h.SetupEquipment();
            FefGear.SetBoots(h, item);
            // The equip effect plays only for a player's visuals outside the start screen;
            // triggerEquipEffects is not consulted.
            if (h.m_visEquipment != null && h.m_visEquipment.m_isPlayer && FejdStartup.instance == null)
                item.m_shared.m_equipEffect.Create(h.transform.position + Vector3.up * 0.2f, h.transform.rotation, null, 1f, -1, h.GetZDOID());
            return true;
        }

        internal static bool Unequip(Humanoid h, ItemDrop.ItemData item, bool triggerEquipEffects) {
            // Acts only on the item currently in this humanoid's slot; anything else returns false
            // with no change.
            if (h == null || item == null || !s_slots.TryGetValue(h, out Slot slot) || slot.Item != item) return false;
            slot.Item = null;
            item.m_equipped = false;
            h.SetupEquipment();
            FefGear.SetBoots(h, null);
            // The unequip effect plays whatever triggerEquipEffects says.
            item.m_shared.m_unequipEffect.Create((h).transform.position, Quaternion.identity, null, 1f, -1, h.GetZDOID());
            return true;
        }

        internal static void UnequipAny(Humanoid h) {
            // Going through Worn means a pair already gone from the inventory is just cleared, not
            // unequipped a second time.
            ItemDrop.ItemData item = Worn(h);
            if (item != null) Unequip(h, item, false);
        }

        // status half, bracketing the vanilla refresh: off the shared list while
        // it runs, applied directly after
        internal static void BeforeEffects(Humanoid h) {
            if (s_slots.TryGetValue(h, out Slot slot) && slot.Effect != null)
                h.m_equipmentStatusEffects.Remove(slot.Effect);
        }

        internal static void AfterEffects(Humanoid h) {
            Slot slot = SlotOf(h);
            StatusEffect effect = Worn(h)?.m_shared.m_equipStatusEffect;
            // The old effect is dropped from the SEMan only if it changed and no vanilla item
            // still lists it. Example: swapping boots with effect X for boots with effect Y
            // removes X, adds Y and records Y; taking them off removes Y and records null.
            if (slot.Effect != null && slot.Effect != effect && !h.m_equipmentStatusEffects.Contains(slot.Effect))
                ((Character)h).GetSEMan()?.RemoveStatusEffect(slot.Effect.NameHash(), false);
            // When another equipped item already supplies the same effect, the boots claim
            // nothing, so a later swap won't strip that item's effect.
            if (effect != null && h.m_equipmentStatusEffects.Contains(effect)) effect = null;
            if (effect != null && ((Character)h).GetSEMan() != null && !((Character)h).GetSEMan().HaveStatusEffect(effect.NameHash()))
                ((Character)h).GetSEMan().AddStatusEffect(effect, false, 0, 0f, -1);
            slot.Effect = effect;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    public static class FefBootsSlot_Equip_Patch {
        /// <summary>
        /// Runs late and respects earlier prefixes that skipped the original; boots skip vanilla
        /// entirely, and an exception counts as a failed equip.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects, ref bool __result, bool __runOriginal) {
            if (!__runOriginal || !FefBootsSlot.IsBoots(item)) return __runOriginal;
            try { __result = FefBootsSlot.Equip(__instance, item, triggerEquipEffects); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Boots slot: equip: " + e.Message); __result = false; }
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    public static class FefBootsSlot_Unequip_Patch {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects) {
            // Non-boots, and boots that are not in the slot, fall through to vanilla.
            if (item == null || !FefBootsSlot.IsBoots(item) || FefBootsSlot.Worn(__instance) != item) return true;
            try { FefBootsSlot.Unequip(__instance, item, triggerEquipEffects); } catch (Exception e) { Jotunn.Logger.LogWarning("Boots slot: unequip: " + e.Message); }
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsItemEquiped))]
    public static class FefBootsSlot_IsEquipped_Patch {
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result) {
            // Only turns a false answer into true; vanilla's true is never cleared.
            if (!__result && item != null && FefBootsSlot.Worn(__instance) == item) __result = true;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateEquipmentStatusEffects))]
    public static class FefBootsSlot_Effects_Patch {
        /// <summary>
        /// Errors here are swallowed so the vanilla refresh still runs.
        /// </summary>
        private static void Prefix(Humanoid __instance) { try { FefBootsSlot.BeforeEffects(__instance); } catch { } }
        private static void Postfix(Humanoid __instance) {
            try { FefBootsSlot.AfterEffects(__instance); } catch (Exception e) { Jotunn.Logger.LogWarning("Boots slot: effects: " + e.Message); }
        }
    }

    // vanilla unequips the items it knows about; the boots are not among them
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipAllItems))]
    public static class FefBootsSlot_UnequipAll_Patch {
        private static void Postfix(Humanoid __instance) { try { FefBootsSlot.UnequipAny(__instance); } catch { } }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UnequipDeathDropItems))]
    public static class FefBootsSlot_Death_Patch {
        /// <summary>
        /// After a death, the boots slot is emptied as well; errors are ignored.
        /// </summary>
        private static void Postfix(Player __instance) { try { FefBootsSlot.UnequipAny(__instance); } catch { } }
    }
}
