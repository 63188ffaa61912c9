/*
 * Runs an in-game self-test as a coroutine: Run passes on every object that Steps yields, and each
 * check goes through the caller's Step function with a label, an action and a wait in seconds. The
 * checks run in a fixed order for one player near a fixed spot on the ground. They cover how
 * saplings look, regrow markers while the cultivator is held, stamina costs of abilities, and a
 * ward that repairs damaged walls one at a time. Lambdas that capture shared locals carry state
 * from step to step: the list of spawned objects, the picked plants, the cultivator, the ward and
 * its walls. A failed check throws through E, and screenshots go to a fef-photos folder under the
 * BepInEx root.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace FairyRace
{
    // Self-test steps for version 1.2.4.
    public static class FefSelfTest124
    {
        /// <summary>
        /// Turns a failed check into an Exception whose message says what went wrong, so a step's
        /// action ends at its first failed check.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok)
            {
                throw new Exception(what);
            }
        }


        /// <summary>
        /// Steps is a lazy iterator, so nothing in it runs until this enumerator is first advanced.
        /// That includes creating the photo folder and the time-of-day override.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (object b in Steps(player, Step, Log))
            {
                yield return b;
            }
        }

        /// <summary>
        /// Code between the yields runs only when the enumerator moves on, so locals declared
        /// between steps pick up their values at that point. For example, cls0 and feat0 are read
        /// only after the regrow steps are done.
        /// </summary>
        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            string dir = Path.Combine(Paths.BepInExRootPath, "fef-photos");
            // CreateDirectory does nothing if the folder is already there; it makes sure the
            // screenshot path exists.
            Directory.CreateDirectory(dir);

            // Holds the time of day at 0.5 while the override is on. The final clean-up turns the
            // override off but leaves m_debugTime as it is.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;

            Inventory inv = player.GetInventory();
            // Every spawn and look target below is an offset from this point. GroundAt then
            // replaces the y value, so the 0 here is never used.
            Vector3 field = new Vector3(-21f, 0f, -10f);
            List<GameObject> spawned = new List<GameObject>();

            // Puts the player 6 m in the -z direction from field, half a metre above the ground,
            // facing +z. The saplings at z offset -2 are then 4 m ahead.
            Action Go = () =>
            {
                Vector3 g = GroundAt(field + new Vector3(0f, 0f, -6f));
                player.TeleportTo(g + Vector3.up * 0.5f, Quaternion.LookRotation(Vector3.forward), true);
            };

            Action<string> CaptureAs = name =>
            {
                // Writes v124_<name>.png into the photo folder. Unity takes the capture once the
                // current frame has rendered, not during this call.
                ScreenCapture.CaptureScreenshot(Path.Combine(dir, "v124_" + name + ".png"));
            };
            // Despawns everything spawned so far and empties the list, so a later clear or the
            // final clean-up does not handle the same objects again.
            Action ClearSpawned = () =>
            {
                foreach (GameObject g in spawned)
                {
                    Despawn(g);
                }
                spawned.Clear();
            };
            // Writes the creator both on the Piece and into its ZDO, so the network record matches
            // the local field. The ward step's "our own ward" check expects these pieces to be the
            // player's.
            Action<Piece> SetCreator = pc =>
            {
                pc.m_creator = player.GetPlayerID();
                pc.m_nview.GetZDO().Set(ZDOVars.s_creator, pc.m_creator);
            };
            // Yaw comes from atan2(dx, dz): a target 1 m east and 1 m north of the eye gives 45°.
            // Pitch is the negated elevation angle, so a target 2 m below and 2 m away gives +45°.
            // Pitch is clamped to ±80°.
            Action<Vector3> LookAt = at =>
            {
                Vector3 d = at - player.GetEyePoint();
                player.m_lookYaw = Quaternion.Euler(0f, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 0f);
                player.m_lookPitch = Mathf.Clamp(-Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg, -80f, 80f);
                player.SetMouseLook(Vector2.zero);
            };

            yield return Step("v124 go to the field", Go, 8f);


            // The saplings look like their plant.
            yield return Step("saplings look like their plant", () =>
            {
                // Only logged, so the mapping can be read next to the photo; no check depends on
                // it.
                foreach (KeyValuePair<string, string> s in FefFolkHeroPlants.SaplingLook)
                {
                    Log("  " + s.Key + ": " + s.Value);
                }

                // Exactly seven sapling kinds must be registered; any other count fails before any
                // prefab is looked at.
                E(FefFolkHeroPlants.Registered.Count == 7, "saplings registered " + FefFolkHeroPlants.Registered.Count);

                int i = 0;
                foreach (string kind in FefFolkHeroPlants.Registered)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(kind);
                    E(prefab != null, kind + " not in ZNetScene");
                    Plant p = prefab.GetComponent<Plant>();

                    // Checks the four growth and health looks a Plant can have. Looks the prefab
                    // leaves null are skipped instead of failing.
                    foreach (GameObject look in new GameObject[] { p.m_healthy, p.m_unhealthy, p.m_healthyGrown, p.m_unhealthyGrown })
                    {
                        if (look == null)
                        {
                            continue;
                        }
                        // Each look needs a child named fef_look with at least one enabled
                        // renderer, and no enabled renderer elsewhere under the look. Passing true
                        // includes inactive objects, so an enabled renderer on an inactive child
                        // still counts.
                        Transform fefLook = look.transform.Find("fef_look");
                        E(fefLook != null, kind + "/" + look.name + ": no new look");
                        int fefRend = fefLook.GetComponentsInChildren<Renderer>(true).Count(r => r.enabled);
                        int carrotRend = look.GetComponentsInChildren<Renderer>(true).Count(r => r.enabled && !r.transform.IsChildOf(fefLook));
                        E(fefRend > 0 && carrotRend == 0, kind + "/" + look.name + ": look renderers " + fefRend + ", carrot renderers still on " + carrotRend);
                    }

                    // i++ is applied after use, so the seven saplings stand at x offsets -3, -1.5,
                    // 0, 1.5, 3, 4.5 and 6, all at z offset -2.
                    Vector3 pos = GroundAt(field + new Vector3(-3f + 1.5f * i++, 0f, -2f));
                    spawned.Add(UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity));
                }

                // x offset 1.5 is where the fourth (middle) sapling stands, so the camera faces
                // the centre of the row, 0.3 m above the ground.
                LookAt(GroundAt(field + new Vector3(1.5f, 0f, -2f)) + Vector3.up * 0.3f);
            }, 2.5f);

            yield return Step("saplings photo", () => CaptureAs("saplings"), 1f);

            yield return Step("saplings cleared", ClearSpawned, 0.5f);


            // The cultivator shows what is still growing back.
            ItemDrop.ItemData cultivator = null;
            // Filled in spawn order and used by later steps: index 0 is the mushroom, 1 the
            // thistle, 2 the raspberry bush.
            var picked = new List<Pickable>();
            yield return Step("regrow: pick a mushroom, a thistle and a raspberry bush", () =>
            {
                // Whatever an earlier run left is gone, so these are free.
                int removed = 0;
                // Distance is measured on the ground plane only. A match 20 m east and 25 m north
                // of field is 32 m away and stays. Null entries are skipped because destroyed
                // objects compare equal to null.
                foreach (Pickable old in UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None))
                {
                    if (old == null)
                    {
                        continue;
                    }
                    if (old.name.StartsWith("Pickable_Mushroom") || old.name.StartsWith("Pickable_Thistle")
                        || old.name.StartsWith("Pickable_Dandelion") || old.name.Contains("berryBush") || old.name.StartsWith("RaspberryBush"))
                    {
                        Vector3 off = old.transform.position - field;
                        off.y = 0f;
                        if (off.magnitude <= 30f)
                        {
                            Despawn(old.gameObject);
                            removed++;
                        }
                    }
                }
                Log("  removed " + removed + " plants left by earlier runs");

                int i = 0;
                foreach (string kind in new[] { "Pickable_Mushroom", "Pickable_Thistle", "RaspberryBush" })
                {
                    // The three plants are spawned 1.5 m apart at x offsets 6, 7.5 and 9, z offset
                    // 6.
                    Vector3 pos = GroundAt(field + new Vector3(6f + 1.5f * i++, 0f, 6f));
                    GameObject g = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(kind), pos, Quaternion.identity);
                    spawned.Add(g);
                    picked.Add(g.GetComponent<Pickable>());
                }
            }, 1f);

            yield return Step("regrow: picked", () =>
            {
                foreach (Pickable p in picked)
                {
                    // Interact returning true counts as a successful pick. Any plant that refuses
                    // fails the step before the cultivator is given.
                    E(p.Interact(player, false, false), p.name + ": couldn't pick");
                }
                // When the inventory is full, the first item that is not equipped is removed to
                // make room. If every item is equipped, nothing is removed, AddItem can return
                // null, and the check below reports it.
                if (inv.GetEmptySlots() < 1)
                {
                    ItemDrop.ItemData spare = inv.GetAllItems().FirstOrDefault(x => !x.m_equipped);
                    if (spare != null)
                    {
                        inv.RemoveItem(spare);
                    }
                }
                cultivator = inv.AddItem("Cultivator", 1, 1, 0, 0L, "", false, false);
                E(cultivator != null, "no room for a cultivator");
                player.EquipItem(cultivator, true);
            }, 2f);

            yield return Step("regrow: markers with the cultivator out", () =>
            {
                // Requires the cultivator to be in place mode, then refreshes the markers right
                // away so the counts below are current.
                E(FefRegrowMarkers.CultivatorOut(player), "cultivator not in place mode");
                FefRegrowMarkers.Refresh(player);

                Log("  picked near: " + FefRegrowMarkers.PickedNear.Count + ", markers " + FefRegrowMarkers.MarkerCount + ", ghost shader " + FefRegrowMarkers.GhostShaderName);
                E(FefRegrowMarkers.GhostShaderName != "none", "markers have no see-through look");
                // Exactly two markers are expected for three picked plants; the failure message
                // says the bush should get none.
                E(FefRegrowMarkers.MarkerCount == 2, "markers " + FefRegrowMarkers.MarkerCount + ", wanted 2 (mushroom, thistle; not the bush)");

                // And you cannot plant there either.
                Piece carrot = ZNetScene.instance.GetPrefab("sapling_carrot").GetComponent<Piece>();
                // WhyNot gives null when planting is allowed, or a reason otherwise. Here the
                // carrot sapling is tried on the picked mushroom's spot, using the carrot's own
                // grid step, and the reason must start with "plant there".
                string why = FefPlantGrid.WhyNot(carrot, picked[0].transform.position, FefPlantGrid.Step(carrot));
                Log("  planting on the picked mushroom: " + (why ?? "allowed"));
                E(why != null && why.StartsWith("plant there"), "planting on a regrowing mushroom was allowed");

                // What is still visible of each picked plant.
                foreach (Pickable p in picked)
                {
                    // Only logs, with no check: whether the part hidden on picking is still
                    // active, and how many active, enabled renderers remain.
                    var left = p.GetComponentsInChildren<Renderer>(false).Where(r => r.enabled && r.gameObject.activeInHierarchy).ToList();
                    Log("  " + p.name + ": hidden part active "
                        + (p.m_hideWhenPicked != null && p.m_hideWhenPicked.activeInHierarchy) + ", visible renderers " + left.Count);
                }
                // Logs up to three renderers whose root object is named fef_regrow_marker, with
                // their shaders, layer and enabled state.
                foreach (MeshRenderer r in UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None)
                    .Where(m => m.transform.root.name == "fef_regrow_marker").Take(3))
                {
                    Log("  marker renderer " + r.name + ": " + string.Join(",", r.sharedMaterials.Select(x => x != null ? x.shader.name : "null"))
                        + ", layer " + LayerMask.LayerToName(r.gameObject.layer) + ", on " + r.enabled + "/" + r.gameObject.activeInHierarchy);
                }

                // Turns toward the thistle at index 1, the middle of the three plants.
                LookAt(picked[1].transform.position);
            }, 1.5f);

            yield return Step("regrow photo", () => CaptureAs("regrow_markers"), 1f);

            yield return Step("regrow: markers go with the cultivator", () =>
            {
                // Unequips and removes the cultivator, then calls Tick rather than Refresh; every
                // marker must be gone afterwards.
                player.UnequipItem(cultivator, false);
                inv.RemoveItem(cultivator);
                FefRegrowMarkers.Tick(player);
                E(FefRegrowMarkers.MarkerCount == 0, "markers left: " + FefRegrowMarkers.MarkerCount);
            }, 1f);

            yield return Step("regrow photo without markers", () => CaptureAs("regrow_no_markers"), 1f);

            yield return Step("regrow: clean up", ClearSpawned, 0.5f);


            // The ability costs stamina.
            string cls0 = PlayerClass.Get(player);
            // These are read when the iterator gets here and written back at the end of the Rage
            // step, so the class and feature switches in between are undone.
            string feat0 = CD.Get(player, "fef_feature", null);
            FairyClassState cs = player.GetComponent<FairyClassState>();
            yield return Step("ability stamina: costs", () =>
            {
                // Keys take the form Kind:Name, with a slot suffix on some, and the expected cost
                // is in stamina. Each value must match Cost within 0.01.
                var expect = new Dictionary<string, float>
                {
                    { "Class:Fighter:C2", 10f },
                    { "Class:Barbarian:C1", 15f }, { "Class:Barbarian:C2", 0f }, { "Class:Paladin:C2", 0f },
                    { "Race:Minotaur:R1", 15f }, { "Race:Orc:R1", 10f }, { "Race:Shellfolk:R1", 0f },
                    { "Feat:TelekineticShove", 10f }, { "Feat:PowerAttack", 0f },
                    { "Feature:ActionSurge", 15f }, { "Feature:M_TripAttack", 10f }, { "Feature:MM_Quickened", 0f },
                };
                foreach (KeyValuePair<string, float> kv in expect)
                {
                    float c = FefAbilityStamina.Cost(player, kv.Key);
                    E(Mathf.Abs(c - kv.Value) < 0.01f, kv.Key + " costs " + c + ", wanted " + kv.Value);
                }

                E(cs != null, "no FairyClassState");

                // Leaves the player a Fighter after a long rest, which the next step's Fighter
                // trigger relies on.
                PlayerClass.Set(player, "Fighter");
                FifthEd.LongRest(player);
            }, 0.5f);

            yield return Step("ability stamina: Second Wind pays 10", () =>
            {
                player.AddStamina(9999f);
                // -1 is a marker value: if it is still there afterwards, nothing was paid.
                FefAbilityStamina.LastPaid = -1f;
                cs.TriggerClassKeys("Fighter", false, true);
                Log("  paid " + FefAbilityStamina.LastPaid + ", blocked " + FefAbilityStamina.LastBlocked + ", stamina now " + player.GetStamina().ToString("0"));
                // 10 matches the Class:Fighter:C2 entry checked in the step before.
                E(!FefAbilityStamina.LastBlocked && Mathf.Abs(FefAbilityStamina.LastPaid - 10f) < 0.01f, "Second Wind paid " + FefAbilityStamina.LastPaid);
            }, 0.5f);

            yield return Step("ability stamina: too tired for Action Surge", () =>
            {
                // Long-rest first, so no cooldown is left over.
                FifthEd.LongRest(player);
                // Selects Action Surge, then leaves 2 stamina: from 87 it uses 85. If stamina is
                // already at or below 2, it uses 0. The expected cost of 15 cannot be met, so the
                // use must be blocked and LastPaid must stay -1.
                CD.Set(player, "fef_feature", "ActionSurge");
                player.UseStamina(Mathf.Max(0f, player.GetStamina() - 2f));
                FefAbilityStamina.LastPaid = -1f;
                FefClassFeatures.UseSelected(player);
                Log("  stamina " + player.GetStamina().ToString("0.0") + ": blocked " + FefAbilityStamina.LastBlocked);
                E(FefAbilityStamina.LastBlocked && FefAbilityStamina.LastPaid < 0f, "Action Surge went off with 2 stamina");

                // After a refill, the same use must go through and pay 15, the Feature:ActionSurge
                // value.
                player.AddStamina(9999f);
                FefAbilityStamina.LastPaid = -1f;
                FefClassFeatures.UseSelected(player);
                Log("  rested: paid " + FefAbilityStamina.LastPaid);
                E(Mathf.Abs(FefAbilityStamina.LastPaid - 15f) < 0.01f, "Action Surge paid " + FefAbilityStamina.LastPaid);
            }, 0.5f);

            yield return Step("ability stamina: Rage on costs 15, off is free", () =>
            {
                PlayerClass.Set(player, "Barbarian");
                FifthEd.LongRest(player);
                player.AddStamina(9999f);

                FefAbilityStamina.LastPaid = -1f;
                // The first trigger turns Rage on and must pay 15 (Class:Barbarian:C1). The second
                // trigger, made with 1 stamina left, must turn it off without being blocked.
                cs.TriggerClassKeys("Barbarian", true, false);
                E(cs.RageActive && Mathf.Abs(FefAbilityStamina.LastPaid - 15f) < 0.01f, "rage " + cs.RageActive + ", paid " + FefAbilityStamina.LastPaid);

                // Tire out, then switch it off: allowed, nothing paid.
                player.UseStamina(Mathf.Max(0f, player.GetStamina() - 1f));
                cs.TriggerClassKeys("Barbarian", true, false);
                Log("  rage off with 1 stamina: blocked " + FefAbilityStamina.LastBlocked + ", rage " + cs.RageActive);
                E(!cs.RageActive && !FefAbilityStamina.LastBlocked, "couldn't turn Rage off while tired");

                // Put the character back the way it was.
                PlayerClass.Set(player, cls0);
                CD.Set(player, "fef_feature", feat0);
                FifthEd.LongRest(player);
                player.AddStamina(9999f);
            }, 0.5f);


            // Repair all damaged.
            PrivateArea ward = null;
            // Shared between the ward steps; the walls are listed left to right.
            var walls = new List<WearNTear>();
            yield return Step("ward: a ward and three damaged walls", () =>
            {
                // The ward sits at offset (4, 4). The three walls go 3 m north of it, at x -2, 0
                // and 2 relative to the ward.
                Vector3 at = GroundAt(field + new Vector3(4f, 0f, 4f));
                GameObject w = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("guard_stone"), at, Quaternion.identity);
                spawned.Add(w);
                SetCreator(w.GetComponent<Piece>());
                ward = w.GetComponent<PrivateArea>();

                for (int i = 0; i < 3; i++)
                {
                    GameObject wall = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("woodwall"), GroundAt(at + new Vector3(-2f + 2f * i, 0f, 3f)), Quaternion.identity);
                    spawned.Add(wall);
                    Piece p = wall.GetComponent<Piece>();
                    SetCreator(p);
                    walls.Add(wall.GetComponent<WearNTear>());
                }
            }, 1f);

            yield return Step("ward: damage the walls", () =>
            {
                foreach (WearNTear w in walls)
                {
                    // Sets each wall's networked health to 40% of its m_health. Damaged only has
                    // to find at least three pieces, so other damaged pieces in range do not fail
                    // the check.
                    w.m_nview.GetZDO().Set(ZDOVars.s_health, w.m_health * 0.4f);
                }
                E(FefWardRepair.CanUse(ward, player), "no access to our own ward");
                string hover = ward.GetHoverText();
                Log("  hover: " + hover.Replace("\n", " | "));
                E(hover.Contains("Repair all"), "hover text has no Repair all");
                int damaged = FefWardRepair.Damaged(ward).Count;
                E(damaged >= 3, "damaged pieces found " + damaged);

                // The failure message names this call as the Shift+E use; it must return true for
                // the repair to count as started.
                E(ward.Interact(player, false, true), "Shift+E didn't start the repair");
            }, 0.5f);

            yield return Step("ward: one piece at a time", () =>
            {
                // The repair must still be running with exactly one piece repaired, which shows it
                // works one piece at a time.
                int fixedNow = walls.Count(w => FefWardRepair.Health(w) > 0.99f);
                Log("  after 0.5 s: repaired " + FefWardRepair.LastRepaired + " of " + FefWardRepair.LastFound + ", walls at full " + fixedNow);
                E(FefWardRepair.Running && FefWardRepair.LastRepaired == 1, "after 0.5 s repaired " + FefWardRepair.LastRepaired);
            }, 4.6f);

            yield return Step("ward: all repaired", () =>
            {
                // Full means health above 0.99. Every wall must reach it and the repair must have
                // stopped on its own.
                int fixedNow = walls.Count(w => FefWardRepair.Health(w) > 0.99f);
                Log("  after 5 s: repaired " + FefWardRepair.LastRepaired + ", walls at full " + fixedNow + ", running " + FefWardRepair.Running);
                E(fixedNow == walls.Count && !FefWardRepair.Running, "walls at full " + fixedNow + ", still running " + FefWardRepair.Running);
                LookAt(walls[1].transform.position);
            }, 0.8f);

            yield return Step("ward photo", () => CaptureAs("ward_repaired"), 1f);

            yield return Step("v124 clean up", () =>
            {
                // Stops a repair still in progress before its pieces are despawned.
                if (FefWardRepair.Running)
                {
                    FefWardRepair.Stop(player, null);
                }
                foreach (GameObject g in spawned)
                {
                    Despawn(g);
                }
                spawned.Clear();
                // Only the override is switched off; m_debugTime keeps 0.5.
                EnvMan.instance.m_debugTimeOfDay = false;
            }, 0.5f);
        }

        /// <summary>
        /// Returns the point with y replaced by the ground height at its x and z; the y passed in
        /// is ignored.
        /// </summary>
        internal static Vector3 GroundAt(Vector3 v)
        {
            v.y = ZoneSystem.instance.GetGroundHeight(v);
            return v;
        }

        /// <summary>
        /// Returns at once for null, which under Unity's equality also covers objects already
        /// destroyed. Networked objects with a valid view are claimed and then destroyed through
        /// that view. Anything else is destroyed as a plain Unity object.
        /// </summary>
        internal static void Despawn(GameObject g)
        {
            if (g == null)
            {
                return;
            }
            ZNetView nview = g.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid())
            {
                nview.ClaimOwnership();
                nview.Destroy();
            }
            else
            {
                UnityEngine.Object.Destroy(g);
            }
        }
    }
}
