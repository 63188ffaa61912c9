/*
 * Drives a live player through four staged checks, run in order: sapling models that show a
 * replacement look, markers on picked plants while a cultivator is out and the refusal to plant on
 * them, stamina costs for abilities, and a ward's repair-all fixing damaged walls one at a time.
 * Run passes on what Steps yields, and Steps yields the result of the harness's Step for each
 * labelled action, in a fixed order. The local functions share captured state (the spawned list,
 * the picked plants, the cultivator, the ward and walls), so each step relies on the ones before
 * it having run. A failed check throws through E, and screenshots go to a folder under the BepInEx
 * root.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// 1.5.124: replanting on ground that's still regrowing, the see-through
    /// marker it now has, and what using the abilities does to the stamina bar.
    /// Also repairing a ward's walls one at a time.
    /// </summary>
    public static class PelmezoSelfTest124
    {
        /// <summary>
        /// Fails a check by throwing an Exception whose message is the given text; when ok is true
        /// it returns and nothing happens.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok)
            {
                throw new Exception(what);
            }
        }

        /// <summary>
        /// Wraps Steps as an IEnumerator, yielding every object it produces in the same order.
        /// </summary>
        public static IEnumerator Run(Player player, PelmezoSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (object b in Steps(player, Step, Log))
            {
                yield return b;
            }
        }

        /// <summary>
        /// Local variables declared between stages are captured by that stage's local functions and
        /// outlive the step that set them, so a later step sees what an earlier one left behind.
        /// </summary>
        private static IEnumerable<object> Steps(Player player, PelmezoSelfTest120.StepFn Step, Action<string> Log)
        {
            // CreateDirectory does nothing when the folder already exists, so repeated runs write
            // into the same place.
            string dir = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "pelmezo-photos");
            System.IO.Directory.CreateDirectory(dir);
            // Pins the time of day to a fixed value so the photos are lit the same on every run;
            // PlaceD_CleanUp turns the pin off at the very end.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            Inventory inv = player.GetInventory();
            // Every position in the test is an offset from this point; its y of 0 does not matter,
            // because GroundedSlot replaces the height.
            Vector3 field = new Vector3(-21f, 0f, -10f);
            // Everything instantiated in stages A, B and D goes into this list, and each stage's
            // clean-up step destroys the list's contents and empties it.
            List<GameObject> spawned = new List<GameObject>();

            // File names get a "v124_" prefix, so "saplings" becomes v124_saplings.png in the
            // photo folder.
            void Photo(string n) => ScreenCapture.CaptureScreenshot(
                System.IO.Path.Combine(dir, "v124_" + n + ".png"));

            // Sets the creator on both the Piece field and its ZDO so the two agree; stage D
            // relies on this for the ward to count as the player's own in the CanUse check.
            void SetCreator(Piece pc)
            {
                pc.m_creator = player.GetPlayerID();
                pc.m_nview.GetZDO().Set(ZDOVars.s_creator, pc.m_creator);
            }

            // Yaw comes from atan2(x, z) of the eye-to-target direction. Pitch is the negated
            // elevation angle clamped to ±80°: a target 1 m up and 1 m away horizontally gives
            // atan2(1, 1) = 45°, so the pitch is -45.
            void Aim(Vector3 at)
            {
                Vector3 d = at - player.GetEyePoint();
                player.m_lookYaw = Quaternion.Euler(0f, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 0f);
                player.m_lookPitch = Mathf.Clamp(-Mathf.Atan2(d.y,
                    new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg, -80f, 80f);
                player.SetMouseLook(Vector2.zero);
            }

            // ---- Stage A: the folk hero's plant models -------------------------

            void StageA_Go()
            {
                // Step back so the models are a photo, not a wall in the player's
                // face; keep the ground under them.
                Vector3 p = GroundedSlot(field + new Vector3(0f, 0f, -6f));
                // Places the player half a metre above the ground, 6 m toward -z from the field,
                // facing +z so the field is in front.
                player.TeleportTo(p + Vector3.up * 0.5f,
                    Quaternion.LookRotation(Vector3.forward), true);
            }

            // Every registered sapling prefab is checked for each of its four growth models that
            // is set, and then one instance of each is placed in a row for the photo.
            void StageA_Swap()
            {
                // The look must have replaced the whole plant, and drawn something.
                foreach (KeyValuePair<string, string> kv in PelmezoFolkHeroPlants.SaplingLook)
                {
                    // Only a log of the look mapping; the checks below do not read it.
                    Log("  " + kv.Key + ": " + kv.Value);
                }
                // The number of registered saplings must be exactly 7; a count above or below that
                // fails before any prefab is looked at.
                E(PelmezoFolkHeroPlants.Registered.Count == 7,
                    "saplings registered " + PelmezoFolkHeroPlants.Registered.Count);
                int i = 0;
                foreach (string piece in PelmezoFolkHeroPlants.Registered)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(piece);
                    E(prefab != null, piece + " not in ZNetScene");
                    Plant plant = prefab.GetComponent<Plant>();
                    // Some of these four models may be unset on a prefab; those are skipped just
                    // below, so a prefab with all four null passes the model checks.
                    GameObject[] grows = new[] {
                        plant.m_healthy, plant.m_unhealthy,
                        plant.m_healthyGrown, plant.m_unhealthyGrown };
                    foreach (GameObject g in grows)
                    {
                        if (g == null)
                        {
                            continue;
                        }
                        // The replacement must sit under a child named "pelmezo_look"; without it
                        // the check fails for that growth model.
                        Transform look = g.transform.Find("pelmezo_look");
                        E(look != null, piece + "/" + g.name + ": no new look");
                        // Renderers on inactive objects are counted too (the true argument), so
                        // only the enabled flag decides.
                        int onLook = look.GetComponentsInChildren<Renderer>(true)
                            .Count(r => r.enabled);
                        int still = g.GetComponentsInChildren<Renderer>(true)
                            .Count(r => r.enabled && !r.transform.IsChildOf(look));
                        // Passes only when the look draws at least one renderer and no enabled
                        // renderer is left outside it; for example, 2 on the look and 1 carrot
                        // renderer still on fails.
                        E(onLook > 0 && still == 0,
                            piece + "/" + g.name + ": look renderers " + onLook +
                            ", carrot renderers still on " + still);
                    }
                    // Slots step 1.5 m along x starting at -3: i = 0 lands at x -3, i = 3 at 1.5,
                    // and i = 6 at 6, all 2 m toward -z from the field.
                    Vector3 at = GroundedSlot(field + new Vector3(-3f + 1.5f * i++, 0f, -2f));
                    spawned.Add(UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity));
                }
                // x 1.5 is the fourth of the seven slots, the middle of the row, and the aim point
                // is 0.3 m above its ground.
                Aim(GroundedSlot(field + new Vector3(1.5f, 0f, -2f)) + Vector3.up * 0.3f);
            }

            // The log texts in stage D treat each Step's number as the wait before the next step
            // runs.
            yield return Step("v124 go to the field", StageA_Go, 8f);
            yield return Step("saplings look like their plant", StageA_Swap, 2.5f);
            yield return Step("saplings photo", () => Photo("saplings"), 1f);
            // Clears the saplings before stage B, whose plant scan and markers would otherwise run
            // among them.
            yield return Step("saplings cleared", () =>
            {
                foreach (GameObject g in spawned)
                {
                    KillLocal(g);
                }
                spawned.Clear();
            }, 0.5f);

            // ---- Stage B: the markers and replanting on them -------------------

            ItemDrop.ItemData cultivator = null;
            // Holds the item taken out of a full inventory to make room for the cultivator;
            // PlaceB_PutDown puts it back.
            ItemDrop.ItemData spare = null;
            List<Pickable> picked = new List<Pickable>();
            // Stays null when the cultivator has no piece with a Reset paint type; the clean-up
            // then leaves the ground as hoed.
            GameObject resetOp = null;
            Vector3 hoedAt = Vector3.zero;
            // True only when this run did the hoeing, so the clean-up never resets ground that was
            // cultivated before the test.
            bool hoed = false;

            void PlaceB_Pick()
            {
                // Counts the removed plants for the log only.
                int n = 0;
                Pickable[] all = UnityEngine.Object.FindObjectsByType<Pickable>(
                    FindObjectsSortMode.None);
                foreach (Pickable pk in all)
                {
                    if (pk == null)
                    {
                        continue;
                    }
                    string nm = pk.name;
                    // Only these kinds - plants left on this field by earlier runs
                    // would add markers of their own.
                    if (nm.StartsWith("Pickable_Mushroom") || nm.StartsWith("Pickable_Thistle") ||
                        nm.StartsWith("Pickable_Dandelion") || nm.Contains("berryBush") ||
                        nm.StartsWith("RaspberryBush"))
                    {
                        // The height is zeroed so only horizontal distance is measured; matching
                        // plants up to 30 m away are destroyed.
                        Vector3 off = pk.transform.position - field;
                        off.y = 0f;
                        if (off.magnitude <= 30f)
                        {
                            KillLocal(pk.gameObject);
                            n++;
                        }
                    }
                }
                // Both lookups below run through null-conditional chains, so a missing Cultivator
                // item or piece table gives null rather than an exception.
                Log("  removed " + n + " plants left by earlier runs");

                // The spot may be cultivated already; hoe it only if not.
                GameObject cop = (ObjectDB.instance.GetItemPrefab("Cultivator")
                    ?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces?.m_pieces
                        .FirstOrDefault(g => g != null && g.name.StartsWith("cultivate")
                            && g.GetComponent<TerrainOp>() != null));
                // Reset, to undo the hoeing afterwards.
                resetOp = ObjectDB.instance.GetItemPrefab("Cultivator")
                    ?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces?.m_pieces
                        .FirstOrDefault(g => g != null && g.GetComponent<TerrainOp>() != null
                            && g.GetComponent<TerrainOp>().m_settings.m_paintType
                                == TerrainModifier.PaintType.Reset);
                // The cultivate piece is required; the reset piece is optional.
                E(cop != null, "no cultivate piece on the cultivator");
                hoedAt = GroundedSlot(field + new Vector3(6f, 0f, 6f));
                // Hoes the spot when there is no heightmap there or the ground is not cultivated
                // yet.
                Heightmap hm = Heightmap.FindHeightmap(hoedAt);
                if (hm == null || !hm.IsCultivated(hoedAt))
                {
                    // The cultivate piece is instantiated at the spot to hoe it.
                    UnityEngine.Object.Instantiate(cop, hoedAt, Quaternion.identity);
                    hoed = true;
                }
                Log("  the mushroom's spot " + (hoed ? "hoed" : "was cultivated already"));

                int x = 0;
                // The order sets the indexes used later: [0] is the mushroom, [1] the thistle and
                // [2] the bush.
                foreach (string prefab in new[] { "Pickable_Mushroom", "Pickable_Thistle",
                    "RaspberryBush" })
                {
                    // x comes out at 6, 7.5 and 9, so the mushroom stands on hoedAt, the spot just
                    // hoed or found cultivated.
                    Vector3 at = GroundedSlot(field + new Vector3(6f + 1.5f * x++, 0f, 6f));
                    GameObject go = UnityEngine.Object.Instantiate(
                        ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
                    spawned.Add(go);
                    picked.Add(go.GetComponent<Pickable>());
                }
            }

            void PlaceB_PickThem()
            {
                // Each plant must be picked by Interact returning true before the cultivator is
                // handed over.
                foreach (Pickable pk in picked)
                {
                    // Same as a player's hand picking it.
                    E(pk.Interact(player, false, false), pk.name + ": couldn't pick");
                }
                // The cultivator takes slots: free one if we have to.
                if (inv.GetEmptySlots() < 1)
                {
                    // Takes the first item that is not equipped. If every item is equipped, spare
                    // stays null and the AddItem below may find no room, which the next check
                    // reports.
                    spare = inv.GetAllItems()
                        .FirstOrDefault(x => !x.m_equipped);
                    if (spare != null)
                    {
                        inv.RemoveItem(spare);
                    }
                }
                // The cultivator added here is unequipped and removed again in PlaceB_PutDown.
                cultivator = inv.AddItem("Cultivator", 1, 1, 0, 0, "", false, false);
                E(cultivator != null, "no room for a cultivator");
                player.EquipItem(cultivator, true);
            }

            void PlaceB_Mark()
            {
                // The markers are re-placed a few times a second in reality, but a
                // harness tick may be seconds apart - ask for the truth now.
                E(PelmezoRegrowMarkers.CultivatorOut(player), "cultivator not in place mode");
                // Forces an immediate refresh so the counts read below are current at this step
                // and not from an earlier update.
                PelmezoRegrowMarkers.Refresh(player);
                Log("  picked near: " + PelmezoRegrowMarkers.PickedNear.Count +
                    ", markers " + PelmezoRegrowMarkers.MarkerCount +
                    ", ghost shader " + PelmezoRegrowMarkers.GhostShaderName);
                // "none" is the name reported when no see-through shader was found; any other name
                // passes.
                E(PelmezoRegrowMarkers.GhostShaderName != "none",
                    "markers have no see-through look");
                string names = string.Join(", ", picked.Select(
                    pk => pk.name.Replace("(Clone)", "") + " " +
                        PelmezoRegrowMarkers.HasMarker(pk)));
                // A mark on someone else's picked plant is theirs, not a missed
                // one of ours. Ours are the ones we spawned this run; ask for
                // those, not for the kinds of plant.
                string other = string.Join(", ", PelmezoRegrowMarkers.PickedNear
                    .Where(pk => pk != null && !picked.Contains(pk))
                    .Select(pk => pk.name).Distinct());
                // The other picked plants are added to the log only when there are more markers
                // than our own marked plants.
                Log("  ours: " + names + (PelmezoRegrowMarkers.MarkerCount
                    > picked.Count(PelmezoRegrowMarkers.HasMarker)
                        ? " (other picked plants nearby: " + other + ")" : ""));
                // The mushroom and the thistle must be marked and the raspberry bush must not be.
                E(PelmezoRegrowMarkers.HasMarker(picked[0]) && PelmezoRegrowMarkers.HasMarker(picked[1])
                        && !PelmezoRegrowMarkers.HasMarker(picked[2]),
                    "markers: " + names + ", wanted the mushroom and the thistle, not the bush");
                // And what planting there does about it.
                Piece sap = ZNetScene.instance.GetPrefab("sapling_carrot").GetComponent<Piece>();
                // WhyNot returns null when planting is allowed, otherwise a reason; the check
                // below wants a reason beginning with "plant there".
                string why = PelmezoPlantGrid.WhyNot(sap, picked[0].transform.position,
                    PelmezoPlantGrid.Step(sap));
                Log("  planting on the picked mushroom: " + (why ?? "allowed"));
                E(why != null && why.StartsWith("plant there"),
                    "planting on a regrowing mushroom wasn't refused as taken (" +
                    (why ?? "allowed") + ")");
                // Diagnostic only: the hidden part's state and the count of visible renderers are
                // logged, not checked.
                foreach (Pickable pk in picked)
                {
                    List<Renderer> shown = pk.GetComponentsInChildren<Renderer>(false)
                        .Where(r => r.enabled && r.gameObject.activeInHierarchy).ToList();
                    Log("  " + pk.name + ": hidden part active " +
                        (pk.m_hideWhenPicked != null &&
                         pk.m_hideWhenPicked.activeInHierarchy) +
                        ", visible renderers " + shown.Count);
                }
                // Diagnostic only: logs shader, layer and enabled state for at most three
                // renderers whose root is named "pelmezo_regrow_marker".
                foreach (MeshRenderer m in UnityEngine.Object.FindObjectsByType<MeshRenderer>(
                             FindObjectsSortMode.None).Where(
                                 r => r.transform.root.name == "pelmezo_regrow_marker").Take(3))
                {
                    Log("  marker renderer " + m.name + ": " +
                        string.Join(",", m.sharedMaterials.Select(
                            x => x != null ? x.shader.name : "null")) +
                        ", layer " + LayerMask.LayerToName(m.gameObject.layer) +
                        ", on " + m.enabled + "/" + m.gameObject.activeInHierarchy);
                }
                // Look at the thistle's spot.
                Aim(picked[1].transform.position);
            }

            void PlaceB_PhotoMarkers() => Photo("regrow_markers");

            void PlaceB_PutDown()
            {
                // The spare item, if one was taken out, is put back into the inventory after the
                // cultivator is removed.
                player.UnequipItem(cultivator, false);
                inv.RemoveItem(cultivator);
                if (spare != null)
                {
                    inv.AddItem(spare);
                    spare = null;
                }
                // A tick without the cultivator must clear every marker; any count above zero
                // fails.
                PelmezoRegrowMarkers.Tick(player);
                E(PelmezoRegrowMarkers.MarkerCount == 0, "markers left: " + PelmezoRegrowMarkers.MarkerCount);
            }

            void PlaceB_CleanUp()
            {
                // Destroys the spawned plants before touching the ground under them.
                foreach (GameObject g in spawned)
                {
                    KillLocal(g);
                }
                spawned.Clear();
                // A clean spot is not what the player had here.
                if (hoed && resetOp != null)
                {
                    // Resets the hoed spot only when this run hoed it and a reset piece was found.
                    UnityEngine.Object.Instantiate(resetOp, hoedAt, Quaternion.identity);
                }
            }

            // The mushroom's check depends on PlaceB_Pick having hoed its spot, and PlaceB_PutDown
            // on the cultivator given by PlaceB_PickThem.
            yield return Step("regrow: pick a mushroom, a thistle and a raspberry bush",
                PlaceB_Pick, 1f);
            yield return Step("regrow: picked", PlaceB_PickThem, 2f);
            yield return Step("regrow: markers with the cultivator out", PlaceB_Mark, 1.5f);
            yield return Step("regrow photo", PlaceB_PhotoMarkers, 1f);
            yield return Step("regrow: markers go with the cultivator", PlaceB_PutDown, 1f);
            yield return Step("regrow photo without markers", () => Photo("regrow_no_markers"), 1f);
            yield return Step("regrow: clean up", PlaceB_CleanUp, 0.5f);

            // ---- Stage C: stamina for using the abilities ----------------------

            string cls0 = PlayerClass.Get(player);
            // The class and selected feature at the start of stage C are kept so PlaceC_RageOnOff
            // can put them back.
            string feat0 = CD.Get(player, "pelmezo_feature", null);
            // Can be null; PlaceC_Costs fails the run on that before the next steps use it.
            FairyClassState cs = player.GetComponent<FairyClassState>();

            void PlaceC_Costs()
            {
                // Keys name a class, race, feat or feature ability; the entries at 0 expect that
                // ability to cost no stamina.
                Dictionary<string, float> want = new Dictionary<string, float> {
                    { "Class:Fighter:C1", 10f },    // Second Wind
                    { "Class:Fighter:C2", 15f },    // Action Surge
                    { "Class:Barbarian:C1", 15f },  // Rage
                    { "Class:Barbarian:C2", 0f },
                    { "Class:Paladin:C2", 0f },
                    { "Race:Minotaur:R1", 15f },
                    { "Race:Orc:R1", 10f },
                    { "Race:Shellfolk:R1", 0f },
                    { "Feat:TelekineticShove", 10f },
                    { "Feat:PowerAttack", 0f },
                    { "Feature:ActionSurge", 15f },
                    { "Feature:M_TripAttack", 10f },
                    { "Feature:MM_Quickened", 0f }
                };
                foreach (KeyValuePair<string, float> kv in want)
                {
                    // Costs are compared to within 0.01 so float rounding does not fail a match.
                    float got = PelmezoAbilityStamina.Cost(player, kv.Key);
                    E(Mathf.Abs(got - kv.Value) < 0.01f, kv.Key + " costs " + got +
                        ", wanted " + kv.Value);
                }
                // Checked after the costs, since the later steps in this stage call into it.
                E(cs != null, "no FairyClassState");
                // Rested, with a class that has features.
                PlayerClass.Set(player, "Fighter");
                // The long rest after switching to Fighter leaves the class's features ready for
                // Second Wind.
                FifthEd.LongRest(player);
            }

            void PlaceC_SecondWind()
            {
                // Tops the stamina up first, so running out cannot block the ability.
                player.AddStamina(9999f);
                // -1 is a sentinel: if nothing is paid, it stays negative.
                PelmezoAbilityStamina.LastPaid = -1f;
                cs.TriggerClassKeys("Fighter", true, false);
                Log("  paid " + PelmezoAbilityStamina.LastPaid + ", blocked " +
                    PelmezoAbilityStamina.LastBlocked + ", stamina now " +
                    player.GetStamina().ToString("0"));
                // Passes only when the ability was not blocked and exactly 10 stamina was paid.
                E(!PelmezoAbilityStamina.LastBlocked &&
                    Mathf.Abs(PelmezoAbilityStamina.LastPaid - 10f) < 0.01f,
                    "Second Wind paid " + PelmezoAbilityStamina.LastPaid);
            }

            void PlaceC_ActionSurgeTired()
            {
                // Rested, with Action Surge selected, then down to 2 stamina.
                FifthEd.LongRest(player);
                // The selected feature is set through the same key saved in feat0, and the key is
                // restored at the end of the stage.
                CD.Set(player, "pelmezo_feature", "ActionSurge");
                // Uses all but 2 stamina: at 80 it uses 78 and leaves 2; below 2 it uses 0 and
                // leaves the stamina as it was.
                player.UseStamina(Mathf.Max(0f, player.GetStamina() - 2f));
                PelmezoAbilityStamina.LastPaid = -1f;
                PelmezoClassFeatures.UseSelected(player);
                Log("  stamina " + player.GetStamina().ToString("0.0") + ": blocked " +
                    PelmezoAbilityStamina.LastBlocked);
                // With 2 stamina Action Surge must be blocked, and the sentinel must still be
                // negative, showing nothing was paid.
                E(PelmezoAbilityStamina.LastBlocked && PelmezoAbilityStamina.LastPaid < 0f,
                    "Action Surge went off with 2 stamina");
                // The retry at full stamina must go through and pay 15, showing only the lack of
                // stamina blocked it.
                player.AddStamina(9999f);
                PelmezoAbilityStamina.LastPaid = -1f;
                PelmezoClassFeatures.UseSelected(player);
                Log("  rested: paid " + PelmezoAbilityStamina.LastPaid);
                E(Mathf.Abs(PelmezoAbilityStamina.LastPaid - 15f) < 0.01f,
                    "Action Surge paid " + PelmezoAbilityStamina.LastPaid);
            }

            void PlaceC_RageOnOff()
            {
                // Off can never be refused. Rested first - on means the 15.
                PlayerClass.Set(player, "Barbarian");
                // A fresh long rest as Barbarian, so the first trigger turns Rage on and pays its
                // 15.
                FifthEd.LongRest(player);
                player.AddStamina(9999f);
                PelmezoAbilityStamina.LastPaid = -1f;
                // The same trigger call is used twice in this step, first to turn Rage on and then
                // to turn it off.
                cs.TriggerClassKeys("Barbarian", true, false);
                E(cs.RageActive && Mathf.Abs(PelmezoAbilityStamina.LastPaid - 15f) < 0.01f,
                    "rage " + cs.RageActive + ", paid " + PelmezoAbilityStamina.LastPaid);
                // Leaves 1 stamina, less than the 15 that turning Rage on costs, to show that
                // turning it off is never blocked.
                player.UseStamina(Mathf.Max(0f, player.GetStamina() - 1f));
                cs.TriggerClassKeys("Barbarian", true, false);
                Log("  rage off with 1 stamina: blocked " + PelmezoAbilityStamina.LastBlocked +
                    ", rage " + cs.RageActive);
                // Passes when Rage is off and the call was not blocked.
                E(!cs.RageActive && !PelmezoAbilityStamina.LastBlocked,
                    "couldn't turn Rage off while tired");
                // Leave him as he was.
                PlayerClass.Set(player, cls0);
                // Restores the saved feature; the class was restored just above, and a long rest
                // and a full top-up follow.
                CD.Set(player, "pelmezo_feature", feat0);
                FifthEd.LongRest(player);
                player.AddStamina(9999f);
            }

            // These steps run in order; each later one relies on cs and on the class or state the
            // one before it set.
            yield return Step("ability stamina: costs", PlaceC_Costs, 0.5f);
            yield return Step("ability stamina: Second Wind pays 10", PlaceC_SecondWind, 0.5f);
            yield return Step("ability stamina: too tired for Action Surge",
                PlaceC_ActionSurgeTired, 0.5f);
            yield return Step("ability stamina: Rage on costs 15, off is free",
                PlaceC_RageOnOff, 0.5f);

            // ---- Stage D: repairing a ward's walls one at a time ---------------

            PrivateArea ward = null;
            // The three walls in spawn order; PlaceD_Done aims at the middle one, index 1.
            List<WearNTear> walls = new List<WearNTear>();

            void PlaceD_Ward()
            {
                // The ward stands 4 m along x and z from the field; its walls are offset from this
                // point.
                Vector3 at = GroundedSlot(field + new Vector3(4f, 0f, 4f));
                GameObject gw = UnityEngine.Object.Instantiate(
                    ZNetScene.instance.GetPrefab("guard_stone"), at, Quaternion.identity);
                spawned.Add(gw);
                SetCreator(gw.GetComponent<Piece>());
                ward = gw.GetComponent<PrivateArea>();
                // A small ward, so it covers only the walls put down here.
                ward.m_radius = 5f;
                // Walls sit 3 m toward +z at x -2, 0 and 2 from the ward, at most about 3.6 m
                // away, inside the 5 m radius.
                for (int i = 0; i < 3; i++)
                {
                    // The walls are networked pieces; KillLocal removes them through their
                    // ZNetView at clean-up.
                    GameObject gm = UnityEngine.Object.Instantiate(
                        ZNetScene.instance.GetPrefab("woodwall"),
                        GroundedSlot(at + new Vector3(-2f + 2f * i, 0f, 3f)),
                        Quaternion.identity);
                    spawned.Add(gm);
                    Piece pc = gm.GetComponent<Piece>();
                    SetCreator(pc);
                    walls.Add(gm.GetComponent<WearNTear>());
                }
            }

            void PlaceD_Damage()
            {
                foreach (WearNTear w in walls)
                {
                    // Damage is written as the ZDO's health value: 40% of m_health, so a wall with
                    // 100 health is left at 40.
                    w.m_nview.GetZDO().Set(ZDOVars.s_health, w.m_health * 0.4f);
                }
                // Access passes because SetCreator made the player the ward's creator.
                E(PelmezoWardRepair.CanUse(ward, player), "no access to our own ward");
                string hover = ward.GetHoverText();
                Log("  hover: " + hover.Replace("\n", " | "));
                E(hover.Contains("Repair all"), "hover text has no Repair all");
                // Exactly 3 damaged pieces must be found in range; any other damaged piece inside
                // the 5 m radius would fail this.
                int broken0 = PelmezoWardRepair.Damaged(ward).Count;
                E(broken0 == 3, "damaged pieces found " + broken0 + ", wanted our 3 walls");
                // The message treats the call with its last argument true as Shift+E; it must
                // return true to start the repair.
                E(ward.Interact(player, false, true), "Shift+E didn't start the repair");
            }

            void PlaceD_InProgress()
            {
                // A wall counts as full above 0.99 in whatever scale Health reports.
                int full = walls.Count(w => PelmezoWardRepair.Health(w) > 0.99f);
                Log("  after 0.5 s: repaired " + PelmezoWardRepair.LastRepaired +
                    " of " + PelmezoWardRepair.LastFound + ", walls at full " + full);
                // After the first wait, exactly one wall must be repaired with the job still
                // running, which shows the walls are repaired one at a time.
                E(PelmezoWardRepair.Running && PelmezoWardRepair.LastRepaired == 1,
                    "after 0.5 s repaired " + PelmezoWardRepair.LastRepaired);
            }

            void PlaceD_Done()
            {
                // By now the waits of this step and the one before add up to about 5 seconds.
                int full = walls.Count(w => PelmezoWardRepair.Health(w) > 0.99f);
                Log("  after 5 s: repaired " + PelmezoWardRepair.LastRepaired +
                    ", walls at full " + full + ", running " + PelmezoWardRepair.Running);
                // Passes only when all three walls are full and the job has stopped on its own.
                E(full == 3 && !PelmezoWardRepair.Running,
                    "walls at full " + full + ", still running " + PelmezoWardRepair.Running);
                Aim(walls[1].transform.position);
            }

            void PlaceD_Photo() => Photo("ward_repaired");

            void PlaceD_CleanUp()
            {
                // Don't leave a job running into the next run's harness.
                if (PelmezoWardRepair.Running)
                {
                    // Stops the job only when it is still running, before its walls are destroyed
                    // below.
                    PelmezoWardRepair.Stop(player, null);
                }
                foreach (GameObject g in spawned)
                {
                    KillLocal(g);
                }
                spawned.Clear();
                // Undoes the time-of-day pin set at the start of Steps.
                EnvMan.instance.m_debugTimeOfDay = false;
            }

            // The ward must be placed before any damage; each step reads the ward and walls the
            // one before it set up.
            yield return Step("ward: a ward and three damaged walls", PlaceD_Ward, 1f);
            yield return Step("ward: damage the walls", PlaceD_Damage, 0.5f);
            yield return Step("ward: one piece at a time", PlaceD_InProgress, 4.6f);
            yield return Step("ward: all repaired", PlaceD_Done, 0.8f);
            yield return Step("ward photo", PlaceD_Photo, 1f);
            yield return Step("v124 clean up", PlaceD_CleanUp, 0.5f);
        }

        /// <summary>
        /// Keeps x and z and replaces y with the ground height there, so whatever y comes in is
        /// ignored.
        /// </summary>
        internal static Vector3 GroundedSlot(Vector3 v)
        {
            v.y = ZoneSystem.instance.GetGroundHeight(v);
            return v;
        }

        /// <summary>
        /// Does nothing for null. A valid ZNetView has ownership claimed and is destroyed through
        /// the view; anything else gets Unity's plain Destroy.
        /// </summary>
        internal static void KillLocal(GameObject g)
        {
            if (g == null) return;
            ZNetView zv = g.GetComponent<ZNetView>();
            if (zv != null && zv.IsValid()) { zv.ClaimOwnership(); zv.Destroy(); }
            else UnityEngine.Object.Destroy(g);
        }
    }
}
