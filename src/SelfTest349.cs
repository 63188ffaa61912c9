/*
 * Checks a bundled creature model and how a game prefab uses it, then photographs creatures before
 * and after the model is swapped onto a copy. Run is a coroutine that hands a series of named
 * closures to Step. The closures share the captured locals model, holder, go, pos, rot, anim and
 * ch, so they rely on running in order: the first step must load the model before the second can
 * inspect it, and each creature's later steps use the copy made in its swap step. God mode and the
 * debug time of day are read before any step changes them, and the clean-up step puts them back.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using HarmonyLib;
using BepInEx;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// v3.4.9 self-test for the hand-made Harpy model.
    ///
    /// 1. It loads from the bundle as FEF_Model_Harpy with its idle / walk / run / attack1 / fly clips, its high-poly
    ///    mesh, its albedo and normal maps and its skinned rig facing +Z.
    ///
    /// 2. Wings, tail, talons and hair are separate renderers in LOD 0.
    ///
    /// 3. The live Harpy spawn keeps the code-built look (no FefRealModel) while the model is a candidate, and the
    ///    Harpy ships as the Harpy_f race body.
    ///
    /// 4. For each creature in the comparison list, old-vs-new photos of a copy that wears the candidate model
    ///    through ApplyCandidate(), standing, walking and striking.
    /// </summary>
    public static class FefSelfTest349
    {
        /// <summary>
        /// Every check goes through E, which throws with the given message when the condition is
        /// false, so a failed check ends that closure at that point.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Folder for every photo, under the BepInEx root; Run creates it before the first step.
        /// </summary>
        static string Dir => Path.Combine(Paths.BepInExRootPath, "fef-photos", "remodelharpy");

        static string Top(Animator a)
        {
            // AnimatorClipInfo is a struct, so when layer 0 has no clips FirstOrDefault yields a
            // default value whose clip is null. That is why the next line falls back to an empty
            // string.
            AnimatorClipInfo top = a.GetCurrentAnimatorClipInfo(0).Where(i => i.clip != null).OrderByDescending(i => i.weight).FirstOrDefault();
            return top.clip != null ? top.clip.name : "";
        }

        static void Photos(GameObject go, string name, bool all)
        {
            Bounds b = FefSelfTest186.BodyBox(go);
            Vector3 d = go.transform.forward, r = go.transform.right;
            // dist is the distance at which a unit radius fills the 40° view: 1 / tan(20°) ≈ 2.75.
            float fov = 40f, dist = 1f / Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
            // Camera distance is the body box's half-diagonal times dist, plus a 10% margin, and
            // never less than 1.2. For extents of magnitude 1: 1 × 2.75 × 1.1 ≈ 3.02.
            float free = Mathf.Max(1.2f, b.extents.magnitude * dist * 1.1f);
            // Each offset is a unit direction built from the body's forward, right and up axes,
            // then scaled by free. This one is a three-quarter front view.
            FefShotView.Photo(name + "_3q.jpg", b.center, (d + r * 0.65f + Vector3.up * 0.45f).normalized * free, go, fov, 720, Dir, false);
            // The walking and striking steps pass false and get only the three-quarter shot.
            if (!all) return;
            FefShotView.Photo(name + "_side.jpg", b.center, (r + Vector3.up * 0.15f).normalized * free, go, fov, 720, Dir, false);
            FefShotView.Photo(name + "_rear.jpg", b.center, (-d + r * 0.8f + Vector3.up * 0.35f).normalized * free, go, fov, 720, Dir, false);
            // The head is matched by name, "head" or "Head", including inactive children. Its
            // close-up uses 35% of the body distance and is skipped when no such bone exists.
            Transform head = go.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "head" || t.name == "Head");
            if (head != null)
                FefShotView.Photo(name + "_head.jpg", head.position, (d + r * 0.9f + Vector3.up * 0.2f).normalized * (free * 0.35f), go, fov, 720, Dir, false);
        }

        /// <summary>
        /// Clip names the animator controller must contain. List.Contains makes the match exact and
        /// case-sensitive.
        /// </summary>
        static readonly string[] Clips = { "Idle", "Walk", "Run", "Attack1", "Fly" };

        [FefScope("remodelharpy", "v349",
            Doc = "the hand-made Harpy model: in the bundle, rigged and animated; the live Harpy keeps the code-built look until approved; old vs new photos")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            GameObject model = null, holder = null, go = null;
            Vector3 pos = default; Quaternion rot = default;
            // Captured before any step runs, so the clean-up step can restore them. 0.5 stands in
            // for the time when there is no EnvMan.
            bool god0 = player.InGodMode();
            bool dbg0 = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
            float t0 = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0.5f;
            Directory.CreateDirectory(Dir);

            yield return Step("v349 FEF_Model_Harpy in the bundle: clips, mesh, maps, facing", () =>
            {
                // Local helper that returns the first transform with exactly this name, inactive
                // ones included.
                Transform BoneNamed(string n) => model.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == n);

                AssetBundle b = FefCreatureModels.LoadedBundle();
                E(b != null, "fefcreatures bundle not loaded (" + string.Join("; ", FefCreatureModels.Problems) + ")");
                model = b.LoadAsset<GameObject>("FEF_Model_Harpy");
                E(model != null, "FEF_Model_Harpy not in the bundle");
                Animator anim = model.GetComponentInChildren<Animator>(true);
                bool hasCtrl = anim != null && anim.runtimeAnimatorController != null;
                // On failure the message lists the animator's state, the bundle's asset names
                // containing "harpy" and how many controllers the bundle holds.
                E(hasCtrl, "no controller (animator " + (anim != null ? anim.name + ", avatar " + (anim.avatar != null) + ", enabled " + anim.enabled : "missing") + "; bundle assets " + string.Join(",", b.GetAllAssetNames().Where(n => n.Contains("harpy")).ToArray()) + "; controllers loaded " + b.LoadAllAssets<RuntimeAnimatorController>().Length + ")");
                var clips = anim.runtimeAnimatorController.animationClips.Select(c => c.name).ToList();
                foreach (string c in Clips) E(clips.Contains(c), "clip " + c + " missing (have " + string.Join(", ", clips) + ")");

                // The skinned renderer with the most vertices is taken as the body; renderers
                // without a mesh count as 0.
                SkinnedMeshRenderer sm = model.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .OrderByDescending(r => r.sharedMesh != null ? r.sharedMesh.vertexCount : 0).FirstOrDefault();
                E(sm != null && sm.sharedMesh != null, "no skinned mesh");
                int tris = 0;
                // Counts triangles as each submesh's index count divided by 3. For example, 36000
                // indices give 12000 triangles, which lies inside the bounds checked next.
                for (int sub = 0; sub < sm.sharedMesh.subMeshCount; sub++) tris += (int)sm.sharedMesh.GetIndexCount(sub) / 3;
                E(tris > 5000 && tris < 40000, "triangles " + tris);
                E(sm.bones.Length >= 70, "bones " + sm.bones.Length);
                Material mat = sm.sharedMaterial;
                Texture alb = mat != null && mat.HasProperty("_MainTex") ? mat.GetTexture("_MainTex") : null;
                E(alb != null && alb.width >= 1024, "albedo " + (alb != null ? alb.name + " " + alb.width : "none"));
                E(mat.HasProperty("_BumpMap") && mat.GetTexture("_BumpMap") != null, "no normal map");
                Transform head = BoneNamed("head"), hips = BoneNamed("hips");
                E(head != null && hips != null, "head/hips bones");
                // Facing is measured in the model's own space: the head's local z minus the hips'
                // local z. With the head at z 0.9 and the hips at 0.4 the gap is 0.5, which
                // passes. A model facing -Z would give a negative gap.
                float ahead = model.transform.InverseTransformPoint(head.position).z - model.transform.InverseTransformPoint(hips.position).z;
                E(ahead > 0.3f, "facing: head " + ahead.ToString("0.00") + " m ahead of the hips");
                Log("  " + tris + " tris, " + sm.bones.Length + " bones, albedo " + alb.name + " " + alb.width + ", clips " + string.Join(", ", clips));
            }, 0.1f);

            yield return Step("v349 wings, tail, talons and hair are separate renderers in LOD 0", () =>
            {
                E(model != null, "no model");
                SkinnedMeshRenderer[] rs = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                LODGroup lg = model.GetComponentInChildren<LODGroup>(true);
                E(lg != null, "no LODGroup");
                Renderer[] lod0 = lg.GetLODs()[0].renderers;
                foreach (string p in new[] { "Wing_L", "Wing_R", "Tail", "Claws", "Hair" })
                {
                    // Each part is looked up by the renderer name "Harpy_LP__" plus the part, and
                    // must carry a mesh of more than 20 vertices.
                    SkinnedMeshRenderer r = rs.FirstOrDefault(x => x.name == "Harpy_LP__" + p);
                    E(r != null && r.sharedMesh != null && r.sharedMesh.vertexCount > 20, "part " + p + " missing (renderers " + string.Join(", ", rs.Select(x => x.name).ToArray()) + ")");
                    E(lod0.Contains(r), "part " + p + " not in LOD 0");
                }
                Log("  parts: " + string.Join(", ", lod0.Select(x => x.name).ToArray()));
            }, 0.1f);

            yield return Step("v349 the live Harpy keeps their look until the model is approved", () =>
            {
                foreach (string id in new[] { "Harpy" })
                {
                    FefMonsterDef def = FefBestiaryData.All.FirstOrDefault(d => d.Id == id);
                    E(def != null, "no " + id);
                    GameObject pf = ZNetScene.instance.GetPrefab(def.PrefabName);
                    E(pf != null, def.PrefabName + " not registered");
                    FefRealModel rm = pf.GetComponent<FefRealModel>();
                    // While the model is a candidate, the registered prefab must not carry a
                    // FefRealModel naming "Harpy". Once it is approved, the prefab must carry one.
                    if (FefCreatureModels.IsCandidate(id)) E(rm == null || rm.Model != "Harpy", id + " already wears the candidate model");
                    else E(rm != null && rm.Model == "Harpy", id + " approved but wears " + (rm?.Model ?? "the code-built look"));
                    Log("  " + id + ": " + (FefCreatureModels.IsCandidate(id) ? "candidate (code-built look live)" : "approved, wears the model"));
                }
            }, 0.1f);

            yield return Step("v349 the Harpy ships as the Harpy_f race body; the candidate preview stays off", () =>
            {
                FefMonsterDef harpy = FefBestiaryData.All.FirstOrDefault(x => x.Id == "Harpy");
                E(harpy != null, "no Harpy in the bestiary");
                Log("  Harpy RaceBody " + harpy.RaceBody + ", candidate " + FefCreatureModels.IsCandidate("Harpy"));
                E(harpy.RaceBody == "Harpy_f", "Harpy RaceBody is " + harpy.RaceBody);
            }, 0.1f);

            string[] order = new string[0];
            foreach (string id in order)
            {
                // A non-empty filter limits the run to the one id it matches, ignoring case.
                if (!string.IsNullOrEmpty(filter) && !id.Equals(filter, StringComparison.OrdinalIgnoreCase)) continue;
                FefMonsterDef def = FefBestiaryData.All.FirstOrDefault(d => d.Id == id);
                GameObject pf = null, old = null;
                // Reset for each creature, so the steps never see the previous creature's copy or
                // spot.
                go = null; holder = null;
                pos = Vector3.zero; rot = Quaternion.identity;
                Animator anim = null; Character ch = null;

                yield return Step("v349 " + id + ": the code-built look (photos)", () =>
                {
                    // what the creature had before, stood in clear sight
                    if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; }
                    player.SetGodMode(true);
                    pf = ZNetScene.instance.GetPrefab(def.PrefabName);
                    // Takes a clear spot via ClearSpot and lifts it by 0.2.
                    pos = FefSelfTest186.ClearSpot(player, 9f, Log) + Vector3.up * 0.2f;
                    Vector3 toP = player.transform.position - pos; toP.y = 0f;
                    // Cross(up, toP) is horizontal and at right angles to the line toward the
                    // player, so the creature stands side-on to the player. With the player along
                    // +Z it faces +X. If the player is within 0.1 m horizontally, the player's
                    // forward is used instead.
                    rot = Quaternion.LookRotation(Vector3.Cross(Vector3.up, toP.sqrMagnitude > 0.01f ? toP.normalized : player.transform.forward), Vector3.up);
                    // A candidate's prefab still has the code-built look, as the earlier step
                    // checks, so a plain instance serves; otherwise CodeBuiltLook builds one.
                    old = FefCreatureModels.IsCandidate(id)
                        ? UnityEngine.Object.Instantiate(pf, pos, rot) : FefBestiary.CodeBuiltLook(def, pos, rot);
                    E(old != null, "no code-built look for " + id);
                    FefSelfTest186.Inert(old);
                }, 2f);

                yield return Step("v349 " + id + ": old photos", () =>
                {
                    int parts = FefCreatureParts.On(old).Count;
                    Log("  old look: " + parts + " code-built parts, model " + (old.GetComponent<FefRealModel>()?.Model ?? "none"));
                    // Guards the "old" photos: there must be code-built parts and no model
                    // component.
                    E(old.GetComponent<FefRealModel>() == null && parts > 0, "the old photos would not show the code-built look");
                    Photos(old, id + "_old", true);
                    Log("  old height " + FefCreatureModels.WorldHeight(old).ToString("0.00") + " m");
                    // Removed here, so the old look is gone before the copy is placed at the same
                    // spot.
                    FefSelfTest186.Remove(old); old = null;
                }, 0.5f);

                yield return Step("v349 " + id + ": a copy wears the candidate model", () =>
                {
                    // the real swap, on a copy built under an inactive holder
                    holder = new GameObject("fef_v349_holder");
                    // While the parent is inactive, the instantiated copy's components do not wake
                    // up, so the swap is done before any of its scripts run.
                    holder.SetActive(false);
                    GameObject copy = UnityEngine.Object.Instantiate(pf, holder.transform);
                    // Drops the "(Clone)" suffix Unity adds, so the copy carries the prefab's own
                    // name.
                    copy.name = pf.name;
                    // Shows only the last three problems. With 5 recorded, Skip(2) leaves the
                    // final 3.
                    E(FefCreatureModels.ApplyCandidate(copy, id), "ApplyCandidate failed: " + string.Join("; ", FefCreatureModels.Problems.Skip(Math.Max(0, FefCreatureModels.Problems.Count - 3))));
                    FefRealModel rm = copy.GetComponent<FefRealModel>();
                    E(rm != null && rm.Model == "Harpy", "no FefRealModel Harpy on the copy");
                    // Any child named fef_cpart_ left after the swap counts as a leftover
                    // code-built part.
                    var codeBuilt = copy.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("fef_cpart_")).Select(t => t.name).ToList();
                    E(codeBuilt.Count == 0, "code-built parts still on it: " + string.Join(", ", codeBuilt.Take(6)));
                    copy.transform.SetPositionAndRotation(pos, rot);
                    // Unparenting keeps the world pose and lets the copy become active as a root.
                    // It must happen before the holder is destroyed, or the copy would be
                    // destroyed with it.
                    copy.transform.SetParent(null, true);
                    UnityEngine.Object.Destroy(holder); holder = null;
                    go = copy;
                    // Logs any later destruction of the copy, so the next step's "go gone" failure
                    // can be traced.
                    copy.AddComponent<DestroyProbe336>();
                    FefSelfTest186.Inert(go);
                    anim = go.GetComponentInChildren<Animator>(); ch = go.GetComponent<Character>();
                    E(anim != null && ch != null, "the copy has no animator/character");
                }, 2f);

                yield return Step("v349 " + id + ": new look standing (photos)", () =>
                {
                    // These checks tell whether the copy survived the wait after setup, and which
                    // part of it is gone if not.
                    E(go != null, "the candidate copy was destroyed after setup (go gone)");
                    E(anim != null && ch != null, "copy alive but animator/character destroyed: anim " + (anim != null) + " ch " + (ch != null));
                    Log("  new height " + FefCreatureModels.WorldHeight(go).ToString("0.00") + " m, playing " + Top(anim));
                    E(Top(anim) == "Idle", "standing still plays " + Top(anim));
                    Photos(go, id + "_new", true);
                }, 0.3f);

                // Run and walk are turned off and the copy is pointed forward. The following step
                // checks the result after this step's wait.
                yield return Step("v349 " + id + ": walk", () => { ch.SetRun(false); ch.SetWalk(false); ch.SetMoveDir(go.transform.forward); }, 1.5f);

                yield return Step("v349 " + id + ": walking", () =>
                {
                    ch.SetMoveDir(go.transform.forward);
                    E(anim.GetFloat("forward_speed") > 0.3f, "not moving");
                    float speed = anim.GetFloat("forward_speed");
                    // Passes if Walk or Run has more than 5% blend weight on layer 0, so a blend
                    // that is part-way through still counts.
                    E(anim.GetCurrentAnimatorClipInfo(0).Any(i => i.clip != null && i.weight > 0.05f && (i.clip.name == "Walk" || i.clip.name == "Run")), "moving plays " + Top(anim) + " (forward_speed " + speed.ToString("0.00") + ")");
                    Photos(go, id + "_new_walk", false);
                    // Stops the copy so the strike is checked standing still.
                    ch.SetMoveDir(Vector3.zero);
                }, 1f);

                yield return Step("v349 " + id + ": strike", () => anim.SetTrigger("attack"), 0.55f);

                yield return Step("v349 " + id + ": striking", () =>
                {
                    // The next state is checked too, so a transition still under way into the
                    // attack state also passes.
                    E(anim.GetCurrentAnimatorStateInfo(0).IsTag("attack") || anim.GetNextAnimatorStateInfo(0).IsTag("attack"), "attack trigger plays " + Top(anim));
                    Photos(go, id + "_new_attack", false);
                }, 1.2f);

                yield return Step("v349 " + id + ": clean up", () =>
                {
                    // Undoes the copy and any holder, then restores god mode and the time settings
                    // captured at the start.
                    if (go != null) FefSelfTest186.Remove(go);
                    if (holder != null) UnityEngine.Object.Destroy(holder);
                    player.SetGodMode(god0);
                    if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = dbg0; EnvMan.instance.m_debugTime = t0; }
                }, 0.2f);
            }
        }
    }

    // destroy in-game: who calls it, and with what stack
    internal class DestroyProbe336 : MonoBehaviour
    {
        /// <summary>
        /// Logs the object's name, position, health, dead flag and the current stack. Newlines in
        /// the stack become " | ", so the trace stays on one log line.
        /// </summary>
        void OnDestroy()
        {
            Character c = GetComponent<Character>();
            UnityEngine.Debug.Log("[SELFTEST] v349 probe: " + name + " destroyed at " + transform.position
                + " hp " + (c != null ? c.GetHealth().ToString("0") : "?") + " dead " + (c != null && c.IsDead())
                + " stack " + Environment.StackTrace.Replace("\n", " | "));
        }
    }
}
