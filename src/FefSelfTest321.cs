/*
 * Runs an in-game check of the gryphon model and takes photos of it. First it loads
 * FEF_Model_Gryphon from a bundle and checks its clips, triangle and bone counts, albedo size and
 * facing. Then it checks that the Gryphon and GryphonSteed prefabs carry a FefRealModel naming
 * their model entry. Last, for each creature the filter lets through, it spawns a copy, checks the
 * idle, walk and attack states and photographs each one. Steps share state through captured
 * locals, so each step relies on the ones before it having run.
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
    public static class FefSelfTest321
    {
        /// <summary>
        /// Throws with the given text when the condition is false; every check in Run goes through
        /// it, so the message is what a failed step reports.
        /// </summary>
        static void E(bool ok, string what)
        {
            if (!ok)
            {
                throw new Exception(what);
            }
        }

        /// <summary>
        /// Photos go under the BepInEx root in fef-photos/remodelgryphon; Run creates this folder
        /// before any step.
        /// </summary>
        static string Dir
        {
            get { return Path.Combine(Path.Combine(Paths.BepInExRootPath, "fef-photos"), "remodelgryphon"); }
        }

        /// <summary>
        /// Clip names the first step requires in the model's animator controller.
        /// </summary>
        static readonly string[] Clips = { "Idle", "Walk", "Run", "Attack1" };

        /// <summary>
        /// Takes layer 0's clip infos, drops null clips and keeps the heaviest. With Idle at 0.3
        /// and Walk at 0.7 mid-blend it returns "Walk". AnimatorClipInfo is a struct, so an empty
        /// list gives a default value with a null clip, and the result is "".
        /// </summary>
        static string Top(Animator a)
        {
            AnimatorClipInfo s = a.GetCurrentAnimatorClipInfo(0).Where(delegate(AnimatorClipInfo i) { return i.clip != null; }).OrderByDescending(delegate(AnimatorClipInfo i) { return i.weight; }).FirstOrDefault();
            return s.clip != null ? s.clip.name : "";
        }

        /// <summary>
        /// Aims each shot at the body box centre, from directions built from the object's own
        /// forward and right axes. The three-quarter shot is always taken; the side, rear and head
        /// shots only when all is true.
        /// </summary>
        static void Photos(GameObject go, string name, bool all)
        {
            Bounds b = FefSelfTest186.BodyBox(go);
            Vector3 f = go.transform.forward;
            Vector3 r = go.transform.right;
            float fov = 40f;
            // 1/tan(20°) ≈ 2.75 is the distance at which a unit radius fills a 40° view. A box
            // whose extents have magnitude 1 gives 1 × 2.75 × 1.1 ≈ 3.02, and the floor is 1.2.
            float dist = 1f / Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
            float max = Mathf.Max(1.2f, b.extents.magnitude * dist * 1.1f);
            FefShotView.Photo(name + "_3q.jpg", b.center, (f + r * 0.65f + Vector3.up * 0.45f).normalized * max, go, fov, 720, Dir, false);
            if (!all)
            {
                return;
            }
            FefShotView.Photo(name + "_side.jpg", b.center, (r + Vector3.up * 0.15f).normalized * max, go, fov, 720, Dir, false);
            FefShotView.Photo(name + "_rear.jpg", b.center, (-f + r * 0.8f + Vector3.up * 0.35f).normalized * max, go, fov, 720, Dir, false);
            Transform head = go.GetComponentsInChildren<Transform>(true).FirstOrDefault(delegate(Transform t) { return t.name == "head" || t.name == "Head"; });
            if (head != null)
            {
                // The head shot uses 0.35 of the body distance, centred on the first bone named
                // exactly head or Head; it is skipped if there is none.
                FefShotView.Photo(name + "_head.jpg", head.position, (f + r * 0.9f + Vector3.up * 0.2f).normalized * (max * 0.35f), go, fov, 720, Dir, false);
            }
        }

        /// <summary>
        /// filter only narrows the per-creature section; the bundle and prefab checks always run.
        /// </summary>
        [FefScope("remodelgryphon", "v321", Doc = "the shipped Tripo Gryphon (own rig, own bundle): in the bundle, rigged and animated (Idle, Walk, Run, Attack1); the live Gryphon and Steed wear it; stand, walk, strike photos")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            Directory.CreateDirectory(Dir);
            GameObject model = null;
            // Saves god mode, the debug time-of-day flag and the debug time before any step
            // changes them; the clean-up step puts them back. The time defaults to 0.5 when there
            // is no EnvMan.
            bool god0 = player.InGodMode();
            bool dbg0 = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
            float t0 = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0.5f;

            yield return Step("v321 FEF_Model_Gryphon in the bundle: clips, mesh, maps, facing", delegate()
            {
                // Tries the named bundle first, then the creature-models bundle; Problems is
                // joined into the failure text.
                AssetBundle b = FefBundles.Get("fefbody_gryphon") ?? FefCreatureModels.LoadedBundle();
                E(b != null, "fefcreatures bundle not loaded (" + string.Join("; ", FefCreatureModels.Problems.ToArray()) + ")");
                model = b.LoadAsset<GameObject>("FEF_Model_Gryphon");
                E(model != null, "FEF_Model_Gryphon not in the bundle");

                Animator anim = model.GetComponentInChildren<Animator>(true);
                // On failure, the message reports the animator's state, any asset names containing
                // "gryphon" and how many controllers the bundle holds.
                E(anim != null && anim.runtimeAnimatorController != null, "no controller (animator " + (anim != null ? anim.name + ", avatar " + (anim.avatar != null) + ", enabled " + anim.enabled : "missing") + "; bundle assets " + string.Join(",", b.GetAllAssetNames().Where(delegate(string n) { return n.Contains("gryphon"); }).ToArray()) + "; controllers loaded " + b.LoadAllAssets<RuntimeAnimatorController>().Length + ")");
                List<string> cs = anim.runtimeAnimatorController.animationClips.Select(delegate(AnimationClip clip) { return clip.name; }).ToList();
                foreach (string c in Clips)
                {
                    E(cs.Contains(c), "clip " + c + " missing (have " + string.Join(", ", cs.ToArray()) + ")");
                }
                // Treats the skinned renderer with the most vertices as the body; renderers with
                // no mesh count as 0.
                SkinnedMeshRenderer r = model.GetComponentsInChildren<SkinnedMeshRenderer>(true).OrderByDescending(delegate(SkinnedMeshRenderer x) { return x.sharedMesh != null ? x.sharedMesh.vertexCount : 0; }).FirstOrDefault();
                E(r != null && r.sharedMesh != null, "no skinned mesh");
                int tris = 0;
                // Adds up indices over all submeshes and divides by 3. For example, 30000 indices
                // in one submesh give 10000 triangles, which must fall strictly between 5000 and
                // 40000.
                for (int s = 0; s < r.sharedMesh.subMeshCount; s++)
                {
                    tris += (int)r.sharedMesh.GetIndexCount(s) / 3;
                }
                E(tris > 5000 && tris < 40000, "triangles " + tris);
                E(r.bones.Length >= 60, "bones " + r.bones.Length);

                Material mat = r.sharedMaterial;
                Texture tex = mat != null && mat.HasProperty("_MainTex") ? mat.GetTexture("_MainTex") : null;
                E(tex != null && tex.width >= 1024, "albedo " + (tex != null ? tex.name + " " + tex.width : "none"));
                // A missing normal map is only logged, never failed.
                Log("  normal map: " + (mat.HasProperty("_BumpMap") && mat.GetTexture("_BumpMap") != null ? "yes" : "none (the shipped Tripo bodies carry albedo only)"));

                // Facing: the head bone must be in front of the hips bone.
                Log("  v321 bones (" + model.GetComponentsInChildren<Transform>(true).Length + "): " + string.Join(", ", model.GetComponentsInChildren<Transform>(true).Select(delegate(Transform t) { return t.name + "@" + model.transform.InverseTransformPoint(t.position).ToString("0.00"); }).Take(90).ToArray()));
                // Bone names are tried in order, case-insensitively. The pelvis chain ends at the
                // model root, so pelvis can't be null and only head can fail the next check.
                Transform head = Find("head") ?? Find("T_Head_3") ?? Find("T_Head_2") ?? Find("T_Head_1") ?? Find("T_Head_0");
                Transform pelvis = Find("hips") ?? Find("pelvis") ?? Find("T_Spine_0") ?? Find("T_Root") ?? Find("spine1") ?? Find("spine") ?? Find("root") ?? model.transform;
                E(head != null && pelvis != null, "head/hips bones");
                // Compares depths in the model's local space, so the head must sit more than 0.3
                // local units along the model's forward axis from the hips.
                float z = model.transform.InverseTransformPoint(head.position).z - model.transform.InverseTransformPoint(pelvis.position).z;
                E(z > 0.3f, "facing: head " + z.ToString("0.00") + " m ahead of the hips");
                Log("  " + tris + " tris, " + r.bones.Length + " bones, albedo " + tex.name + " " + tex.width + ", clips " + string.Join(", ", cs.ToArray()));

                // Local function over the captured model that searches all children, inactive ones
                // included, on every call.
                Transform Find(string n)
                {
                    return model.GetComponentsInChildren<Transform>(true).FirstOrDefault(delegate(Transform t) { return string.Equals(t.name, n, StringComparison.OrdinalIgnoreCase); });
                }
            }, 0.1f);

            yield return Step("v321 the live gryphons wear the shipped model (Entry.Model)", delegate()
            {
                foreach (string id in new[] { "Gryphon", "GryphonSteed" })
                {
                    FefMonsterDef def = FefBestiaryData.All.FirstOrDefault(delegate(FefMonsterDef d) { return d.Id == id; });
                    E(def != null, "no " + id);
                    GameObject pf = ZNetScene.instance.GetPrefab(def.PrefabName);
                    E(pf != null, def.PrefabName + " not registered");
                    // Takes the value of the first Uses pair whose key is this id.
                    string use = FefCreatureModels.Uses.Where(delegate(KeyValuePair<string, string> kv) { return kv.Key == id; }).Select(delegate(KeyValuePair<string, string> kv) { return kv.Value; }).FirstOrDefault();
                    E(use != null, id + " has no model entry");
                    FefRealModel rm = pf.GetComponent<FefRealModel>();
                    // Passes only when the prefab's FefRealModel names the same model as the
                    // entry; otherwise the message shows what it wears instead.
                    E(rm != null && rm.Model == use, id + " should wear " + use + " but wears " + ((rm != null ? rm.Model : null) ?? "the code-built look"));
                    Log("  " + id + ": wears " + use);
                }
            }, 0.1f);

            // Per creature: a new copy wears the model and plays the clips.
            foreach (string id in new[] { "Gryphon", "GryphonSteed" })
            {
                // With an empty filter both creatures run; otherwise only the id matching it,
                // ignoring case.
                if (!string.IsNullOrEmpty(filter) && !id.Equals(filter, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                FefMonsterDef def = FefBestiaryData.All.FirstOrDefault(delegate(FefMonsterDef d) { return d.Id == id; });
                // Locals shared by this creature's steps; each step after the first uses what the
                // copy step stored here.
                GameObject pf = null;
                GameObject go = null, holder = null;
                Vector3 pos = Vector3.zero;
                Quaternion rot = Quaternion.identity;
                Animator anim = null;
                Character ch = null;

                yield return Step("v321 " + id + ": a copy of the live prefab wears the shipped model", delegate()
                {
                    if (EnvMan.instance != null)
                    {
                        // Fixes the debug time at 0.5 so the photos share one lighting, and turns
                        // on god mode for the spawn.
                        EnvMan.instance.m_debugTimeOfDay = true;
                        EnvMan.instance.m_debugTime = 0.5f;
                    }
                    player.SetGodMode(true);
                    pf = ZNetScene.instance.GetPrefab(def.PrefabName);
                    pos = FefSelfTest186.ClearSpot(player, 9f, Log) + Vector3.up * 0.2f;
                    Vector3 off = player.transform.position - pos;
                    off.y = 0f;
                    // The crossed direction is horizontal and at right angles to the line to the
                    // player, so the player sees the creature side on. If the player is within 0.1
                    // m horizontally (sqrMagnitude 0.01), the player's forward is used instead.
                    rot = Quaternion.LookRotation(Vector3.Cross(Vector3.up, off.sqrMagnitude > 0.01f ? off.normalized : player.transform.forward), Vector3.up);
                    holder = new GameObject("fef_v321_holder");
                    // The holder is inactive so the copy is made inactive under it and can be
                    // checked before it is placed in the world.
                    holder.SetActive(false);
                    GameObject c = UnityEngine.Object.Instantiate<GameObject>(pf, holder.transform);
                    c.name = pf.name;
                    FefRealModel rm = c.GetComponent<FefRealModel>();
                    // Both ids must use the model named "Gryphon".
                    E(rm != null && rm.Model == "Gryphon", "no FefRealModel Gryphon on the copy");
                    // Any child named fef_cpart_ counts as a leftover code-built part; the message
                    // lists up to six.
                    List<string> leftover = c.GetComponentsInChildren<Transform>(true).Where(delegate(Transform t) { return t.name.StartsWith("fef_cpart_"); }).Select(delegate(Transform t) { return t.name; }).ToList();
                    E(leftover.Count == 0, "code-built parts still on it: " + string.Join(", ", leftover.Take(6).ToArray()));
                    // The copy is detached before the holder is destroyed, so it survives.
                    // Clearing holder stops the clean-up step from destroying it again.
                    c.transform.SetParent(null, false);
                    c.transform.SetPositionAndRotation(pos, rot);
                    UnityEngine.Object.Destroy(holder);
                    holder = null;
                    go = c;
                    FefSelfTest186.Inert(go);
                    anim = go.GetComponentInChildren<Animator>();
                    ch = go.GetComponent<Character>();
                    E(anim != null && ch != null, "the copy has no animator/character");
                }, 2f);

                yield return Step("v321 " + id + ": new look standing (photos)", delegate()
                {
                    Log("  new height " + FefCreatureModels.WorldHeight(go).ToString("0.00") + " m, playing " + Top(anim));
                    // A copy standing still must be playing Idle as its heaviest clip.
                    E(Top(anim) == "Idle", "standing still plays " + Top(anim));
                    Photos(go, id + "_new", true);
                }, 0.3f);

                yield return Step("v321 " + id + ": walk", delegate()
                {
                    // Run and walk flags are cleared before the move direction is set; the step
                    // then waits 1.5 for the blend.
                    ch.SetRun(false);
                    ch.SetWalk(false);
                    ch.SetMoveDir(go.transform.forward);
                }, 1.5f);
                yield return Step("v321 " + id + ": walking", delegate()
                {
                    // The direction is set again just before forward_speed is read. Either Walk or
                    // Run passes, and movement stops after the photo.
                    ch.SetMoveDir(go.transform.forward);
                    E(anim.GetFloat("forward_speed") > 0.3f, "not moving");
                    E(Top(anim) == "Walk" || Top(anim) == "Run", "moving plays " + Top(anim));
                    Photos(go, id + "_new_walk", false);
                    ch.SetMoveDir(Vector3.zero);
                }, 1.0f);

                yield return Step("v321 " + id + ": strike", delegate()
                {
                    // The attack trigger gets 0.55 before the check step runs.
                    anim.SetTrigger("attack");
                }, 0.55f);
                yield return Step("v321 " + id + ": striking", delegate()
                {
                    // A state tagged attack passes whether it is current or next, so a check that
                    // lands mid-transition still succeeds.
                    E(anim.GetCurrentAnimatorStateInfo(0).IsTag("attack") || anim.GetNextAnimatorStateInfo(0).IsTag("attack"), "attack trigger plays " + Top(anim));
                    Photos(go, id + "_new_attack", false);
                }, 1.2f);

                yield return Step("v321 " + id + ": clean up", delegate()
                {
                    // The holder is only still set if the copy step failed before clearing it;
                    // then the saved god mode and debug time are restored.
                    if (go != null)
                    {
                        FefSelfTest186.Remove(go);
                    }
                    if (holder != null)
                    {
                        UnityEngine.Object.Destroy(holder);
                    }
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
}
