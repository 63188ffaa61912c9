/*
 * Runs a coroutine self-test over the F7 and F8 item lists and yields one Step per check, so each
 * check fails on its own with its own message. Inside a step, problems are gathered in a list and
 * thrown together through E, joined by "; ", so one report names every bad item. The local helpers
 * Drop and Give share the player's inventory, and Give always calls Drop first. The registration
 * step and the per-item loop use the filtered list. The model step always checks every F7 and F8
 * item plus the robe and the helm, whatever the filter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;
using Jotunn.Managers;
using Jotunn.Utils;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;

namespace FairyRace
{
    // V3.13, item families F7 and F8: headless /fef-selftest313 itemsf8 (the filter
    // matches item id text; empty runs all). Every item resolves to a registered prefab
    // of the expected kind with an icon and a gear model; every non-talisman item has an
    // enabled recipe at its declared station whose ingredients all resolve. Every item
    // and the F9/F10 robe and helm carry their own non-empty code model, no two alike.
    // Then one behaviour step per item: belt STR scores, talisman immunities, glove
    // stealth, the Amulet of the Planes charges and recharge, and gems being spent.
    public static class FefSelfTest313
    {
        /// <summary>
        /// Throws when ok is false, so the enclosing step lambda stops at the first failed check
        /// with what as its message.
        /// </summary>
        static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// A null filter matches every id; otherwise it is a case-insensitive substring test, so
        /// "belt" matches "BeltStoneGiant".
        /// </summary>
        static bool Match(string id, string filter)
        {
            return filter == null || id.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        [FefScopeAttribute("itemsf8", "v313", new string[] { }, Doc = "item families F7 + F8 (Amulet of the Planes, Talismans, Elemental Gems, giant belts, Gloves of Thievery): registration, icons, recipes, behaviour; filter = item id text")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // F7 ids come before F8 ids and the order is kept. If nothing matches, the
            // registration step checks nothing and passes, and no behaviour steps run, but the
            // model step still runs in full.
            List<string> ids = FefSrdItemsData.F7Ids.Concat(FefSrdItemsData.F8Ids).Where(id => Match(id, filter)).ToList();

            // Removes every inventory item that FefSrdItems.Of recognises, unequipping it first.
            // The ToList snapshot lets items be removed while the loop runs, and Invalidate
            // afterwards makes FefSrdItems re-read the emptied inventory.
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

            // Clears all recognised items, adds one copy of the row's prefab and returns it,
            // optionally equipped. The checks that follow therefore see only this item.
            ItemDrop.ItemData Give(SrdItemDef d, bool equip)
            {
                Drop();
                GameObject go = ObjectDB.instance.GetItemPrefab(d.Prefab);
                E(go != null, "no item " + d.Prefab);
                // AddItem needs a free slot, so a full inventory fails here with a clear message.
                E(player.GetInventory().GetEmptySlots() > 0, "inventory full");
                player.GetInventory().AddItem(go, 1);
                // Takes the newest item dropped from this prefab. Drop has already removed earlier
                // copies, so normally there is just the one.
                var it = player.GetInventory().GetAllItems().LastOrDefault(i => i.m_dropPrefab == go);
                E(it != null, d.Id + " not in inventory");
                if (equip)
                {
                    player.EquipItem(it);
                    // Invalidate runs right after equipping, so the worn item's effects are
                    // current before m_equipped and the behaviour checks are read.
                    FefSrdItems.Invalidate();
                    E(it.m_equipped, d.Id + " would not equip");
                }
                return it;
            }

            // Every F7+F8 item exists, has a recipe and a source.
            yield return Step("itemsf8: every item registered with its icon, model slot and recipe", () =>
            {
                var bad = new List<string>();
                foreach (string id in ids)
                {
                    SrdItemDef d = FefSrdItems.ById(id);
                    if (d == null) { bad.Add(id + ": no row"); continue; }
                    GameObject go = ObjectDB.instance.GetItemPrefab(d.Prefab);
                    if (go == null) { bad.Add(id + ": not registered"); continue; }
                    // Ids starting with "Elemental" and AmuletPlanes must be Consumable and every
                    // other id Relic, so TalismanPureGood expects Relic.
                    SrdKind want = id.StartsWith("Elemental") || id == "AmuletPlanes" ? SrdKind.Consumable : SrdKind.Relic;
                    if (d.Kind != want) bad.Add(id + ": kind " + d.Kind);
                    ItemDrop.ItemData.SharedData sh = go.GetComponent<ItemDrop>().m_itemData.m_shared;
                    // A missing icon array, an empty array or a null first icon all count as
                    // having no icon.
                    if (sh.m_icons == null || sh.m_icons.Length == 0 || sh.m_icons[0] == null)
                        bad.Add(id + ": no icon");
                    if (!FefGearModels.Has(id)) bad.Add(id + ": no gear model");

                    if (id.StartsWith("Talisman"))
                    {
                        // Talismans carry no recipe.
                        if (!string.IsNullOrEmpty(d.Recipe)) bad.Add(id + ": a relic has a recipe");
                    }
                    else
                    {
                        // Takes the first recipe whose output prefab name equals d.Prefab. A
                        // recipe that exists but is disabled is reported the same as having none.
                        Recipe r = ObjectDB.instance.m_recipes.FirstOrDefault(x => x.m_item != null && x.m_item.name == d.Prefab);
                        if (r == null || !r.m_enabled) bad.Add(id + ": no recipe");
                        else
                        {
                            if (r.m_craftingStation == null || r.m_craftingStation.name != d.Station)
                                bad.Add(id + ": station " + (r.m_craftingStation != null ? r.m_craftingStation.name : "none") + " not " + d.Station);
                            // The expected ingredient count is the number of comma-separated parts
                            // in the row's Recipe text, so two commas mean three parts. The recipe
                            // must have exactly that many resources, each with a resolved item.
                            int parts = d.Recipe.Split(',').Length;
                            if (r.m_resources.Length != parts || r.m_resources.Any(q => q.m_resItem == null))
                                bad.Add(id + ": " + r.m_resources.Count(q => q.m_resItem != null) + " of " + parts + " ingredients resolve");
                            // Logged only for items that have an enabled recipe, after their
                            // station and ingredient checks.
                            Log("  " + id + ": tier " + d.Tier + " " + d.Rarity + ", " + d.Recipe + " @ " + d.Station + " " + d.StationLevel);
                        }
                    }
                }
                E(bad.Count == 0, string.Join("; ", bad));
            }, 0.1f);

            // Every item carries its OWN worn model (node fef_gear_model, its own
            // non-empty mesh) - never a lookalike - and no mesh is shared by two items.
            yield return Step("itemsf8: every F7-F10 item has its own non-empty code model", () =>
            {
                var bad = new List<string>();
                // Maps each mesh signature to the first id that produced it, so a later item with
                // the same signature is reported against that id.
                var seen = new Dictionary<string, string>();
                // The heads keep the fef_potion_model node; detection falls back to it.
                foreach (string id in FefSrdItemsData.F7Ids.Concat(FefSrdItemsData.F8Ids)
                    .Concat(new[] { "RobeUseful", "HelmTeleportation" }))
                {
                    SrdItemDef d = FefSrdItems.ById(id);
                    GameObject go = d != null && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(d.Prefab) : null;
                    if (go == null) { bad.Add(id + ": not registered"); continue; }
                    // A missing fef_gear_model node falls back to fef_potion_model. A prefab with
                    // neither fails below.
                    Transform m = go.transform.Find("fef_gear_model") ?? go.transform.Find("fef_potion_model");
                    MeshFilter f = m != null ? m.GetComponent<MeshFilter>() : null;
                    // The node needs a MeshFilter whose shared mesh has at least one vertex.
                    if (f == null || f.sharedMesh == null || f.sharedMesh.vertexCount == 0)
                        bad.Add(id + ": no code model node with a mesh");
                    else
                    {
                        // The model is also built from code. A null or empty build fails even when
                        // the prefab already carries a mesh.
                        GearMesh gm = FefGearModels.Show(id, false);
                        if (gm == null || gm.Empty)
                            bad.Add(id + ": code model builds empty");
                        else if (f.sharedMesh.vertices.Any(v => float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z) ||
                            float.IsInfinity(v.x) || float.IsInfinity(v.y) || float.IsInfinity(v.z)))
                            bad.Add(id + ": NaN/Inf vertex in the code model");
                        else
                        {
                            Vector3 sz = f.sharedMesh.bounds.size;
                            // The signature is the vertex count plus the bounds size to three
                            // decimals: 120 vertices in a 0.25 by 0.5 by 0.1 box give
                            // "120/0.250x0.500x0.100". Two meshes that agree on both count as the
                            // same mesh.
                            string sig = f.sharedMesh.vertexCount + "/" + sz.x.ToString("0.000") + "x" + sz.y.ToString("0.000") + "x" + sz.z.ToString("0.000");
                            if (seen.TryGetValue(sig, out string other)) bad.Add(id + ": same mesh as " + other + " (" + sig + ")");
                            else seen[sig] = id;
                            Log("  model " + id + ": " + sig);
                        }
                    }
                }
                E(bad.Count == 0, string.Join("; ", bad));
            }, 0.1f);

            // One behaviour step per item; a gem first waits for any running conjure to end.
            foreach (string id in ids)
            {
                // Before a gem step runs, any conjure still in progress from an earlier step must
                // end, or the gem could be blocked.
                if (id.StartsWith("ElementalGem"))
                {
                    FefPicker.TestAutoPick = -1;
                    // Waits at most 8 seconds, ending the spell and waiting half a second on each
                    // pass, then moves on whether or not it cleared.
                    float until = Time.time + 8f;
                    while ((FefConjureCast.Active || FefSummons.AnyForSpell(player, FairyAbility.ConjureMinorElementals)) && Time.time < until)
                    {
                        FefSummons.EndSpell(player, FairyAbility.ConjureMinorElementals);
                        yield return new WaitForSeconds(0.5f);
                    }
                }
                yield return Step("itemsf8: use " + id, () =>
                {
                    SrdItemDef d = FefSrdItems.ById(id);
                    switch (id)
                    {
                        case "BeltStoneGiant":
                        case "BeltCloudGiant":
                            // A set score reads at least that STR while worn.
                            Give(d, true);
                            // Any score at or above the belt's set STR passes, so a higher score
                            // from elsewhere also passes.
                            int want = d.SetsScore[Abil.STR];
                            E(FifthEd.Score(player, Abil.STR) >= want, "STR " + FifthEd.Score(player, Abil.STR) + " < " + want);
                            Drop();
                            break;
                        case "TalismanPureGood":
                            Give(d, true);
                            E(FefSrdItems.IsImmune(player, FefSrdItems.ImmuneHash("Charmed")), "not immune to Charmed");
                            E(FefSrdItems.IsImmune(player, FefSrdItems.ImmuneHash("Frightened")), "not immune to Frightened");
                            Drop();
                            break;
                        case "TalismanUltimateEvil":
                            Give(d, true);
                            E(FefSrdItems.IsImmune(player, FefSrdItems.ImmuneHash("Frightened")), "not immune to Frightened");
                            E(FefSrdItems.IsImmune(player, FefSrdItems.ImmuneHash("Drained")), "not immune to Drained");
                            Drop();
                            break;
                        case "GlovesThievery":
                            Give(d, true);
                            SE_Stats eff = new SE_Stats();
                            // Stats fills a fresh SE_Stats with the gloves' effects. Both the
                            // noise and stealth modifiers must come out negative.
                            d.Stats(eff);
                            E(eff.m_noiseModifier < 0f && eff.m_stealthModifier < 0f, "noise/stealth not lowered");
                            Drop();
                            break;
                        case "AmuletPlanes":
                            {
                                // The amulet is given but not equipped; its charges are read from
                                // the item itself.
                                ItemDrop.ItemData am = Give(d, false);
                                E(d.Spell == FairyAbility.PlaneShift, "spell " + d.Spell);
                                // A fresh amulet must report 2 charges left.
                                E(FefSrdItems.ChargesLeft(am, d) == 2, "charges " + FefSrdItems.ChargesLeft(am, d));
                                // Writing "0" to the fef_charges custom data stands for both
                                // charges being used, so Recharge must bring it back to 2.
                                am.m_customData["fef_charges"] = "0";
                                FefSrdItems.Recharge(am);
                                E(FefSrdItems.ChargesLeft(am, d) == 2, "did not recharge");
                                Drop();
                            }
                            break;
                        // Any id not named above is handled as an Elemental Gem and must pass the
                        // gem row check.
                        default:
                            {
                                // Clears anything that could block the cast: closes the picker,
                                // fills stamina, ends an earlier conjure, replaces the turn budget
                                // if one exists and ends concentration.
                                FefPicker.CloseIfOpen();
                                player.AddStamina(player.GetMaxStamina());
                                FefSummons.EndSpell(player, FairyAbility.ConjureMinorElementals);
                                if (FefTurnBudget.Local != null) FefTurnBudget.Local = FefTurnBudget.NewFor(player);
                                player.GetComponent<FairyTraits>()?.EndConcentration(false);

                                ItemDrop.ItemData gem = Give(d, false);
                                E(d.ConsumeWhenEmpty && d.Charges == 1 && d.Spell == FairyAbility.ConjureMinorElementals, "gem row wrong");
                                // Counts copies of this gem before and after one use. A
                                // single-charge gem that is consumed when empty must leave one
                                // fewer.
                                int before = player.GetInventory().GetAllItems().Count(i => FefSrdItems.Of(i) == d);
                                FefSrdItems.TryUse(player, gem);
                                int after = player.GetInventory().GetAllItems().Count(i => FefSrdItems.Of(i) == d);
                                FefPicker.CloseIfOpen();
                                // On failure, the message records the picker, turn budget,
                                // stamina, skill block, concentration and summon state, so the
                                // blocking cause can be read from the log.
                                E(after == before - 1,
                                    "gem not spent (" + before + " -> " + after + ") charges " + FefSrdItems.ChargesLeft(gem, d)
                                    + " picker " + FefPicker.LastTitle + " blocked " + FefTurnBudget.LastBlocked
                                    + " sta " + player.GetStamina().ToString()
                                    + " skillblock " + FefSpellcasting_Cast_Patch.LastBlocked
                                    + " conc " + player.GetComponent<FairyTraits>()?.Concentrating + " any " + FefSummons.AnyForSpell(player, FairyAbility.ConjureMinorElementals) + " spent " + player.GetComponent<FairyTraits>()?.LastCastSpent + " act " + FefTurnBudget.Local?.Actions);
                                Drop();
                            }
                            break;
                    }
                }, 0.1f);
            }
        }
    }
}
