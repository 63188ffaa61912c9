/*
 * A self-test coroutine that checks the code-built style creatures one id at a time. Each check is
 * a labelled Step with an action and a wait in seconds, and a failed check throws through E with a
 * readable message. Setup pins the time of day and turns on god mode, saving the old values for
 * the final restore. It checks the Giant Rat's own model first. Then, for each id, it checks the
 * model mapping, spawns the creature, checks its parts, shrunk bones and hidden renderers,
 * photographs it, drives walk, attack and idle, and removes it. The per-id go, fw and rt are set
 * by earlier steps and read by later ones, so the steps depend on running in order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using BepInEx;
using UnityEngine;
using Jotunn.Managers;
namespace FairyRace {
    // The remodel-style creatures off the Quaternius models: vanilla bodies
    // with code-built parts, shed bones shrunk, photos all round.
    public static class FefSelfTest329 {
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }
        /// <summary>
        /// Photos go under the BepInEx root in fef-photos/remodelstyle.
        /// </summary>
        static string Dir => Path.Combine(Path.Combine(Paths.BepInExRootPath, "fef-photos"), "remodelstyle");
        [FefScope("remodelstyle", "v329", new string[] { }, Doc = "remodel-style: the rat, spiders, frog and snake leave the Quaternius models - code-built parts on vanilla bodies, shed bones shrunk, the snake laid down, photos all round; filter = creature ids joined by +")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter) {
            // Passes on each step object from Steps unchanged.
            foreach (var s in Steps(player, Step, Log, filter)) yield return s;
        }

        /// <summary>
        /// Union of the renderers' world bounds, skipping nulls; with no renderers it returns a
        /// default Bounds, zero size at the origin.
        /// </summary>
        static Bounds Box(IEnumerable<Renderer> rs) {
            bool any = false; Bounds b = default;
            foreach (var r in rs) { if (r == null) continue; if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds); }
            return b;
        }

        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter) {
            Directory.CreateDirectory(Dir);
            var tf = player.transform;
            // Saved here and put back by the restore step; the time defaults to 0.5 when there is
            // no EnvMan.
            bool dbg0 = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay; float t0 = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0.5f; bool god0 = player.InGodMode();

            var ids = FefCreaturePartModels.StyleIds.ToList();
            if (!string.IsNullOrEmpty(filter)) {
                // Each '+' piece is a case-insensitive substring, so "spider+frog" keeps every id
                // containing "Spider" or "Frog", and "rat" would keep any id containing those
                // letters.
                var want = filter.Split('+');
                ids = ids.Where(i => want.Any(w => i.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            }

            yield return Step("v329 setup", () => {
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; }
                player.SetGodMode(true);
                E(FefBestiary.Enabled != null && FefBestiary.Enabled.Value, "the bestiary is off in the config");
                // An empty list passes only when no filter was given.
                E(ids.Count > 0 || string.IsNullOrEmpty(filter), "no creature matches the filter '" + filter + "'");
                foreach (var d in FefCreatureParts.Problems) Log("  problem: " + d);
            }, 0.5f);

            yield return Step("v329 GiantRat wears its own-rig model, no style parts", () => {
                E(!FefCreaturePartModels.StyleIds.Contains("GiantRat"), "the Giant Rat is still a code-built style creature");
                E(FefCreatureModels.Uses.Any(kv => kv.Key == "GiantRat" && kv.Value == "GiantRat"), "the Giant Rat isn't mapped to its GiantRat model");
                E(FefCreatureModels.IsComplete("GiantRat"), "the Giant Rat model isn't Complete (code-built parts would go on)");
                E(FefCreatureModels.Applied.Contains("GiantRat"), "the Giant Rat doesn't wear its model (fefcreatures bundle without FEF_Model_GiantRat?)");
                // With no ZNetScene the prefab stays null and the next check fails before the mesh
                // lookup.
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("FEF_GiantRat") : null;
                E(prefab != null, "no FEF_GiantRat prefab");
                E(prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true).Any(r => r.sharedMesh != null && r.sharedMesh.name.Contains("GiantRat")), "FEF_GiantRat has no GiantRat body mesh");
            }, 0.2f);

            foreach (var id in ids) {
                // fw and rt start as world axes and are replaced with the spawned creature's
                // facing in the parts step.
                GameObject go = null; Vector3 fw = Vector3.forward, rt = Vector3.right;

                yield return Step("v329 " + id + " is off the Quaternius model", () => {
                    string st; Log("  " + id + ": " + (FefCreatureParts.Status.TryGetValue(id, out st) ? st : "no parts status"));
                    E(!FefCreatureModels.Uses.Any(kv => kv.Key == id), id + " is still mapped to a bundle model");
                    E(!FefCreatureModels.Applied.Contains(id), id + " still wears a bundle model");
                    E(FefCreaturePartModels.Has(id), id + " has no code-built parts registered");
                }, 0.1f);

                yield return Step("v329 spawn " + id, () => {
                    var pre = ZNetScene.instance.GetPrefab("FEF_" + id);
                    E(pre != null, "no prefab FEF_" + id);
                    // Spiders get a 7 m clearing and everything else 5 m, raised 0.2 m off the
                    // ground.
                    var spot = FefSelfTest186.ClearSpot(player, id.Contains("Spider") ? 7f : 5f, Log) + Vector3.up * 0.2f;
                    var face = tf.position - spot; face.y = 0f;
                    // Faces the player; if the spot is within 0.1 m of the player horizontally, it
                    // faces opposite the player's forward instead.
                    go = UnityEngine.Object.Instantiate(pre, spot, Quaternion.LookRotation(face.sqrMagnitude > 0.01f ? face.normalized : -tf.forward, Vector3.up));
                    FefSelfTest186.Inert(go);
                    // The skinned mesh with the most vertices, ignoring fef_cpart_ parts, is
                    // logged as the creature's skeleton.
                    var biggest = go.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => !r.name.StartsWith("fef_cpart_")).OrderByDescending(r => r.sharedMesh != null ? r.sharedMesh.vertexCount : 0).FirstOrDefault();
                    if (biggest != null) Log("  " + id + " skeleton (" + biggest.name + "): " + string.Join(", ", biggest.bones.Where(t => t != null).Select(t => t.name).ToArray()));
                }, 2.5f);

                yield return Step("v329 " + id + " has its parts", () => {
                    E(go != null, id + " is gone");
                    // Read after the 2.5 s spawn wait, so the photos use the creature's settled
                    // facing.
                    fw = go.transform.forward; rt = go.transform.right;
                    var parts = FefCreatureParts.On(go);
                    // Needs at least one part and at least the registered PieceCount, which is
                    // taken as 1 when the id is missing.
                    int want; var got = parts.Count > 0 && parts.Count >= (FefCreatureParts.PieceCount.TryGetValue(id, out want) ? want : 1);
                    E(got, id + ": " + parts.Count + " parts, registered with " + (FefCreatureParts.PieceCount.TryGetValue(id, out want) ? want : 1));
                    var body = FefSelfTest186.BodyBox(go);
                    // Expand grows the total size, so with a body diagonal of 2 m it grows by 0.8
                    // m and each face moves out 0.4 m; each part's centre must lie inside this
                    // box.
                    var near = body; near.Expand(body.size.magnitude * 0.3f + 0.2f);
                    foreach (var p in parts) {
                        var mr = p.GetComponent<MeshRenderer>(); var mf = p.GetComponent<MeshFilter>();
                        E(mr != null && mr.enabled && mf != null && mf.sharedMesh != null && mf.sharedMesh.vertexCount > 0, id + ": part " + p.name + " has no mesh or is hidden");
                        E(p.Bone != null, id + ": part " + p.name + " lost its bone " + p.BoneName);
                        E(near.Contains(mr.bounds.center), id + ": part " + p.name + " is off the body (at " + mr.bounds.center.ToString("0.0") + ", body " + body.center.ToString("0.0") + " size " + body.size.ToString("0.0") + ")");
                        Log("  " + p.name + " on " + p.BoneName + ": " + mf.sharedMesh.vertexCount + " verts, " + mr.bounds.size.magnitude.ToString("0.00") + " m (body " + body.size.magnitude.ToString("0.00") + " m)");
                    }
                }, 0.3f);

                yield return Step("v329 " + id + " sheds what it shouldn't have", () => {
                    var keys = FefCreaturePartModels.ShrinkKeys(id);
                    var old = FefCreaturePartModels.ShrinkNames(id);
                    var sh = go.GetComponent<FefBoneShrink>();
                    var hide = FefCreaturePartModels.HidesRenderers(id);
                    // Hidden renderers are checked before the early return below, so they apply
                    // even when no bones are shrunk.
                    if (hide != null) {
                        var still = go.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r.enabled && hide.Any(h => r.name.Contains(h))).ToList();
                        E(still.Count == 0, id + ": still shows " + string.Join(", ", still.Select(r => r.name).ToArray()));
                    }
                    // With no shrink keys or names, the creature must carry no FefBoneShrink at
                    // all.
                    if (keys == null && old == null) { E(sh == null, id + " shrinks bones it shouldn't"); return; }
                    E(sh != null && sh.Names.Length > 0, id + ": no bones to shrink (" + (FefCreatureParts.Status.TryGetValue(id, out var st) ? st : "") + ")");
                    // Every listed bone name must have been matched on the skeleton.
                    E(sh.Found == sh.Names.Length, id + ": found " + sh.Found + " of its " + sh.Names.Length + " shrunk bones (" + string.Join(", ", sh.Names) + ")");
                    var names = go.GetComponentsInChildren<Transform>(true);
                    foreach (var n in sh.Names) {
                        var t = names.First(x => x.name == n);
                        // A scale vector shorter than 0.01 counts as shrunk away.
                        E(t.localScale.magnitude < 0.01f, id + ": " + n + " is still at scale " + t.localScale.magnitude.ToString("0.000"));
                    }
                    Log("  " + id + " shrinks " + string.Join(", ", sh.Names));
                    if (FefCreaturePartModels.Lowers(id)) {
                        float drop; var lowered = FefCreaturePartModels.LastDrop.TryGetValue(id, out drop) ? drop : 0f;
                        var vis = go.transform.Find("Visual");
                        // Both the recorded drop and the Visual child's local height must be more
                        // than 2 cm below zero.
                        E(lowered > 0.02f && vis != null && vis.localPosition.y < -0.02f, id + ": its body isn't laid down (drop " + lowered.ToString("0.00") + ")");
                        var b2 = FefSelfTest186.BodyBox(go);
                        Log("  " + id + " body lowered " + lowered.ToString("0.00") + " m, its lowest bone " + (b2.min.y - go.transform.position.y).ToString("0.00") + " m above its feet");
                    }
                }, 0.4f);

                yield return Step("v329 " + id + " photos", () => {
                    var parts = FefCreatureParts.On(go);
                    var body = FefSelfTest186.BodyBox(go);
                    // The frame covers the body, every part and every skinned renderer.
                    foreach (var p in parts) body.Encapsulate(p.GetComponent<MeshRenderer>().bounds);
                    var skin = Box(go.GetComponentsInChildren<SkinnedMeshRenderer>(true).Cast<Renderer>());
                    body.Encapsulate(skin);
                    float fov = 40f, k = 1f / Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
                    // k is 1/tan(fov/2). At 40° that is about 2.75, so a box with extents
                    // magnitude 1 m is shot from about 2.89 m, with a 5% margin around the
                    // bounding sphere.
                    float dist = body.extents.magnitude * k * 1.05f;

                    FefSelfTest180.Shot(id + "_front.jpg", FefSelfTest186.ClearEye(body.center, fw + rt * 0.65f + Vector3.up * 0.3f, dist), body.center, fov, 900, Dir);
                    FefSelfTest180.Shot(id + "_back.jpg", FefSelfTest186.ClearEye(body.center, -fw * 0.9f - rt * 0.6f + Vector3.up * 0.45f, dist), body.center, fov, 900, Dir);
                    // Eight shots at 45° steps around the vertical, starting from the creature's
                    // forward.
                    for (int i = 0; i < 8; i++) {
                        var dir = Quaternion.AngleAxis(45f * i, Vector3.up) * fw;
                        FefSelfTest180.Shot(id + "_o" + i + ".jpg", FefSelfTest186.ClearEye(body.center, dir + Vector3.up * 0.35f, dist), body.center, fov, 720, Dir);
                    }
                    // Placed directly instead of through ClearEye, mostly above and tilted
                    // slightly toward the front.
                    FefSelfTest180.Shot(id + "_top.jpg", body.center + (Vector3.up * 0.95f + fw * 0.3f).normalized * dist, body.center, fov, 720, Dir);

                    var head = parts.FirstOrDefault(p => p.name == "fef_cpart_Head");
                    if (head != null) {
                        var hb = head.GetComponent<MeshRenderer>().bounds;
                        // At least 0.5 m away, with a wider 1.4 margin for the head.
                        float hd = Mathf.Max(0.5f, hb.extents.magnitude * k * 1.4f);
                        FefSelfTest180.Shot(id + "_headF.jpg", FefSelfTest186.ClearEye(hb.center, fw + rt * 0.3f + Vector3.up * 0.2f, hd), hb.center, fov, 720, Dir);
                        FefSelfTest180.Shot(id + "_headL.jpg", FefSelfTest186.ClearEye(hb.center, -rt + fw * 0.2f + Vector3.up * 0.1f, hd), hb.center, fov, 720, Dir);
                    }
                }, 0.3f);

                yield return Step("v329 " + id + " walks", () => {
                    var a = go.GetComponentInChildren<Animator>();
                    E(a != null, id + " has no animator");
                    // The 0.9 s wait on this step gives the animator time to reach the walk before
                    // the photo step.
                    a.SetFloat("forward_speed", 2.5f);
                    a.SetFloat("blendx", 0f);
                }, 0.9f);
                yield return Step("v329 " + id + " walk photo", () => {
                    var a = go.GetComponentInChildren<Animator>();
                    Log("  " + id + " walk state " + a.GetCurrentAnimatorClipInfo(0).Select(c => c.clip.name).FirstOrDefault());
                    var b = Box(go.GetComponentsInChildren<Renderer>(true));
                    // 2.9 is about k × 1.05 at 40° (2.75 × 1.05), so this matches the framing of
                    // the still photos.
                    float dist = b.extents.magnitude * 2.9f;
                    FefSelfTest180.Shot(id + "_walk.jpg", FefSelfTest186.ClearEye(b.center, fw + rt * 0.9f + Vector3.up * 0.25f, dist), b.center, 40f, 900, Dir);
                    a.SetFloat("forward_speed", 0f);
                    Log("  " + id + " animator params " + string.Join(",", a.parameters.Select(q => q.name + ":" + q.type)));
                    // Stops the walk, then fires every trigger whose lower-cased name contains
                    // "attack", so the next step can catch the attack.
                    foreach (var q in a.parameters) if (q.type == AnimatorControllerParameterType.Trigger && q.name.ToLower().Contains("attack")) a.SetTrigger(q.name);
                }, 0.45f);
                yield return Step("v329 " + id + " attack photo", () => {
                    var a = go.GetComponentInChildren<Animator>();
                    Log("  " + id + " attack state " + a.GetCurrentAnimatorClipInfo(0).Select(c => c.clip.name).FirstOrDefault() + " / next " + a.GetNextAnimatorClipInfo(0).Select(c => c.clip.name).FirstOrDefault());
                    // Accepts an "attack" tag on the current or next state, or a current clip
                    // whose name contains "attack".
                    E(a.GetCurrentAnimatorStateInfo(0).IsTag("attack") || a.GetNextAnimatorStateInfo(0).IsTag("attack") || a.GetCurrentAnimatorClipInfo(0).Any(c => c.clip.name.ToLower().Contains("attack")), id + " did not attack");
                    var b = Box(go.GetComponentsInChildren<Renderer>(true));
                    float dist = b.extents.magnitude * 2.9f;
                    FefSelfTest180.Shot(id + "_attack.jpg", FefSelfTest186.ClearEye(b.center, fw + rt * 0.9f + Vector3.up * 0.25f, dist), b.center, 40f, 900, Dir);
                }, 0.9f);
                yield return Step("v329 " + id + " idles", () => {
                    var a = go.GetComponentInChildren<Animator>();
                    var b = Box(go.GetComponentsInChildren<Renderer>(true));
                    float dist = b.extents.magnitude * 2.9f;
                    // Shot after the attack wait, once the animator should be back in idle.
                    FefSelfTest180.Shot(id + "_idle.jpg", FefSelfTest186.ClearEye(b.center, fw + rt * 0.9f + Vector3.up * 0.25f, dist), b.center, 40f, 900, Dir);
                }, 0.3f);

                yield return Step("v329 remove " + id, () => FefSelfTest186.Remove(go), 0.4f);
            }

            yield return Step("v329 restore", () => {
                // Puts back the debug-time flag, the time and god mode as they were before setup.
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = dbg0; EnvMan.instance.m_debugTime = t0; }
                player.SetGodMode(god0);
            }, 0.2f);
        }
    }
}
