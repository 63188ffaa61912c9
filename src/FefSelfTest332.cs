/*
 * Runs a chain of self-test steps for the Chimera body model and must run them in order, because
 * later steps use locals that earlier steps fill. First it loads the model asset from a bundle and
 * checks its clips, mesh size, bone count, albedo texture and that it faces +z. Then it checks
 * that the registered Chimera prefab names the model entry on its FefRealModel. Last it spawns a
 * copy near the player, checks the idle, walk and attack animations, and saves photos. God mode
 * and the debug time of day are saved at the start, forced for the live steps and restored in the
 * clean-up step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FairyRace
{
    /// <summary>Live checks for the shipped Chimera model. Photos for look checks go
    ///          to BepInEx/fef-photos/remodelchimera.</summary>
    public static class FefSelfTest332
    {
        /// <summary>
        /// Assertion helper: a failed check throws with the message, so the step's action stops at
        /// the first failing check.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }
        /// <summary>
        /// Photo folder under the BepInEx root; Run creates it before any photo is taken.
        /// </summary>
        static string Dir => Path.Combine(Paths.BepInExRootPath, "fef-photos", "remodelchimera");

        // Big head shot: the centre of the head bones.
        static void HeadsPhoto(GameObject go, string name)
        {
            // Inactive children are searched too, so disabled head bones still count.
            var ts = go.GetComponentsInChildren<Transform>(true);
            var heads = new[] { "head", "goat_head", "drg_head" }
                .Select(n => ts.FirstOrDefault(t => t.name == n)).Where(t => t != null).ToList();
            // No head bone found means no photo rather than a shot of the origin.
            if (heads.Count == 0) return;
            // Averages the found heads, e.g. two heads at heights 1 and 3 give a centre at height
            // 2.
            var center = heads.Aggregate(Vector3.zero, (a, t) => a + t.position) / heads.Count;
            var f = go.transform.forward; var side = go.transform.right;
            // The distance has a floor of 1.6, e.g. body extents of magnitude 2 give 2.2.
            float size = Mathf.Max(1.6f, FefSelfTest186.BodyBox(go).extents.magnitude * 1.1f);
            FefShotView.Photo(name + ".jpg", center, (f - side * 0.55f + Vector3.up * 0.2f).normalized * size, go, 40f, 720, Dir, false);
        }
        // ----- v3.32: shipped look of a model creature ------------------------------------------------
        static readonly string[] Clips = { "Idle", "Walk", "Run", "Attack1" };
        static readonly string[] ExtraBones =
        {
            "goat_neck1", "goat_head", "drg_neck1", "drg_head", "drg_jaw",
        };

        /// <summary>
        /// A missing bone gives identity, which cannot be told apart from a bone at rest.
        /// </summary>
        static Quaternion BoneRot(GameObject go, string n)
        {
            var t = go.GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.name == n);
            return t != null ? t.localRotation : Quaternion.identity;
        }
        static string Top(Animator a)
        {
            // Takes the clip with the highest blend weight on layer 0.
            var info = a.GetCurrentAnimatorClipInfo(0).Where(i => i.clip != null).OrderByDescending(i => i.weight).FirstOrDefault();
            // With no clip infos, FirstOrDefault yields the default struct whose clip is null, so
            // the result is an empty string.
            return info.clip != null ? info.clip.name : "";
        }
        static void Photos(GameObject go, string name, bool all)
        {
            var box = FefSelfTest186.BodyBox(go);
            var f = go.transform.forward; var side = go.transform.right;
            float fov = 40f;
            // ext is the distance per unit of radius at which a sphere fills the view; at 40
            // degrees it is 1/tan(20°), about 2.75.
            float ext = 1f / Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
            // A body box with extents of magnitude 1 gives about 1.0 × 2.75 × 1.1 ≈ 3.02, and the
            // floor is 1.2.
            float size = Mathf.Max(1.2f, box.extents.magnitude * ext * 1.1f);
            FefShotView.Photo(name + "_3q.jpg", box.center, (f + side * 0.65f + Vector3.up * 0.45f).normalized * size, go, fov, 720, Dir, false);
            // Only the three-quarter shot is taken unless all is set.
            if (!all) return;
            FefShotView.Photo(name + "_side.jpg", box.center, (side + Vector3.up * 0.15f).normalized * size, go, fov, 720, Dir, false);
            FefShotView.Photo(name + "_rear.jpg", box.center, (-f + side * 0.8f + Vector3.up * 0.35f).normalized * size, go, fov, 720, Dir, false);
            var head = go.GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(t => t.name == "head" || t.name == "Head");
            // The close head shot uses 0.35 of the distance and is skipped when no bone is named
            // head or Head.
            if (head != null)
                FefShotView.Photo(name + "_head.jpg", head.position, (f + side * 0.9f + Vector3.up * 0.2f).normalized * (size * 0.35f), go, fov, 720, Dir, false);
        }

        [FefScope("remodelchimera", "v332", new string[] { }, Doc = "[2026-11-26 shipped Tripo body: Idle, Walk, Run, Attack1; the live Chimera wears it; stand, walk, strike photos] the hand-made Chimera model (lion, goat and dragon heads, membrane wings): in the bundle, rigged and animated (the extra heads move); the live Chimera keeps the code-built look until approved; old vs new photos")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Created up front so every later Photo call has a folder to write into.
            Directory.CreateDirectory(Dir);
            GameObject model = null;
            // The original states are kept here so the clean-up step can put them back; t0 falls
            // back to 0.5 when there is no EnvMan.
            bool god0 = player.InGodMode();
            bool dbg0 = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
            float t0 = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0.5f;

            // ---- fixed checks, new data (no prefab, no player skill) --------------------------------
            yield return Step("v332 FEF_Model_Chimera in the bundle: clips, mesh, maps, facing", () =>
            {
                // The named bundle is tried first, then the creature-model bundle; the error text
                // lists FefCreatureModels.Problems to show why neither loaded.
                var ab = FefBundles.Get("fefbody_chimera") ?? FefCreatureModels.LoadedBundle();
                E(ab != null, "fefcreatures bundle not loaded (" + string.Join("; ", FefCreatureModels.Problems) + ")");
                model = ab.LoadAsset<GameObject>("FEF_Model_Chimera");
                E(model != null, "FEF_Model_Chimera not in the bundle");
                var anim = model.GetComponentInChildren<Animator>(true);
                bool has = anim != null && anim.runtimeAnimatorController != null;
                // The failure text gathers animator, avatar, chimera asset names and controller
                // count to diagnose a missing controller.
                E(has, "no controller (animator " + (anim != null ? anim.name + ", avatar " + (anim.avatar != null) +
                    ", enabled " + anim.enabled : "missing") + "; bundle assets " +
                    string.Join(",", ab.GetAllAssetNames().Where(n => n.Contains("chimera")).ToArray()) +
                    "; controllers loaded " + ab.LoadAllAssets<RuntimeAnimatorController>().Length + ")");
                var clips = anim.runtimeAnimatorController.animationClips.Select(c => c.name).ToList();
                foreach (var c in Clips)
                    E(clips.Contains(c), "clip " + c + " missing (have " + string.Join(", ", clips) + ")");
                // The renderer with the most vertices is taken as the main body.
                var r = model.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .OrderByDescending(x => x.sharedMesh != null ? x.sharedMesh.vertexCount : 0).FirstOrDefault();
                E(r != null && r.sharedMesh != null, "no skinned mesh");
                int tris = 0;
                // Triangles come from index counts per submesh, e.g. 30000 indices give 10000
                // triangles; both bounds of the range are exclusive.
                for (int s = 0; s < r.sharedMesh.subMeshCount; s++) tris += (int)r.sharedMesh.GetIndexCount(s) / 3;
                E(tris > 5000 && tris < 80000, "triangles " + tris);
                E(r.bones.Length >= 20, "bones " + r.bones.Length);
                var mat = r.sharedMaterial;
                var tex = mat != null && mat.HasProperty("_MainTex") ? mat.GetTexture("_MainTex") : null;
                E(tex != null && tex.width >= 1024, "albedo " + (tex != null ? tex.name + " " + tex.width : "none"));
                // The normal map is only logged, not required; mat is non-null here, since the
                // albedo check above would have thrown otherwise.
                Log("  normal map: " + (mat.HasProperty("_BumpMap") && mat.GetTexture("_BumpMap") != null
                    ? "yes" : "none (the shipped Tripo bodies carry albedo only)"));
                Log("  v332 bones: " + string.Join(", ", model.GetComponentsInChildren<Transform>(true)
                    .Select(t => t.name + "@" + model.transform.InverseTransformPoint(t.position).ToString("0.00")).Take(90).ToArray()));
                // facing convention: +z ahead of the hips
                var head = Bone("head") ?? Bone("T_Head_3") ?? Bone("T_Head_2") ?? Bone("T_Head_1") ?? Bone("T_Head_0");
                var hips = Bone("hips") ?? Bone("pelvis") ?? Bone("T_Spine_0") ?? Bone("T_Root") ?? Bone("spine1") ?? Bone("spine") ?? Bone("root") ?? model.transform;
                E(head != null && hips != null, "head/hips bones");
                float fore = model.transform.InverseTransformPoint(head.position).z
                           - model.transform.InverseTransformPoint(hips.position).z;
                // Head z 1.1 and hips z 0.2 give 0.9, which passes; a model facing -z gives a
                // negative value.
                E(fore > 0.3f, "facing: head " + fore.ToString("0.00") + " m ahead of the hips");
                Log("  " + tris + " tris, " + r.bones.Length + " bones, albedo "
                    + tex.name + " " + tex.width + ", clips " + string.Join(", ", clips));
                // Local function; it searches all transforms again on every call.
                Transform Bone(string n) => model.GetComponentsInChildren<Transform>(true)
                    .FirstOrDefault(t => string.Equals(t.name, n, StringComparison.OrdinalIgnoreCase));
            }, 0.1f);

            // ---- the live creature ----------------------------------------------------------------
            yield return Step("v332 the live Chimera wears the shipped model (Entry.Model)", () =>
            {
                var def = new[] { "Chimera" };
                foreach (var id in def)
                {
                    var d = FefBestiaryData.All.FirstOrDefault(x => x.Id == id);
                    E(d != null, "no " + id);
                    var pf = ZNetScene.instance.GetPrefab(d.PrefabName);
                    E(pf != null, d.PrefabName + " not registered");
                    // The model entry is found by creature id, and its value must equal the Model
                    // string on the prefab.
                    var use = FefCreatureModels.Uses.Where(kv => kv.Key == id).Select(kv => kv.Value).FirstOrDefault();
                    E(use != null, id + " has no model entry");
                    var real = pf.GetComponent<FefRealModel>();
                    E(real != null && real.Model == use, id + " should wear " + use + " but wears " +
                      ((real != null ? real.Model : null) ?? "the code-built look"));
                    Log("  " + id + ": wears " + use);
                }
            }, 0.1f);

            // ---- v3.32 the live model creature: actual copies of the registered prefabs ----------
            foreach (var id in new[] { "Chimera" })
            {
                // An empty filter runs every id; otherwise only the id that matches, ignoring
                // case.
                if (!string.IsNullOrEmpty(filter) && !id.Equals(filter, StringComparison.OrdinalIgnoreCase)) continue;
                var def = FefBestiaryData.All.FirstOrDefault(d => d.Id == id);
                // These locals are captured by the step lambdas and carry the copy from one step
                // to the next.
                GameObject pf = null, go = null, holder = null; Vector3 pos = Vector3.zero; Quaternion rot = Quaternion.identity;
                Animator anim = null; Character ch = null;
                yield return Step("v332 " + id + ": a copy of the live prefab wears the shipped model", () =>
                {
                    // A fixed time of day keeps the photos lit the same way between runs.
                    if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; }
                    player.SetGodMode(true);
                    pf = ZNetScene.instance.GetPrefab(def.PrefabName);
                    // Lifted 0.2 m so the copy does not start inside the ground.
                    pos = FefSelfTest186.ClearSpot(player, 9f, Log) + Vector3.up * 0.2f;
                    var away = player.transform.position - pos; away.y = 0f;
                    // Up crossed with the direction to the player points sideways, so the creature
                    // shows its flank to the player; when the player is within 0.1 m horizontally,
                    // the player's forward is used instead.
                    rot = Quaternion.LookRotation(Vector3.Cross(Vector3.up, away.sqrMagnitude > 0.01f ? away.normalized : player.transform.forward), Vector3.up);
                    holder = new GameObject("fef_v332_holder");
                    // Unity does not wake components of an inactive hierarchy, so the copy's
                    // components stay idle while it is checked.
                    holder.SetActive(false);
                    var o = UnityEngine.Object.Instantiate(pf, holder.transform);
                    // Drops the "(Clone)" suffix Unity adds, so the copy carries the prefab's
                    // name.
                    o.name = pf.name;
                    var real = o.GetComponent<FefRealModel>();
                    E(real != null && real.Model == "Chimera", "no FefRealModel Chimera on the copy (" + ((real != null ? real.Model : null) ?? "none") + ")");
                    // Transforms named fef_cpart_ belong to the code-built look; finding any means
                    // the model did not replace it.
                    var coded = o.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("fef_cpart_")).Select(t => t.name).ToList();
                    E(coded.Count == 0, "code-built parts still on it: " + string.Join(", ", coded.Take(6)));
                    // Detached at its final pose, the copy becomes active if the prefab itself is.
                    o.transform.SetParent(null, false);
                    o.transform.SetPositionAndRotation(pos, rot);
                    UnityEngine.Object.Destroy(holder);
                    // Cleared so the clean-up step does not destroy the holder a second time.
                    holder = null;
                    go = o; FefSelfTest186.Inert(go);
                    anim = go.GetComponentInChildren<Animator>();
                    ch = go.GetComponent<Character>();
                    E(anim != null && ch != null, "the copy has no animator/character");
                }, 2f);
                yield return Step("v332 " + id + ": new look standing (photos)", () =>
                {
                    Log("  new height " + FefCreatureModels.WorldHeight(go).ToString("0.00") + " m, playing " + Top(anim));
                    // After the 2 s wait of the spawn step, a copy standing still should be in
                    // Idle.
                    E(Top(anim) == "Idle", "standing still plays " + Top(anim));
                    Photos(go, id + "_new", true);
                }, 0.3f);
                // Both movement flags are cleared before moving ahead; the next step checks after
                // 1.5 s.
                yield return Step("v332 " + id + ": walk", () => { ch.SetRun(false); ch.SetWalk(false); ch.SetMoveDir(go.transform.forward); }, 1.5f);
                yield return Step("v332 " + id + ": walking", () =>
                {
                    ch.SetMoveDir(go.transform.forward);
                    // forward_speed is the animator parameter; it must be above 0.3 for the copy
                    // to count as moving.
                    E(anim.GetFloat("forward_speed") > 0.3f, "not moving");
                    E(Top(anim) == "Walk" || Top(anim) == "Run", "moving plays " + Top(anim));
                    Photos(go, id + "_new_walk", false);
                    // Stops moving after the photo so the strike is taken in place.
                    ch.SetMoveDir(Vector3.zero);
                }, 1f);
                yield return Step("v332 " + id + ": strike", () => anim.SetTrigger("attack"), 0.55f);
                yield return Step("v332 " + id + ": striking", () =>
                {
                    // The current or the next state may carry the attack tag, since the transition
                    // can still be running after the 0.55 s wait.
                    E(anim.GetCurrentAnimatorStateInfo(0).IsTag("attack") || anim.GetNextAnimatorStateInfo(0).IsTag("attack"), "attack trigger plays " + Top(anim));
                    Photos(go, id + "_new_attack", false);
                }, 1.2f);
                yield return Step("v332 " + id + ": clean up", () =>
                {
                    // The holder is only still alive if the spawn step stopped before destroying
                    // it; god mode and the time of day go back to the values saved at the start.
                    if (go != null) FefSelfTest186.Remove(go);
                    if (holder != null) UnityEngine.Object.Destroy(holder);
                    player.SetGodMode(god0);
                    if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = dbg0; EnvMan.instance.m_debugTime = t0; }
                }, 0.2f);
            }
        }
    }
}
