/*
 * Runs a coroutine self-test on the bundled Roc model. It checks the asset in its bundle and that
 * the registered Roc prefab names it. It then spawns a copy of that prefab beside the player and
 * drives it through standing, walking, striking and taking off, checking the animator and taking
 * photos into a folder under the BepInEx root. Each check is one Step.Invoke with a wait after it,
 * and E throws to fail the step. Locals such as go, anim, ch and pos are captured by the step
 * lambdas, so each step relies on earlier ones having filled them in. God mode and debug time of
 * day are saved first and put back in the clean-up step.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace FairyRace
{
    // v3.30: the bundle's Tripo Roc (FEF_Model_RocTripo) is rigged and animated,
    // and the live Roc and copies of its prefab wear it instead of the code-built look.
    public static class FefSelfTest330
    {
        /// <summary>
        /// Every check in this test fails this way: a false condition throws an Exception whose
        /// message is the given text.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }
        /// <summary>
        /// The path is rebuilt on each read, and Run creates the folder before any photo is taken.
        /// </summary>
        private static string Dir { get { return Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-photos", "remodelroc"); } }

        // the clip with the highest weight right now
        private static string Top(Animator a)
        {
            // Reads layer 0's clip infos, skips those without a clip and takes the heaviest. With
            // no clip at all, FirstOrDefault yields a default struct whose clip is null, so the
            // pattern fails and the result is an empty string.
            return a.GetCurrentAnimatorClipInfo(0).Where(i => i.clip != null)
                    .OrderByDescending(i => i.weight).FirstOrDefault().clip is AnimationClip c ? c.name : "";
        }

        /// <summary>
        /// Each of these names must appear among the controller's animation clips in the first
        /// step.
        /// </summary>
        private static readonly string[] Clips = { "Idle", "Walk", "Run", "Attack1" };

        /// <summary>
        /// Places the camera on a sphere around the creature's body box, with directions taken from
        /// the creature's own forward and right. With all false, only the three-quarter shot is
        /// taken.
        /// </summary>
        private static void Photos(GameObject go, string name, bool all)
        {
            var box = FefSelfTest186.BodyBox(go);
            Vector3 fwd = go.transform.forward, rt = go.transform.right;
            float fov = 40f;
            // This is the distance per unit of half-size that fits the 40 degree view: 1/tan(20°)
            // ≈ 2.75. With a box extents magnitude of 1, off = max(1.2, 1 × 2.75 × 1.1) ≈ 3.02 m.
            float dist = 1f / Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
            float off = Mathf.Max(1.2f, box.extents.magnitude * dist * 1.1f);
            FefShotView.Photo(name + "_3q.jpg", box.center, (fwd + rt * 0.65f + Vector3.up * 0.45f).normalized * off, go, fov, 720, Dir, false);
            if (!all) return;
            FefShotView.Photo(name + "_side.jpg", box.center, (rt + Vector3.up * 0.15f).normalized * off, go, fov, 720, Dir, false);
            FefShotView.Photo(name + "_rear.jpg", box.center, (-fwd + rt * 0.8f + Vector3.up * 0.35f).normalized * off, go, fov, 720, Dir, false);
            // Matches only the exact names "head" or "Head". If there is no such bone, the
            // close-up is skipped; otherwise it is taken at 0.35 of the body distance.
            var head = go.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "head" || t.name == "Head");
            if (head != null)
                FefShotView.Photo(name + "_head.jpg", head.position, (fwd + rt * 0.9f + Vector3.up * 0.2f).normalized * (off * 0.35f), go, fov, 720, Dir, false);
        }

        // ---- 1  the bundle: rigged, clips, one textured mesh, facing one way
        // ---- 2  the live Roc: wears the shipped model
        // ---- 3  copies of the live prefab wear it too, walk, strike, and fly

        [FefScope("remodelroc", "v330", new string[] { }, Doc =
            "the shipped Tripo Roc (own rig, own bundle): in the bundle, rigged and animated (Idle, Walk, Run, Attack1);"
            + " the live Roc wears it; stand, walk, strike, take off photos")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            Directory.CreateDirectory(Dir);
            GameObject model = null;
            // These three values are restored at clean up. t0 falls back to 0.5 when no EnvMan
            // exists.
            bool god0 = player.InGodMode();
            bool dbg0 = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
            float t0 = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0.5f;

            yield return Step.Invoke("v330 FEF_Model_Roc in the bundle: clips, mesh, maps, facing", () =>
            {
                // Tries the "fefbody_roc" bundle first and falls back to the creature-model
                // bundle. The failure message lists FefCreatureModels.Problems.
                var bundle = FefBundles.Get("fefbody_roc") ?? FefCreatureModels.LoadedBundle();
                E(bundle != null, "fefcreatures bundle not loaded (" + string.Join("; ", FefCreatureModels.Problems) + ")");
                var go = bundle.LoadAsset<GameObject>("FEF_Model_RocTripo");
                model = go;
                E(go != null, "FEF_Model_Roc not in the bundle");

                var anim = go.GetComponentInChildren<Animator>(true);
                bool own = anim != null && anim.runtimeAnimatorController != null;
                // On failure, the message gathers diagnostics: animator, avatar and enabled state,
                // the bundle's asset names containing "roc", and how many controllers load.
                E(own, "no controller (animator " + (anim != null ? anim.name + ", avatar " + (anim.avatar != null) + ", enabled " + anim.enabled : "missing")
                    + "; bundle assets " + string.Join(",", bundle.GetAllAssetNames().Where(n => n.Contains("roc")).ToArray())
                    + "; controllers loaded " + bundle.LoadAllAssets<RuntimeAnimatorController>().Length + ")");
                var have = anim.runtimeAnimatorController.animationClips.Select(c => c.name).ToList();
                foreach (string need in Clips)
                    E(have.Contains(need), "clip " + need + " missing (have " + string.Join(", ", have) + ")");

                // one mesh, textured, rigged, and the right way round
                var skin = go.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                           .OrderByDescending(r => r.sharedMesh != null ? r.sharedMesh.vertexCount : 0).FirstOrDefault();
                E(skin != null && skin.sharedMesh != null, "no skinned mesh");
                int tris = 0;
                // Counts indices over three in each submesh. The range checked below is exclusive
                // at both ends.
                for (int i = 0; i < skin.sharedMesh.subMeshCount; i++) tris += (int)skin.sharedMesh.GetIndexCount(i) / 3;
                E(tris > 5000 && tris < 40000, "triangles " + tris);
                E(skin.bones.Length >= 20, "bones " + skin.bones.Length);
                var mat = skin.sharedMaterial;
                var tex = mat != null && mat.HasProperty("_MainTex") ? mat.GetTexture("_MainTex") : null;
                E(tex != null && tex.width >= 1024, "albedo " + (tex != null ? tex.name + " " + tex.width : "none"));
                // The normal map is only logged, never required. mat is known to be non-null here
                // because tex was only read from a non-null material.
                Log("  normal map: " + (mat.HasProperty("_BumpMap") && mat.GetTexture("_BumpMap") != null ? "yes" : "none (the shipped Tripo bodies carry albedo only)"));
                // Finds the first transform in hierarchy order whose name matches, ignoring case.
                Transform T(string n) => go.GetComponentsInChildren<Transform>(true)
                    .FirstOrDefault(t => string.Equals(t.name, n, StringComparison.OrdinalIgnoreCase));
                // The hips fallback chain ends at the root transform, so hips is never null and
                // only a missing head can fail the next check.
                Transform head = T("head"), hips = T("hips") ?? T("pelvis") ?? T("spine1") ?? T("spine") ?? T("root") ?? go.transform;
                E(head != null && hips != null, "head/hips bones");
                // Compares head and hips depth in the root's local space, so the model must face
                // local +Z. For example, head z 1.1 and hips z 0.6 give 0.5, which passes the 0.3
                // threshold.
                float ahead = go.transform.InverseTransformPoint(head.position).z - go.transform.InverseTransformPoint(hips.position).z;
                E(ahead > 0.3f, "facing: head " + ahead.ToString("0.00") + " m ahead of the hips");
                Log("  " + tris + " tris, " + skin.bones.Length + " bones, albedo " + tex.name + " " + tex.width + ", clips " + string.Join(", ", have));
            }, 0.1f);

            // the live assets: the registered Roc wears the shipped model
            yield return Step.Invoke("v330 the live Roc wears the shipped model (Entry.Model)", () =>
            {
                foreach (string id in new[] { "Roc" })
                {
                    var def = FefBestiaryData.All.FirstOrDefault(d => d.Id == id);
                    E(def != null, "no " + id);
                    GameObject pf = ZNetScene.instance.GetPrefab(def.PrefabName);
                    E(pf != null, def.PrefabName + " not registered");
                    // Uses is read as key/value pairs, and the first entry whose key is the id
                    // names the model.
                    string want = FefCreatureModels.Uses
                        .Where(kv => kv.Key == id).Select(kv => kv.Value).FirstOrDefault();
                    E(want != null, id + " has no model entry");
                    var rm = pf.GetComponent<FefRealModel>();
                    // The registered prefab, not a spawned copy, must carry a FefRealModel whose
                    // Model equals that entry.
                    E(rm != null && rm.Model == want, id + " should wear " + want + " but wears " + ((rm != null ? rm.Model : null) ?? "the code-built look"));
                    Log("  " + id + ": wears " + want);
                }
            }, 0.1f);

            // and a copy of the live prefab wears it, walks, and flies
            try
            {
                // Hooks ZNetScene.Destroy and Character.OnDeath with prefixes on FefV330Probe. If
                // patching throws, the error is logged and the test goes on without these hooks.
                var h = new HarmonyLib.Harmony("fef.v330probe");
                h.Patch(typeof(ZNetScene).GetMethod("Destroy"), prefix: new HarmonyLib.HarmonyMethod(typeof(FefV330Probe).GetMethod("Pre")));
                h.Patch(typeof(Character).GetMethod("OnDeath", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance),
                    prefix: new HarmonyLib.HarmonyMethod(typeof(FefV330Probe).GetMethod("Death")));
            }
            catch (Exception ex) { Log("  probe patch failed: " + ex.Message); }
            var want2 = new[] { "Roc" };
            foreach (string id in want2)
            {
                // An empty filter runs every id. Otherwise only the id that matches it, ignoring
                // case, runs.
                if (!string.IsNullOrEmpty(filter) && !id.Equals(filter, StringComparison.OrdinalIgnoreCase)) continue;
                var def = FefBestiaryData.All.FirstOrDefault(d => d.Id == id);
                // These are declared inside the loop, so each id's step lambdas capture their own
                // copy, pose and components.
                GameObject pf = null, go = null, holder = null;
                Vector3 pos = Vector3.zero;
                Quaternion rot = Quaternion.identity;
                Animator anim = null;
                Character ch = null;

                yield return Step.Invoke("v330 " + id + ": a copy of the live prefab wears the shipped model", () =>
                {
                    // Pins debug time of day at 0.5 and turns on god mode; clean up restores both.
                    if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; }
                    player.SetGodMode(true);
                    pf = ZNetScene.instance.GetPrefab(def.PrefabName);
                    pos = FefSelfTest186.ClearSpot(player, 9f, Log) + Vector3.up * 0.2f;
                    var away = player.transform.position - pos; away.y = 0f;
                    // Crossing up with the horizontal direction to the player gives a facing at
                    // right angles to it, so the creature stands side-on. If the player is within
                    // 0.1 m horizontally, the player's forward is used instead.
                    rot = Quaternion.LookRotation(Vector3.Cross(Vector3.up, away.sqrMagnitude > 0.01f ? away.normalized : player.transform.forward), Vector3.up);
                    holder = new GameObject("fef_v330_holder");
                    // Because the holder is inactive, the copy is instantiated inactive in
                    // hierarchy, and its components do not wake until it is posed.
                    holder.SetActive(false);
                    var copy = UnityEngine.Object.Instantiate(pf, holder.transform);
                    // Keeps the prefab's name instead of Unity's "(Clone)" suffix.
                    copy.name = pf.name;
                    var rm = copy.GetComponent<FefRealModel>();
                    E(rm != null && rm.Model == "RocTripo", "no FefRealModel RocTripo on the copy (" + ((rm != null ? rm.Model : null) ?? "none") + ")");
                    // Any transform named with the fef_cpart_ prefix counts as a code-built part
                    // left on the copy.
                    var removed = copy.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("fef_cpart_")).Select(t => t.name).ToList();
                    E(removed.Count == 0, "code-built parts still on it: " + string.Join(", ", removed.Take(6)));
                    // place it, take it out of the holder, and place it again
                    copy.transform.SetPositionAndRotation(pos, rot);
                    // Detaching keeps the world pose, and the pose is then set again.
                    copy.transform.SetParent(null, true);
                    copy.transform.SetPositionAndRotation(pos, rot);
                    var rb = copy.GetComponent<Rigidbody>();
                    // The body's position, rotation and velocity are set too, so physics does not
                    // move it from the placed pose.
                    if (rb != null) { rb.position = pos; rb.rotation = rot; rb.velocity = Vector3.zero; }
                    copy.SetActive(true);
                    Log("  copy active " + copy.activeInHierarchy + ", parent " + (copy.transform.parent != null) + ", holder kept until clean up");
                    go = copy;
                    go.AddComponent<FefV330Probe>();
                    FefSelfTest186.Inert(go);
                    anim = go.GetComponentInChildren<Animator>();
                    ch = go.GetComponent<Character>();
                    E(anim != null && ch != null, "the copy has no animator/character");
                }, 2f);

                yield return Step.Invoke("v330 " + id + ": lands (a Volture base starts in the air)", () =>
                {
                    E(go != null, "copy destroyed: " + FefV330Probe.Why);
                    // the animator Character keeps for itself
                    var cache = typeof(Character).GetField("m_animator", BindingFlags.NonPublic | BindingFlags.Instance);
                    var cached = cache != null ? cache.GetValue(ch) as Animator : null;
                    Log("  flying " + ch.IsFlying() + ", m_flying " + ch.m_flying + ", go " + (go != null) + ", active " + (go != null && go.activeInHierarchy)
                        + ", char animator " + (cached != null ? cached.name : "NULL") + ", found animator " + (anim != null));
                    if (cached == null && anim != null) cache.SetValue(ch, anim);
                    // Lands the copy if it is flying and puts it back at the placed spot.
                    if (ch.IsFlying()) ch.Land();
                    go.transform.position = pos;
                }, 2.5f);
                yield return Step.Invoke("v330 " + id + ": new look standing (photos)", () =>
                {
                    Log("  new height " + FefCreatureModels.WorldHeight(go).ToString("0.00") + " m, playing " + Top(anim));
                    // Standing still must leave Idle as the heaviest clip.
                    E(Top(anim) == "Idle", "standing still plays " + Top(anim));
                    Photos(go, id + "_new", true);
                }, 0.3f);

                yield return Step.Invoke("v330 " + id + ": walk", () =>
                {
                    // Clears the walk and run flags and then sets a forward move direction, which
                    // then plays for 1.5 s.
                    ch.SetRun(false); ch.SetWalk(false);
                    ch.SetMoveDir(go.transform.forward);
                }, 1.5f);
                yield return Step.Invoke("v330 " + id + ": walking", () =>
                {
                    ch.SetMoveDir(go.transform.forward);
                    E(anim.GetFloat("forward_speed") > 0.3f, "not moving");
                    float fwd = anim.GetFloat("forward_speed");
                    // Sums the weight of the Walk and Run clips. The check below passes if either
                    // is on top or their sum exceeds 0.1, which also covers a blend in progress.
                    float walkWeight = anim.GetCurrentAnimatorClipInfo(0).Where(i => i.clip != null && (i.clip.name == "Walk" || i.clip.name == "Run")).Sum(i => i.weight);
                    Log("  walking: forward_speed " + fwd.ToString("0.00") + ", Walk/Run weight " + walkWeight.ToString("0.00") + ", top " + Top(anim));
                    E(Top(anim) == "Walk" || Top(anim) == "Run" || walkWeight > 0.1f, "moving plays " + Top(anim) + " (forward_speed " + fwd.ToString("0.00") + ", walk weight " + walkWeight.ToString("0.00") + ")");
                    Photos(go, id + "_new_walk", false);
                    // Stops the movement before the strike steps.
                    ch.SetMoveDir(Vector3.zero);
                }, 1f);

                yield return Step.Invoke("v330 " + id + ": strike", () => { anim.SetTrigger("attack"); }, 0.55f);
                yield return Step.Invoke("v330 " + id + ": striking", () =>
                {
                    // Accepts an attack-tagged state either as current or as next, so a transition
                    // still under way also passes.
                    E(anim.GetCurrentAnimatorStateInfo(0).IsTag("attack") || anim.GetNextAnimatorStateInfo(0).IsTag("attack"), "attack trigger plays " + Top(anim));
                    Photos(go, id + "_new_attack", false);
                }, 1.2f);

                // Gives TakeOff 2.5 s before the flying state is checked.
                yield return Step.Invoke("v330 " + id + ": take off", () => { ch.TakeOff(); }, 2.5f);
                yield return Step.Invoke("v330 " + id + ": flying (photos)", () =>
                {
                    string state = Top(anim);
                    Log("  flying " + ch.IsFlying() + ", playing " + state + ", height " + (go.transform.position.y - pos.y).ToString("0.00") + " m");
                    E(ch.IsFlying(), "TakeOff did not leave it flying");
                    // While flying, any of these clips is accepted as the top clip.
                    E(state == "Idle" || state == "Walk" || state == "Run" || state == "Fly" || state == "Glide" || state == "TakeOff",
                        "flying plays " + state);
                    Photos(go, id + "_new_fly", true);
                }, 0.3f);

                yield return Step.Invoke("v330 " + id + ": clean up", () =>
                {
                    // Removes the copy, destroys the holder, and restores the saved god mode and
                    // time of day.
                    if (go != null) FefSelfTest186.Remove(go);
                    if (holder != null) UnityEngine.Object.Destroy(holder);
                    player.SetGodMode(god0);
                    if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = dbg0; EnvMan.instance.m_debugTime = t0; }
                }, 0.2f);
            }
        }
    }
}
