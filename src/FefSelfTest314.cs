/*
 * Runs the same kind of coroutine self-test for the F9 and F10 item lists. It has a registration
 * step over the filtered ids, then a teleport step for each of the cape and the helm, then a robe
 * stats step. Each behaviour step is skipped when its id fails the filter. Match is a local that
 * closes over filter, and Give looks the row up by id and never equips.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // v3.14, item families F9+F10: headless /fef-selftest314 itemsf10. Registration,
    // kinds and recipes, then one behaviour step per item. Their worn models are
    // checked by the 313 model step.
    public static class FefSelfTest314
    {
        static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        [FefScopeAttribute("itemsf10", "v314", new string[] { }, Doc = "item families F9+F10 (cloak of the Mountebank, Robe of Useful Items, Helm of Teleportation): registration, recipes, one behaviour step per item; filter = item id text")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // A null filter matches everything; otherwise the id must contain the filter text,
            // ignoring case.
            bool Match(string id)
            {
                return filter == null || id.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
            }

            // F9 ids then F10 ids, keeping only those the filter matches.
            List<string> ids = FefSrdItemsData.F9Ids.Concat(FefSrdItemsData.F10Ids)
                .Where(id => Match(id)).ToList();

            // Removes every recognised item, unequipping first, from a snapshot of the inventory,
            // then calls Invalidate so FefSrdItems re-reads the inventory.
            void Drop()
            {
                var inv = player.GetInventory();
                foreach (var i in inv.GetAllItems().ToList())
                    if (FefSrdItems.Of(i) != null)
                    {
                        if (i.m_equipped) player.UnequipItem(i, false);
                        inv.RemoveItem(i);
                    }
                FefSrdItems.Invalidate();
            }

            // Clears recognised items, then adds one unequipped copy of the item and returns the
            // newest stack from its prefab.
            ItemDrop.ItemData Give(string id)
            {
                Drop();
                SrdItemDef d = FefSrdItems.ById(id);
                GameObject go = ObjectDB.instance.GetItemPrefab(d.Prefab);
                E(go != null, "no item " + d.Prefab);
                E(player.GetInventory().GetEmptySlots() > 0, "inventory full");
                player.GetInventory().AddItem(go, 1);
                var it = player.GetInventory().GetAllItems().LastOrDefault(i => i.m_dropPrefab == go);
                E(it != null, id + " not in inventory");
                return it;
            }

            yield return Step("itemsf10: every item registered with its kind and recipe", () =>
            {
                var bad = new List<string>();
                foreach (string id in ids)
                {
                    SrdItemDef d = FefSrdItems.ById(id);
                    if (d == null) { bad.Add(id + ": no row"); continue; }
                    if (ObjectDB.instance.GetItemPrefab(d.Prefab) == null) { bad.Add(id + ": not registered"); continue; }
                    // The robe is a relic; the cape and helm are consumables with charges.
                    SrdKind want = id == "RobeUseful" ? SrdKind.Relic : SrdKind.Consumable;
                    if (d.Kind != want) bad.Add(id + ": kind " + d.Kind);
                    Recipe r = ObjectDB.instance.m_recipes.FirstOrDefault(x => x.m_item != null && x.m_item.name == d.Prefab);
                    // Skips to the next id here, so the station and ingredient checks only run
                    // when an enabled recipe exists.
                    if (r == null || !r.m_enabled) { bad.Add(id + ": no recipe"); continue; }
                    if (r.m_craftingStation == null || r.m_craftingStation.name != d.Station) bad.Add(id + ": wrong station");
                    // Expects one resource per comma-separated part of the row's Recipe text, each
                    // with a resolved item.
                    int want2 = d.Recipe.Split(',').Length;
                    if (r.m_resources.Length != want2 || r.m_resources.Any(q => q.m_resItem == null))
                        bad.Add(id + ": ingredients do not resolve");
                }
                E(bad.Count == 0, string.Join("; ", bad));
            }, 0.1f);

            // Cape and helm: one use spends a charge and moves the player forward up to
            // the item's distance; the player is put back afterwards.
            foreach (var tele in new[] { ("CapeMountebank", 9f, 1), ("HelmTeleportation", 15f, 3) })
            {
                (string id, float dist, int charges) = tele;
                // Each entry is the id, its maximum move distance and its starting charges. The
                // helm starts at 3 and must read 2 after one use.
                if (!Match(id)) continue;
                // Declared outside the lambda so the step body can record the starting position
                // and restore it after the checks.
                Vector3 start = default;
                yield return Step("itemsf10: " + id + " steps the player forward and spends a charge", () =>
                {
                    start = player.transform.position;
                    ItemDrop.ItemData it = Give(id);
                    E(FefSrdItems.TryUse(player, it), id + " could not be used");
                    // Measures horizontal distance only, ignoring height. The move must be at
                    // least 1 and at most the item's distance plus 0.5, so the helm passes
                    // anywhere from 1 to 15.5.
                    float moved = Vector3.Distance(new Vector3(start.x, 0, start.z),
                        new Vector3(player.transform.position.x, 0, player.transform.position.z));
                    E(moved >= 1f && moved <= dist + 0.5f, "moved " + moved + " (wanted up to " + dist + ")");
                    E(FefSrdItems.ChargesLeft(it, FefSrdItems.ById(id)) == charges - 1, "charge not spent");
                    Rigidbody rb = player.GetComponent<Rigidbody>();
                    // Puts the player back on both the transform and the rigidbody and zeroes the
                    // velocity, so the next step starts from the same spot.
                    player.transform.position = start;
                    if (rb != null) { rb.velocity = Vector3.zero; rb.position = start; }
                }, 0.3f);
            }

            // The Robe of Useful Items: carry bonus, armour and a cape worn model.
            if (Match("RobeUseful"))
                yield return Step("itemsf10: Robe of Useful Items has +100 carry weight and +2 armor, and a worn model", () =>
                {
                    // Checks only the row's stat effects; the robe is not given or worn in this
                    // step.
                    SrdItemDef row = FefSrdItems.ById("RobeUseful");
                    SE_Stats st = new SE_Stats();
                    row.Stats(st);
                    // Both values are compared exactly: the carry bonus must be 100 and the armour
                    // 2.
                    E(st.m_addMaxCarryWeight == 100f && st.m_addArmor == 2f, "stats " + st.m_addMaxCarryWeight + "/" + st.m_addArmor);
                    // Requires a gear model for the robe and requires its prefab name to map back
                    // to the RobeUseful id.
                    E(FefGearModels.Has("RobeUseful") && FefGearModels.IdFor("FEF_SRD_RobeUseful") == "RobeUseful", "no worn model");
                    // The robe must also be listed among the cape designs.
                    E(Array.IndexOf(FefGearCape.Ids, "RobeUseful") >= 0, "not a cape design");
                }, 0.1f);
        }
    }
}
