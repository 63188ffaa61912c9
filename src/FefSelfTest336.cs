/*
 * Checks that the Manticore's hand-made model ships in its asset bundle with the required clips, a
 * skinned mesh within a triangle range, at least 20 bones, a wide albedo map and the head ahead of
 * the hips. It then checks that the registered Manticore prefab carries the model its entry names.
 * A copy of that prefab is placed beside the player, stripped of nothing and made inert, then
 * photographed idle, walking and attacking. Each check runs inside a Step closure, and locals
 * captured by those closures carry state from one step to the next. The final step restores god
 * mode and the debug time of day.
 */
using System;
using System.Collections;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FairyRace;

/// <summary>
/// The hand-made Manticore model. The bundle must carry it rigged and animated: the clips, a skinned
/// mesh of sensible size with enough bones, an albedo map, and the head ahead of the hips. The live
/// Manticore prefab must wear the model its entry names. A copy of the live prefab, with no code-built
/// parts left on it, is then made inert, and photographed standing, walking and striking.
/// </summary>
public static class FefSelfTest336
{
    /// <summary>
    /// Steps report failure through the exception thrown here, and its message becomes the failure
    /// text.
    /// </summary>
    static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

    static string Dir => System.IO.Path.Combine(System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-photos"), "remodelmanticore");

    // the heaviest clip playing on the base layer, or "" when none
    static string Top(Animator a)
    {
        // AnimatorClipInfo is a struct, so on an empty list FirstOrDefault yields a default value
        // whose clip is null, which the next line turns into "".
        var top = (from i in a.GetCurrentAnimatorClipInfo(0) where i.clip != null orderby i.weight descending select i).FirstOrDefault();
        return top.clip != null ? top.clip.name : "";
    }

    // A three-quarter photo framed from the body box; with all, also side, rear and head photos.
    static void Photos(GameObject go, string name, bool all)
    {
        var b = FefSelfTest186.BodyBox(go);
        var fwd = go.transform.forward;
        var right = go.transform.right;
        float fov = 40f;
        // k is the distance-per-half-size factor for the field of view: at 40°, tan 20° ≈ 0.364,
        // so k ≈ 2.75.
        float k = 1/Mathf.Tan(fov*0.5f*Mathf.Deg2Rad);
        // The box's half-diagonal times k, with 10% margin, keeps the whole body in frame, e.g.
        // extents magnitude 1.0 gives 1.0 × 2.75 × 1.1 ≈ 3.02, while tiny bodies never drop below
        // 1.2.
        float dist = Mathf.Max(1.2f, b.extents.magnitude*k*1.1f);
        FefShotView.Photo(name+"_3q.jpg", b.center, (fwd + right*0.65f + Vector3.up*0.45f).normalized*dist, go, fov, 720, Dir, false);
        if (!all) return;
        FefShotView.Photo(name+"_side.jpg", b.center, (right + Vector3.up*0.15f).normalized*dist, go, fov, 720, Dir, false);
        FefShotView.Photo(name+"_rear.jpg",  b.center, (-fwd + right*0.8f + Vector3.up*0.35f).normalized*dist, go, fov, 720, Dir, false);
        // Only bones named exactly "head" or "Head" count here, unlike the case-insensitive lookup
        // in Run; without one, the close head photo at 0.35 of the distance is skipped.
        var head = go.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name=="head" || t.name=="Head");
        if (head != null) FefShotView.Photo(name+"_head.jpg", head.position, (fwd + right*0.9f + Vector3.up*0.2f).normalized*(dist*0.35f), go, fov, 720, Dir, false);
    }

    /// <summary>
    /// Every one of these names must appear among the controller's clips, or the bundle step fails.
    /// </summary>
    static readonly string[] Clips = { "Idle", "Walk", "Run", "Attack1" };

    [FefScope("remodelmanticore", "v336", new string[] { }, Doc = "the hand-made Manticore model: in the bundle, rigged and animated; the live Manticore keeps the code-built look until approved; old vs new photos, wings open")]
    public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
    {
        string dir = Dir; System.IO.Directory.CreateDirectory(dir);

        // model is assigned inside the first step's closure; god0, dbg0 and t0 keep the player's
        // and environment's settings so the clean-up step can put them back, with 0.5 used when no
        // EnvMan exists.
        GameObject model = null;
        bool god0 = player.InGodMode();
        bool dbg0 = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
        float t0 = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0.5f;

        // The shipped rig: clips, skinned mesh with its bones, albedo, and facing.
        yield return Step("v336 FEF_Model_Manticore in the bundle: clips, mesh, maps, facing", () =>
        {
            // Prefers a dedicated Manticore bundle and otherwise falls back to the bundle the
            // creature models loaded.
            var bundle = FefBundles.Get("fefbody_manticore") ?? FefCreatureModels.LoadedBundle();
            E(bundle != null, "fefcreatures bundle not loaded (" + string.Join("; ", FefCreatureModels.Problems) + ")");
            model = bundle.LoadAsset<GameObject>("FEF_Model_Manticore");
            E(model != null, "FEF_Model_Manticore not in the bundle");

            var anim = model.GetComponentInChildren<Animator>(true);
            // On failure the message lists the animator's state, the bundle's asset names
            // containing "manticore" and how many controllers the bundle holds.
            E(anim != null && anim.runtimeAnimatorController != null, "no controller (animator " +
                (anim == null ? "missing" : anim.name + ", avatar " + (anim.avatar != null) + ", enabled " + anim.enabled) + "; bundle assets " + string.Join(",", bundle.GetAllAssetNames().Where(n => n.Contains("manticore"))) + "; controllers loaded " + bundle.LoadAllAssets<RuntimeAnimatorController>().Length + ")");
            var clips = anim.runtimeAnimatorController.animationClips.Select(c => c.name).ToList();
            foreach (var need in Clips) E(clips.Contains(need), "clip " + need + " missing (have " + string.Join(", ", clips) + ")");

            // Of several skinned renderers, the one with the most vertices is taken as the body;
            // renderers without a mesh rank as zero.
            var sk = model.GetComponentsInChildren<SkinnedMeshRenderer>(true).OrderByDescending(r => r.sharedMesh != null ? r.sharedMesh.vertexCount : 0).FirstOrDefault();
            E(sk != null && sk.sharedMesh != null, "no skinned mesh");
            // Triangles are each submesh's index count divided by 3, so a mesh with 30,000 indices
            // counts 10,000 and passes the exclusive 5000–40000 range.
            int tris = 0; for (int i = 0; i < sk.sharedMesh.subMeshCount; i++) tris += (int)sk.sharedMesh.GetIndexCount(i)/3;
            E(tris > 5000 && tris < 40000, "triangles " + tris);
            E(sk.bones.Length >= 20, "bones " + sk.bones.Length);

            var mat = sk.sharedMaterial;
            var tex = mat != null && mat.HasProperty("_MainTex") ? mat.GetTexture("_MainTex") : null;
            E(tex != null && tex.width >= 1024, "albedo " + (tex != null ? tex.name + " " + tex.width : "none"));
            // mat cannot be null here, because a null material leaves tex null and the albedo
            // check above has already thrown.
            Log("  normal map: " + (mat.HasProperty("_BumpMap") && mat.GetTexture("_BumpMap") != null ? "yes" : "none (the shipped Tripo bodies carry albedo only)"));

            var trs = model.GetComponentsInChildren<Transform>(true);
            Log("  v336 bones (" + trs.Length + "): " + string.Join(", ", trs.Select(t => t.name + "@" + model.transform.InverseTransformPoint(t.position).ToString("0.00")).Take(90).ToArray()));
            // Each name is tried in turn through T, case-insensitively; hips ends at the model
            // root, so only head can be missing.
            Transform head = T("head") ?? T("T_Head_3") ?? T("T_Head_2") ?? T("T_Head_1") ?? T("T_Head_0");
            Transform hips = T("hips") ?? T("pelvis") ?? T("T_Spine_0") ?? T("T_Root") ?? T("spine1") ?? T("spine") ?? T("root") ?? model.transform;
            E(head != null && hips != null, "head/hips bones");
            // Measured along the model's own z axis: a head at z 1.1 and hips at 0.5 give 0.6 m,
            // passing the 0.3 m minimum.
            float fwd = model.transform.InverseTransformPoint(head.position).z - model.transform.InverseTransformPoint(hips.position).z;
            E(fwd > 0.3f, "facing: head " + fwd.ToString("0.00") + " m ahead of the hips");
            Log("  " + tris + " tris, " + sk.bones.Length + " bones, albedo " + tex.name + " " + tex.width + ", clips " + string.Join(", ", clips));
            // T walks the whole hierarchy on every call and returns the first match.
            Transform T(string n) => model.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => string.Equals(t.name, n, StringComparison.OrdinalIgnoreCase));
        });

        // The live Manticore prefab wears the model its entry names.
        yield return Step("v336 the live Manticore wears the shipped model (Entry.Model)", () =>
        {
            foreach (var id in new[] { "Manticore" })
            {
                var d = FefBestiaryData.All.FirstOrDefault(x => x.Id == id);
                E(d != null, "no " + id);
                var pf = ZNetScene.instance.GetPrefab(d.PrefabName);
                E(pf != null, d.PrefabName + " not registered");
                // The model entry is found by scanning Uses as key/value pairs for the creature's
                // id.
                var entry = FefCreatureModels.Uses.Where(kv => kv.Key == id).Select(kv => kv.Value).FirstOrDefault();
                E(entry != null, id + " has no model entry");
                var wore = pf.GetComponent<FefRealModel>();
                E(wore != null && wore.Model == entry, id + " should wear " + entry + " but wears " + ((wore != null ? wore.Model : null) ?? "the code-built look"));
                Log("  " + id + ": wears " + entry);
            }
        });

        // Each creature runs its own sequence of steps, sharing pf, go, anim and ch through the
        // closures below.
        foreach (var id in new[] { "Manticore" })
        {
            // An empty filter runs every id, and otherwise only the id matching the filter
            // case-insensitively runs.
            if (!string.IsNullOrEmpty(filter) && !id.Equals(filter, StringComparison.OrdinalIgnoreCase)) continue;
            var def = FefBestiaryData.All.FirstOrDefault(d => d.Id == id);
            GameObject pf = null; GameObject go = null; GameObject holder = null;
            Vector3 pos = Vector3.zero; Quaternion rot = Quaternion.identity;
            Animator anim = null; Character ch = null;

            yield return Step("v336 " + id + ": a copy of the live prefab wears the shipped model", () =>
            {
                // The debug time is pinned at 0.5 for the photos, and both fields are restored
                // from dbg0 and t0 in clean-up.
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; }
                player.SetGodMode(true);
                pf = ZNetScene.instance.GetPrefab(def.PrefabName);
                pos = FefSelfTest186.ClearSpot(player, 9f, Log) + Vector3.up*0.2f;
                var to = player.transform.position - pos; to.y = 0;
                // Cross(up, to) points at right angles to the line towards the player, so the copy
                // shows its flank. When the player stands within 0.1 m (squared length ≤ 0.01),
                // the player's forward is used instead.
                rot = Quaternion.LookRotation(Vector3.Cross(Vector3.up, to.sqrMagnitude > 0.01f ? to.normalized : player.transform.forward), Vector3.up);
                // The holder is inactive, so the copy instantiated under it stays inactive and its
                // components do not wake until it is detached below.
                holder = new GameObject("fef_v336_holder"); holder.SetActive(false);
                holder.transform.SetPositionAndRotation(pos, rot);
                var copy = UnityEngine.Object.Instantiate(pf, holder.transform);
                copy.name = pf.name;

                var wears = copy.GetComponent<FefRealModel>();
                E(wears != null && wears.Model == "Manticore", "no FefRealModel Manticore on the copy (" + ((wears != null ? wears.Model : null) ?? "none") + ")");

                // Any child whose name starts with "fef_cpart_" fails the step, and up to six such
                // names appear in the message.
                var left = copy.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("fef_cpart_")).Select(t => t.name).ToList();
                E(left.Count == 0, "code-built parts still on it: " + string.Join(", ", left.Take(6)));
                copy.transform.SetPositionAndRotation(pos, rot);
                // Detaching with world position kept activates the copy in place, after which the
                // holder is no longer needed.
                copy.transform.SetParent(null, true);
                UnityEngine.Object.Destroy(holder); holder = null;
                go = copy;
                FefSelfTest186.Inert(go);
                anim = go.GetComponentInChildren<Animator>();
                ch = go.GetComponent<Character>();
                E(anim != null && ch != null, "the copy has no animator/character");
            }, 2f);

            yield return Step("v336 " + id + ": new look standing (photos)", () =>
            {
                Log("  new height " + FefCreatureModels.WorldHeight(go).ToString("0.00") + " m, playing " + Top(anim));
                Log("  matte " + (FefCreatureModels.MatteInfo.TryGetValue("Manticore", out var note) ? note : "not applied"));
                // With no move direction set yet, the heaviest base-layer clip must be Idle.
                E(Top(anim) == "Idle", "standing still plays " + Top(anim));
                Photos(go, id + "_new", all: true);
            }, 0.3f);

            yield return Step("v336 " + id + ": walk", () =>
            {
                // Run and walk flags are cleared first, so only the move direction drives the
                // gait.
                ch.SetRun(false); ch.SetWalk(false); ch.SetMoveDir(go.transform.forward);
            }, 1.5f);

            yield return Step("v336 " + id + ": walking", () =>
            {
                ch.SetMoveDir(go.transform.forward);
                E(anim.GetFloat("forward_speed") > 0.3f, "not moving");
                // The check passes when Walk or Run leads, or when forward_speed is under 1.3. At
                // 0.8 any clip passes, but at 1.5 it must be Walk or Run.
                E(Top(anim) == "Walk" || Top(anim) == "Run" || anim.GetFloat("forward_speed") < 1.3f, "moving plays " + Top(anim) + " at speed " + anim.GetFloat("forward_speed").ToString("0.00"));
                Photos(go, id + "_new_walk", all: false);
                ch.SetMoveDir(Vector3.zero);
            }, 1f);

            yield return Step("v336 " + id + ": strike", () => anim.SetTrigger("attack"), 0.55f);
            yield return Step("v336 " + id + ": striking", () =>
            {
                // Checking the next state as well as the current one accepts a transition into an
                // attack-tagged state that is still blending.
                E(anim.GetCurrentAnimatorStateInfo(0).IsTag("attack") || anim.GetNextAnimatorStateInfo(0).IsTag("attack"), "attack trigger plays " + Top(anim));
                Photos(go, id + "_new_attack", all: false);
            }, 1.2f);

            yield return Step("v336 " + id + ": clean up", () =>
            {
                if (go != null) FefSelfTest186.Remove(go);
                // The holder is still set only if the first step stopped before destroying it.
                if (holder != null) UnityEngine.Object.Destroy(holder);
                player.SetGodMode(god0);
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = dbg0; EnvMan.instance.m_debugTime = t0; }
            }, 0.2f);
        }
    }
}
