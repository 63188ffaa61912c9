/*
 * Keeps an item's custom data across a crafting upgrade, and gives the GuildArtisan background a
 * 10% chance to get back one spent material. A prefix before InventoryGui.DoCrafting snapshots the
 * upgraded item's data, grid slot and prefab name, plus a count of each recipe resource. A postfix
 * afterwards copies missing data onto the new item if the old object is gone, and refunds one unit
 * of a resource whose count fell. Harmony's __state carries the snapshot from prefix to postfix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Upgrading an item keeps its custom data; the Guild Artisan background may save a material.
    /// </summary>
    public static class FefUpgradeKeep
    {
        /// <summary>
        /// Copies only keys the item lacks, so values already on the upgraded item win. It returns
        /// how many keys were copied and invalidates the FefSrdItems cache when any were. A null
        /// item returns 0.
        /// </summary>
        public static int Restore(ItemDrop.ItemData item, Dictionary<string, string> data)
        {
            if (item == null || data == null || data.Count == 0)
            {
                return 0;
            }

            if (item.m_customData == null)
            {
                item.m_customData = new Dictionary<string, string>();
            }

            int restored = 0;
            foreach (KeyValuePair<string, string> kv in data)
            {
                if (!item.m_customData.ContainsKey(kv.Key))
                {
                    item.m_customData[kv.Key] = kv.Value;
                    restored++;
                }
            }

            if (restored > 0)
            {
                FefSrdItems.Invalidate();
            }

            return restored;
        }

        /// <summary>
        /// Prefers the item in the old slot if it has the same prefab and is a different object.
        /// Otherwise it takes the last item of that prefab that has no custom data, or returns null
        /// if there is none.
        /// </summary>
        public static ItemDrop.ItemData FindUpgraded(Inventory inv, Vector2i pos, string prefab, ItemDrop.ItemData old)
        {
            if (inv == null || string.IsNullOrEmpty(prefab))
            {
                return null;
            }

            ItemDrop.ItemData atPos = inv.GetItemAt(pos.x, pos.y);
            if (atPos != null && atPos != old && atPos.m_dropPrefab != null && atPos.m_dropPrefab.name == prefab)
            {
                return atPos;
            }

            return inv.GetAllItems().LastOrDefault(i =>
                i != old && i.m_dropPrefab != null && i.m_dropPrefab.name == prefab && (i.m_customData == null || i.m_customData.Count == 0));
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    public static class FefUpgradeKeep_DoCrafting_Patch
    {
        public static int LastRestored;

        /// <summary>
        /// Acts only for the local player. Counts are keyed by the shared item name and taken once
        /// per name, before any resources are spent.
        /// </summary>
        private static void Prefix(InventoryGui __instance, Player player, out State __state)
        {
            __state = null;
            try
            {
                if (player == null || player != Player.m_localPlayer)
                {
                    return;
                }

                State state = new State();
                ItemDrop.ItemData upgrade = __instance.m_craftUpgradeItem;
                if (upgrade != null && upgrade.m_customData != null && upgrade.m_customData.Count > 0)
                {
                    state.Old = upgrade;
                    // The data is copied so that later changes to the item's dictionary do not
                    // alter the snapshot.
                    state.Data = new Dictionary<string, string>(upgrade.m_customData);
                    state.Pos = upgrade.m_gridPos;
                    state.Prefab = upgrade.m_dropPrefab != null ? upgrade.m_dropPrefab.name : null;
                }

                Recipe recipe = __instance.m_craftRecipe;
                if (recipe != null && FairyBackgrounds.Is(player, "GuildArtisan") && !player.NoCostCheat())
                {
                    state.Counts = new Dictionary<string, int>();
                    state.Prefabs = new Dictionary<string, GameObject>();
                    foreach (Piece.Requirement req in recipe.m_resources)
                    {
                        if (req?.m_resItem == null)
                        {
                            continue;
                        }

                        string name = req.m_resItem.m_itemData.m_shared.m_name;
                        if (!state.Counts.ContainsKey(name))
                        {
                            state.Counts[name] = player.GetInventory().CountItems(name, -1, true);
                            state.Prefabs[name] = req.m_resItem.gameObject;
                        }
                    }
                }

                // __state stays null when there is nothing to restore or refund, so the postfix
                // returns at once.
                if (state.Old != null || state.Counts != null)
                {
                    __state = state;
                }
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("Upgrade keep (before): " + e?.ToString());
            }
        }

        private static void Postfix(Player player, State __state)
        {
            if (__state == null || player == null)
            {
                return;
            }

            try
            {
                Inventory inv = player.GetInventory();
                // Restores only when the old ItemData object is no longer in the inventory. If no
                // upgrade happened, the old item is still there and nothing is copied.
                if (__state.Old != null && !inv.ContainsItem(__state.Old))
                {
                    LastRestored = FefUpgradeKeep.Restore(FefUpgradeKeep.FindUpgraded(inv, __state.Pos, __state.Prefab, __state.Old), __state.Data);
                }

                if (__state.Counts != null)
                {
                    // Lists resources whose count dropped during crafting. On a 10% roll, one of
                    // them is picked at random and one unit of its prefab is added back; the
                    // message appears only if the item fit.
                    List<string> spent = __state.Counts.Where(kv => inv.CountItems(kv.Key, -1, true) < kv.Value).Select(kv => kv.Key).ToList();
                    if (spent.Count > 0 && UnityEngine.Random.value < 0.1f)
                    {
                        string name = spent[UnityEngine.Random.Range(0, spent.Count)];
                        if (inv.AddItem(__state.Prefabs[name], 1))
                        {
                            player.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Master's Bench: you saved one " + Localization.instance.Localize(name) + "."));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("Upgrade keep (after): " + e?.ToString());
            }
        }

        public class State
        {
            public ItemDrop.ItemData Old;
            public Dictionary<string, string> Data;
            public Vector2i Pos;
            public string Prefab;
            public Dictionary<string, int> Counts;
            public Dictionary<string, GameObject> Prefabs;
        }
    }
}
