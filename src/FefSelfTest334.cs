/*
 * Checks that the owlbear creature uses a bundled skinned model, then photographs it live. Run
 * yields a fixed sequence of Step calls whose delegates share its locals. The first checks the
 * bundled asset's clips, mesh, albedo and facing. The second checks that the registered prefab
 * wears that model and gathers the base's attack triggers and the controller's parameter names.
 * Later steps pick a flat dry spot at noon and build the creature with Build, then drive it
 * through idle, walk, run and up to three strikes, each photographed by Photos. The last step
 * removes it and restores the god mode and time-of-day settings saved at the start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // v334: the shipped Tripo Owlbear (FEF_Model_OwlbearTripo, its own rig with
    // Idle, Walk, Run, Attack1, facing its own +z) replaces the code-built look:
    // the Map entry carries it, the base's attack triggers are checked against
    // its controller, and the live build is photographed standing, walking,
    // running and striking at noon on flat dry land.
    public static class FefSelfTest334
    {
        /// <summary>
        /// Key used both for the bestiary lookup and for the entry in FefCreatureModels.Uses.
        /// </summary>
        private const string Id = "Owlbear";
        /// <summary>
        /// Assertion helper: a false condition throws with the message, so each check stops the
        /// delegate at the first failure.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }
        private static string Dir {
            // Shots go to fef-photos/remodelowlbear under the BepInEx root; Run creates the folder
            // before any step.
            get { return System.IO.Path.Combine(System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath,
                "fef-photos"), "remodelowlbear"); } }
        private static string Top(Animator a)
        {
            // Picks the layer-0 clip with the largest blend weight and ignores entries without a
            // clip. When nothing plays, FirstOrDefault gives a default struct whose clip is null,
            // so the result is the empty string.
            var st = a.GetCurrentAnimatorClipInfo(0).Where(i => i.clip != null).OrderByDescending(i => i.weight).FirstOrDefault();
            return st.clip != null ? st.clip.name : "";
        }
        /// <summary>
        /// The bundled controller must list each of these names, compared case-sensitively, in the
        /// first step.
        /// </summary>
        private static readonly string[] Clips = { "Idle", "Walk", "Run", "Attack1" };
        // the shots: three-quarter always; side, front, rear and the head (when
        // the model has a head bone) for the full set, at frustum-fitted distances
        private static void Photos(GameObject go, string name, bool all)
        {
            // Logs the shot name and the exception, then rethrows, so a photo failure still
            // reaches the calling step.
            try { Photos2(go, name, all); }
            catch (Exception e) { Jotunn.Logger.LogWarning("v334 photos " + name + ": " + e); throw; }
        }
        private static void Photos2(GameObject go, string name, bool all)
        {
            var box = FefSelfTest186.BodyBox(go);
            Vector3 fwd = go.transform.forward, rt = go.transform.right;
            // e = 1/tan(fov/2) is how far away, per unit of half-size, a body must be to fill the
            // view. At 40 degrees e ≈ 2.75, so a box whose extents have magnitude 1.5 gives 1.5 ×
            // 2.75 × 1.1 ≈ 4.5 m; small bodies stay at least 1.2 m away.
            float fov = 40f, e = 1f / Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
            float dist = Mathf.Max(1.2f, box.extents.magnitude * e * 1.1f);
            // Camera directions mix the creature's forward, right and up axes, so every view
            // follows its facing; motion and strike poses get only this three-quarter shot.
            FefShotView.Photo(name + "_3q.jpg", box.center, (fwd + rt * 0.65f + Vector3.up * 0.45f).normalized * dist, go, fov, 720, Dir);
            if (!all) { return; }
            FefShotView.Photo(name + "_side.jpg", box.center, (rt + Vector3.up * 0.15f).normalized * dist, go, fov, 720, Dir);
            FefShotView.Photo(name + "_front.jpg", box.center, (fwd + Vector3.up * 0.25f).normalized * dist, go, fov, 720, Dir);
            FefShotView.Photo(name + "_rear.jpg", box.center, (-fwd + rt * 0.8f + Vector3.up * 0.35f).normalized * dist, go, fov, 720, Dir);
            // The first transform named exactly Head, head or Head_end gets a close shot at 40% of
            // the body distance; without one the full set has four shots.
            var head = go.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Head" || t.name == "head" || t.name == "Head_end");
            if (head != null)
            {
                FefShotView.Photo(name + "_head.jpg", head.position, (fwd + rt * 0.6f + Vector3.up * 0.15f).normalized * (dist * 0.4f), go, fov, 720, Dir);
            }
        }
        /// <summary>
        /// Calls SwitchEntry(Id, true) and requires it to return false, then builds. The finally
        /// block calls SwitchEntry(Id, false) even when Build throws.
        /// </summary>
        internal static GameObject OldLook(Vector3 pos, Quaternion rot)
        {
            var def = FefBestiaryData.All.FirstOrDefault(d => d.Id == Id);
            E(def != null, "no Owlbear def");
            E(!FefCreatureModels.SwitchEntry(Id, true), "the Map entry did not switch off");
            try { return Build(def, pos, rot); }
            finally { FefCreatureModels.SwitchEntry(Id, false); }
        }
        // the build route: instantiate the base under an inactive holder,
        // customize it while inactive so nothing runs before the transform is
        // right, unparent and place
        private static GameObject Build(FefMonsterDef def, Vector3 pos, Quaternion rot)
        {
            // Uses the first base name that ZNetScene holds a prefab for; later names are
            // fallbacks.
            var baseName = def.Bases.FirstOrDefault(n => ZNetScene.instance.GetPrefab(n) != null);
            E(baseName != null, "no base prefab for " + def.Id);
            var holder = new GameObject("fef_v334_holder");
            // The holder is inactive before Instantiate, so the clone is inactive in the hierarchy
            // and none of its components Awake while Customize alters it.
            holder.SetActive(false);
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(baseName), holder.transform);
            go.name = def.PrefabName;
            FefBestiary.Customize(go, def);
            // Posed before unparenting and again after. SetParent with worldPositionStays keeps
            // the world pose, and the second call reasserts it once the holder no longer
            // contributes.
            go.transform.SetPositionAndRotation(pos, rot);
            go.transform.SetParent(null, true);
            go.transform.SetPositionAndRotation(pos, rot);
            var rb = go.GetComponent<Rigidbody>();
            // The rigidbody's own pose is set and its velocity zeroed, so the body starts at rest
            // at the placed pose.
            if (rb != null) { rb.position = pos; rb.rotation = rot; rb.velocity = Vector3.zero; }
            // Destroyed only after the unparent; destroying it earlier would take the creature
            // with it.
            UnityEngine.Object.Destroy(holder);
            FefSelfTest186.Inert(go);
            go.AddComponent<DestroyLog>();
            return go;
        }
        private class DestroyLog : MonoBehaviour
        {
            /// <summary>
            /// Logs the name, the frame number and the stack trace at destruction, showing when and
            /// from where a test creature was removed.
            /// </summary>
            private void OnDestroy() { Jotunn.Logger.LogWarning("v334 DESTROYED " + name + " at " + Time.frameCount + " " + Environment.StackTrace); }
        }
        [FefScope("remodelowlbear", "v334", Doc = "the shipped Tripo Owlbear (own rig, own bundle; Idle, Walk, Run, Attack1): model in the bundle, live owlbear wears it, base attack triggers in its controller; stand, walk, run, strike photos")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            Directory.CreateDirectory(Dir);
            GameObject model = null, go = null;
            var def = FefBestiaryData.All.FirstOrDefault(d => d.Id == Id);
            // Saved for the clean-up step. With no EnvMan the debug flag is taken as false and the
            // time as 0.5.
            bool god0 = player.InGodMode(), dbg0 = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
            float t0 = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0.5f;
            Vector3 pos = Vector3.zero;
            Quaternion rot = Quaternion.identity;
            Animator anim = null;
            Character ch = null;
            // Both are filled by the second step and read by the strike steps. triggers keeps
            // first-seen order without duplicates.
            var triggers = new List<string>();
            var ctrlNames = new HashSet<string>();
            yield return Step("v334 FEF_Model_Owlbear in the bundle: clips, mesh, maps, facing", delegate
            {
                E(def != null, "no Owlbear def");
                var b = FefBundles.Get("fefbody_owlbear") ?? FefCreatureModels.LoadedBundle();
                E(b != null, "fefcreatures bundle not loaded (" + string.Join("; ", FefCreatureModels.Problems) + ")");
                model = b.LoadAsset<GameObject>("FEF_Model_OwlbearTripo");
                E(model != null, "FEF_Model_Owlbear not in the bundle");
                var src = model.GetComponentInChildren<Animator>(true);
                E(src != null && src.runtimeAnimatorController != null, "no controller");
                // Distinct, because animationClips can list a clip once for each state that uses
                // it.
                var names = src.runtimeAnimatorController.animationClips.Select(c => c.name).Distinct().ToList();
                foreach (var c in Clips)
                {
                    E(names.Contains(c), "clip " + c + " missing (have " + string.Join(", ", names) + ")");
                }
                var smr = model.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .OrderByDescending(r => r.sharedMesh != null ? r.sharedMesh.vertexCount : 0).FirstOrDefault();
                E(smr != null && smr.sharedMesh != null, "no skinned mesh");
                int tris = 0;
                // Triangles are index count / 3 summed over submeshes and must fall strictly
                // between 8000 and 40000. For example, submeshes of 30000 and 15000 indices give
                // 10000 + 5000 = 15000.
                for (int i = 0; i < smr.sharedMesh.subMeshCount; i++) { tris += (int)smr.sharedMesh.GetIndexCount(i) / 3; }
                E(tris > 8000 && tris < 40000, "triangles " + tris);
                var mat = smr.sharedMaterial;
                var tex = mat != null && mat.HasProperty("_MainTex") ? mat.GetTexture("_MainTex") : null;
                // The albedo must be at least 1024 wide; the normal map on the next line is only
                // reported.
                E(tex != null && tex.width >= 1024, "albedo " + (tex != null ? tex.name + " " + tex.width : "none"));
                Log("  normal map: " + (mat.HasProperty("_BumpMap") && mat.GetTexture("_BumpMap") != null ? "yes" : "none (the shipped Tripo bodies carry albedo only)"));
                Log("  v334 bones (" + model.GetComponentsInChildren<Transform>(true).Length + "): "
                    + string.Join(", ", model.GetComponentsInChildren<Transform>(true).Select(t => t.name + "@" + model.transform.InverseTransformPoint(t.position).ToString("0.00")).Take(90).ToArray()));
                Func<string, Transform> FindBone = n => model.GetComponentsInChildren<Transform>(true)
                    .FirstOrDefault(t => string.Equals(t.name, n, StringComparison.OrdinalIgnoreCase));
                var head = FindBone("head");
                // The fallback chain ends at the model root, so hips is never null and only a
                // missing head fails the check.
                var hips = FindBone("hips") ?? FindBone("pelvis") ?? FindBone("spine1") ?? FindBone("spine") ?? FindBone("root") ?? model.transform;
                E(head != null && hips != null, "Head/Hips bones");
                // Both points are in model space, so the head must lie more than 0.1 m ahead of
                // the hips along +z. Head z 0.9 and hips z 0.3 give 0.6, which passes.
                float facingZ = model.transform.InverseTransformPoint(head.position).z - model.transform.InverseTransformPoint(hips.position).z;
                E(facingZ > 0.1f, "facing: head " + facingZ.ToString("0.00") + " m ahead of the hips");
                Log("  " + tris + " tris, " + smr.bones.Length + " bones, albedo " + tex.name + " " + tex.width + ", clips " + string.Join(", ", names));
            }, 0.1f);
            yield return Step("v334 the live Owlbear wears the model; its base's attack triggers are in the controller", delegate
            {
                var prefab = ZNetScene.instance.GetPrefab(def.PrefabName);
                E(prefab != null, def.PrefabName + " not registered");
                var rm = prefab.GetComponent<FefRealModel>();
                // The Uses value for Id must equal the prefab's FefRealModel.Model; a missing
                // entry or component fails as well.
                var dict = FefCreatureModels.Uses.Where(kv => kv.Key == Id).Select(kv => kv.Value).FirstOrDefault();
                E(dict != null && rm != null && rm.Model == dict, "the live Owlbear should wear " + dict + " but wears " + ((rm != null ? rm.Model : null) ?? "the code-built look"));
                var parts = FefCreatureParts.On(prefab);
                E(parts.Count == 0, parts.Count + " code-built parts still on it");
                var src = prefab.GetComponentInChildren<Animator>(true);
                E(src != null && src.runtimeAnimatorController != null, "the live prefab has no controller");
                // the base's attack triggers: every attackAnimation on the base's
                // default items, plus the weapons it may spawn at random
                var humanoid = prefab.GetComponent<Humanoid>();
                var tools = new List<GameObject>();
                if (humanoid != null)
                {
                    if (humanoid.m_defaultItems != null) { tools.AddRange(humanoid.m_defaultItems); }
                    if (humanoid.m_randomWeapon != null) { tools.AddRange(humanoid.m_randomWeapon); }
                }
                foreach (var tool in tools.Where(i => i != null))
                {
                    // Items without an ItemDrop, or with any null link in the chain, yield null
                    // and are skipped.
                    var a = tool.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackAnimation;
                    if (!string.IsNullOrEmpty(a) && !triggers.Contains(a)) { triggers.Add(a); }
                }
                // Parameter names come from an active clone of the bundled model, not from the
                // live prefab; the clone is destroyed after reading them.
                var probe = UnityEngine.Object.Instantiate(model);
                probe.SetActive(true);
                var pa = probe.GetComponentInChildren<Animator>(true);
                var names = pa.parameters.Select(p => p.name).ToList();
                foreach (var n in names) { ctrlNames.Add(n); }
                UnityEngine.Object.Destroy(probe);
                // Triggers absent from the controller are only logged. The step fails only if the
                // controller lacks "attack" or the base items gave no trigger.
                var missing = triggers.Where(t => !names.Contains(t)).ToList();
                E(names.Contains("attack"), "the controller has no attack trigger to map the base's triggers to");
                Log("  base attack triggers: " + string.Join(", ", triggers) + "; controller has " + names.Count + " parameters");
                E(triggers.Count > 0, "no attack triggers found on the base's items");
                Log("  triggers mapped to attack by the model patch: " + string.Join(", ", missing));
            }, 0.1f);
            yield return Step("v334 find a flat dry spot", delegate
            {
                // Forces debug time 0.5 and god mode; the clean-up step restores both.
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; }
                player.SetGodMode(true);
                // Starts from ClearSpot near the player, raised 0.2 m.
                pos = FefSelfTest186.ClearSpot(player, 9f, Log) + Vector3.up * 0.2f;
                Log("  spot " + pos.ToString("0.0") + ", water " + Floating.GetLiquidLevel(pos, 1f).ToString("0.0") + ", player y " + player.transform.position.y.ToString("0.0"));
                float sea = ZoneSystem.instance.m_waterLevel;
                // A point is dry when its ground is at least 1.5 m above sea level and its solid
                // height is within 0.5 m of the ground. Each point 4 m away along the four axes
                // must also be within 1 m of that ground and at least 1 m above sea.
                Func<Vector3, bool> dry = c =>
                {
                    float g = ZoneSystem.instance.GetGroundHeight(c);
                    if (g < sea + 1.5f || !ZoneSystem.instance.GetSolidHeight(c, out float hh, 1000) || Mathf.Abs(hh - g) > 0.5f) { return false; }
                    for (int i = 0; i < 4; i++)
                    {
                        var d = i == 0 ? Vector3.forward : i == 1 ? Vector3.back : i == 2 ? Vector3.left : Vector3.right;
                        float g2 = ZoneSystem.instance.GetGroundHeight(c + d * 4f);
                        if (Mathf.Abs(g2 - g) > 1f || g2 < sea + 1f) { return false; }
                    }
                    return true;
                };
                if (!dry(pos))
                {
                    Log("  spot is not flat dry terrain - looking for some");
                    bool found = false;
                    // Searches 16 rings 6 m apart and 12 bearings 30 degrees apart, up to 192
                    // points out to 96 m. The first dry point wins, with its height reset to
                    // ground + 0.2.
                    for (int ring = 1; ring <= 16 && !found; ring++)
                    {
                        for (int k = 0; k < 12 && !found; k++)
                        {
                            var c = player.transform.position + Quaternion.AngleAxis(k * 30, Vector3.up) * Vector3.forward * (ring * 6f);
                            if (dry(c)) { c.y = ZoneSystem.instance.GetGroundHeight(c) + 0.2f; pos = c; found = true; Log("  moved to " + pos.ToString("0.0")); }
                        }
                    }
                    E(found, "no flat dry terrain within 96 m");
                }
                else { pos.y = ZoneSystem.instance.GetGroundHeight(pos) + 0.2f; }
                var f = player.transform.position - pos;
                f.y = 0f;
                // Cross(up, f) turns the direction toward the player 90 degrees about the
                // vertical, so the creature stands broadside to the player. With the player due
                // +z, f = (0,0,1) gives (1,0,0), so it faces +x. Within 0.1 m horizontally, the
                // player's forward is used instead.
                rot = Quaternion.LookRotation(Vector3.Cross(Vector3.up, f.sqrMagnitude > 0.01f ? f.normalized : player.transform.forward), Vector3.up);
            }, 2f);
            yield return Step("v334 the live build: standing", delegate
            {
                go = Build(def, pos, rot);
                var rmNow = go.GetComponent<FefRealModel>();
                // A fresh build must carry the same model as the Uses entry, not just the
                // registered prefab.
                E(rmNow != null && rmNow.Model == FefCreatureModels.Uses.Where(kv => kv.Key == Id).Select(kv => kv.Value).FirstOrDefault(), "the new build wears " + ((rmNow != null ? rmNow.Model : null) ?? "the code-built look"));
                anim = go.GetComponentInChildren<Animator>();
                ch = go.GetComponent<Character>();
                E(anim != null && ch != null, "no animator/character");
            }, 2f);
            yield return Step("v334 new photos (standing)", delegate
            {
                Log("  new height " + FefCreatureModels.WorldHeight(go).ToString("0.00") + " m, playing " + Top(anim));
                Log("  inWater " + anim.GetBool("inWater") + ", onGround " + anim.GetBool("onGround") + ", ch.InWater " + ch.InWater() + ", at " + go.transform.position.ToString("0.0") + " (placed " + pos.ToString("0.0") + "), water " + Floating.GetLiquidLevel(go.transform.position, 1f).ToString("0.0") + ", state " + anim.GetCurrentAnimatorStateInfo(0).fullPathHash);
                // Idle must be the heaviest clip while the creature stands still.
                E(Top(anim) == "Idle", "standing still plays " + Top(anim));
                Photos(go, "Owlbear_new", true);
            }, 0.3f);
            yield return Step("v334 walk", delegate
            {
                // Sets walk mode and moves along its own forward; the following step reapplies the
                // direction before checking.
                ch.SetRun(false); ch.SetWalk(true); ch.SetMoveDir(go.transform.forward);
            }, 1.5f);
            yield return Step("v334 walking (photo)", delegate
            {
                ch.SetMoveDir(go.transform.forward);
                // Requires forward_speed above 0.2 and accepts Run as the heaviest clip as well as
                // Walk.
                E(anim.GetFloat("forward_speed") > 0.2f, "not moving");
                E(Top(anim) == "Walk" || Top(anim) == "Run", "walking plays " + Top(anim));
                Photos(go, "Owlbear_new_walk", false);
            }, 0.2f);
            yield return Step("v334 run", delegate
            {
                ch.SetWalk(false); ch.SetRun(true); ch.SetMoveDir(go.transform.forward);
            }, 1.5f);
            yield return Step("v334 running (photo)", delegate
            {
                ch.SetMoveDir(go.transform.forward);
                Log("  run: forward_speed " + anim.GetFloat("forward_speed").ToString("0.0") + ", playing " + Top(anim));
                E(Top(anim) == "Run" || Top(anim) == "Walk", "running plays " + Top(anim));
                Photos(go, "Owlbear_new_run", false);
                // Run and movement stop here, so the strikes start from standing.
                ch.SetRun(false);
                ch.SetMoveDir(Vector3.zero);
            }, 1.5f);
            // up to three strikes, one per base trigger (or the controller's own
            // attack trigger when it lacks that name), photographed mid-swing
            for (int k = 0; k < 3; k++)
            {
                // Copied so each delegate keeps its own index; a lambda over k would read whatever
                // k holds when it runs.
                int i = k;
                yield return Step("v334 strike " + (i + 1), delegate
                {
                    // With fewer than three triggers, the extra strike steps do nothing.
                    if (i >= triggers.Count) { return; }
                    string trig = triggers[i];
                    // Sends the base's trigger when the probed controller has that name, otherwise
                    // "attack".
                    anim.SetTrigger(ctrlNames.Contains(trig) ? trig : "attack");
                }, 0.5f);
                yield return Step("v334 striking " + (i + 1) + " (photo)", delegate
                {
                    if (i >= triggers.Count) { return; }
                    string trig = triggers[i];
                    var st = anim.GetCurrentAnimatorStateInfo(0);
                    var ns = anim.GetNextAnimatorStateInfo(0);
                    // Passes when either the current or the next state carries the attack tag, so
                    // a strike still in transition counts.
                    E(st.IsTag("attack") || ns.IsTag("attack"), "trigger " + trig + " plays " + Top(anim));
                    Log("  " + trig + " -> " + Top(anim));
                    Photos(go, "Owlbear_new_attack" + (i + 1), false);
                }, 1.6f);
            }
            yield return Step("v334 clean up", delegate
            {
                // Removes the creature, then restores the saved god mode and time-of-day settings.
                if (go != null) { FefSelfTest186.Remove(go); }
                player.SetGodMode(god0);
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = dbg0; EnvMan.instance.m_debugTime = t0; }
            }, 0.2f);
        }
    }
}
