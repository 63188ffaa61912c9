/*
 * Runs a staged self-test of the Purple Worm model as a coroutine of named steps, each handed to
 * Step with an action and a float, and stops a step by throwing through E when a check fails. The
 * steps share captured locals: model from the first step is cloned later as the bare copy, pos and
 * scale from the live-copy steps place and size that bare copy, and solo carries it through the
 * clip, photo and controller steps. Steps 129–182 are skipped when the filter is "clips", and the
 * fit step then chooses its own spot. The last step restores god mode and the time of day saved
 * before the first step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Each check is a lambda passed to Step, so the order of the yields below is the order in
    /// which the shared state gets filled.
    /// </summary>
    public static class FefSelfTest335
    {
        /// <summary>
        /// These names are required in the controller by the bundle step and are each sampled by
        /// the fit step.
        /// </summary>
        private static readonly string[] Clips =
        {
            "Idle", "Walk", "Run", "Attack1"
        };

        // The shipped chain, root first.
        private static readonly string[] Chain =
            new[] { "Body", "Head" }
                .Concat(Enumerable.Range(1, 16).Select(i => "Seg" + i.ToString("00")))
                .Concat(new[] { "Stinger" })
                .ToArray();


        /// <summary>
        /// Throwing is how a check fails; the message becomes the failure text, so callers build it
        /// with the values they saw.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// Built fresh on each access; the last folder name matches the scope id in the attribute
        /// on Run.
        /// </summary>
        private static string Dir { get { return Path.Combine(Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-photos"), "remodelpurpleworm"); } }

        /// <summary>
        /// Picks the clip with the highest blend weight on layer 0. With no clips, FirstOrDefault
        /// gives a default struct whose clip is null, so the result is "".
        /// </summary>
        private static string Top(Animator a)
        {
            var best = a.GetCurrentAnimatorClipInfo(0).Where(i => i.clip != null).OrderByDescending(i => i.weight).FirstOrDefault();
            return best.clip != null ? best.clip.name : "";
        }

        /// <summary>
        /// Includes inactive children; returns the first transform with that exact name, or null.
        /// </summary>
        private static Transform Find(GameObject go, string n)
        {
            return go.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == n);
        }

        /// <summary>
        /// All three shots share one distance so the body box fills a 40° vertical view. For
        /// example, an extents magnitude of 1 m gives 1 × 2.747 × 1.05 ≈ 2.88 m, and small bodies
        /// are never shot closer than 1.2 m.
        /// </summary>
        private static void Photos(GameObject go, string name, bool all)
        {
            var body = FefSelfTest186.BodyBox(go);
            var fwd = go.transform.forward;
            var right = go.transform.right;
            float vfov = 40f;
            // 1 / tan(20°) ≈ 2.747: how far away the camera must be, per metre of half-height, to
            // fit that half-height in the view.
            float half = 1f / Mathf.Tan(vfov * 0.5f * Mathf.Deg2Rad);
            float dist = Mathf.Max(1.2f, body.extents.magnitude * half * 1.05f);
            // Front-right three-quarter view from slightly above; it is the only shot when all is
            // false.
            FefShotView.Photo(name + "_3q.jpg", body.center, (fwd + right * 0.75f + Vector3.up * 0.5f).normalized * dist, go, vfov, 720, Dir, false);
            if (!all) return;
            FefShotView.Photo(name + "_side.jpg", body.center, (right + Vector3.up * 0.2f).normalized * dist, go, vfov, 720, Dir, false);
            FefShotView.Photo(name + "_rear.jpg", body.center, (-fwd + right * 0.8f + Vector3.up * 0.4f).normalized * dist, go, vfov, 720, Dir, false);
        }

        // The animator and character state, for the failure messages.
        private static string State(Animator a, Character ch)
        {
            return "inWater " + a.GetBool("inWater") + ", onGround " + a.GetBool("onGround")
                + ", forward_speed " + a.GetFloat("forward_speed").ToString("0.00")
                + ", ch.InWater " + ch.InWater() + ", ch.IsOnGround " + ch.IsOnGround()
                + ", ch.IsSwimming " + ch.IsSwimming() + ", flying " + ch.IsFlying()
                + ", top " + Top(a) + ", y " + ch.transform.position.y.ToString("0.0")
                + ", water " + Floating.GetLiquidLevel(ch.transform.position, 1f, LiquidType.All).ToString("0.0");
        }

        [FefScope("remodelpurpleworm", "v335",
            Doc = "the shipped Tripo Purple Worm (own 20-bone chain, own bundle; Idle, Walk, Run, Attack1): in the bundle, the live worm wears it, a copy stands on Idle and strikes, every clip fits (no ground clipping, no stretching), the controller plays Idle, the strike and Walk in water")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            Directory.CreateDirectory(Dir);
            GameObject model = null, pf = null, go = null, holder = null, solo = null;
            var pos = Vector3.zero;
            var rot = Quaternion.identity;
            var scale = Vector3.one;
            Animator anim = null;
            Character ch = null;

            // Saved before any step changes them, so the clean-up step can put back god mode and
            // the time of day; t0 falls back to 0.5 without an EnvMan.
            bool god0 = player.InGodMode();
            bool dbg0 = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
            float t0 = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0.5f;
            // May be null; the second step reports that instead of failing here.
            var def = FefBestiaryData.All.FirstOrDefault(d => d.Id == "PurpleWorm");

            yield return Step("v335 FEF_Model_PurpleWorm in the bundle: clips, mesh, maps, bones, facing", () =>
            {
                // Falls back to the creature models' loaded bundle when the named one is absent;
                // the error lists FefCreatureModels.Problems.
                var b = FefBundles.Get("fefbody_purpleworm") ?? FefCreatureModels.LoadedBundle();
                E(b != null, "fefbody_purpleworm bundle not loaded (" + string.Join("; ", FefCreatureModels.Problems) + ")");
                model = b.LoadAsset<GameObject>("FEF_Model_PurpleWorm");
                E(model != null, "FEF_Model_PurpleWorm not in the bundle");
                var anim0 = model.GetComponentInChildren<Animator>(true);
                E(anim0 != null && anim0.runtimeAnimatorController != null, "no controller");
                // Distinct because the controller can list a clip once per state that uses it.
                var clips = anim0.runtimeAnimatorController.animationClips.Select(c => c.name).Distinct().ToList();
                foreach (var c in Clips)
                    E(clips.Contains(c), "clip " + c + " missing (have " + string.Join(", ", clips) + ")");
                // The renderer with the most vertices is taken as the body mesh.
                var skin = model.GetComponentsInChildren<SkinnedMeshRenderer>(true).OrderByDescending(r => r.sharedMesh != null ? r.sharedMesh.vertexCount : 0).FirstOrDefault();
                E(skin != null && skin.sharedMesh != null, "no skinned mesh");
                int tris = 0;
                // Index count / 3 per submesh gives triangles; the check below accepts 4001 to
                // 34999.
                for (int i = 0; i < skin.sharedMesh.subMeshCount; i++) tris += (int)skin.sharedMesh.GetIndexCount(i) / 3;
                E(tris > 4000 && tris < 35000, "triangles " + tris);
                var mat = skin.sharedMaterial;
                var albedo = mat != null && mat.HasProperty("_MainTex") ? mat.GetTexture("_MainTex") : null;
                E(albedo != null && albedo.width >= 1024, "albedo " + (albedo != null ? albedo.name + " " + albedo.width : "none"));
                // mat is non-null here because the albedo check above needed it; a missing normal
                // map is only logged.
                Log("  normal map: " + (mat.HasProperty("_BumpMap") && mat.GetTexture("_BumpMap") != null ? "yes" : "none (the shipped Tripo bodies carry albedo only)"));
                foreach (var n in Chain)
                    E(Find(model, n) != null, "bone " + n + " missing");
                // The check above ensured every chain bone exists. Head must sit more than 1 m
                // further along the model's local +z than Seg16, so the worm faces its own forward
                // axis.
                float length = model.transform.InverseTransformPoint(Find(model, "Head").position).z
                    - model.transform.InverseTransformPoint(Find(model, "Seg16").position).z;
                E(length > 1f, "facing: head " + length.ToString("0.00") + " m ahead of the tail end");
                Log("  " + tris + " tris, " + skin.bones.Length + " bones, albedo " + albedo.name + " " + albedo.width + ", clips " + string.Join(", ", clips));
            }, 0.1f);

            yield return Step("v335 the live Purple Worm wears the shipped model (Entry.Model)", () =>
            {
                E(def != null, "no PurpleWorm");
                pf = ZNetScene.instance.GetPrefab(def.PrefabName);
                E(pf != null, def.PrefabName + " not registered");
                // The expected model name comes from the PurpleWorm entry in
                // FefCreatureModels.Uses; it is compared with FefRealModel.Model on the registered
                // prefab.
                string expect = FefCreatureModels.Uses.Where(kv => kv.Key == "PurpleWorm").Select(kv => kv.Value).FirstOrDefault();
                E(expect != null, "PurpleWorm has no model entry");
                var real = pf.GetComponent<FefRealModel>();
                E(real != null && real.Model == expect, "PurpleWorm should wear " + expect + " but wears " + (real?.Model ?? "the old look"));
                Log("  wears " + expect);
            }, 0.1f);

            // A null or empty filter runs the live-copy steps; only "clips", in any case, skips
            // them.
            if (string.IsNullOrEmpty(filter) || !filter.Equals("clips", StringComparison.OrdinalIgnoreCase))
            {
                yield return Step("v335 a copy of the live prefab wears the shipped model", () =>
                {
                    // Fixed midday lighting and god mode keep the photos comparable and the test
                    // safe; both are undone in clean-up.
                    if (EnvMan.instance != null)
                    {
                        EnvMan.instance.m_debugTimeOfDay = true;
                        EnvMan.instance.m_debugTime = 0.5f;
                    }
                    player.SetGodMode(true);
                    pos = FefSelfTest186.ClearSpot(player, 14f, Log) + Vector3.up * 0.2f;
                    var toMe = player.transform.position - pos;
                    toMe.y = 0f;
                    // The worm faces horizontally at right angles to the line towards the player,
                    // so the player sees its flank. If the player is within 0.1 m horizontally, it
                    // uses the player's forward instead.
                    rot = Quaternion.LookRotation(
                        Vector3.Cross(Vector3.up, toMe.sqrMagnitude > 0.01f ? toMe.normalized : player.transform.forward), Vector3.up);

                    // The clone is made under an inactive holder so its components stay inactive
                    // until it is placed and re-parented to the scene root.
                    holder = new GameObject("fef_v335_holder");
                    holder.SetActive(false);
                    holder.transform.SetPositionAndRotation(pos, rot);
                    var copy = UnityEngine.Object.Instantiate(pf, holder.transform);
                    // Drops the "(Clone)" suffix Unity appends.
                    copy.name = pf.name;
                    var real = copy.GetComponent<FefRealModel>();
                    // Unlike the prefab check, this compares against the literal "PurpleWorm".
                    E(real != null && real.Model == "PurpleWorm", "no FefRealModel PurpleWorm on the copy (" + (real?.Model ?? "none") + ")");
                    copy.transform.SetPositionAndRotation(pos, rot);
                    copy.transform.SetParent(null, true);
                    // holder is nulled so clean-up does not destroy it a second time.
                    UnityEngine.Object.Destroy(holder);
                    holder = null;
                    go = copy;
                    FefSelfTest186.Inert(go);
                    anim = go.GetComponentInChildren<Animator>();
                    ch = go.GetComponent<Character>();
                    E(anim != null && ch != null, "the copy has no animator/character");
                }, 2f);

                yield return Step("v335 the copy stands (photos)", () =>
                {
                    Log("  new height " + FefCreatureModels.WorldHeight(go).ToString("0.00")
                        + " m, box " + FefSelfTest186.BodyBox(go).size.ToString("0.0") + ", " + State(anim, ch));
                    // Afloat it swims, on land it stands.
                    if (ch.InWater())
                        E(Top(anim) == "Walk" || Top(anim) == "Swim", "in water plays " + Top(anim) + " (" + State(anim, ch) + ")");
                    else
                        E(Top(anim) == "Idle", "standing still on land plays " + Top(anim) + " (" + State(anim, ch) + ")");
                    Photos(go, "PurpleWorm_new", true);
                    // The live creature's world scale is kept so the bare model copy below matches
                    // its size; it stays (1,1,1) when these steps are skipped.
                    scale = anim.transform.lossyScale;
                }, 0.3f);

                yield return Step("v335 strike on the copy", () => { anim.SetTrigger("attack"); }, 0.5f);

                yield return Step("v335 striking (photo)", () =>
                {
                    // The next state is also accepted because the strike may still be in its
                    // transition.
                    E(anim.GetCurrentAnimatorStateInfo(0).IsTag("attack") || anim.GetNextAnimatorStateInfo(0).IsTag("attack"),
                        "attack trigger plays " + Top(anim) + " (" + State(anim, ch) + ")");
                    Photos(go, "PurpleWorm_new_attack", false);
                    FefSelfTest186.Remove(go);
                    // Nulled so clean-up does not remove it again.
                    go = null;
                }, 0.5f);
            }

            // Each clip on a copy of the bare model: the chain must stay at
            // rest length and the ground line must be kept.
            yield return Step("v335 every shipped clip fits: no ground clipping, no stretching", () =>
            {
                // Only true when the live-copy steps were skipped; the spot is then picked here,
                // facing the player's right.
                if (pos == Vector3.zero)
                {
                    player.SetGodMode(true);
                    pos = FefSelfTest186.ClearSpot(player, 14f, Log) + Vector3.up * 0.2f;
                    rot = Quaternion.LookRotation(player.transform.right, Vector3.up);
                }
                solo = UnityEngine.Object.Instantiate(model, pos, rot);
                solo.transform.localScale = scale;
                var anim0 = solo.GetComponentInChildren<Animator>();
                // With the animator off, only SampleAnimation moves the bones, so the readings
                // below are the bind pose.
                anim0.enabled = false;
                var root = anim0.transform;
                var bones = Chain.ToDictionary(n => n, n => Find(solo, n));
                // Rest height of each chain bone in the animator root's space, taken before any
                // clip is sampled.
                var ground = bones.ToDictionary(kv => kv.Key, kv => root.InverseTransformPoint(kv.Value.position).y);
                // Rest length of each link whose parent is also a chain bone; links of 0.02 m or
                // less are left out.
                var link = bones
                    .Where(kv => kv.Value.parent != null && bones.ContainsKey(kv.Value.parent.name))
                    .Where(kv => Vector3.Distance(kv.Value.position, kv.Value.parent.position) > 0.02f)
                    .ToDictionary(kv => kv.Key, kv => Vector3.Distance(kv.Value.position, kv.Value.parent.position));
                // A segment above the ground line may not sink below it.
                float limit = ground["Body"];
                // Bones held well above the body are capped at 1.1 × Body height. For example,
                // with Body at 0.5 m a head at 0.9 m counts as 0.55 m, so a head dropping to rest
                // on the ground line does not count as sinking.
                foreach (var n in ground.Keys.ToList()) ground[n] = Mathf.Min(ground[n], limit * 1.1f);

                foreach (var name in Clips)
                {
                    var clip = anim0.runtimeAnimatorController.animationClips.First(c => c.name == name);
                    float sink = 0f, stretch = 0f;
                    string sinkWho = "", stretchWho = "";
                    // Thirteen poses from 0 to the clip's full length, both ends included.
                    for (int i = 0; i <= 12; i++)
                    {
                        clip.SampleAnimation(root.gameObject, clip.length * i / 12f);
                        foreach (var kv in bones)
                        {
                            // 8% slack under each rest height before anything counts as sinking.
                            float below = ground[kv.Key] * 0.92f - root.InverseTransformPoint(kv.Value.position).y;
                            if (below > sink) { sink = below; sinkWho = kv.Key + "@" + (i / 12f).ToString("0.00"); }
                        }
                        foreach (var kv in link)
                        {
                            // Relative change of link length. For example, a 0.30 m link sampled
                            // at 0.31 m gives 3.3%, which fails the 3% limit; the Max guards the
                            // division.
                            float stretched = Mathf.Abs(Vector3.Distance(bones[kv.Key].position, bones[kv.Key].parent.position) / Mathf.Max(1e-4f, kv.Value) - 1f);
                            if (stretched > stretch) { stretch = stretched; stretchWho = kv.Key + "@" + (i / 12f).ToString("0.00"); }
                        }
                    }
                    Log("  " + name + ": " + clip.length.ToString("0.00") + " s, deepest sink " + (sink / limit).ToString("0.00")
                        + " r (" + sinkWho + "), stretch " + (stretch * 100f).ToString("0.0") + "% (" + stretchWho + ")");
                    E(stretch < 0.03f, name + " stretches " + stretchWho + " by " + (stretch * 100f).ToString("0.0") + "%");
                    // Sink is judged against 8% of Body's rest height. With Body at 0.5 m, the
                    // capped head fails if it goes below 0.55 × 0.92 − 0.04 ≈ 0.466 m.
                    E(sink < limit * 0.08f, name + " sinks " + sinkWho + " " + (sink / limit).ToString("0.00") + " r below its rest height (ground clipping)");
                }
            }, 0.2f);

            // Each pair is a clip and a fraction of its length; the file name uses that fraction ×
            // 100, e.g. 0.25 gives "clip_Walk_25".
            foreach (var sh in new[] { ("Walk", 0.25f), ("Attack1", 0.28f), ("Attack1", 0.4f) })
                yield return Step("v335 clip photo " + sh.Item1 + " @" + sh.Item2.ToString("0.00"), () =>
                {
                    var a = solo.GetComponentInChildren<Animator>();
                    var clip = a.runtimeAnimatorController.animationClips.First(c => c.name == sh.Item1);
                    // The animator is still disabled here, so sampling poses the bones directly
                    // for the shot.
                    clip.SampleAnimation(a.gameObject, clip.length * sh.Item2);
                    Photos(solo, "clip_" + sh.Item1 + "_" + ((int)(sh.Item2 * 100)).ToString(), false);
                }, 0.2f);

            // The controller on a copy of the bare model: it idles at rest,
            // strikes on the attack trigger and plays Walk in water.
            yield return Step("v335 the controller on the bare model: Idle at rest, the strike on attack", () =>
            {
                var anim0 = solo.GetComponentInChildren<Animator>();
                anim0.enabled = true;
                // Rebind resets the controller to its default state after the sampled poses, so
                // the next step can expect Idle.
                anim0.Rebind();
            }, 0.8f);

            yield return Step("v335 bare model idles, then strikes", () =>
            {
                var anim0 = solo.GetComponentInChildren<Animator>();
                E(Top(anim0) == "Idle", "at rest the bare controller plays " + Top(anim0));
                anim0.SetTrigger("attack");
            }, 0.4f);

            yield return Step("v335 bare model striking", () =>
            {
                var anim0 = solo.GetComponentInChildren<Animator>();
                E(anim0.GetCurrentAnimatorStateInfo(0).IsTag("attack") || anim0.GetNextAnimatorStateInfo(0).IsTag("attack"),
                    "attack trigger plays " + Top(anim0));
                // Reset again so the water check starts from the default state rather than
                // mid-strike.
                anim0.Rebind();
                anim0.SetBool("inWater", true);
            }, 0.8f);

            yield return Step("v335 bare model in water: the Swim state plays the walk clip", () =>
            {
                var anim0 = solo.GetComponentInChildren<Animator>();
                // Either name is accepted for the water state.
                E(Top(anim0) == "Walk" || Top(anim0) == "Swim", "inWater plays " + Top(anim0));
                Photos(solo, "clip_Swim_live", false);
            }, 0.2f);

            yield return Step("v335 clean up", () =>
            {
                // Each object is removed only if an earlier step left it behind.
                if (go != null) FefSelfTest186.Remove(go);
                if (solo != null) UnityEngine.Object.Destroy(solo);
                if (holder != null) UnityEngine.Object.Destroy(holder);
                player.SetGodMode(god0);
                if (EnvMan.instance != null)
                {
                    EnvMan.instance.m_debugTimeOfDay = dbg0;
                    EnvMan.instance.m_debugTime = t0;
                }
            }, 0.2f);
        }
    }
}
