/*
 * Runs a self-test for the spell scroll and wand item families as a coroutine. Each check is a
 * lambda passed to Step and yielded, and a check fails by throwing through E with a message that
 * lists every problem found. The shared closures Give, Foe, RemoveFoe and cleanup carry the state
 * between steps: foe holds the spawned Greyling, and Give empties the family items before adding
 * one fresh copy. Registration checks come first, then the per-wand meshes, then each wand with a
 * coded effect is used through FefSrdItems.TryUse and its recorded result or charge count is
 * checked, and a final step removes the foe and the items.
 */
namespace FairyRace;

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// item families F3 (spell scrolls) and F4 (wands): registration, models, recipes, and each new
/// wand's effect. Every item is cross-checked against its own definition, not only counted.
/// </summary>
public static class FefSelfTest311 {
    /// <summary>
    /// Throws a plain Exception carrying what when ok is false, so a check stops at its first
    /// failed condition.
    /// </summary>
    private static void E(bool ok, string what) {
        if (!ok) throw new Exception(what);
    }

    /// <summary>
    /// A null filter matches every id. Otherwise the match is a case-insensitive substring test, so
    /// "fear" matches "WandFear".
    /// </summary>
    private static bool Match(string id, string filter) {
        return filter == null
            || id.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    [FefScope("itemsf4", "v311", new string[] { }, Doc = "item families F3 (spell scrolls)" +
        " and F4 (wands): registration, models, recipes, each new wand's effect; filter =" +
        " wand id text")]
    public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step,
                                  Action<string> Log, string filter) {
        // Keeps the order of F4Ids. Steps 3 to 6 run only when their id survives the filter, so a
        // filter naming one wand skips the other effect checks.
        List<string> ids = FefSrdItemsData.F4Ids.Where(i => Match(i, filter)).ToList();
        // Holds the Greyling spawned by Foe, so RemoveFoe and the final cleanup step can destroy
        // it even after a check has thrown.
        GameObject foe = null;

        // remove every item of these families from the inventory
        System.Action cleanup = () => {
            Inventory bag = player.GetInventory();
            // ToList takes a snapshot because RemoveItem changes the inventory while it is being
            // walked.
            foreach (ItemDrop.ItemData it in bag.GetAllItems().ToList()) {
                // Of returns null for items outside these families, and those items stay in the
                // bag.
                if (FefSrdItems.Of(it) == null) continue;
                // Unequips before removal, so no removed item is left equipped.
                if (it.m_equipped) player.UnequipItem(it, false);
                bag.RemoveItem(it);
            }
            // Runs once, after all removals, so FefSrdItems drops what it held about the items
            // just removed.
            FefSrdItems.Invalidate();
        };
        Func<SrdItemDef, ItemDrop.ItemData> Give = d => {
            // Clearing first leaves the new item as the only one of these families, so the lookup
            // below finds this copy and its charges start full.
            cleanup();
            GameObject go = ObjectDB.instance.GetItemPrefab(d.Prefab);
            E(go != null, "no item " + d.Prefab);
            E(player.GetInventory().GetEmptySlots() > 0, "inventory full");
            player.GetInventory().AddItem(go, 1);
            // Finds the item by comparing its drop prefab with the prefab that was added.
            ItemDrop.ItemData made = player.GetInventory().GetAllItems()
                .LastOrDefault(i => i.m_dropPrefab == go);
            E(made != null, d.Id + " not in inventory");
            return made;
        };
        Func<Vector3, Character> Foe = at => {
            GameObject prefab = ZNetScene.instance.GetPrefab("Greyling");
            E(prefab != null, "no Greyling prefab");
            foe = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            // With MonsterAI disabled, the Greyling stays where it was placed instead of moving
            // off.
            MonsterAI ai = foe.GetComponent<MonsterAI>();
            if (ai != null) ai.enabled = false;
            Character hc = foe.GetComponent<Character>();
            // Health of 100000 keeps the target alive through any wand effect, so it remains
            // present for the whole check.
            hc.SetMaxHealth(100000f);
            hc.SetHealth(100000f);
            return hc;
        };
        System.Action RemoveFoe = () => {
            // Skips Destroy when the scene is gone. Setting foe to null afterwards makes a second
            // call do nothing.
            if (foe != null && ZNetScene.instance != null)
                ZNetScene.instance.Destroy(foe);
            foe = null;
        };

        // 1. every wand is registered, with its own model, icon and recipe
        if (filter == null) {
            // Runs only without a filter, because the filter is wand id text. Each scroll spell's
            // prefab must exist and carry a fef_potion_model child.
            yield return Step("itemsf4: every spell scroll is registered with its"
                + " school-sealed model", () => {
                List<string> bad = new List<string>();
                foreach (FairyAbility spell in FairyMagicItems.ScrollSpells) {
                    GameObject go = ObjectDB.instance.GetItemPrefab(
                        FairyMagicItems.ScrollPrefab(spell));
                    if (go == null) bad.Add(spell + ": not registered");
                    else if (go.transform.Find("fef_potion_model") == null)
                        bad.Add(spell + ": no scroll model");
                }
                // The message shows at most eight failures plus the totals, for example "(12 bad
                // of 40)".
                E(bad.Count == 0, string.Join("; ", bad.Take(8))
                    + " (" + bad.Count + " bad of " + FairyMagicItems.ScrollSpells.Length + ")");
            }, 0.1f);
        }
        yield return Step("itemsf4: every wand registered with its held model, icon"
            + " and recipe", () => {
            List<string> bad = new List<string>();
            // The F4OldIds are added only when no filter is set, so a filtered run checks only the
            // matching new wands.
            foreach (string id in ids.Concat(filter == null ? FefSrdItemsData.F4OldIds
                                             : new string[0])) {
                SrdItemDef d = FefSrdItems.ById(id);
                if (d == null) { bad.Add(id + ": no row"); continue; }
                GameObject go = ObjectDB.instance.GetItemPrefab(d.Prefab);
                if (go == null) { bad.Add(id + ": not registered"); continue; }
                // Every wand here must be of the Charged kind.
                if (d.Kind != SrdKind.Charged) bad.Add(id + ": kind " + d.Kind);
                if (go.transform.Find("fef_gear_model") == null)
                    bad.Add(id + ": no held model");
                ItemDrop dropComp = go.GetComponent<ItemDrop>();
                if (dropComp == null || dropComp.m_itemData.m_shared.m_icons == null
                    || dropComp.m_itemData.m_shared.m_icons.Length == 0)
                    bad.Add(id + ": no icon");
                // The recipe is matched by the name of its item against the definition's prefab
                // name.
                Recipe rec = ObjectDB.instance.m_recipes.FirstOrDefault(
                    x => x.m_item != null && x.m_item.name == d.Prefab);
                // Without an enabled recipe, the station and ingredient checks cannot run, so the
                // loop moves to the next id.
                if (rec == null || !rec.m_enabled) { bad.Add(id + ": no recipe"); continue; }
                if (rec.m_craftingStation == null
                    || rec.m_craftingStation.name != d.Station)
                    bad.Add(id + ": wrong station");
                // One ingredient is expected per comma-separated part, so a Recipe text with two
                // commas needs 3 resources, each resolving to an item.
                int need = d.Recipe.Split(',').Length;
                if (rec.m_resources.Length != need
                    || rec.m_resources.Any(q => q.m_resItem == null))
                    bad.Add(id + ": ingredients do not resolve");
            }
            E(bad.Count == 0, string.Join("; ", bad));
        }, 0.1f);

        // 2. each wand has its OWN code wand, not one shared model
        yield return Step("itemsf4: each new wand has its own code wand at the common"
            + " length", () => {
            List<string> bad = new List<string>();
            // Maps each checked id to its mesh signature, so later wands can be compared with
            // every earlier one.
            Dictionary<string, string> seen = new Dictionary<string, string>();
            // Length is measured along y. It must lie within 0.012 of this value (0.603 to 0.627),
            // and the lowest point must reach at least 0.035 below the origin.
            const float want = 0.615f;
            foreach (string id in ids) {
                GearMesh m = new GearMesh();
                if (!FefPotionModels.WandModel(m, id) || m.Empty) {
                    bad.Add(id + ": no own wand model"); continue;
                }
                // The held mesh counts as the wand's own when its vertex count equals the count of
                // the model just built.
                GearMesh held = FefGearItems.HeldRaw(id);
                if (held.V.Count != m.V.Count)
                    bad.Add(id + ": held mesh is not the own wand (" + held.V.Count
                            + " vs " + m.V.Count + " verts)");
                Bounds b = m.Bounds();
                if (Mathf.Abs(b.size.y - want) > 0.012f || b.min.y > -0.035f)
                    bad.Add(id + ": length " + b.size.y.ToString("0.000")
                            + " (want " + want.ToString("0.000") + ") min "
                            + b.min.y.ToString("0.000"));
                if (Mathf.Max(b.size.x, b.size.z) < 0.05f)
                    bad.Add(id + ": tip under 5 cm wide");
                GameObject go = ObjectDB.instance.GetItemPrefab(FefSrdItems.ById(id)?.Prefab ?? "");
                MeshFilter dm = go != null
                    ? go.transform.Find("fef_gear_model")?.GetComponent<MeshFilter>() : null;
                // The dropped prefab's model child must carry a mesh with the same vertex count.
                if (dm == null || dm.sharedMesh == null
                    || dm.sharedMesh.vertexCount != m.V.Count)
                    bad.Add(id + ": dropped model is not the own wand");
                // no part may be left unset and invisible
                if (m.Mats.Any(x => x.C.a <= 0.01f))
                    bad.Add(id + ": a part has an unset (invisible) material");
                // The signature is the vertex count, the material count and the first three
                // colours. Two wands with equal signatures are reported as sharing one model.
                string sig = m.V.Count + "/" + m.Mats.Count + "/"
                             + string.Join(",", m.Mats.Take(3).Select(x => x.C.ToString()));
                foreach (KeyValuePair<string, string> p in seen)
                    if (p.Value == sig) bad.Add(id + ": same as " + p.Key);
                seen[id] = sig;
                if (!FefGear.Icons.TryGetValue(id, out Sprite icon) || icon == null) {
                    bad.Add(id + ": no icon rendered");
                } else {
                    try {
                        // The rendered icon is written as a PNG under the BepInEx root for
                        // viewing. A write failure is only logged and does not fail the step.
                        string dir = Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-photos",
                                                  "wands");
                        Directory.CreateDirectory(dir);
                        File.WriteAllBytes(Path.Combine(dir, "icon_" + id + ".png"),
                                           icon.texture.EncodeToPNG());
                    } catch (Exception e) { Log("  icon " + id + " not saved: " + e.Message); }
                }
                Log("itemsf4 own wand " + id + ": " + m.V.Count + " verts, " + m.Mats.Count
                    + " materials, length " + b.size.y.ToString("0.000")
                    + ", width " + Mathf.Max(b.size.x, b.size.z).ToString("0.000"));
            }
            E(bad.Count == 0, string.Join("; ", bad));
        }, 0.1f);

        // 3. Wand of Wonder: it casts something from its own pool, not a fixed school
        if (ids.Contains("WandWonder")) {
            yield return Step("itemsf4: Wand of Wonder casts something from its pool",
                () => {
                SrdItemDef d = FefSrdItems.ById("WandWonder");
                ItemDrop.ItemData held = Give(d);
                // throw the dice, but pin the result so the test does not depend on luck
                FefSrdItemsData.LastWonder = FairyAbility.Druidcraft;
                FefSrdItemsData.ForceWonder = FairyAbility.Fear;
                // A turn budget is replaced with a fresh one only when one exists, and stamina is
                // filled, so neither can block the use.
                if (FefTurnBudget.Local != null) FefTurnBudget.Local = FefTurnBudget.NewFor(player);
                player.AddStamina(player.GetMaxStamina());
                try {
                    E(FefSrdItems.TryUse(player, held), "could not use");
                } finally { FefSrdItemsData.ForceWonder = null; }
                E(Array.IndexOf(FefSrdItemsData.WonderPool, FefSrdItemsData.LastWonder) >= 0,
                    "picked " + FefSrdItemsData.LastWonder + " outside the pool");
                // The freshly given item started at d.Charges, so one use must leave exactly one
                // fewer.
                E(FefSrdItems.ChargesLeft(held, d) == d.Charges - 1, "charge not spent: "
                    + FefSrdItems.ChargesLeft(held, d) + " kind=" + d.Kind + " tryuse="
                    + (d.TryUse != null) + " pick " + FefSrdItemsData.LastWonder);
            }, 0.3f);
        }

        // 4. the four code wands, each casting the school its spell came from
        foreach (string id in new[] { "WandFear", "WandPolymorph", "WandWeb", "WandMagicDetection" })
            if (ids.Contains(id)) {
                // Copies the loop variable for the lambda that Step runs later.
                string sid = id;
                FairyAbility want = sid == "WandFear" ? FairyAbility.Fear
                                  : sid == "WandPolymorph" ? FairyAbility.Polymorph
                                  : sid == "WandWeb" ? FairyAbility.MinorWeb
                                  : FairyAbility.MagicDetection;
                yield return Step("itemsf4: " + sid + " casts " + want + " and spends a charge",
                    () => {
                    SrdItemDef d = FefSrdItems.ById(sid);
                    // The definition itself must name the spell the wand is expected to cast.
                    E(d.Spell == want, "wrong spell " + d.Spell);
                    ItemDrop.ItemData held = Give(d);
                    int start = FefSrdItems.ChargesLeft(held, d);
                    // Give supplied a fresh item, so it must start with the definition's full
                    // charge count.
                    E(start == d.Charges, "charges " + start);
                    // a foe to cast at, and a full stamina bar
                    if (sid == "WandPolymorph")
                        Foe(player.transform.position + player.transform.forward * 6f
                            + Vector3.up * 0.3f);
                    if (FefTurnBudget.Local != null) FefTurnBudget.Local
                        = FefTurnBudget.NewFor(player);
                    player.AddStamina(player.GetMaxStamina());
                    // Any running concentration is ended before the wand is used.
                    player.GetComponent<FairyTraits>()?.EndConcentration(false);
                    bool done = FefSrdItems.TryUse(player, held);
                    // The foe is removed before the checks, so a failed check leaves no Greyling
                    // behind.
                    RemoveFoe();
                    E(done, "could not use through the item path");
                    E(FefSrdItems.ChargesLeft(held, d) == start - 1, "charge not spent: "
                        + FefSrdItems.ChargesLeft(held, d) + " kind=" + d.Kind
                        + " tryuse=" + (d.TryUse != null));
                }, 4f);
            }

        // 5. Wand of Secrets finds a real chest and does not count the player's own
        if (ids.Contains("WandSecrets")) {
            yield return Step("itemsf4: Wand of Secrets marks a hidden container within"
                + " 30 m", () => {
                // A treasure chest is placed 10 m ahead. The -1 sentinel set next means any count
                // of 1 or more came from this use.
                ItemDrop.ItemData held = Give(FefSrdItems.ById("WandSecrets"));
                GameObject chest = ZNetScene.instance.GetPrefab("TreasureChest_meadows");
                E(chest != null, "no TreasureChest_meadows prefab");
                GameObject made = UnityEngine.Object.Instantiate(chest,
                    player.transform.position + player.transform.forward * 10f,
                    Quaternion.identity);
                try {
                    FefSrdItemsData.LastSecrets = -1;
                    E(FefSrdItems.TryUse(player, held), "could not use");
                    E(FefSrdItemsData.LastSecrets >= 1, "found " + FefSrdItemsData.LastSecrets
                        + " (a container stood 10 m away)");
                    // a container the player built is NOT a secret: mark it and it must not count
                    int before = FefSrdItemsData.LastSecrets;
                    // A wooden chest is placed 8 m to the right with the player as creator, set
                    // both in its ZDO and on its Piece. The second use must report the same count
                    // as the first, so this chest is not counted.
                    GameObject ownChest = ZNetScene.instance.GetPrefab("piece_chest_wood");
                    GameObject own = ownChest != null
                        ? UnityEngine.Object.Instantiate(ownChest,
                              player.transform.position + player.transform.right * 8f,
                              Quaternion.identity) : null;
                    try {
                        E(own != null, "no piece_chest_wood prefab");
                        own.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator,
                                                                  player.GetPlayerID());
                        own.GetComponent<Piece>().m_creator = player.GetPlayerID();
                        E(own.GetComponent<Piece>().IsPlacedByPlayer(), "creator not set");
                        FefSrdItemsData.LastSecrets = -1;
                        E(FefSrdItems.TryUse(player, held), "could not use again");
                        E(FefSrdItemsData.LastSecrets == before,
                            "a player-built chest was counted as a secret: " + before
                            + " -> " + FefSrdItemsData.LastSecrets);
                    } finally {
                        // Both chests are destroyed in finally blocks, so a failed check does not
                        // leave them in the world.
                        if (own != null) ZNetScene.instance.Destroy(own);
                    }
                } finally { if (made != null) ZNetScene.instance.Destroy(made); }
            }, 0.3f);
        }

        // 6. Wand of Enemy Detection marks a living hostile
        if (ids.Contains("WandEnemyDetection")) {
            yield return Step("itemsf4: Wand of Enemy Detection marks a hostile greyling"
                + " 40 m away", () => {
                ItemDrop.ItemData held = Give(FefSrdItems.ById("WandEnemyDetection"));
                // The Greyling stands 40 m ahead. IsEnemy is checked first, so a failure there
                // points at the setup and not at the wand.
                Character hc = Foe(player.transform.position
                    + player.transform.forward * 40f + Vector3.up * 0.3f);
                E(BaseAI.IsEnemy(player, hc), "the greyling is not hostile");
                FefSrdItemsData.LastEnemies = -1;
                E(FefSrdItems.TryUse(player, held), "could not use");
                E(FefSrdItemsData.LastEnemies >= 1, "marked " + FefSrdItemsData.LastEnemies);
                // Runs only on success. After a failed check, the final step removes the foe.
                RemoveFoe();
            }, 0.3f);
        }

        // Removes any remaining foe and every item of these families, whatever earlier steps left
        // behind.
        yield return Step("itemsf4: cleanup", () => { RemoveFoe(); cleanup(); }, 0.1f);
    }
}
