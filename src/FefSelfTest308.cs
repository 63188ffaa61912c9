/*
 * Checks the Lich monster against its race body and a hand-made skinned model, as a chain of steps
 * that Run yields to the caller's Step function. Run first checks the bestiary entry, then runs
 * the dump, old, new and fit legs in that fixed order, each picked by the '+'-joined filter. The
 * dump leg copies the prefab's animated visual, strips its behaviours and writes its rig, skinned
 * meshes, textures and sampled clip poses as text and images. The photo legs spawn a Lich, switch
 * its look through FefLichModel.SetLook and photograph it from fixed cameras and in sampled poses,
 * while the fit leg bakes the model in every clip and measures how far vertices stray from their
 * bones. Each leg keeps its spawned object in a local captured by its step lambdas, so its
 * clean-up step has to come after the steps that use it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;

namespace FairyRace
{
    /// Self-test for the Lich (v308): its race body and its hand-made model on the
    /// vanilla humanoid rig.
    ///   dump  - a copy of the visual, behaviours stripped before activation: the whole
    ///           rig, every SkinnedMeshRenderer (mesh, vertices, normals, uv, bone
    ///           weights, bind poses, triangles, rest matrices) and every clip sampled
    ///           at 16 evenly spaced instants (local pose of every transform that moved
    ///           from rest) -> BepInEx/fef-lich/skeleton.txt + clips.txt + smr_N.txt +
    ///           tex_N.png
    ///   old   - the vanilla Lich: five fixed photos, then the pose sweep
    ///   new   - FefLichModel.SetLook(true): the model renderer showing with a 1024+
    ///           albedo and no old renderer left, then the same photos
    ///   fit   - every clip at 8 instants with FefLichCloth's targets applied: no
    ///           sampled vertex farther than 1.6 m x scale from its bone, panel swing
    ///           printed
    /// Filter: FefSelfTest308.Run(player, Step, Log, "dump+old+new+fit").
    /// Files under BepInEx/fef-photos/lich/: <prefix>_{front,q34,side,back,head}.jpg
    /// plus <prefix>_pose_<clip>.jpg.
    public static class FefSelfTest308
    {
        /// <summary>
        /// Invariant culture keeps dots as decimal points in every number written to the dump files
        /// and when the pose fractions are parsed, whatever the machine's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Assertion helper for the step bodies: a false condition throws an Exception carrying the
        /// given message, which ends that step's body at that point.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// Both paths are rebuilt from the BepInEx root on every access; the dump and photo steps
        /// create the folders with Directory.CreateDirectory before writing.
        /// </summary>
        public static string DumpDir => Path.Combine(Paths.BepInExRootPath, "fef-lich");
        public static string PhotoDir => Path.Combine(Paths.BepInExRootPath, "fef-photos", "lich");

        // ---- the pose sweep: six clips the Lich has, spread over its movement states
        public static readonly string[][] Poses =
        {
            new[] { "idle_staff", "0.3" },
            new[] { "walk_staff", "0.25" },
            new[] { "walk_staff_fast", "0.3" },
            new[] { "stagger_twitcher", "0.35" },
            new[] { "attack_magic_bolt", "0.5" },
            new[] { "attack_fire_aoe", "0.55" },
        };
        // the five fixed photos: yaw in degrees around the up axis off the model's
        // forward, eye height as a fraction of the model's height, and a distance
        // multiplier (the head goes close)
        private static readonly (string name, float yaw, float dist, float scale)[] Cams =
        {
            ("front", 0f, 0.62f, 1f), ("q34", 35f, 0.7f, 1f), ("side", 90f, 0.55f, 1f), ("back", 180f, 0.65f, 1f),
            ("head", 20f, 0.92f, 0.42f),
        };

        /// <summary>
        /// Up to five decimals with trailing zeros dropped, so 1.5f prints "1.5", 2f prints "2" and
        /// 0.000004f rounds to "0".
        /// </summary>
        private static string F(float f) => f.ToString("0.#####", Inv);
        /// <summary>
        /// Vectors and quaternions print as space-separated components (x y z, and x y z w for Q),
        /// so each record line of the dump splits on whitespace.
        /// </summary>
        private static string V(Vector3 v) => F(v.x) + " " + F(v.y) + " " + F(v.z);
        private static string Q(Quaternion q) => F(q.x) + " " + F(q.y) + " " + F(q.z) + " " + F(q.w);
        /// <summary>
        /// Row-major: the sixteen values come out m00 m01 m02 m03 m10 ... m33, matching the header
        /// in skeleton.txt; the length check keeps the first value without a leading space.
        /// </summary>
        private static string M(Matrix4x4 m)
        {
            StringBuilder s = new StringBuilder();
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) { if (s.Length > 0) s.Append(' '); s.Append(F(m[r, c])); }
            return s.ToString();
        }
        /// A name with everything but letters, digits and underscores turned into
        /// underscores.
        private static string Safe(string n) => new string(n.Select(c => char.IsLetterOrDigit(c) || c == '_' ? c : '_').ToArray());

        // =================================================================== module

        [FefScope("remodellich", "v308", new string[] { }, Doc =
            "the Lich's hand-made model on its vanilla humanoid rig: dump (rig, meshes, " +
            "every clip sampled -> BepInEx/fef-lich), old / new (the same camera-controlled " +
            "photos of the current look and of the model, one instance switched), fit (every " +
            "clip x 8: the model skins onto the right bones, nothing flies off); filter = " +
            "legs joined by +")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // This bestiary check runs before the filter is read, so every run, even "dump" alone,
            // fails here when the Lich's race body is not Lich_m or the model flag is on.
            yield return Step("v308 the Lich ships as the Lich_m race body; the hand-made model preview stays off", () =>
            {
                FefMonsterDef def = Def;
                E(def != null, "no Lich in the bestiary");
                Log("  Lich RaceBody " + def.RaceBody + ", FefLichModel.Enabled " + FefLichModel.Enabled.ToString() + ", status " + FefLichModel.Status);
                E(def.RaceBody == "Lich_m", "Lich RaceBody is " + def.RaceBody);
                E(!FefLichModel.Enabled, "the retired hand-made Lich model is switched on");
            }, 0.1f);
            // A null filter means "all"; legs are split on '+' and trimmed but compared
            // case-sensitively, and unknown names are ignored.
            var legs = (filter ?? "all").Split('+').Select(s => s.Trim()).ToArray();
            bool all = legs.Contains("all");
            // The legs always run in the order dump, old, new, fit, so "fit+dump" still dumps
            // first; each leg's steps are forwarded one by one so the caller's coroutine drives
            // them.
            if (all || legs.Contains("dump")) foreach (object s in DumpSteps(Step, Log)) yield return s;
            if (all || legs.Contains("old")) foreach (object s in PhotoSteps(player, Step, Log, "old")) yield return s;
            if (all || legs.Contains("new")) foreach (object s in PhotoSteps(player, Step, Log, "new")) yield return s;
            if (all || legs.Contains("fit")) foreach (object s in FitSteps(player, Step, Log)) yield return s;
        }

        /// <summary>
        /// Looks the entry up by Id on every access; null when the bestiary has no "Lich".
        /// </summary>
        private static FefMonsterDef Def => FefBestiaryData.All.FirstOrDefault(d => d.Id == "Lich");
        private static GameObject Prefab()
        {
            FefMonsterDef def = Def;
            E(def != null, "no Lich in the bestiary");
            // Resolves the prefab through ZNetScene by the definition's PrefabName, so the scene
            // must be loaded when a step calls this.
            GameObject p = ZNetScene.instance.GetPrefab(def.PrefabName);
            E(p != null, def.PrefabName + " not registered");
            return p;
        }

        /// True when going up the parent chain reaches a FEF part.
        private static bool IsPart(Transform t)
        {
            // Starts at t itself, so a transform named fef_cpart_... counts as well as everything
            // below one; this is how the dump leaves the model's parts out of the rig.
            for (Transform p = t; p != null; p = p.parent) if (p.name.StartsWith("fef_cpart_")) return true;
            return false;
        }

        // ============================================================== dump
        /// The Lich's visual into BepInEx/fef-lich:
        ///   skeleton.txt : every transform of the copy (local pose and world-in-root
        ///                  matrix), every SkinnedMeshRenderer (mesh, root bone,
        ///                  material) and which bones it weighs
        ///   clips.txt    : each clip over 0..length in 16 instants; only transforms
        ///                  whose local pose CHANGED from rest are recorded
        ///   smr_N.txt    : one skinned mesh - header, bindposes, then every vertex
        ///                  in root space x y z / normal x y z / uv u v / 4 bone weights,
        ///                  then faces; one tex_N.png per renderer's MAIN texture. An
        ///                  unreadable mesh is baked instead.
        /// Behaviours are stripped off the copy BEFORE SetActive(true): it is
        /// instantiated under a disabled holder, so none of them wakes up first.
        private static IEnumerable<object> DumpSteps(FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Declared outside the lambdas so the clean-up step can destroy the copy the first
            // step made; it stays null if that step throws before instantiating.
            GameObject copy = null;
            yield return Step("v308 dump: rig, skinned renderers and clips of FEF_Lich -> BepInEx/fef-lich", () =>
            {
                GameObject prefab = Prefab();
                // Takes the first Animator under the prefab, inactive children included, and only
                // that object and its children are copied, not the whole prefab.
                Animator anim = prefab.GetComponentInChildren<Animator>(true);
                E(anim != null && anim.runtimeAnimatorController != null, "no animator/controller on the prefab");
                GameObject holder = new GameObject("fef_v308_holder");
                holder.SetActive(false);
                // The holder is inactive, so the copy is created inactive in the hierarchy and its
                // behaviours get no Awake or OnEnable before the next line destroys them; it sits
                // 500 m below the origin.
                copy = UnityEngine.Object.Instantiate(anim.gameObject, new Vector3(0f, -500f, 0f), Quaternion.identity, holder.transform);
                foreach (MonoBehaviour b in copy.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(b);
                // Detaching keeps the world pose, and it has to happen before the holder is
                // destroyed or the copy would go with it.
                copy.transform.SetParent(null, true);
                UnityEngine.Object.Destroy(holder);
                copy.SetActive(true);
                Animator a = copy.GetComponent<Animator>();
                // With the Animator off, nothing overwrites the poses that SampleAnimation writes
                // in the clip loop below.
                a.enabled = false;
                Transform root = copy.transform;
                // Captured once at rest; every matrix below is premultiplied by it, so the copy's
                // placement at y = -500 cancels out and all data is in the root's own space.
                Matrix4x4 toRoot = root.worldToLocalMatrix;
                Directory.CreateDirectory(DumpDir);
                // the original rig only: the model's parts are left out
                List<Transform> transforms = root.GetComponentsInChildren<Transform>(true).Where(t => !IsPart(t)).ToList();
                // Rest pose of every rig transform, restored before each clip sample and used as
                // the reference for which transforms moved.
                var rest = transforms.ToDictionary(b => b, b => (b.localPosition, b.localRotation, b.localScale));

                // 1: the rig, rooted at the copy
                StringBuilder skel = new StringBuilder();
                skel.Append("# fef-lich/1 v308 ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm", Inv)).Append(" game ").Append(Version.GetVersionString(false)).Append('\n');
                skel.Append("# t name parent lpx lpy lpz lqx lqy lqz lqw lsx lsy lsz | world-in-root m00..m33 (Unity space: y up, +z forward)\n");
                skel.Append("prefab ").Append(prefab.name).Append(" visual ").Append(anim.name).Append(" base ").Append(string.Join(",", Def.Bases)).Append(" scale ").Append(F(Def.Scale)).Append('\n');
                foreach (Transform t in transforms)
                {
                    // Spaces in names become underscores so a line splits cleanly; the root and
                    // any parentless transform get "-" as parent.
                    skel.Append("t ").Append(t.name.Replace(' ', '_')).Append(' ').Append(t == root || t.parent == null ? "-" : t.parent.name.Replace(' ', '_'))
                        .Append(' ').Append(V(t.localPosition)).Append(' ').Append(Q(t.localRotation)).Append(' ').Append(V(t.localScale))
                        .Append(" | ").Append(M(toRoot * t.localToWorldMatrix)).Append('\n');
                }
                // smri counts every non-part renderer, even one without a mesh, so smr_N.txt and
                // tex_N.png share their N with the "smr N" line in skeleton.txt; a mesh-less
                // renderer leaves a gap in the files.
                int smri = 0;
                List<string> smrs = new List<string>();
                foreach (SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => !IsPart(r.transform)))
                {
                    Mesh m = smr.sharedMesh;
                    skel.Append("smr ").Append(smri).Append(' ').Append(smr.name.Replace(' ', '_')).Append(" mesh ").Append(m != null ? m.name.Replace(' ', '_') : "-")
                        .Append(" verts ").Append(m != null ? m.vertexCount : 0).Append(" readable ").Append(m != null && m.isReadable)
                        .Append(" active ").Append(smr.gameObject.activeInHierarchy).Append(" root ").Append(smr.rootBone != null ? smr.rootBone.name : "-")
                        .Append(" mat ").Append(smr.sharedMaterial != null ? smr.sharedMaterial.name.Replace(' ', '_') + "/" + smr.sharedMaterial.shader.name.Replace(' ', '_') : "-").Append('\n');
                    // Bone names are listed in the renderer's bone order, which is what the
                    // boneIndex values in smr_N.txt refer to; an empty slot prints "-".
                    skel.Append("bones ").Append(smri).Append(' ').Append(string.Join(",", smr.bones.Select(b => b != null ? b.name.Replace(' ', '_') : "-").ToArray())).Append('\n');
                    skel.Append("smrm ").Append(smri).Append(' ').Append(M(toRoot * smr.transform.localToWorldMatrix)).Append('\n');
                    if (m != null)
                    {
                        StringBuilder mb = new StringBuilder();
                        mb.Append("# v x y z nx ny nz u v (root space, rest pose)");
                        Vector3[] vert = null, nor = null;
                        Vector2[] uv = null;
                        BoneWeight[] wts = null;
                        Matrix4x4[] bp = null;
                        // A readable mesh also gives weights and bind poses; the bake path below
                        // gives only positions, normals and uvs, so its file has no "bp" or "w"
                        // lines.
                        if (m.isReadable) { vert = m.vertices; nor = m.normals; uv = m.uv; wts = m.boneWeights; bp = m.bindposes; }
                        else
                        {
                            try
                            {
                                Mesh baked = new Mesh();
                                // Bakes the renderer's current pose, before any clip has been
                                // sampled on the copy.
                                smr.BakeMesh(baked, true);
                                vert = baked.vertices; nor = baked.normals; uv = baked.uv;
                                mb.Append(" baked");
                            }
                            catch (Exception e) { Log("  smr " + smr.name + ": not readable, bake failed: " + e.Message); }
                        }
                        mb.Append('\n');
                        // Bind poses are written as stored in the mesh, not converted into root
                        // space.
                        if (bp != null) for (int i = 0; i < bp.Length; i++) mb.Append("bp ").Append(i).Append(' ').Append(M(bp[i])).Append('\n');
                        // Renderer-local to root space: vertices go through the full matrix,
                        // normals only through its rotation and scale and are then renormalised.
                        Matrix4x4 w = toRoot * smr.transform.localToWorldMatrix;
                        if (vert != null)
                        {
                            for (int i = 0; i < vert.Length; i++)
                            {
                                Vector3 v = m.isReadable ? vert[i] : vert[i];
                                // Missing or mismatched normals fall back to straight up and
                                // missing uvs to "0 0", so every "v" line keeps the same field
                                // count.
                                mb.Append("v ").Append(V(w.MultiplyPoint3x4(v))).Append(' ').Append(V(nor != null && nor.Length == vert.Length ? w.MultiplyVector(nor[i]).normalized : Vector3.up))
                                  .Append(' ').Append(uv != null && uv.Length == vert.Length ? (F(uv[i].x) + " " + F(uv[i].y)) : "0 0");
                                // The "w" block is four index/weight pairs in slot order 0..3,
                                // added only when there is exactly one weight per vertex.
                                if (wts != null && wts.Length == vert.Length)
                                {
                                    BoneWeight b = wts[i];
                                    mb.Append(" w ").Append(b.boneIndex0).Append(' ').Append(F(b.weight0)).Append(' ').Append(b.boneIndex1).Append(' ').Append(F(b.weight1))
                                      .Append(' ').Append(b.boneIndex2).Append(' ').Append(F(b.weight2)).Append(' ').Append(b.boneIndex3).Append(' ').Append(F(b.weight3));
                                }
                                mb.Append('\n');
                            }
                            try
                            {
                                for (int s = 0; s < m.subMeshCount; s++)
                                {
                                    // Triangles are read only from a readable mesh; a baked one
                                    // stops at the first submesh and gets no "f" lines.
                                    int[] tri = m.isReadable ? m.GetTriangles(s) : null;
                                    if (tri == null) break;
                                    // One "f" line per triangle, tagged with its submesh; one or
                                    // two trailing indices that cannot form a triangle are
                                    // skipped.
                                    for (int i = 0; i + 2 < tri.Length; i += 3) mb.Append("f ").Append(s).Append(' ').Append(tri[i]).Append(' ').Append(tri[i + 1]).Append(' ').Append(tri[i + 2]).Append('\n');
                                }
                            }
                            catch (Exception e) { Log("  smr " + smr.name + " triangles: " + e.Message); }
                        }
                        File.WriteAllText(Path.Combine(DumpDir, "smr_" + smri + ".txt"), mb.ToString());
                        try
                        {
                            // Only the material's _MainTex is taken; a renderer without a material
                            // or without that property gets no png.
                            Texture tx = smr.sharedMaterial != null && smr.sharedMaterial.HasProperty("_MainTex") ? smr.sharedMaterial.GetTexture("_MainTex") : null;
                            // The png is written only when FefHeadSculpt.Readable returns a
                            // texture, and any exception here is logged rather than failing the
                            // step.
                            Texture2D tx2 = tx != null ? FefHeadSculpt.Readable(tx) : null;
                            if (tx2 != null) File.WriteAllBytes(Path.Combine(DumpDir, "tex_" + smri + ".png"), tx2.EncodeToPNG());
                        }
                        catch (Exception e) { Log("  tex " + smri + ": " + e.Message); }
                        // Summary for the log line at the end of the step.
                        smrs.Add(smr.name + " " + (m.isReadable ? "readable" : "baked") + " " + m.vertexCount + "v " + smr.bones.Length + "b");
                    }
                    smri++;
                }
                // skeleton.txt is written after the renderer loop because the renderer lines are
                // appended to the same builder.
                File.WriteAllText(Path.Combine(DumpDir, "skeleton.txt"), skel.ToString());

                // 2: the clips - every unique clip, 16 evenly spaced instants over its
                // full length, each transform's LOCAL pose (only changes from rest recorded)
                const int Instants = 16;
                // Grouping by name keeps the first clip of each name, so a clip the controller
                // lists more than once is sampled once.
                List<AnimationClip> clips = a.runtimeAnimatorController.animationClips.Where(c => c != null).GroupBy(c => c.name).Select(g => g.First()).ToList();
                StringBuilder clipBuf = new StringBuilder();
                clipBuf.Append("# clip name length frames | f index time | p bone lpx lpy lpz lqx lqy lqz lqw lsx lsy lsz\n");
                foreach (AnimationClip clip in clips)
                {
                    clipBuf.Append("clip ").Append(clip.name.Replace(' ', '_')).Append(' ').Append(F(clip.length)).Append(' ').Append(Instants).Append(" loop ").Append(clip.isLooping).Append('\n');
                    for (int i = 0; i < Instants; i++)
                    {
                        // Reset to rest before every sample: SampleAnimation only writes the
                        // properties the clip animates, so without this a transform left posed by
                        // the previous sample would be recorded as moved.
                        foreach (var kv in rest) { kv.Key.localPosition = kv.Value.Item1; kv.Key.localRotation = kv.Value.Item2; kv.Key.localScale = kv.Value.Item3; }
                        // Dividing by Instants - 1 puts the last instant exactly at the clip's
                        // end: for a 1.5 s clip, i = 0 gives 0, i = 1 gives 0.1 and i = 15 gives
                        // 1.5.
                        float t = clip.length * i / (Instants - 1);
                        clip.SampleAnimation(copy, t);
                        clipBuf.Append("f ").Append(i).Append(' ').Append(F(t)).Append('\n');
                        foreach (Transform b in transforms)
                        {
                            // The root is skipped, so movement of the copy's root is never
                            // recorded.
                            if (b == root) continue;
                            var r0 = rest[b];
                            // Below 1e-10 in squared distance (0.00001 m) and 0.01 degrees a
                            // transform counts as at rest and is left out of the frame.
                            if ((b.localPosition - r0.Item1).sqrMagnitude < 1e-10f && Quaternion.Angle(b.localRotation, r0.Item2) < 0.01f && (b.localScale - r0.Item3).sqrMagnitude < 1e-10f) continue;
                            clipBuf.Append("p ").Append(b.name.Replace(' ', '_')).Append(' ').Append(V(b.localPosition)).Append(' ').Append(Q(b.localRotation)).Append(' ').Append(V(b.localScale)).Append('\n');
                        }
                    }
                }
                File.WriteAllText(Path.Combine(DumpDir, "clips.txt"), clipBuf.ToString());
                Log("  " + transforms.Count + " transforms, " + smri + " skinned renderers (" + string.Join("; ", smrs.ToArray()) + "), " + clips.Count + " clips: " + string.Join(", ", clips.Select(c => c.name + " " + c.length.ToString("0.00")).ToArray()));
                // The checks come after all files are written, so a failing dump still leaves its
                // output on disk.
                E(smri > 0, "no skinned renderer");
                E(clips.Count >= 4, "only " + clips.Count + " clips");
            }, 0.2f);
            // Destroy takes effect at the end of the frame; the null check covers a first step
            // that failed before the copy existed.
            yield return Step("v308 dump: clean up", () => { if (copy != null) UnityEngine.Object.Destroy(copy); }, 0.1f);
        }

        // ================================================================== fit
        /// Every clip, eight instants, FefLichCloth's targets applied: the model's
        /// SkinnedMeshRenderer baked and every seventh vertex measured against its
        /// first bone, 1.6 m x the model's scale allowed; the largest panel swing is
        /// printed. Leaves the animator off (a live Animator would overwrite the
        /// cloth targets).
        private static IEnumerable<object> FitSteps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Shared with the clean-up step, which hands it to FefSelfTest186.Remove.
            GameObject go = null;
            yield return Step("v308 fit: every clip x 8 - skinned onto the right bones, nothing flies off", () =>
            {
                // A full prefab instance 300 m below the player, passed to FefSelfTest186.Inert
                // before its look is switched.
                go = UnityEngine.Object.Instantiate(Prefab(), player.transform.position + Vector3.down * 300f, Quaternion.identity);
                FefSelfTest186.Inert(go);
                // SetLook has to report true for the model look; its Status text is attached to
                // explain a false result.
                E(FefLichModel.SetLook(go, true), "no model renderer: " + FefLichModel.Status);
                SkinnedMeshRenderer smr = FefLichModel.Renderer(go);
                Animator anim = go.GetComponentInChildren<Animator>();
                FefLichCloth cloth = go.GetComponentInChildren<FefLichCloth>();
                E(anim != null && cloth != null, "animator / cloth driver missing");
                anim.enabled = false;
                // Bone weights come from the shared mesh, whose vertex order the baked mesh keeps,
                // so ws[i] belongs to baked vertex i.
                BoneWeight[] ws = smr.sharedMesh.boneWeights;
                Mesh baked = new Mesh();
                var fails = new List<string>();
                float maxDist = 0f, maxLocal = 0f;
                string maxWhere = "";
                // The allowance grows with the instance's vertical scale: at scale 1.2 a vertex
                // may sit up to 1.92 m from its bone.
                float limit = 1.6f * go.transform.lossyScale.y;
                int nclips = 0;
                // Same de-duplication by name as the dump, so each distinct clip is tested once.
                foreach (AnimationClip clip in anim.runtimeAnimatorController.animationClips.Where(c => c != null).GroupBy(c => c.name).Select(g => g.First()))
                {
                    nclips++;
                    for (int k = 0; k < 8; k++)
                    {
                        // k / 7 spreads the eight samples over 0..length with both ends included:
                        // for a 2.1 s clip, k = 3 samples 0.9 s.
                        clip.SampleAnimation(anim.gameObject, clip.length * k / 7f);
                        // Cloth targets are computed for the sampled pose and applied before
                        // baking, so the bake includes the panels; the largest target feeds the
                        // swing printed at the end.
                        float[] tg = cloth.Targets();
                        cloth.Apply(tg, true);
                        maxLocal = Mathf.Max(maxLocal, tg.Max());
                        // One Mesh is reused for every bake; its vertices come back in the
                        // renderer's local space and are taken to world space with its
                        // localToWorldMatrix.
                        smr.BakeMesh(baked, true);
                        Vector3[] v = baked.vertices;
                        Matrix4x4 l2w = smr.transform.localToWorldMatrix;
                        float worst = 0f;
                        string worstBone = "";
                        // Only every seventh vertex is measured, so a 7000-vertex model gets 1000
                        // checks per sample; each is compared, in world space, with the bone in
                        // its first weight slot.
                        for (int i = 0; i < v.Length; i += 7)
                        {
                            Transform b = smr.bones[ws[i].boneIndex0];
                            float d = (l2w.MultiplyPoint3x4(v[i]) - b.position).magnitude;
                            if (d > worst) { worst = d; worstBone = b.name; }
                        }
                        // The record is updated before the limit check, so the log still names the
                        // worst sample even when it failed.
                        if (worst > maxDist) { maxDist = worst; maxWhere = clip.name + "@" + k + " bone " + worstBone; }
                        // The break ends only the remaining instants of this clip; later clips
                        // still run, so fails holds at most one entry per clip and the error
                        // message shows the first four.
                        if (worst > limit) { fails.Add(clip.name + "@" + k + ": a vertex " + worst.ToString("0.00") + " m from " + worstBone); break; }
                    }
                }
                // 57.29578 turns radians into degrees: a largest target of 0.5 prints as 29 deg.
                Log("  " + nclips + " clips; worst vertex-to-bone " + maxDist.ToString("0.00") + " m (" + maxWhere + "), limit " + limit.ToString("0.00") + "; largest panel swing " + (maxLocal * 57.29578f).ToString("0") + " deg");
                // Fewer than twenty distinct clips fails the leg even when every sample fit.
                E(nclips >= 20, "only " + nclips + " clips");
                E(fails.Count == 0, string.Join("; ", fails.Take(4).ToArray()));
            }, 0.2f);
            yield return Step("v308 fit: clean up", () => FefSelfTest186.Remove(go), 0.2f);
        }

        // ================================================================ photos

        /// Bone finder by name; null when the rig has no such bone.
        private static Transform Bone(GameObject go, string n) => go.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == n);

        /// <summary>Five fixed photos of the model: <paramref name="prefix"/>_{front,q34,side,back,head}.jpg
        /// around the model's own forward axis; distances and eye heights are multiples
        /// of the model's height, and the head shot goes close to the Head bone when
        /// the rig has one.</summary>
        public static void Shoot(GameObject go, string prefix, float height)
        {
            Transform t = go.transform;
            // Every camera position and aim point is an offset from the object's origin.
            Vector3 pivot = t.position;
            Transform head = Bone(go, "Head");
            foreach (var cam in Cams)
            {
                // Yaw turns the object's own forward around world up: 90 gives the side view and
                // 180 the back.
                Vector3 dir = Quaternion.AngleAxis(cam.yaw, Vector3.up) * t.forward;
                // Distance scales with height but never drops below 1.6 m before the multiplier:
                // at height 2.6 it is 4.03 m, and the head entry's 0.42 makes 1.69 m.
                float dist = Mathf.Max(1.6f, height * 1.55f) * cam.scale;
                Vector3 target = pivot + Vector3.up * height * 0.5f;
                // The tuple field named dist is the eye height fraction, e.g. 0.62 x 2.6 = 1.61 m
                // above the pivot for the front shot; scale is the distance multiplier.
                Vector3 pos = pivot + dir * dist + Vector3.up * height * cam.dist;
                // With a Head bone, the head shot drops those numbers: it aims 8 cm above the bone
                // from 1.1 m out along the same yaw and 15 cm higher; without one it keeps the
                // generic framing.
                if (cam.name == "head" && head != null)
                {
                    target = head.position + Vector3.up * 0.08f;
                    pos = target + dir * 1.1f + Vector3.up * 0.15f;
                }
                // Every shot lands in PhotoDir under the prefix, so "old" and "new" runs produce
                // matching file names.
                FefSelfTest180.Shot(prefix + "_" + cam.name + ".jpg", pos, target, 40f, 900, PhotoDir);
            }
        }

        /// The photo side of the run. 'old' = the vanilla Lich as it is; 'new' = the
        /// same shots of the hand-made model, after checking that it shows and that
        /// nothing of the old look does. Then each pose clip is sampled with the
        /// animator off and shot from one angle.
        private static IEnumerable<object> PhotoSteps(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string prefix)
        {
            // go, anim and height are shared by all the steps of this leg through their lambdas;
            // height keeps 2 until the camera step sets it.
            GameObject go = null;
            Animator anim = null;
            float height = 2f;
            // God mode and the debug time settings are saved when this leg starts running and
            // restored in the clean-up step.
            bool god0 = player.InGodMode();
            bool dbg0 = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
            float t0 = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0.5f;
            yield return Step("v308 " + prefix + ": spawn the Lich, inert, at noon", () =>
            {
                GameObject prefab = Prefab();
                // noon, so the photos are lit
                if (EnvMan.instance != null)
                {
                    EnvMan.instance.m_debugTimeOfDay = true;
                    EnvMan.instance.m_debugTime = 0.5f;
                }
                player.SetGodMode(true);
                // The spawn point comes from FefSelfTest186.ClearSpot with 8 m; the 0.1 m lift
                // raises it slightly.
                Vector3 at = FefSelfTest186.ClearSpot(player, 8f, Log) + Vector3.up * 0.1f;
                Vector3 toP = player.transform.position - at;
                toP.y = 0f;
                // The Lich faces the player on the horizontal plane; when the player is almost
                // straight above (flat offset under 0.1 m) it faces world forward, since
                // LookRotation needs a non-zero direction.
                go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(toP.sqrMagnitude > 0.01f ? toP.normalized : Vector3.forward, Vector3.up));
                FefSelfTest186.Inert(go);
                anim = go.GetComponentInChildren<Animator>();
                E(anim != null, "spawned without an animator");
                // SetLook is called for both prefixes, with false for "old", so the instance is
                // put into the look being photographed; its result is enforced only for "new".
                bool model = prefix == "new";
                bool sw = FefLichModel.SetLook(go, model);
                Log("  model: " + FefLichModel.Status);
                if (model)
                {
                    E(sw, "the Lich has no model renderer: " + FefLichModel.Status);
                    SkinnedMeshRenderer smr = FefLichModel.Renderer(go);
                    // The model must be active with a mesh over 5000 vertices, every bone slot
                    // filled and one bone per bind pose.
                    E(smr.gameObject.activeInHierarchy && smr.sharedMesh != null && smr.sharedMesh.vertexCount > 5000, "model renderer not showing / no mesh");
                    E(smr.bones.All(b => b != null) && smr.bones.Length == smr.sharedMesh.bindposes.Length, "bones " + smr.bones.Length + " vs bindposes " + smr.sharedMesh.bindposes.Length);
                    Texture tx = smr.sharedMaterial != null && smr.sharedMaterial.HasProperty("_MainTex") ? smr.sharedMaterial.GetTexture("_MainTex") : null;
                    // The albedo is the material's _MainTex and has to be at least 1024 pixels
                    // wide.
                    E(tx != null && tx.width >= 1024, "albedo " + (tx != null ? tx.width.ToString() : "none") + " on " + (smr.sharedMaterial != null ? smr.sharedMaterial.shader.name : "no material"));
                }
            }, 2.5f);
            yield return Step("v308 " + prefix + ": five fixed cameras", () =>
            {
                // Only for "new": any other enabled, active renderer except particle, trail and
                // line renderers counts as the old look still showing.
                if (prefix == "new")
                {
                    SkinnedMeshRenderer smr = FefLichModel.Renderer(go);
                    List<string> old = go.GetComponentsInChildren<Renderer>(true)
                        .Where(x => x != smr && !(x is ParticleSystemRenderer) && !(x is TrailRenderer) && !(x is LineRenderer) && x.enabled && x.gameObject.activeInHierarchy)
                        .Select(x => x.name).ToList();
                    E(old.Count == 0, "old renderers still showing: " + string.Join(", ", old.ToArray()));
                }
                Directory.CreateDirectory(PhotoDir);
                Bounds body = FefSelfTest186.BodyBox(go);
                // The height comes from the instance's scale alone; the measured body box is only
                // logged.
                height = 2.6f * go.transform.lossyScale.y;
                Log("  height " + height.ToString("0.00") + " m, box " + body.size.ToString("F2"));
                Shoot(go, prefix, height);
            }, 0.3f);
            // Each pose takes two steps, sample then shoot, so the posed frame is in place before
            // the photo.
            foreach (string[] pose in Poses)
            {
                string[] p = pose;
                yield return Step("v308 " + prefix + ": pose " + p[0], () =>
                {
                    // An exact match on the lowercased, underscore-joined clip name wins;
                    // otherwise the first clip whose name contains the pose name is used.
                    AnimationClip clip = anim.runtimeAnimatorController.animationClips.FirstOrDefault(x => x != null && x.name.ToLowerInvariant().Replace(' ', '_') == p[0])
                                          ?? anim.runtimeAnimatorController.animationClips.FirstOrDefault(x => x != null && x.name.ToLowerInvariant().Replace(' ', '_').Contains(p[0]));
                    E(clip != null, "no clip like " + p[0]);
                    // The animator is turned off so the sampled pose is not replaced before the
                    // shoot step; it stays off until the "animator back on" step.
                    anim.enabled = false;
                    // The second pose field is a fraction of the clip's length, parsed with the
                    // invariant culture: 0.3 of a 2 s clip samples 0.6 s.
                    clip.SampleAnimation(anim.gameObject, clip.length * float.Parse(p[1], Inv));
                    Log("  pose " + p[0] + " = " + clip.name);
                }, 0.15f);
                yield return Step("v308 " + prefix + ": shoot " + p[0], () =>
                {
                    Transform hips = Bone(go, "Hips");
                    Vector3 pivot = go.transform.position;
                    // The pivot follows the Hips bone horizontally, since a clip can move the body
                    // off the origin, but keeps the object's ground height.
                    if (hips != null) pivot = new Vector3(hips.position.x, pivot.y, hips.position.z);
                    Vector3 dir = Quaternion.AngleAxis(30f, Vector3.up) * go.transform.forward;
                    // One view 30 degrees off forward, at the same distance rule as the fixed
                    // shots and 0.65 x height up, aimed at mid-height: at height 2.6 that is 4.03
                    // m out and 1.69 m up.
                    FefSelfTest180.Shot(prefix + "_pose_" + p[0] + ".jpg", pivot + dir * Mathf.Max(1.6f, height * 1.55f) + Vector3.up * height * 0.65f, pivot + Vector3.up * height * 0.5f, 40f, 900, PhotoDir);
                }, 0.1f);
            }
            // Turned back on before the instance is removed, matching its state after spawning.
            yield return Step("v308 " + prefix + ": animator back on", () => anim.enabled = true, 0.2f);
            yield return Step("v308 " + prefix + ": clean up", () =>
            {
                FefSelfTest186.Remove(go);
                // Restores what was saved when the leg started, whatever the leg changed in
                // between.
                player.SetGodMode(god0);
                if (EnvMan.instance != null)
                {
                    EnvMan.instance.m_debugTimeOfDay = dbg0;
                    EnvMan.instance.m_debugTime = t0;
                }
                // Only the front photo's presence is checked, as the sign that the shots were
                // written.
                E(File.Exists(Path.Combine(PhotoDir, prefix + "_front.jpg")), "no " + prefix + "_front.jpg");
            }, 0.5f);
        }
    }
}
