/*
 * Checks the generated race bodies against the RaceModel table in a coroutine of steps handed to
 * Step. It checks the table for duplicates and for coverage of the embedded look files, then
 * checks each row's source prefabs for triangle count and bone order. Races with both genders are
 * collected in present, which the prefab step's delegate fills and the later loop reads once the
 * coroutine resumes. Up to four such races are worn at both genders and checked for the swap. The
 * hold-offset lookup and its live override are tested, the right-hand socket shift is measured on
 * the male Halfling when its prefab exists, and the saved model and race are restored at the end.
 */
namespace FairyRace
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using HarmonyLib;
    using Jotunn.Utils;
    using UnityEngine;

    /// <summary>
    /// v399 - the generated race bodies, table driven.
    ///
    /// The table has no duplicate rows and covers every looks file except the Fairy and the
    /// creature looks; every prefab in fefraces is a 10000+ tri body on the player's bones; wearing
    /// a race swaps its body in and hides the vanilla one; and the male Halfling's hold offset moves
    /// the right-hand socket.
    /// </summary>
    public static class FefSelfTest399
    {
        /// <summary>
        /// Look names left out of the coverage check, compared without regard to case.
        /// </summary>
        private static readonly HashSet<string> CreatureLooks = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "IceMephit", "MagmaMephit", "Incubus", "Succubus" };

        /// <summary>
        /// Throws with the message when the condition is false, ending the current step.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok)
            {
                throw new Exception(what);
            }
        }

        [FefScopeAttribute("racebody", "v399", new string[] { }, Doc = "Generated race bodies by table: table covers the racelooks, every prefab in fefraces is a 10k+ tri body on the player's bones, a worn race swaps the body in and hides the vanilla one; filter = race name")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Filled by the prefab step with races that have both a male and a female source.
            List<string> present = new List<string>();
            yield return Step("racebody: table",
                delegate
                {
                    E(RaceModel.Rows.Length != 0, "empty table");
                    // Rows are grouped by race name ignoring case, so "Orc" and "orc" would be
                    // reported as a duplicate.
                    List<string> dup = RaceModel.Rows.GroupBy(row => row.Race, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
                    E(dup.Count == 0, "duplicate rows: " + string.Join(", ", dup));
                    // The lookup is called with the lower-case "orc", so it passes only if RowOf
                    // finds the Orc row from that spelling.
                    E(RaceModel.RowOf("orc") != null && RaceModel.PrefabFor("Orc", 1) == "FEF_Race_OrcFemale", "Orc row missing or renamed");
                    E(RaceModel.Wears("Fairy", 1) == FairyBody.FemaleGen, "the Fairy female wears the Tripo body exactly when FairyBody.FemaleGen is on (default on since 2026-11-19 fairy-f)");

                    // every looks file except the Fairy and the creatures needs a table row
                    List<string> files = typeof(RaceModel).Assembly.GetManifestResourceNames()
                        .Where(n => n.IndexOf("racelooks.", StringComparison.OrdinalIgnoreCase) >= 0 && n.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                        .Select(n => n.Substring(0, n.Length - 4)).Select(n => n.Substring(n.LastIndexOf('.') + 1))
                        .Where(n => !n.StartsWith("_") && !n.Equals("Fairy", StringComparison.OrdinalIgnoreCase) && !CreatureLooks.Contains(n)).ToList();
                    // Each resource name is cut down to its last segment, so "X.racelooks.Elf.txt"
                    // becomes "Elf"; names starting with an underscore, the Fairy and the creature
                    // looks were dropped before this check.
                    List<string> miss = files.Where(l => RaceModel.RowOf(l) == null).ToList();
                    E(miss.Count == 0, "racelook(s) without a table row: " + string.Join(", ", miss));
                    Log("  table rows " + RaceModel.Rows.Length + ", racelooks " + files.Count);
                }, 0.3f);

            yield return Step("racebody: prefabs in the bundle",
                delegate
                {
                    RaceModel.Forget();
                    Transform[] bones = player.m_visEquipment.m_bodyModel.bones;
                    foreach (RaceModel.Row row in RaceModel.Rows)
                    {
                        // A non-empty filter limits the check to the row whose race matches it,
                        // ignoring case.
                        if (!string.IsNullOrEmpty(filter) && !row.Race.Equals(filter, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        List<int> have = new List<int>();
                        foreach (int gender in new[] { 0, 1 })
                        {
                            Transform t = RaceModel.Source(row.Race, gender);
                            // A missing gender is skipped rather than failed; only the prefabs
                            // that exist are checked.
                            if (t == null)
                            {
                                continue;
                            }

                            // The first skinned renderer with any mesh is taken, without matching
                            // the mesh name.
                            SkinnedMeshRenderer skin = t.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(s => s.sharedMesh != null);
                            E(skin != null, RaceModel.PrefabFor(row.Race, gender) + ": no SkinnedMeshRenderer under attach_skin");
                            int tris = skin.sharedMesh.triangles.Length / 3;
                            E(tris >= 10000, RaceModel.PrefabFor(row.Race, gender) + " has only " + tris + " triangles");
                            E(skin.bones.Length >= bones.Length, RaceModel.PrefabFor(row.Race, gender) + ": bone count " + skin.bones.Length + " < body " + bones.Length);
                            for (int i = 0; i < bones.Length; i++)
                            {
                                E(skin.bones[i] != null && skin.bones[i].name == bones[i].name,
                                    RaceModel.PrefabFor(row.Race, gender) + ": bone " + i + " is " + (skin.bones[i] != null ? skin.bones[i].name : "-") + ", body " + bones[i].name);
                            }

                            have.Add(gender);
                        }

                        // Only races with both genders go into present; a race with one gender is
                        // logged but never worn.
                        if (have.Count == 2)
                        {
                            present.Add(row.Race);
                        }

                        if (have.Count > 0)
                        {
                            Log("  " + row.Race + ": prefab(s) " + string.Join("/", have.Select(n => n == 1 ? "F" : "M")));
                        }
                    }

                    // With a filter set, an empty present list is allowed.
                    E(present.Count > 0 || !string.IsNullOrEmpty(filter), "no race has both prefabs in the fefraces bundle");
                }, 1f);

            VisEquipment vis = player.GetComponent<VisEquipment>();
            int model0 = vis.m_modelIndex;
            string before = Race.Get(player);

            // The first four races with both prefabs are worn at both genders.
            foreach (string race in present.Take(4).ToList())
            {
                // Take(4) limits wearing to at most four races, which makes eight wear checks.
                foreach (int gender in new[] { 0, 1 })
                {
                    // Copies for the delegates, which run when Step invokes them.
                    int model = gender;
                    string rc = race;
                    string pre = model == 1 ? "female" : "male";
                    yield return Step("racebody: " + rc + " body " + pre,
                        delegate
                        {
                            vis.SetModel(model);
                        }, 1.2f);

                    yield return Step("racebody: wear " + rc + " (" + pre + ")",
                        delegate
                        {
                            Race.Set(player, rc);
                        }, 2.5f);

                    yield return Step("racebody: " + rc + " " + pre + " worn: FEF_" + rc + "Body child, vanilla body hidden",
                        delegate
                        {
                            FefRaceModelBody b = player.GetComponent<FefRaceModelBody>();
                            E(b != null && b.Shown, rc + " is not swapped in: " + RaceModel.Problem);
                            Transform child = player.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "FEF_" + rc + "Body");
                            E(child != null, "no FEF_" + rc + "Body child");
                            SkinnedMeshRenderer r = child.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault();
                            // The bar here is a height over 1 unit, lower than the Orc test's 1.2.
                            E(r != null && r.enabled && r.gameObject.activeInHierarchy && r.bounds.size.y > 1f, "body renderer missing, off or too small: " + (r != null ? r.bounds.size.ToString("0.00") : "-"));
                            SkinnedMeshRenderer body = vis.m_bodyModel;
                            E(body != null && !body.enabled, "the vanilla body is still drawn");
                            E(string.IsNullOrEmpty(RaceModel.Problem), "RaceModel.Problem: " + RaceModel.Problem);
                            Log("  " + rc + " " + pre + " bounds " + r.bounds.size.ToString("0.00"));
                        }, 0.3f);
                }
            }

            /*
             * The male Halfling's row carries a hold offset for the right-hand socket. A live
             * override wins over the table, and removing the override gives the table line back.
             */
            yield return Step("racebody: hold offset table",
                delegate
                {
                    // The table offset must lie within 0.01 of (10, 0, 45).
                    Vector3 book = RaceModel.HoldOffsetFor("FEF_Race_Halfling_M");
                    E((book - new Vector3(10f, 0f, 45f)).magnitude < 0.01f, "halfling male line missing or changed: " + book.ToString("F0"));
                    // An unknown body name and null must both give a zero offset.
                    E(RaceModel.HoldOffsetFor("FEF_Race_NoSuchBody_M") == Vector3.zero && RaceModel.HoldOffsetFor(null) == Vector3.zero, "unknown body must get no shift");

                    // The override is read and then removed before the check, so a failing check
                    // does not leave it in the table.
                    RaceModel.HoldOverride["FEF_Race_Halfling_M"] = new Vector3(1f, 2f, 3f);
                    bool live = RaceModel.HoldOffsetFor("FEF_Race_Halfling_M") == new Vector3(1f, 2f, 3f);
                    RaceModel.HoldOverride.Remove("FEF_Race_Halfling_M");
                    E(live, "the live override must win over the table");
                    E(!RaceModel.GripCurl, "GripCurl must default off (no code bends a finger)");
                }, 0.3f);
            // This is checked when the coroutine reaches it; without a male Halfling source the
            // socket steps are skipped.
            if (RaceModel.Source("Halfling", 0) != null)
            {
                yield return Step("racebody: halfling male body",
                    delegate
                    {
                        vis.SetModel(0);
                    }, 1.5f);
                yield return Step("racebody: wear Halfling (male)",
                    delegate
                    {
                        Race.Set(player, "Halfling");
                    }, 2.5f);
                yield return Step("racebody: halfling right-hand socket carries the hold offset",
                    delegate
                    {
                        FefRaceModelBody b = player.GetComponent<FefRaceModelBody>();
                        E(b != null && b.Shown, "halfling not swapped in: " + RaceModel.Problem);
                        // LastFit must report the table offset from the refit done when the race
                        // was worn.
                        E(RaceModel.LastFit.Contains("hold offset (10, 0, 45) mm"), "LastFit without the halfling offset: " + RaceModel.LastFit);

                        // Refit with the offset overridden to zero, then with the table line, and
                        // measure how far the right-hand socket moved
                        RaceModel.HoldOverride["FEF_Race_Halfling_M"] = Vector3.zero;
                        // The socket position is read right after each refit, first with the zero
                        // override and then with the table line.
                        string off = b.RefitSockets();
                        Vector3 zeroPos = vis.m_rightHand.position;
                        RaceModel.HoldOverride.Remove("FEF_Race_Halfling_M");
                        string on = b.RefitSockets();
                        float moved = (vis.m_rightHand.position - zeroPos).magnitude;
                        E(off.Contains("hold offset 0 mm"), "override zero not applied: " + off);
                        E(on.Contains("hold offset (10, 0, 45) mm"), "table line not applied after the override: " + on);

                        // The socket must move by about the offset's length
                        float scale = RaceModel.HoldOffsetFor("FEF_Race_Halfling_M").magnitude / 1000f;
                        E(moved > 0.54f * scale && moved < 1.6f * scale, "right-hand socket moved " + (moved * 1000f).ToString("F0") + " mm between offset off and on, expected about " + (scale * 1000f).ToString("F0"));
                        Log("  halfling male: socket shift " + (moved * 1000f).ToString("F0") + " mm, " + on);
                    }, 0.3f);
            }

            // Model and race return to the values saved before the wear steps.
            yield return Step("racebody: restore",
                delegate
                {
                    vis.SetModel(model0);
                    Race.Set(player, before);
                }, 1f);
        }
    }
}
