/*
 * Checks that race-body creatures with a glow row are drawn with an emissive material. The first
 * step reads the look table and collects the ids of rows that have a non-zero BodyGlow and a race.
 * The second step spawns those creatures in front of the player with god and ghost mode on. The
 * third step inspects each race renderer's material. The last step destroys the spawns and turns
 * both modes off. The ids and made lists carry state from one step to the next.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FairyRace
{
    /// <summary>
    /// v488 self-test: a race-body creature with a glow row gets an emissive skin.
    /// </summary>
    public static class FefSelfTest488
    {
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        [FefScopeAttribute("racegloweffect", "v488", new string[] { }, Doc = "race-body creatures with a glow row: emission keyword on, emission colour not black, drawn with the creature shader, emission map set")]
        public static System.Collections.IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            List<string> ids = new List<string>();
            yield return Step("racegloweffect: the glow rows are found", () =>
            {
                // make sure the table is filled, then read it
                FefFolkBody.Wants("FireElemental");
                // A row counts only if it is non-null, its glow is not zero and it names a race.
                foreach (KeyValuePair<string, FefFolkBody.Look> kv in FefFolkBody.Looks)
                    if (kv.Value != null && kv.Value.BodyGlow != Vector3.zero && !string.IsNullOrEmpty(kv.Value.Race)) ids.Add(kv.Key);
                Log("  glow rows: " + string.Join(",", ids.ToArray()));
                // The other glow rows are optional, but these two must be present.
                E(ids.Contains("FireElemental") && ids.Contains("Magmin"), "FireElemental and Magmin need glow rows");
                E(FefCreatureRaceTint.GlowShader() != null, "no Custom/Creature shader in this game");
            }, 0.1f);

            List<GameObject> made = new List<GameObject>();
            yield return Step("racegloweffect: spawn every glowing race-body creature", () =>
            {
                player.SetGodMode(true);
                player.SetGhostMode(true);
                int i = 0;
                foreach (string id in ids)
                {
                    // The filter is a case-insensitive substring of the id; an empty filter keeps
                    // every id.
                    if (!string.IsNullOrEmpty(filter) && id.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // Prefabs are named "FEF_" plus the id, and ids without a prefab are skipped.
                    GameObject prefab = ZNetScene.instance.GetPrefab("FEF_" + id);
                    if (prefab == null) continue;
                    // Lays the spawns out in a staggered row. i=4 lands 18 m ahead and 2 m to the
                    // right.
                    Vector3 at = player.transform.position + player.transform.forward * (6f + 3f * i) + player.transform.right * (2f * (i % 3));
                    // i grows only for ids that really spawn, so skipped ids leave no gaps.
                    i++;
                    float gh;
                    // Raised 0.2 m above the solid height when one is found.
                    if (ZoneSystem.instance.GetSolidHeight(at, out gh, 1000)) at.y = gh + 0.2f;
                    GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
                    Character c = go.GetComponent<Character>();
                    if (c != null) c.SetTamed(true);
                    made.Add(go);
                }
                // A filter that matches fewer than two ids fails here.
                E(made.Count >= 2, "spawned " + made.Count);
            }, 4f);

            yield return Step("racegloweffect: each drawn body emits (keyword, colour, shader, map)", () =>
            {
                foreach (GameObject go in made)
                {
                    // Rebuilds the id by stripping the prefix and Unity's "(Clone)" suffix from
                    // the instance name.
                    string id = go.name.Replace("FEF_", "").Replace("(Clone)", "");
                    FefRaceModelBody rb = go.GetComponentInChildren<FefRaceModelBody>(true);
                    E(rb != null, id + ": no race body");
                    SkinnedMeshRenderer sm = rb.RaceRenderer();
                    E(sm != null, id + ": no race renderer");
                    Material m = sm.sharedMaterial;
                    E(m != null, id + ": no material");
                    Log("  " + id + " shader=" + m.shader.name + " kw=" + string.Join(",", m.shaderKeywords) + " emis=" + m.GetColor("_EmissionColor").ToString("F2"));
                    // The shader must be the very object GlowShader returns, not one with the same
                    // name.
                    E(m.shader == FefCreatureRaceTint.GlowShader(), id + ": drawn with " + m.shader.name + ", not the emission-capable shader");
                    E(m.shaderKeywords.Contains("_EMISSION"), id + ": _EMISSION keyword off");
                    // Any channel of the emission colour above 0.05 counts as lit.
                    E(m.GetColor("_EmissionColor").maxColorComponent > 0.05f, id + ": emission colour black");
                    E(m.GetTexture("_EmissionMap") != null, id + ": no emission map");
                }
            }, 3f);

            yield return Step("racegloweffect: clean up", () =>
            {
                // Spawns that are already gone are skipped.
                foreach (GameObject go in made)
                    if (go != null) UnityEngine.Object.Destroy(go);
                player.SetGodMode(false);
                player.SetGhostMode(false);
            }, 0.2f);
        }
    }
}
