/*
 * Self-test coroutine for item families F11 and F12. It first checks that each selected id has a
 * data row, a registered prefab and the expected kind, and, where a recipe string is set, that an
 * enabled recipe exists at the named station with a matching ingredient count. It then runs one
 * step per id that gives the item and checks the effect it should have. The local helpers share
 * the `spawned` list and the player's inventory: Give clears recognised items before adding one,
 * Use builds on Give, and Cleanup destroys spawned objects and clears items. Steps run in order
 * through the supplied Step function, each with its own delay.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // Item families F11 (wondrous items) and F12 (spellcasting foci): registration, recipes
    // and one behaviour step per item.
    public static class FefSelfTest315
    {
        /// <summary>
        /// Throws with the given text when the check fails, ending the current action at the first
        /// failing condition.
        /// </summary>
        static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        [FefScope("itemsf12", "v315", new string[] { }, Doc = "item families F11+F12 (wondrous items, spellcasting foci): registration, recipes and one behaviour step per item; filter = item id text")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            List<GameObject> spawned = new List<GameObject>();
            // Ids keep F11 order followed by F12 order. A null filter keeps every id; otherwise
            // the match is a case-insensitive substring, so "focus" selects both "ArcaneFocusOrb"
            // and "DruidicFocusTotem".
            List<string> ids = FefSrdItemsData.F11Ids.Concat(FefSrdItemsData.F12Ids).Where(Matches).ToList();

            bool Matches(string id)
            {
                return filter == null || id.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
            }

            void ClearItems()
            {
                Inventory inv = player.GetInventory();
                // The loop walks a copy made by ToList, so removing items does not alter the
                // sequence being enumerated. Only items that FefSrdItems.Of recognises are
                // touched.
                foreach (ItemDrop.ItemData it in inv.GetAllItems().ToList())
                {
                    if (FefSrdItems.Of(it) == null) continue;
                    // An equipped item is unequipped before it is removed from the inventory.
                    if (it.m_equipped) player.UnequipItem(it, false);
                    inv.RemoveItem(it);
                }
                // Called once, after all removals are done.
                FefSrdItems.Invalidate();
            }

            ItemDrop.ItemData Give(string id)
            {
                // Clearing first means the newly added item is the only recognised one, so the
                // lookup below finds it by its drop prefab.
                ClearItems();
                SrdItemDef def = FefSrdItems.ById(id);
                GameObject prefab = ObjectDB.instance.GetItemPrefab(def.Prefab);
                E(prefab != null, "no item " + def.Prefab);
                // Fails instead of adding when the inventory has no empty slot.
                E(player.GetInventory().GetEmptySlots() > 0, "inventory full");
                player.GetInventory().AddItem(prefab, 1);
                ItemDrop.ItemData it = player.GetInventory().GetAllItems().LastOrDefault(i => i.m_dropPrefab == prefab);
                E(it != null, id + " not in inventory");
                return it;
            }

            void SpawnGreyling()
            {
                GameObject greyling = ZNetScene.instance.GetPrefab("Greyling");
                E(greyling != null, "no Greyling prefab");
                // The creature is placed 5 units in front of the player, and its AI is disabled so
                // it stays where it was put.
                GameObject go = UnityEngine.Object.Instantiate(greyling, player.transform.position + player.transform.forward * 5f, Quaternion.identity);
                spawned.Add(go);
                MonsterAI ai = go.GetComponent<MonsterAI>();
                if (ai != null) ai.enabled = false;
            }

            ItemDrop.ItemData Use(string id, bool expect = true)
            {
                ItemDrop.ItemData it = Give(id);
                // Full stamina and ended concentration stop earlier steps from blocking this use.
                player.AddStamina(player.GetMaxStamina());
                player.GetComponent<FairyTraits>()?.EndConcentration(false);
                // the bands need a creature to bind
                if (id == "IronBands") SpawnGreyling();
                FefSpellcasting_Cast_Patch.LastBlocked = false;
                // With expect false, the check passes only when TryUse returns false.
                E(FefSrdItems.TryUse(player, it) == expect, id + (expect ? " could not be used" : " was used with nothing to act on"));
                return it;
            }

            void Despawn()
            {
                foreach (GameObject go in spawned)
                {
                    // Entries already destroyed compare equal to null under Unity's rules and are
                    // skipped.
                    if (go != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
                }
                spawned.Clear();
            }

            void CheckRegistration()
            {
                List<string> errors = new List<string>();
                foreach (string id in ids)
                {
                    SrdItemDef def = FefSrdItems.ById(id);
                    if (def == null)
                    {
                        errors.Add(id + ": no row");
                    }
                    else if (ObjectDB.instance.GetItemPrefab(def.Prefab) == null)
                    {
                        errors.Add(id + ": not registered");
                    }
                    else
                    {
                        // An id in F12Ids must have kind Focus; every other id must be Wondrous.
                        SrdKind kind = FefSrdItemsData.F12Ids.Contains(id) ? SrdKind.Focus : SrdKind.Wondrous;
                        if (def.Kind != kind) errors.Add(id + ": kind " + def.Kind);
                        // Items with an empty recipe string skip the recipe checks and the log
                        // line below.
                        if (string.IsNullOrEmpty(def.Recipe)) continue;
                        // Takes the first recipe whose output item name equals the prefab name.
                        Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(x => x.m_item != null && x.m_item.name == def.Prefab);
                        if (recipe == null || !recipe.m_enabled)
                        {
                            errors.Add(id + ": no recipe");
                            continue;
                        }
                        if (recipe.m_craftingStation == null || recipe.m_craftingStation.name != def.Station)
                            errors.Add(id + ": station " + (recipe.m_craftingStation != null ? recipe.m_craftingStation.name : "none") + " not " + def.Station);
                        // The count of comma-separated entries sets the expected resource count,
                        // so "a,b,c" wants 3 resources, each of which must resolve to an item.
                        int wanted = def.Recipe.Split(',').Length;
                        if (recipe.m_resources.Length != wanted || recipe.m_resources.Any(q => q.m_resItem == null))
                            errors.Add(id + ": " + recipe.m_resources.Count(q => q.m_resItem != null) + " of " + wanted + " ingredients resolve");
                        // Logged even when station or ingredient errors were recorded for this id.
                        Log("  " + id + ": tier " + def.Tier + " " + def.Rarity + ", " + def.Recipe + " @ " + def.Station + " " + def.StationLevel);
                    }
                }
                // All problems across all ids are reported together in one exception, joined by ";
                // ".
                E(errors.Count == 0, string.Join("; ", errors));
            }

            void Cleanup()
            {
                Despawn();
                ClearItems();
            }

            // Registration is checked before any behaviour step runs.
            yield return Step("itemsf12: every item registered with its kind and recipe", CheckRegistration, 0.1f);

            foreach (string id in ids)
            {
                yield return Step("itemsf12: use " + id, () =>
                {
                    SrdItemDef def = FefSrdItems.ById(id);
                    switch (id)
                    {
                        // The lantern needs a creature in range, so one is spawned before Use. It
                        // must sense at least one creature and spend exactly one charge.
                        case "LanternRevealing":
                        {
                            SpawnGreyling();
                            ItemDrop.ItemData it = Use(id);
                            E(FefSrdItemsData.LastSensed >= 1, "no creature sensed (" + FefSrdItemsData.LastSensed + ")");
                            E(ChargesLeft(it, id) == def.Charges - 1, "charge not spent");
                            return;
                        }
                        case "FoldingBoat":
                        {
                            // Ships that already exist are recorded so the new raft can be told
                            // apart from them. The raft is then added to `spawned` for cleanup,
                            // and the boat must be left with 0 charges.
                            HashSet<Ship> existing = new HashSet<Ship>(UnityEngine.Object.FindObjectsOfType<Ship>());
                            ItemDrop.ItemData it = Use(id);
                            Ship raft = UnityEngine.Object.FindObjectsOfType<Ship>().FirstOrDefault(s => s.name.StartsWith("Raft") && !existing.Contains(s));
                            E(raft != null, "no raft placed");
                            spawned.Add(raft.gameObject);
                            E(ChargesLeft(it, id) == 0, "charge not spent");
                            return;
                        }
                        case "PortableHole":
                        {
                            // The hole must open the Bag of Holding without spending a charge. It
                            // is closed again so the next step starts with the bag shut.
                            ItemDrop.ItemData it = Use(id);
                            E(FairyBagOfHolding.IsOpen, "the Bag of Holding did not open");
                            E(ChargesLeft(it, id) == def.Charges, "the Portable Hole used a charge");
                            FairyBagOfHolding.Close();
                            return;
                        }
                        case "BagOfTricks":
                        case "ManualOfGolems":
                        {
                            string prefab = id == "BagOfTricks" ? "Boar" : "StoneGolem";
                            E(ZNetScene.instance.GetPrefab(prefab) != null, "no " + prefab + " prefab");
                            // Exactly one more tamed character must exist after the use. Tamed
                            // characters carrying FefTimedAlly are queued for despawn at cleanup.
                            int before = Character.GetAllCharacters().Count(c => c != null && c.IsTamed());
                            Use(id);
                            int after = Character.GetAllCharacters().Count(c => c != null && c.IsTamed());
                            E(after == before + 1, "no ally came (" + before + " -> " + after + ")");
                            foreach (Character c in Character.GetAllCharacters().Where(c => c != null && c.IsTamed() && c.GetComponent<FefTimedAlly>() != null).ToList())
                                spawned.Add(c.gameObject);
                            break;
                        }
                        case "IronBands":
                        {
                            // Use spawns the creature to bind. The check passes if the bands have
                            // left the inventory or have 0 charges.
                            ItemDrop.ItemData it = Use(id);
                            E(player.GetInventory().GetAllItems().All(i => FefSrdItems.Of(i)?.Id != id) || ChargesLeft(it, id) == 0, "the bands were not used up");
                            return;
                        }
                        case "ArcaneFocusCrystal":
                        case "ArcaneFocusOrb":
                        case "ComponentPouch":
                        case "HolySymbolAmulet":
                        case "HolySymbolEmblem":
                        case "HolySymbolReliquary":
                        case "DruidicFocusSprig":
                        case "DruidicFocusTotem":
                        case "DruidicFocusYewWand":
                        {
                            // Foci are equipped rather than used. Their worn SE_Stats effect is
                            // found through OfSE and must raise Eitr regen above 1.05; the pouch
                            // must also add at least 10 carry weight. The item is unequipped
                            // afterwards.
                            ItemDrop.ItemData it = Give(id);
                            E(player.EquipItem(it, false), id + " would not equip");
                            SE_Stats se = player.GetSEMan().GetStatusEffects().FirstOrDefault(s => FefSrdItems.OfSE(s)?.Id == id) as SE_Stats;
                            E(se != null, id + ": no worn effect");
                            E(se.m_eitrRegenMultiplier > 1.05f, id + ": Eitr regen " + se.m_eitrRegenMultiplier);
                            if (id == "ComponentPouch") E(se.m_addMaxCarryWeight >= 10f, "no extra carry weight");
                            player.UnequipItem(it, false);
                            return;
                        }
                        default:
                        {
                            // Every other item must spend exactly one charge, so an item with 3
                            // charges must be left with 2.
                            ItemDrop.ItemData it = Use(id);
                            E(ChargesLeft(it, id) == def.Charges - 1, "charge not spent (" + ChargesLeft(it, id) + " of " + def.Charges + ")");
                            break;
                        }
                    }
                }, 0.2f);
            }

            // Runs last, after every selected item's step.
            yield return Step("itemsf12: cleanup", Cleanup, 0.1f);
        }

        /// <summary>
        /// Resolves the definition from the id and passes it with the item to
        /// FefSrdItems.ChargesLeft.
        /// </summary>
        internal static int ChargesLeft(ItemDrop.ItemData it, string id)
        {
            return FefSrdItems.ChargesLeft(it, FefSrdItems.ById(id));
        }
    }
}
