/*
 * Checks the hand-made Cockatrice model in its asset bundle, then puts a live copy of the
 * creature's prefab through standing, walking and striking, with photos of each pose. Run yields a
 * chain of Step calls. Each step gets a lambda and a number, and a failed check inside the lambda
 * throws through E. The first two steps check the bundle asset and the registered prefab's
 * FefRealModel. The loop then spawns a copy, exercises it and restores the god mode and
 * time-of-day settings captured at the start. The locals go, anim, ch and holder are shared
 * between steps by closure, so each step relies on the steps before it having set them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>The hand-made Cockatrice model lands: it rides the fefcreatures bundle, it is rigged, it moves under
    /// the shipped controller, it renders, and the live Cockatrice wears it. Photos of the new look so it is
    /// approvable.</summary>
    public static class FefSelfTest337
    {
        /// <summary>
        /// Every check goes through here: a false condition throws with the message as the
        /// exception text, ending the running lambda.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// Set by Run and read by Safe and DestroyTrace.OnDestroy; being static it holds the logger
        /// of the latest Run, and it is null before any Run, hence the ?.Invoke calls.
        /// </summary>
        private static Action<string> _log;

        /// <summary>
        /// The photo folder under the BepInEx root; Run creates it before any step writes there.
        /// </summary>
        private static string Dir
            => Path.Combine(Path.Combine(Paths.BepInExRootPath, "fef-photos"), "remodelcockatrice");

        /// <summary>Pinpointing NREs: runs f and logs where it throws.</summary>
        private static string Safe(string what, Func<string> f)
        {
            // Any exception is caught, not only null references; newlines in the stack trace
            // become '|' so it logs as one line, and "?" is returned so the caller's log line
            // still builds.
            try { return f(); }
            catch (Exception ex) { _log?.Invoke("  NRE-DIAG " + what + ": " + ex.GetType().Name + " " + ex.StackTrace.Replace('\n', '|')); return "?"; }
        }

        /// <summary>Diagnostic: the top-weighted clip as the Animator actually plays it (v337).</summary>
        private static string Top(Animator a)
            => a.GetCurrentAnimatorClipInfo(0).Where(i => i.clip != null).OrderByDescending(i => i.weight).FirstOrDefault().clip?.name ?? "";

        /// <summary>A three-quarter photo of the body; with all, also side, rear and head.</summary>
        private static void Photos(GameObject go, string name, bool all)
        {
            var box = FefSelfTest186.BodyBox(go);
            var fwd = go.transform.forward;
            var right = go.transform.right;
            var fov = 40f;
            // Distance that fits the body box in the view: for fov 40, 1/tan(20°) is about 2.75,
            // so a box with extents magnitude 1 gives 1 × 2.75 × 1.1 ≈ 3.0 m, and nothing is shot
            // from closer than 1.2 m.
            var unitsPerMetre = 1f / Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
            var dist = Mathf.Max(1.2f, box.extents.magnitude * unitsPerMetre * 1.1f);
            // Offsets are taken in the creature's own frame and normalized before scaling, so
            // every view sits at the same distance dist from the box centre.
            FefShotView.Photo(name + "_3q.jpg", box.center, (fwd + right * 0.65f + Vector3.up * 0.45f).normalized * dist, go, fov, 720, Dir, false);
            if (!all) return;
            FefShotView.Photo(name + "_side.jpg", box.center, (right + Vector3.up * 0.15f).normalized * dist, go, fov, 720, Dir, false);
            FefShotView.Photo(name + "_rear.jpg", box.center, (-fwd + right * 0.8f + Vector3.up * 0.35f).normalized * dist, go, fov, 720, Dir, false);
            // Only a transform named exactly "head" or "Head" counts; without one the close head
            // shot, at 0.35 of dist, is skipped.
            var head = go.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "head" || t.name == "Head");
            if (head != null)
                FefShotView.Photo(name + "_head.jpg", head.position, (fwd + right * 0.9f + Vector3.up * 0.2f).normalized * (dist * 0.35f), go, fov, 720, Dir, false);
        }

        // The shipped Cockatrice gesture clips.
        private static readonly string[] Clips = { "Idle", "Walk", "Run", "Attack1" };

        [FefScope("remodelcockatrice", "v337", Doc = "the hand-made Cockatrice model: in the bundle, rigged and animated; the live Cockatrice keeps the code-built look until approved; old vs new photos")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Assigned first so Safe and DestroyTrace can log during later steps.
            _log = Log;
            Directory.CreateDirectory(Dir);
            GameObject model = null;
            // God mode and the debug time-of-day state are captured here so the clean-up step can
            // put them back; with no EnvMan, t0 falls back to 0.5.
            var god0 = player.InGodMode();
            var dbg0 = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
            var t0 = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0.5f;

            yield return Step("v337 FEF_Model_Cockatrice in the bundle: clips, mesh, maps, facing", () =>
            {
                // The named bundle is tried first, then whatever FefCreatureModels has loaded; if
                // both are null the failure lists FefCreatureModels.Problems.
                var bundle = FefBundles.Get("fefbody_cockatrice") ?? FefCreatureModels.LoadedBundle();
                E(bundle != null, "fefcreatures bundle not loaded (" + string.Join("; ", FefCreatureModels.Problems) + ")");
                model = bundle.LoadAsset<GameObject>("FEF_Model_Cockatrice");
                E(model != null, "FEF_Model_Cockatrice not in the bundle");
                var anim = model.GetComponentInChildren<Animator>(true);
                // The failure text gathers animator, avatar, cockatrice-named assets and
                // controller count to show why no controller was found.
                E(anim != null && anim.runtimeAnimatorController != null,
                    "no controller (animator " + (anim != null ? anim.name + ", avatar " + (anim.avatar != null) + ", enabled " + anim.enabled : "missing")
                    + "; bundle assets " + string.Join(",", bundle.GetAllAssetNames().Where(n => n.Contains("cockatrice")).ToArray())
                    + "; controllers loaded " + bundle.LoadAllAssets<RuntimeAnimatorController>().Length + ")");
                var clips = anim.runtimeAnimatorController.animationClips.Select(c => c.name).ToList();
                foreach (var want in Clips)
                    E(clips.Contains(want), "clip " + want + " missing (have " + string.Join(", ", clips) + ")");
                // The main body is the skinned renderer with the most vertices; renderers without
                // a mesh rank as 0.
                var body = model.GetComponentsInChildren<SkinnedMeshRenderer>(true).OrderByDescending(r => r.sharedMesh != null ? r.sharedMesh.vertexCount : 0).FirstOrDefault();
                E(body != null && body.sharedMesh != null, "no skinned mesh");
                int tris = 0;
                // Triangles are summed per submesh as index count / 3; for example, submeshes of
                // 30000 and 12000 indices give 14000, inside the 5000–40000 window.
                for (int s = 0; s < body.sharedMesh.subMeshCount; s++) tris += (int)body.sharedMesh.GetIndexCount(s) / 3;
                E(tris > 5000 && tris < 40000, "triangles " + tris);
                E(body.bones.Length >= 20, "bones " + body.bones.Length);
                var mat = body.sharedMaterial;
                var tex = mat != null && mat.HasProperty("_MainTex") ? mat.GetTexture("_MainTex") : null;
                E(tex != null && tex.width >= 1024, "albedo " + (tex != null ? tex.name + " " + tex.width : "none"));
                // mat cannot be null here, because the albedo check above would already have
                // thrown; the normal map is only logged, never required.
                Log("  normal map: " + ((mat.HasProperty("_BumpMap") && mat.GetTexture("_BumpMap") != null) ? "yes" : "none (the shipped Tripo bodies carry albedo only)"));
                Log("  v337 bones (" + model.GetComponentsInChildren<Transform>(true).Length + "): " + string.Join(", ",
                    model.GetComponentsInChildren<Transform>(true).Select(t => t.name + "@" + model.transform.InverseTransformPoint(t.position).ToString("0.00")).Take(90)));
                // Case-insensitive first match anywhere under the model, inactive transforms
                // included.
                Transform Bone(string n) => model.GetComponentsInChildren<Transform>(true)
                    .FirstOrDefault(t => string.Equals(t.name, n, StringComparison.OrdinalIgnoreCase));
                var head = Bone("head");
                // The fallback chain ends at the model root, so pelvis is never null and only a
                // missing head fails the next check.
                var pelvis = Bone("hips") ?? Bone("pelvis") ?? Bone("spine1") ?? Bone("spine") ?? Bone("root") ?? model.transform;
                E(head != null && pelvis != null, "head/hips bones");
                // Both points are in model-local space, so the z difference is how far the head
                // leads the hips along the model's forward axis; for example, head z 0.8 and hips
                // z 0.2 give 0.6, which passes, while a model facing backwards gives a negative
                // value.
                var ahead = model.transform.InverseTransformPoint(head.position).z - model.transform.InverseTransformPoint(pelvis.position).z;
                E(ahead > 0.3f, "facing: head " + ahead.ToString("0.00") + " m ahead of the hips");
                Log("  " + tris + " tris, " + body.bones.Length + " bones, albedo " + tex.name + " " + tex.width + ", clips " + string.Join(", ", clips));
            }, 0.1f);

            yield return Step("v337 the live Cockatrice wears the shipped model (Entry.Model)", () =>
            {
                foreach (var id in new[] { "Cockatrice" })
                {
                    var def = FefBestiaryData.All.FirstOrDefault(d => d.Id == id);
                    E(def != null, "no " + id);
                    var prefab = ZNetScene.instance.GetPrefab(def.PrefabName);
                    E(prefab != null, def.PrefabName + " not registered");
                    // The first Uses pair whose key is the id; a null value means the creature has
                    // no model entry.
                    var wants = FefCreatureModels.Uses.Where(kv => kv.Key == id).Select(kv => kv.Value).FirstOrDefault();
                    E(wants != null, id + " has no model entry");
                    var real = prefab.GetComponent<FefRealModel>();
                    E(real != null && real.Model == wants, id + " should wear " + wants + " but wears " + (real?.Model ?? "the code-built look"));
                    Log("  " + id + ": wears " + wants);
                }
            }, 0.1f);

            foreach (var id in new[] { "Cockatrice" })
            {
                // An empty filter runs every id; otherwise only a case-insensitive match runs.
                if (!string.IsNullOrEmpty(filter) && !id.Equals(filter, StringComparison.OrdinalIgnoreCase)) continue;
                var def = FefBestiaryData.All.FirstOrDefault(d => d.Id == id);
                // These locals carry state from one step's closure to the next.
                GameObject pfFound = null;
                GameObject go = null;
                GameObject holder = null;
                var pos = Vector3.zero;
                var rot = Quaternion.identity;
                Animator anim = null;
                Character ch = null;
                yield return Step("v337 " + id + ": a copy of the live prefab wears the shipped model", () =>
                {
                    // Debug time is pinned to 0.5 and god mode is switched on; the clean-up step
                    // restores both.
                    if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; }
                    player.SetGodMode(true);
                    var pf = ZNetScene.instance.GetPrefab(def.PrefabName);
                    pfFound = pf;
                    pos = FefSelfTest186.ClearSpot(player, 9f, Log) + Vector3.up * 0.2f;
                    var toPlayer = player.transform.position - pos; toPlayer.y = 0f;
                    // Crossing up with the horizontal direction to the player gives a direction at
                    // right angles to it, so the copy stands side-on to the player; within 0.1 m
                    // (sqrMagnitude 0.01) the player's forward is used instead.
                    rot = Quaternion.LookRotation(Vector3.Cross(Vector3.up, toPlayer.sqrMagnitude > 0.01f ? toPlayer.normalized : player.transform.forward), Vector3.up);
                    holder = new GameObject("fef_v337_holder");
                    // The holder is inactive, so the copy instantiated under it stays inactive in
                    // the hierarchy and its components do not wake while the checks below run.
                    holder.SetActive(false);
                    holder.transform.SetPositionAndRotation(pos, rot);
                    var node = UnityEngine.Object.Instantiate(pf, holder.transform);
                    // Instantiate appends "(Clone)"; renaming gives back the prefab name.
                    node.name = pf.name; // the copy shares the original's name
                    var real = node.GetComponent<FefRealModel>();
                    E(real != null && real.Model == "Cockatrice", "no FefRealModel Cockatrice on the copy (" + (real?.Model ?? "none") + ")");
                    // Nothing of the code-built body left on it: that look waits for approval.
                    var leftover = node.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("fef_cpart_")).Select(t => t.name).ToList();
                    // Any transform whose name starts fef_cpart_ counts as a code-built part and
                    // fails the step.
                    E(leftover.Count == 0, "code-built parts still on it: " + string.Join(", ", leftover.Take(6)));
                    // Unparenting keeps the world pose and takes the copy out from under the
                    // inactive holder; the pose is then set again and the holder destroyed, so
                    // clean-up usually finds holder null.
                    node.transform.SetParent(null, true);
                    Log("  LIVE unparent " + (node == null) + " active " + (node != null && node.activeInHierarchy));
                    node.transform.SetPositionAndRotation(pos, rot);
                    Log("  LIVE placed " + (node == null) + " active " + (node != null && node.activeInHierarchy));
                    UnityEngine.Object.Destroy(holder); holder = null;
                    go = node;
                    // Added before Inert, so any later destruction of the copy is logged with its
                    // call path.
                    go.AddComponent<DestroyTrace>();
                    Log("  LIVE trace " + (node == null) + " active " + (node != null && node.activeInHierarchy));
                    FefSelfTest186.Inert(go);
                    Log("  LIVE inert " + (node == null));
                    // Looked up after the copy is live; without includeInactive, only an active
                    // Animator is found.
                    anim = node.GetComponentInChildren<Animator>();
                    ch = node.GetComponent<Character>();
                    E(anim != null && ch != null, "the copy has no animator/character");
                }, 2f);

                yield return Step("v337 " + id + ": new look standing (photos)", () =>
                {
                    Log("  go " + (go == null) + " anim " + (anim == null) + " ch " + (ch == null));
                    Log("  new height " + Safe("height", () => FefCreatureModels.WorldHeight(go).ToString("0.00"))
                        + " m, playing " + Safe("top", () => Top(anim)));
                    Log("  state: ground " + Safe("ground", () => ch.IsOnGround().ToString())
                        + ", swim " + Safe("swim", () => ch.IsSwimming().ToString())
                        + ", flying " + Safe("fly", () => ch.IsFlying().ToString())
                        + ", liquid " + Safe("liq", () => ch.GetLiquidLevel().ToString("0.0"))
                        + ", anim inWater " + Safe("inw", () => anim.GetBool("inWater").ToString())
                        + ", onGround " + Safe("ong", () => anim.GetBool("onGround").ToString()));
                    // Standing still must have Idle as the top-weighted clip.
                    E(Top(anim) == "Idle", "standing still plays " + Top(anim));
                    Photos(go, id + "_new", true);
                }, 0.3f);

                // Run and walk flags are cleared and the copy is pushed along its own forward
                // axis.
                yield return Step("v337 " + id + ": walk", () => { ch.SetRun(false); ch.SetWalk(false); ch.SetMoveDir(go.transform.forward); }, 1.5f);
                yield return Step("v337 " + id + ": walking", () =>
                {
                    ch.SetMoveDir(go.transform.forward);
                    // Either Walk or Run passes once forward_speed exceeds 0.3; the move direction
                    // is then zeroed so the copy stops before the strike.
                    E(anim.GetFloat("forward_speed") > 0.3f, "not moving");
                    E(Top(anim) == "Walk" || Top(anim) == "Run", "moving plays " + Top(anim));
                    Photos(go, id + "_new_walk", false);
                    ch.SetMoveDir(Vector3.zero);
                }, 1f);
                yield return Step("v337 " + id + ": strike", () => anim.SetTrigger("attack"), 0.55f);
                yield return Step("v337 " + id + ": striking", () =>
                {
                    // A state tagged attack counts whether it is current or next, so a transition
                    // still in progress passes.
                    E(anim.GetCurrentAnimatorStateInfo(0).IsTag("attack") || anim.GetNextAnimatorStateInfo(0).IsTag("attack"),
                        "attack trigger plays " + Top(anim));
                    Photos(go, id + "_new_attack", false);
                }, 1.2f);

                yield return Step("v337 " + id + ": clean up", () =>
                {
                    // Only what still exists is removed; then god mode and debug time go back to
                    // the values captured before the first step.
                    if (go != null) FefSelfTest186.Remove(go);
                    if (holder != null) UnityEngine.Object.Destroy(holder);
                    player.SetGodMode(god0);
                    if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = dbg0; EnvMan.instance.m_debugTime = t0; }
                }, 0.2f);
            }
        }

        /// <summary>Who burns the copy (v337 diagnostic).</summary>
        private class DestroyTrace : MonoBehaviour
        {
            /// <summary>
            /// Seconds since the trace was added, accumulated each frame.
            /// </summary>
            private float _t;
            private string _last = "";
            private void Update()
            {
                // Each frame rebuilds _last while a Character is present, so OnDestroy reports the
                // latest time, health, death flag, height and ZNetView validity.
                _t += Time.deltaTime;
                var ch = GetComponent<Character>();
                if (ch != null)
                    _last = "t " + _t.ToString("0.00") + " hp " + ch.GetHealth().ToString("0.0") + " dead " + ch.IsDead()
                        + " y " + transform.position.y.ToString("0.0") + " nv " + (GetComponent<ZNetView>() != null && GetComponent<ZNetView>().IsValid());
            }
            /// <summary>
            /// Environment.StackTrace is flattened with '|' to show the call path that destroyed
            /// the copy on one log line.
            /// </summary>
            private void OnDestroy()
                => _log?.Invoke("  DESTROYED copy: last " + _last + " :: " + Environment.StackTrace.Replace('\n', '|'));
        }
    }
}
