/*
 * Equips each vanilla armour-slot item that carries a MagicaCloth component on a player switched
 * to a race body, then checks that the player survives. ClothItems scans ObjectDB for chest,
 * helmet, shoulder, legs and utility items and matches the component by its type name. Run reads
 * the filter as Race or Race:Item+Item and sets the player model and race. For each item it then
 * runs a give-and-equip step followed by a survival step that also takes the item away again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// v410 (2026-12-03): a Fair Race body equips vanilla cloth without
    /// a crash. Every vanilla helmet, chest, legs, shoulder or utility
    /// item that carries a MagicaCloth is given, equipped and must leave
    /// the player alive with the race body kept.
    /// </summary>
    public static class FefSelfTest410
    {
        /// <summary>
        /// Returns an empty list when ObjectDB is not ready. Any component whose type is named
        /// exactly MagicaCloth counts, including one on an inactive child, and the match needs no
        /// compile-time reference to that type.
        /// </summary>
        internal static List<string> ClothItems()
        {
            var found = new List<string>();
            if (ObjectDB.instance == null) return found;
            foreach (GameObject go in ObjectDB.instance.m_items)
            {
                if (go == null || go.GetComponent<ItemDrop>() == null) continue;
                var t = go.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType;
                if (t != ItemDrop.ItemData.ItemType.Chest &&
                    t != ItemDrop.ItemData.ItemType.Helmet &&
                    t != ItemDrop.ItemData.ItemType.Shoulder &&
                    t != ItemDrop.ItemData.ItemType.Legs &&
                    t != ItemDrop.ItemData.ItemType.Utility)
                    continue;
                bool cloth = false;
                foreach (Component c in go.GetComponentsInChildren<Component>(true))
                    if (c != null && c.GetType().Name == "MagicaCloth") { cloth = true; break; }
                if (cloth) found.Add(go.name);
            }
            return found;
        }

        [FefScope("racecloth", "v410", Doc =
            "a race body equips vanilla MagicaCloth pieces (hoods, hip cloth, " +
            "feathers, Harvester sets) without a crash: each survives 5 s; filter " +
            "Race[:Item]")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step,
            Action<string> Log, string filter)
        {
            // Defaults to race Drow with every scanned item. A filter of "A:x+y" selects race A
            // and the items x and y.
            string look = "Drow";
            string only = null;
            if (!string.IsNullOrEmpty(filter))
            {
                var parts = filter.Split(':');
                look = parts[0];
                if (parts.Length > 1) only = parts[1];
            }
            // A case-insensitive match against the known race keys resolves "drow" to the key's
            // own spelling, and an unknown name is passed through unchanged.
            string key = RaceLooks.Specs.Keys.FirstOrDefault(k =>
                k.Equals(look, StringComparison.OrdinalIgnoreCase)) ?? look;
            VisEquipment vis = player.GetComponent<VisEquipment>();
            // The same model index goes to both Player and VisEquipment. The waits give the model
            // and then the race body time to settle before the scan.
            player.SetPlayerModel(1);
            vis.SetModel(1);
            yield return new WaitForSeconds(0.6f);
            Race.Set(player, key);
            yield return new WaitForSeconds(2.0f);

            List<string> scan = ClothItems();
            Log("racecloth scan: " + scan.Count + " vanilla items with MagicaCloth: " + string.Join(", ", scan));
            // Each requested name takes the scanned item's spelling when it matches ignoring case,
            // and is otherwise kept as typed, so items outside the scan can still be tested.
            List<string> items = only != null
                ? only.Split('+').Select(x => scan.FirstOrDefault(y => y.Equals(x, StringComparison.OrdinalIgnoreCase)) ?? x).ToList()
                : scan;
            Log("racecloth: " + key + " f, " + items.Count + " cloth items: " + string.Join(", ", items));
            yield return Step("racecloth: found cloth items on " + key, () =>
            {
                // Fails when nothing is selected, whether the scan found no items or no filter
                // names were given.
                if (items.Count == 0)
                    throw new Exception("no vanilla item prefab carries a MagicaCloth");
            }, 0.1f);

            foreach (string itemName in items)
            {
                // Each step's lambda captures this iteration's item name.
                string n = itemName;
                yield return Step("racecloth: " + key + " equips " + n + " and survives 5 s", () =>
                {
                    if (ObjectDB.instance.GetItemPrefab(n) == null) throw new Exception("no item " + n);
                    // Give returns a message, and a reply starting with "no item" counts as
                    // failure.
                    string msg = FefAdmin.Give(player, n, 1, 1);
                    if (msg.StartsWith("no item")) throw new Exception(msg);
                    // The item is found by its drop prefab name, taking the last matching
                    // inventory entry.
                    ItemDrop.ItemData it = player.GetInventory().GetAllItems()
                        .LastOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == n);
                    if (it == null) throw new Exception("not in the inventory");
                    // a foreign-DLC item: EquipItem refuses it for every
                    // body, nothing race-specific, skipped not failed
                    if (it.m_shared.m_dlc.Length > 0 &&
                        !DLCMan.instance.IsDLCInstalled(it.m_shared.m_dlc))
                    {
                        Log("  " + n + ": needs DLC \"" + it.m_shared.m_dlc + "\" (not installed), cannot be worn: skipped");
                        return;
                    }
                    // IsEquipable is checked first, so EquipItem is only tried on items it allows.
                    // The 5.0 given to this Step matches the 5 s survival named in the scope.
                    bool ok = it.IsEquipable() && player.EquipItem(it, false);
                    if (!ok)
                        throw new Exception("not equipped (dlc \"" + it.m_shared.m_dlc + "\", durability " + it.m_durability + ", useDurability " + it.m_shared.m_useDurability + ", inAttack " + player.InAttack() + ")");
                }, 5.0f);
                yield return Step("racecloth: " + n + " player alive, race body kept", () =>
                {
                    // A dead player or a lost FefRaceModelBody component after wearing the cloth
                    // both fail the item.
                    if (player == null || player.IsDead()) throw new Exception("player gone");
                    if (player.GetComponent<FefRaceModelBody>() == null)
                        throw new Exception("race body lost");
                    ItemDrop.ItemData it = player.GetInventory().GetAllItems()
                        .LastOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == n);
                    // Unequips and removes the item so the next item starts from an empty slot; an
                    // item that is no longer present is not an error here.
                    if (it != null)
                    {
                        if (player.IsItemEquiped(it)) player.UnequipItem(it, false);
                        player.GetInventory().RemoveItem(it);
                    }
                }, 0.5f);
            }
        }
    }
}
