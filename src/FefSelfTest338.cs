/*
 * Runs a staged self-test coroutine for the Basilisk's bundled model. It checks the model asset in
 * the creature bundle, then the registered live prefab and its attack triggers. It then builds an
 * inert basilisk near the player and checks its idle pose, height, feet, walk, run and up to three
 * strikes, saving jpg photos along the way. The steps pass state to each other through locals
 * captured by their lambdas, so they must run in the order they are yielded. The last step
 * restores the god mode and time-of-day values saved at the start.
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
    /// <summary>
    /// v338: the hand-made Basilisk model in the creature bundle. The live basilisk wears it
    /// at its height (1.25 m), with the base's attack triggers mapped into its controller.
    /// </summary>
    public static class FefSelfTest338
    {
        /// <summary>
        /// Must equal both the bestiary def's Id and the key looked up in FefCreatureModels.Uses.
        /// </summary>
        private const string Id = "Basilisk";
        /// <summary>
        /// Every name here must appear among the bundle controller's clips; Top's results are later
        /// compared against these names.
        /// </summary>
        private static readonly string[] Clips = { "Idle", "Walk", "Run", "Attack1" };

        /// <summary>
        /// Assertion helper: a false condition throws with the message, which fails the current
        /// step.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }
        /// <summary>
        /// Photo folder under the BepInEx root; Run creates it before any step.
        /// </summary>
        private static string Dir => Path.Combine(Path.Combine(Paths.BepInExRootPath, "fef-photos"),
            "remodelbasilisk");

        /// <summary>The clip the animator is playing with the most weight this instant.</summary>
        private static string Top(Animator a)
        {
            // Ignores entries whose clip is null and takes the heaviest one on layer 0; with no
            // entries, FirstOrDefault yields a default struct whose clip is null, so the method
            // returns an empty string.
            var info = a.GetCurrentAnimatorClipInfo(0).Where(i => i.clip != null).OrderByDescending(i => i.weight).FirstOrDefault();
            return info.clip == null ? "" : info.clip.name;
        }

        /// <summary>
        /// Frames the body box from fixed directions relative to the creature's facing. The
        /// three-quarter shot is always taken; side, front, rear and head shots only when all is
        /// true.
        /// </summary>
        private static void Photos(GameObject go, string name, bool all)
        {
            var box = FefSelfTest186.BodyBox(go);
            var fwd = go.transform.forward;
            var side = go.transform.right;
            float fov = 40f;
            // d is the distance per unit of half-size for a 40° field of view: 1/tan(20°) ≈ 2.75.
            // A box with extents of magnitude 1 gives 1 × 2.75 × 1.1 ≈ 3.0 m, and small bodies
            // never come closer than 1.2 m.
            float d = 1f / Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
            float dist = Mathf.Max(1.2f, box.extents.magnitude * d * 1.1f);
            FefShotView.Photo(name + "_3q.jpg", box.center,
                (fwd + side * 0.65f + Vector3.up * 0.45f).normalized * dist, go, fov, 720, Dir);
            if (!all) return;
            FefShotView.Photo(name + "_side.jpg", box.center,
                (side + Vector3.up * 0.15f).normalized * dist, go, fov, 720, Dir);
            FefShotView.Photo(name + "_front.jpg", box.center,
                (fwd + Vector3.up * 0.25f).normalized * dist, go, fov, 720, Dir);
            FefShotView.Photo(name + "_rear.jpg", box.center,
                (-fwd + side * 0.8f + Vector3.up * 0.35f).normalized * dist, go, fov, 720, Dir);
            // Exact, case-sensitive name match; when no such bone exists, the head close-up at 0.4
            // of the distance is skipped.
            var head = go.GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(t => t.name == "Head" || t.name == "head" || t.name == "Head_end");
            if (head != null)
                FefShotView.Photo(name + "_head.jpg", head.position,
                    (fwd + side * 0.6f + Vector3.up * 0.15f).normalized * (dist * 0.4f), go, fov, 720, Dir);
        }

        /// <summary>
        /// Creates a live copy of the def's first registered base prefab, customized into the
        /// basilisk, at the given pose.
        /// </summary>
        private static GameObject Build(FefMonsterDef def, Vector3 pos, Quaternion rot)
        {
            // Unity's GameObject-to-bool conversion picks the first base name whose prefab is
            // registered in the scene.
            string baseName = def.Bases.FirstOrDefault(n => ZNetScene.instance.GetPrefab(n));
            E(baseName != null, "no base prefab for " + def.Id);
            // The copy is made under an inactive holder so its components do not wake before
            // Customize has reshaped it; unparenting afterwards brings it into the active scene.
            var holder = new GameObject("fef_v338_holder");
            holder.SetActive(false);
            holder.transform.SetPositionAndRotation(pos, rot);
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(baseName),
                pos, rot, holder.transform);
            go.name = def.PrefabName;
            FefBestiary.Customize(go, def);
            go.transform.SetParent(null, true);
            // Sets the pose again after detaching, so the world position and rotation are exactly
            // pos and rot.
            go.transform.SetPositionAndRotation(pos, rot);
            UnityEngine.Object.Destroy(holder);
            FefSelfTest186.Inert(go);
            return go;
        }

        [FefScope("remodelbasilisk", "v338", new string[] { },
            Doc = "the hand-made Basilisk (eight legs, lizard rig): model in the bundle, live basilisk " +
                  "wears it at its height, Asksvin attack triggers in its controller; old (Map entry off) " +
                  "vs new photos, feet on the ground, walk/run/strike")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // model is loaded in the first step and copied in the second; go lives until the
            // clean-up step.
            GameObject model = null, go = null;
            var def = FefBestiaryData.All.FirstOrDefault(d => d.Id == Id);
            Directory.CreateDirectory(Dir);

            // These three values are restored in clean-up; without an EnvMan, t0 falls back to
            // 0.5.
            bool god0 = player.InGodMode();
            bool dbg0 = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
            float t0 = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0.5f;
            Vector3 pos = Vector3.zero;
            Quaternion rot = Quaternion.identity;
            Animator anim = null; Character ch = null;
            // triggers is filled in the second step in first-seen order, and that order decides
            // which trigger each strike fires; ctrlNames holds the new controller's parameter
            // names.
            var triggers = new List<string>();
            var ctrlNames = new HashSet<string>();

            yield return Step("v338 FEF_Model_Basilisk in the bundle: clips, mesh, maps, facing", () =>
            {
                E(def != null, "no Basilisk def");
                // Looks up the per-creature bundle first and falls back to the shared loaded
                // bundle.
                var b = FefBundles.Get("fefbody_basilisk") ?? FefCreatureModels.LoadedBundle();
                E(b != null, "fefcreatures bundle not loaded (" +
                    string.Join("; ", FefCreatureModels.Problems) + ")");
                model = b.LoadAsset<GameObject>("FEF_Model_BasiliskTripo");
                E(model != null, "FEF_Model_Basilisk not in the bundle");
                var an = model.GetComponentInChildren<Animator>(true);
                E(an != null && an.runtimeAnimatorController != null, "no controller");
                // Distinct, because a controller can list the same clip more than once.
                var clipNames = an.runtimeAnimatorController.animationClips.Select(c => c.name).Distinct().ToList();
                foreach (var c in Clips) E(clipNames.Contains(c), "clip " + c + " missing (have " + string.Join(", ", clipNames) + ")");
                // the body mesh: the one with the most vertices
                var smr = model.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .OrderByDescending(r => r.sharedMesh != null ? r.sharedMesh.vertexCount : 0).FirstOrDefault();
                E(smr != null && smr.sharedMesh != null, "no skinned mesh");
                int tris = 0;
                // Each submesh's index count divided by three gives its triangles; for example,
                // 30000 indices count as 10000 triangles. The total must lie strictly between 8000
                // and 40000.
                for (int s = 0; s < smr.sharedMesh.subMeshCount; s++) tris += (int)smr.sharedMesh.GetIndexCount(s) / 3;
                E(tris > 8000 && tris < 40000, "triangles " + tris);
                var mat = smr.sharedMaterial;
                var tex = mat != null && mat.HasProperty("_MainTex") ? mat.GetTexture("_MainTex") : null;
                // The albedo texture must be at least 1024 pixels wide.
                E(tex != null && tex.width >= 1024, "albedo " + (tex != null ? tex.name + " " + tex.width : "none"));
                // The normal map is only logged, never required; mat cannot be null here, because
                // the albedo check would already have thrown.
                Log("  normal map: " + (mat.HasProperty("_BumpMap") && mat.GetTexture("_BumpMap") != null ? "yes" : "none (the shipped Tripo bodies carry albedo only)"));
                // Logs up to 90 bones with their positions in the model's local space.
                Log("  v338 bones (" + model.GetComponentsInChildren<Transform>(true).Length + "): " + string.Join(", ",
                    model.GetComponentsInChildren<Transform>(true)
                        .Select(t => t.name + "@" + model.transform.InverseTransformPoint(t.position).ToString("0.00"))
                        .Take(90).ToArray()));

                // the code-facing check: the head end is forward of the hips
                Transform Map(string n) => model.GetComponentsInChildren<Transform>(true)
                    .FirstOrDefault(t => string.Equals(t.name, n, StringComparison.OrdinalIgnoreCase));
                // The hips fallback chain ends at the model's own transform, so hips is never null
                // and only a missing head bone can fail the next check.
                var head = Map("head"); var hips = Map("hips") ?? Map("pelvis") ?? Map("spine1") ?? Map("spine") ?? Map("root") ?? model.transform;
                E(head != null && hips != null, "Head/Hips bones");
                // The difference in local z between head and hips; for example, head at 0.9 and
                // hips at 0.2 gives 0.7, which passes the 0.5 m minimum.
                float fwd = model.transform.InverseTransformPoint(head.position).z
                          - model.transform.InverseTransformPoint(hips.position).z;
                E(fwd > 0.5f, "facing: head " + fwd.ToString("0.00") + " m ahead of the hips");
                // the legs, named like the kit's
                foreach (var legBone in new[] { "Upper_HL", "Upper_HR", "Upper_FL", "Upper_FR", "Lower_HL", "Lower_HR", "Lower_FL", "Lower_FR", "Hand_HL", "Hand_HR", "Hand_FL", "Hand_FR" })
                    E(Map(legBone) != null, "leg bone " + legBone + " missing (the shipped Tripo basilisk's own rig has four rigged legs, not the kit's eight)");
                Log("  " + tris + " tris, " + smr.bones.Length + " bones, albedo " + tex.name + " " + tex.width + ", clips " + string.Join(", ", clipNames));
            }, 0.1f);

            yield return Step("v338 the live Basilisk wears the model; its base's attack triggers are in the controller", () =>
            {
                var prefab = ZNetScene.instance.GetPrefab(def.PrefabName);
                E(prefab != null, def.PrefabName + " not registered");
                var fr = prefab.GetComponent<FefRealModel>();
                // The model name the live Basilisk is expected to wear; when Uses has no entry for
                // Id, expected is null and the check fails.
                var expected = FefCreatureModels.Uses.Where(kv => kv.Key == Id).Select(kv => kv.Value).FirstOrDefault();
                E(expected != null && fr != null && fr.Model == expected,
                    "the live Basilisk should wear " + expected + " but wears " + ((fr != null ? fr.Model : null) ?? "the code-built look"));
                var parts = FefCreatureParts.On(prefab);
                // The prefab must carry no code-built parts alongside the real model.
                E(parts.Count == 0, parts.Count + " code-built parts still on it");
                var an = prefab.GetComponentInChildren<Animator>(true);
                E(an != null && an.runtimeAnimatorController != null, "the live prefab has no controller");
                // the attack triggers on its items, and whether the new controller has them
                var human = prefab.GetComponent<Humanoid>();
                var items = new List<GameObject>();
                if (human != null)
                {
                    if (human.m_defaultItems != null) items.AddRange(human.m_defaultItems);
                    if (human.m_randomWeapon != null) items.AddRange(human.m_randomWeapon);
                }
                foreach (var i in items.Where(i => i != null)) {
                    var t = i.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackAnimation;
                    if (!string.IsNullOrEmpty(t) && !triggers.Contains(t)) triggers.Add(t);
                }
                // Parameters are read from an active copy of the bundle model, which is destroyed
                // straight afterwards.
                var holder = UnityEngine.Object.Instantiate(model); holder.SetActive(true);
                var newAnim = holder.GetComponentInChildren<Animator>(true);
                var names = newAnim.parameters.Select(p => p.name).ToList();
                foreach (var n in names) ctrlNames.Add(n);
                UnityEngine.Object.Destroy(holder);
                // Triggers the controller lacks by name. The test only requires an "attack"
                // parameter to exist, and these missing ones are logged as the ones mapped onto
                // it.
                var missing = triggers.Where(t => !names.Contains(t)).ToList();
                E(names.Contains("attack"), "the controller has no attack trigger to map the base's triggers to");
                Log("  base attack triggers: " + string.Join(", ", triggers) + "; controller has " + names.Count + " parameters");
                E(triggers.Count > 0, "no attack triggers found on the base's items");
                Log("  triggers mapped to attack by the model patch: " + string.Join(", ", missing));
            }, 0.1f);

            yield return Step("v338 find the spot", () =>
            {
                // Fixes the time of day at 0.5 for the photos and turns god mode on for the
                // player.
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; }
                player.SetGodMode(true);
                // The spot is lifted 0.2 m above the cleared ground.
                pos = FefSelfTest186.ClearSpot(player, 9f, Log) + Vector3.up * 0.2f;
                Log("  spot y " + pos.y.ToString("0.0") + ", player y " + player.transform.position.y.ToString("0.0")
                    + ", sea " + (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f).ToString("0.0"));
                // Takes the horizontal vector toward the player and faces the creature along its
                // cross product with up, which is perpendicular to it, so the player sees the
                // creature side-on. Under about 0.1 m of separation (squared length 0.01) it uses
                // the player's forward instead.
                var to = player.transform.position - pos; to.y = 0f;
                rot = Quaternion.LookRotation(Vector3.Cross(Vector3.up, to.sqrMagnitude > 0.01f ? to.normalized : player.transform.forward), Vector3.up);
            }, 2f);

            yield return Step("v338 the live build: standing", () =>
            {
                go = Build(def, pos, rot);
                var fr = go.GetComponent<FefRealModel>();
                var expected = FefCreatureModels.Uses.Where(kv => kv.Key == Id).Select(kv => kv.Value).FirstOrDefault();
                E(fr != null && fr.Model == expected, "the new build wears " + ((fr != null ? fr.Model : null) ?? "the code-built look"));
                // anim and ch are used by every later step.
                anim = go.GetComponentInChildren<Animator>();
                ch = go.GetComponent<Character>();
                E(anim != null && ch != null, "no animator/character");
            }, 2f);

            yield return Step("v338 new photos (standing)", () =>
            {
                Log("  new height " + FefCreatureModels.WorldHeight(go).ToString("0.00") + " m, playing " + Top(anim));
                // where it stands now: ground, terrain and water heights
                var p = go.transform.position;
                // Solid, terrain and water heights are only logged, to help diagnose a spawn that
                // sinks or floats.
                bool solid = ZoneSystem.instance.GetSolidHeight(p, out float solidY);
                bool ray = Physics.Raycast(p + Vector3.up * 30f, Vector3.down, out var ground, 80f,
                    LayerMask.GetMask("terrain"));
                WaterVolume wv = null;
                float waterY = Floating.GetWaterLevel(p + Vector3.up * 1.5f, ref wv);
                Log("  spawned at " + pos.ToString("0.0") + ", now " + p.ToString("0.0")
                    + ", player " + player.transform.position.ToString("0.0")
                    + ", solid " + solid + " " + solidY.ToString("0.0")
                    + ", terrain ray " + (ray ? ground.point.y.ToString("0.0") : "miss")
                    + ", water " + waterY.ToString("0.0")
                    + ", sea " + ZoneSystem.instance.m_waterLevel.ToString("0.0")
                    + ", ch water " + ch.m_waterLevel.ToString("0.0"));
                // Fails if the creature has drifted 3 m or more from its spawn point.
                E(Vector3.Distance(go.transform.position, pos) < 3f, "the basilisk is not where it was spawned");
                Log("  inWater " + anim.GetBool("inWater") + ", onGround " + anim.GetBool("onGround")
                    + ", ch.InWater " + ch.InWater() + ", y " + go.transform.position.y.ToString("0.0"));
                E(Top(anim) == "Idle", "standing still plays " + Top(anim));
                float h = FefCreatureModels.WorldHeight(go);
                // height detail
                var tv = go.transform.Find("Visual");
                var rb = default(Bounds); bool rgot = false;
                // Union of all renderer bounds except particle systems; it is only logged.
                foreach (var rel in go.GetComponentsInChildren<Renderer>(true))
                    if (!(rel is ParticleSystemRenderer)) { if (!rgot) { rb = rel.bounds; rgot = true; } else rb.Encapsulate(rel.bounds); }
                Log("  height detail: WorldHeight " + h.ToString("0.00") + ", YExtent " + FefCreatureModels.YExtent(go).ToString("0.00")
                    + ", renderer.bounds size " + rb.size.ToString("0.00")
                    + ", root lossyScale " + go.transform.lossyScale.ToString("0.00")
                    + ", Visual localScale " + (tv != null ? tv.localScale.ToString("0.00") : "no Visual child")
                    + ", Entry.Height " + 1.25f);
                // Accepts heights within 0.2 m of 1.25, so 1.10 passes while 1.00 and 1.50 fail.
                E(Mathf.Abs(h - 1.25f) < 0.2f, "height " + h.ToString("0.00") + " m, wanted " + 1.25f);
                // feet: the lowest rigged bone is on the ground
                var box = FefSelfTest186.BodyBox(go);
                // Lowest bone height over every skinned renderer with bones, skipping those named
                // fef_cpart_. With none left, minSkin stays at float.MaxValue and the feet check
                // fails.
                float minSkin = float.MaxValue;
                foreach (var s in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (s.bones == null || s.bones.Length == 0 || s.name.StartsWith("fef_cpart_")) continue;
                    foreach (var b in s.bones) if (b != null) minSkin = Mathf.Min(minSkin, b.position.y);
                }
                float rel2 = minSkin - go.transform.position.y;
                Log("  render bounds min y " + (go.GetComponentsInChildren<Renderer>(true)
                    .Where(r => !(r is ParticleSystemRenderer)).Min(r => r.bounds.min.y) - go.transform.position.y).ToString("0.000")
                    + " m from the root; lowest bones: " + string.Join(", ",
                    go.GetComponentsInChildren<SkinnedMeshRenderer>(true).SelectMany(s => s.bones)
                      .Where(b => b != null).Distinct().OrderBy(b => b.position.y).Take(4)
                      .Select(b => b.name + " " + (b.position.y - go.transform.position.y).ToString("0.00"))));
                Log("  feet: lowest bone " + rel2.ToString("0.000") + " m from the root (ground), padded box " + box.size.ToString("0.00") + " min " + (box.min.y - go.transform.position.y).ToString("0.000"));
                // The lowest bone may sit at most 0.1 m below the root and less than 0.25 m above
                // it.
                E(rel2 > -0.1f && rel2 < 0.25f, "the lowest bone is " + rel2.ToString("0.00") + " m off the ground");
                Photos(go, "Basilisk_new", true);
            }, 0.3f);

            yield return Step("v338 walk", () =>
            {
                // Starts walking forward; the next step re-issues the direction before checking.
                ch.SetRun(false); ch.SetWalk(true); ch.SetMoveDir(go.transform.forward);
            }, 2.5f);
            yield return Step("v338 walking (photo)", () =>
            {
                ch.SetMoveDir(go.transform.forward);
                // forward_speed must exceed 0.05, and either Walk or Run counts as a pass, since
                // the controller may blend between them.
                E(anim.GetFloat("forward_speed") > 0.05f, "not moving");
                Log("  walk: forward_speed " + anim.GetFloat("forward_speed").ToString("0.0") + ", playing " + Top(anim));
                E(Top(anim) == "Walk" || Top(anim) == "Run", "walking plays " + Top(anim));
                Photos(go, "Basilisk_new_walk", false);
            }, 0.2f);
            yield return Step("v338 run", () =>
            {
                ch.SetWalk(false); ch.SetRun(true); ch.SetMoveDir(go.transform.forward);
            }, 1.5f);
            yield return Step("v338 running (photo)", () =>
            {
                ch.SetMoveDir(go.transform.forward);
                Log("  run: forward_speed " + anim.GetFloat("forward_speed").ToString("0.0") + ", playing " + Top(anim));
                // As with walking, either clip passes while running.
                E(Top(anim) == "Run" || Top(anim) == "Walk", "running plays " + Top(anim));
                Photos(go, "Basilisk_new_run", false);
                // Stops the creature before the strikes.
                ch.SetRun(false); ch.SetMoveDir(Vector3.zero);
            }, 1.5f);
            for (int k = 0; k < 3; k++)
            {
                // A per-iteration copy, because the loop variable k is shared by all the lambdas
                // and would read 3 by the time they run.
                int kk = k;
                yield return Step("v338 strike " + (k + 1), () => {
                    // With fewer than three triggers, the extra strike steps do nothing.
                    if (kk >= triggers.Count) return;
                    // Fires the base's own trigger when the controller has a parameter of that
                    // name, otherwise the generic "attack" trigger.
                    anim.SetTrigger(ctrlNames.Contains(triggers[kk]) ? triggers[kk] : "attack");
                }, 0.5f);
                yield return Step("v338 striking " + (k + 1) + " (photo)", () =>
                {
                    if (kk >= triggers.Count) return;
                    var st = anim.GetCurrentAnimatorStateInfo(0);
                    var next = anim.GetNextAnimatorStateInfo(0);
                    // Checks both the current and the next state, so a strike still mid-transition
                    // into its attack-tagged state also passes.
                    E(st.IsTag("attack") || next.IsTag("attack"), "trigger " + triggers[kk] + " plays " + Top(anim));
                    Log("  " + triggers[kk] + " -> " + Top(anim));
                    Photos(go, "Basilisk_new_attack" + (kk + 1), false);
                }, 1.6f);
            }

            yield return Step("v338 clean up", () =>
            {
                // Removes the built creature and puts back the god mode and debug time values
                // saved before the first step.
                if (go != null) FefSelfTest186.Remove(go);
                player.SetGodMode(god0);
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = dbg0; EnvMan.instance.m_debugTime = t0; }
            }, 0.2f);
        }
    }
}
