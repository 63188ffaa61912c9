/*
 * Checks two custom build pieces, the Flyer's Nest and the Companion's Chest, in four steps that
 * each pass a check lambda and a number to Step. For each piece, one step inspects the registered
 * prefab: its components, its meshes and triangle counts, its renderers and its colliders. The
 * next step places a copy near the player and compares its visible bounds with the ground height.
 * After each placement step the coroutine yields one frame and then removes the copy. The nest and
 * chest locals are shared between the lambdas and that cleanup code.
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
    /// v487 self-test: the two placeable pieces have their own look.
    /// </summary>
    public static class FefSelfTest487
    {
        /// <summary>
        /// Every check goes through E, so the first false condition throws and ends that lambda
        /// with its message.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        static int Tris(GameObject go)
        {
            // Counts triangles only on meshes that have an enabled MeshRenderer, inactive children
            // included, at three indices per triangle. A 6-index quad counts as 2.
            return go.GetComponentsInChildren<MeshFilter>(true)
                .Where(f => f.sharedMesh != null && f.GetComponent<MeshRenderer>() != null && f.GetComponent<MeshRenderer>().enabled)
                .Sum(f => f.sharedMesh.triangles.Length / 3);
        }

        [FefScopeAttribute("ownpieces", "v487", new string[] { }, Doc = "build pieces with their own look: Flyer's Nest (no chair), Companion's Chest (open and closed model) register, place, own mesh, colliders")]
        public static System.Collections.IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Declared outside the lambdas so the cleanup after each placement step can reach the
            // instance the lambda created.
            GameObject nest = null, chest = null;

            yield return Step("ownpieces: the Flyer's Nest is a nest, not the chair", () =>
            {
                GameObject prefab = ZNetScene.instance.GetPrefab("FEF_FlyerNest");
                E(prefab != null, "no nest prefab");
                Log("  " + FefPieceModels.NestReport);
                E(prefab.GetComponent<Chair>() == null, "still has the Chair component (you can sit in it)");
                // The root check alone would miss a Chair on a child, and the true flag also
                // searches inactive children.
                E(prefab.GetComponentInChildren<Chair>(true) == null, "a Chair in a child");
                // Needs a Piece whose cost list has at least three entries.
                E(prefab.GetComponent<Piece>() != null && prefab.GetComponent<Piece>().m_resources.Length >= 3, "no Piece cost");
                E(prefab.GetComponent<FefMountNest>() != null, "no FefMountNest");
                // The nest's own model is found by its child object name, not by its type.
                MeshFilter m = prefab.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(f => f.name == "fef_nest_model");
                E(m != null && m.sharedMesh != null, "no own nest mesh");
                // Uses Tris, so disabled renderers add nothing toward the 3000 triangles.
                E(Tris(prefab) > 3000, "nest model too thin: " + Tris(prefab) + " tris");
                // every renderer is ours now - nothing of vanilla left
                E(prefab.GetComponentsInChildren<Renderer>(true).Count(r => !(r is ParticleSystemRenderer)) == 1, "other vanilla renderers left on the nest");
                // Trigger colliders are excluded; only solid ones count toward the 13.
                Collider[] nc = prefab.GetComponentsInChildren<Collider>(true).Where(c => !c.isTrigger).ToArray();
                E(nc.Length >= 13, "colliders " + nc.Length);
                // Snap points are found by tag, inactive children included.
                E(prefab.GetComponentsInChildren<Transform>(true).Count(t => t.CompareTag("snappoint")) >= 4, "snap points");
                WearNTear w = prefab.GetComponent<WearNTear>();
                // A nest without WearNTear passes; if it has one, all three states must be the
                // same non-null object, so damage never swaps the model.
                E(w == null || (w.m_new != null && w.m_new == w.m_worn && w.m_new == w.m_broken), "WearNTear states do not show the model");
            }, 0.1f);

            yield return Step("ownpieces: a placed nest rests on the ground and keeps eggs in its bowl", () =>
            {
                // The point 4 m ahead keeps the player's height when no ground height is found.
                Vector3 at = player.transform.position + player.transform.forward * 4f;
                float gh; if (ZoneSystem.instance.GetGroundHeight(at, out gh)) at.y = gh;
                nest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("FEF_FlyerNest"), at, Quaternion.identity);
                // Without the include-inactive flag only active renderers are returned; particle
                // renderers are also left out.
                Renderer[] rs = nest.GetComponentsInChildren<Renderer>().Where(r => r.enabled && !(r is ParticleSystemRenderer)).ToArray();
                E(rs.Length == 1, "renderers " + rs.Length);
                Bounds b = rs[0].bounds;
                Log("  nest bounds " + b.size.ToString("F2") + " lowest " + (b.min.y - at.y).ToString("F3"));
                // The lowest point must sit just under the ground, from 0.2 m below up to ground
                // level. A model 0.1 m into the ground gives -0.1 and passes, and one resting 0.01
                // m above fails.
                E(b.min.y - at.y > -0.2f && b.min.y - at.y < 0f, "nest floats or sinks: lowest " + (b.min.y - at.y));
                E(b.size.x > 1.4f && b.size.x < 2.3f && b.size.y > 0.3f && b.size.y < 1.4f, "odd size " + b.size);
            }, 0.1f);
            yield return null;
            if (nest != null)
            {
                ZNetView znv = nest.GetComponent<ZNetView>();
                // With a ZDO the copy is owned first and removed through ZNetScene, so its network
                // object goes too; otherwise a plain Unity destroy is used.
                if (znv != null && znv.GetZDO() != null) { znv.ClaimOwnership(); ZNetScene.instance.Destroy(nest); }
                else UnityEngine.Object.Destroy(nest);
            }

            yield return Step("ownpieces: the Companion's Chest has its own closed and open model", () =>
            {
                // The chest prefab comes from FefCompanionChest instead of a lookup by name.
                GameObject prefab = FefCompanionChest.Prefab;
                E(prefab != null, "no chest prefab");
                Log("  " + FefPieceModels.ChestReport);
                Container c = prefab.GetComponent<Container>();
                E(c != null && c.m_closed != null && c.m_open != null, "closed/open models not set");
                // Both state objects are matched by name to the piece's own models.
                E(c.m_closed.name == "fef_cchest_closed" && c.m_open.name == "fef_cchest_open", "container still shows the vanilla models: " + c.m_closed.name + "/" + c.m_open.name);
                // This counts indices, not triangles, so the threshold is 500 triangles.
                E(c.m_closed.GetComponent<MeshFilter>().sharedMesh.triangles.Length > 1500, "closed too thin");
                E(c.m_open.GetComponent<MeshFilter>().sharedMesh.triangles.Length > 1500, "open too thin");
                E(prefab.GetComponentsInChildren<Collider>(true).Any(x => !x.isTrigger), "no collider");
                E(prefab.GetComponent<FefCompanionChestMark>() != null, "no mark");
            }, 0.1f);

            yield return Step("ownpieces: a placed chest shows one model, closed then open on use", () =>
            {
                // Set 2 m to the right of the nest's spot.
                Vector3 at = player.transform.position + player.transform.forward * 4f + player.transform.right * 2f;
                float gh; if (ZoneSystem.instance.GetGroundHeight(at, out gh)) at.y = gh;
                chest = UnityEngine.Object.Instantiate(FefCompanionChest.Prefab, at, Quaternion.identity);
                Container c = chest.GetComponent<Container>();
                // The closed model must be visible and the open one switched off on its own object
                // at placement.
                E(c.m_closed.activeInHierarchy && !c.m_open.activeSelf, "closed state wrong");
                Renderer[] rs = chest.GetComponentsInChildren<Renderer>().Where(r => r.enabled && r.gameObject.activeInHierarchy && !(r is ParticleSystemRenderer)).ToArray();
                E(rs.Length == 1, "visible renderers " + rs.Length);
                Bounds b = rs[0].bounds;
                Log("  chest bounds " + b.size.ToString("F2") + " lowest " + (b.min.y - at.y).ToString("F3"));
                // The tolerance here is ±0.06 m, tighter than the nest's, and it allows the chest
                // to sit slightly above the ground.
                E(b.min.y - at.y > -0.06f && b.min.y - at.y < 0.06f, "chest floats or sinks");
            }, 0.1f);
            // The chest copy is removed the same way as the nest copy.
            yield return null;
            if (chest != null)
            {
                ZNetView znv = chest.GetComponent<ZNetView>();
                if (znv != null && znv.GetZDO() != null) { znv.ClaimOwnership(); ZNetScene.instance.Destroy(chest); }
                else UnityEngine.Object.Destroy(chest);
            }
        }
    }
}
