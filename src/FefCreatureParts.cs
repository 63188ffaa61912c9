/*
 * Builds armour pieces that follow a creature's own bones, fitted to the creature's body, and
 * copies them onto its ragdoll. Apply reads the largest skinned mesh's skeleton into a CreatureFit
 * in creature-root space, with bone keys from FefCreaturePartModels.MapBones. It then samples
 * every mesh on that skeleton into surface points grouped by key; an unreadable mesh is baked, and
 * the placement that scores closest to the bones is used. FefCreaturePartModels.Build turns the
 * fit into pieces, which are attached as MeshRenderers driven by FefCreaturePart and added to the
 * LOD group, with optional fire, body hiding and helmet stripping. Each id's outcome goes into the
 * shared static tables, and DressRagdoll later finds the prefab's parts by their name prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Holds no per-creature object: every call writes into the static tables below, and each Apply
    /// for an id overwrites that id's Status and PieceCount entries.
    /// </summary>
    public static class FefCreatureParts
    {
        /// <summary>
        /// Every object made here carries this prefix. Apply skips renderers with it when looking
        /// for the body, so a second run does not sample earlier copies. HideBody leaves prefixed
        /// renderers shown, and On and DressRagdoll find parts only by this name.
        /// </summary>
        public const string Prefix = "fef_cpart_";

        // Sees through the body (glass, instead of one opaque colour).
        static Material TranslucentMat(GearMat g)
        {
            // One flat colour g.C over an 8x8 mipmapped texture that repeats, so whatever UVs a
            // piece has, it reads the same colour.
            Texture2D clear = new Texture2D(8, 8, TextureFormat.RGBA32, true) { name = "fef_cpart_clear" };
            clear.wrapMode = TextureWrapMode.Repeat;
            Color[] cc = new Color[64];
            Color[] cm = new Color[64];
            // The mask brightness comes from g.Glow: Glow 0 gives 0.12, Glow 0.5 gives 0.37, and
            // from Glow 1.76 up it is clamped to 1.
            float v = Mathf.Clamp01(0.12f + g.Glow * 0.5f);
            for (int i = 0; i < cc.Length; i++)
            {
                cc[i] = g.C;
                cm[i] = new Color(v, v, v, 1f);
            }
            clear.SetPixels(cc);
            // Apply(true, false) rebuilds the mip levels and keeps the pixels readable on the CPU.
            clear.Apply(true, false);
            Texture2D mask = new Texture2D(8, 8, TextureFormat.RGBA32, true) { name = "fef_cpart_clearmask" };
            // The mask is filled with the grey value; the loop above has already set every one of
            // its 64 entries.
            mask.SetPixels(cm);
            mask.Apply(true, false);
            Material m = LookMesh.NewGlowMaterial(clear, mask);
            // A null material is handed back unnamed; the caller gets whatever NewGlowMaterial
            // returned.
            if (m != null)
            {
                m.name = "fef_cpart_clear_" + g.Key;
            }
            return m;
        }

        // What was built for one creature, keyed by its id.
        public static readonly Dictionary<string, string> Status = new Dictionary<string, string>();
        /// <summary>
        /// Problems gathers one line per issue for all creatures. Nothing in this class clears it,
        /// so it grows with every Apply that finds something wrong.
        /// </summary>
        public static readonly List<string> Problems = new List<string>();
        /// <summary>
        /// Counts the pieces made for an id, with the copied head counted as one of them.
        /// </summary>
        public static readonly Dictionary<string, int> PieceCount = new Dictionary<string, int>();

        // A creature gets plate mounted straight over its body that moves
        // with the creature's own bones. Runs on the prefab; the surface is
        // read through the bone weights and checked against the skeleton.
        public static bool Apply(GameObject prefab, string id)
        {
            // Without a model for the id nothing is recorded at all: Status is left untouched,
            // unlike the failures below, which go through Fail.
            if (prefab == null || !FefCreaturePartModels.Has(id))
            {
                return false;
            }
            try
            {
                // Before anything below asks for the colours or the shapes.
                FefCreaturePartModels.RegisterTextures();
                // The glass material maker is installed only the first time; a maker that is
                // already set stays.
                if (GearMaterials.Translucent == null)
                {
                    GearMaterials.Translucent = TranslucentMat;
                }

                Transform root = prefab.transform;
                // Parts hang under the "Visual" child when there is one, and under the prefab root
                // otherwise.
                Transform parent = root.Find("Visual") ?? root;
                // Inactive renderers are included as well. Only meshes that have bones can be
                // sampled through bone weights.
                List<SkinnedMeshRenderer> srcs = prefab
                    .GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .Where(r => r.sharedMesh != null && r.bones != null && r.bones.Length > 0
                        && !r.name.StartsWith(Prefix)).ToList();     // not a copy from before
                if (srcs.Count == 0)
                {
                    // Fail writes "failed: ..." into Status and adds the reason to Problems.
                    Fail(id, "no skinned mesh");
                    return false;
                }
                // The body keeps the biggest of its meshes: the spare cards
                // and blur are separate meshes that share the skeleton but
                // are not where the surface is, and the centre of all of
                // them is not the middle of the body.
                SkinnedMeshRenderer src = srcs.OrderByDescending(r => r.sharedMesh.vertexCount).First();

                // Bone tree first, so the surface can be checked against it.
                CreatureFit fit = new CreatureFit();
                // boneOf maps a part key to its bone, nameOf maps a bone back to its first key,
                // and rootBone holds each bone's matrix in creature-root space.
                Dictionary<string, Transform> boneOf = new Dictionary<string, Transform>();
                Dictionary<Transform, Matrix4x4> rootBone = new Dictionary<Transform, Matrix4x4>();
                // Everything is measured in the creature root's space, so where the prefab stands
                // and how it is turned drop out of the fit.
                Matrix4x4 rootW2L = root.worldToLocalMatrix;
                Transform[] rb = src.bones;
                List<string> boneNames = new List<string>();
                List<int> boneParent = new List<int>();
                List<Vector3> bonePos = new List<Vector3>();
                // Where the bone array lists a transform twice, bIndex keeps the first index.
                Dictionary<Transform, int> bIndex = new Dictionary<Transform, int>();
                for (int i = 0; i < rb.Length; i++)
                {
                    if (rb[i] != null && !bIndex.ContainsKey(rb[i]))
                    {
                        bIndex[rb[i]] = i;
                    }
                }
                // Each bone's parent is its nearest ancestor that is also in the bone array,
                // skipping any plain transforms in between, and -1 at the top. A null bone keeps
                // its slot as "(null)" with an identity matrix, so every list stays aligned with
                // rb.
                for (int i = 0; i < rb.Length; i++)
                {
                    Transform b = rb[i];
                    boneNames.Add(b != null ? b.name : "(null)");
                    int pi = -1;
                    if (b != null)
                    {
                        Transform up = b.parent;
                        // A missed TryGetValue writes 0 into pi, so a climb that runs past the top
                        // has to set -1 again below.
                        while (up != null && !bIndex.TryGetValue(up, out pi))
                        {
                            up = up.parent;
                        }
                        if (up == null)
                        {
                            pi = -1;
                        }
                    }
                    boneParent.Add(pi);
                    // The bone's world matrix carried into root space: bone-local to world, then
                    // world to creature root.
                    Matrix4x4 m = b != null ? rootW2L * b.localToWorldMatrix : Matrix4x4.identity;
                    if (b != null)
                    {
                        rootBone[b] = m;
                    }
                    // Column 3 of the matrix is its translation, which is the bone's position in
                    // root space.
                    bonePos.Add(m.GetColumn(3));
                }
                // MapBones returns part key to bone index and the list of chest bones. The chain
                // built below expects one Spine_ key for each chest entry.
                Dictionary<string, int> keyed = FefCreaturePartModels.MapBones(boneNames, boneParent, bonePos, out List<int> chest);
                Dictionary<Transform, string> nameOf = new Dictionary<Transform, string>();
                foreach (KeyValuePair<string, int> kv in keyed)
                {
                    // kv.Value indexes straight into rb, the same array that the names and parents
                    // were built from.
                    Transform b = rb[kv.Value];
                    if (b == null)
                    {
                        continue;
                    }
                    // Two keys can be the same bone (a pelvis is a body
                    // group, its chute is a tail, both are Hips), so one
                    // handle then stands for both and the other part is
                    // left with no roots - and then posed at the origin.
                    if (nameOf.TryGetValue(b, out string dup))
                    {
                        fit.Alias(kv.Key, dup);
                        boneOf[kv.Key] = b;
                        continue;
                    }
                    // The first key for a bone owns it; later keys for the same bone are aliases
                    // of this one.
                    nameOf[b] = kv.Key;
                    fit.SetBone(kv.Key, rootBone[b]);
                    boneOf[kv.Key] = b;
                }

                // No readable bone names: take the root bone, and stand for
                // everything above it.
                bool singleBone = false;
                // With no key mapped, the whole creature is treated as one "Root" part. The
                // renderer's root bone is used when it is in the bone array, and otherwise the
                // first non-null bone.
                if (keyed.Count == 0)
                {
                    Transform anchor = src.rootBone != null && rootBone.ContainsKey(src.rootBone)
                        ? src.rootBone : rb.FirstOrDefault(t => t != null);
                    if (anchor != null)
                    {
                        fit.SetBone("Root", rootBone[anchor]);
                        boneOf["Root"] = anchor;
                        nameOf[anchor] = "Root";
                        singleBone = true;
                    }
                }
                // Chain runs from hips up to head: Hips, Spine_0 up to one per chest entry, Neck,
                // Head. Each entry is added only when its key, or for the spine its chest entry,
                // exists.
                if (keyed.ContainsKey("Hips"))
                {
                    fit.Chain.Add("Hips");
                }
                for (int i = 0; i < chest.Count; i++)
                {
                    fit.Chain.Add("Spine_" + i);
                }
                if (keyed.ContainsKey("Neck"))
                {
                    fit.Chain.Add("Neck");
                }
                if (keyed.ContainsKey("Head"))
                {
                    fit.Chain.Add("Head");
                }

                int pts = 0;
                List<string> diag = new List<string>();
                // A head copy is made only for ids that ask for one, and only the main mesh fills
                // it (r == src below).
                HeadCopy headCopy = FefCreaturePartModels.WantsHeadCopy(id) ? new HeadCopy() : null;
                // Segments and bone spread come from the main skeleton, and every mesh below is
                // scored against them.
                Segs segs = Segments(rb, rootW2L);
                float boneSpread = Spread(bonePos);
                foreach (SkinnedMeshRenderer r in srcs)
                {
                    // Meshes whose bones are mostly outside the main skeleton add nothing.
                    if (!SharesSkeleton(r, bIndex))
                    {
                        continue;
                    }
                    // pts totals the surface points each mesh added to the fit.
                    pts += Sample(r, root, fit, nameOf, r == src ? headCopy : null, segs, boneSpread, diag);
                }

                float allSpread = fit.All.Count > 0 ? Spread(fit.All) : 0f;
                diag.Add("bone spread " + boneSpread.ToString("0.00") + ", surface spread " + allSpread.ToString("0.00")
                    + " (x" + (boneSpread > 0.0001f ? allSpread / boneSpread : 0f).ToString("0.00") + ")");
                // bad is the surface's size over the skeleton's size. A skeleton 2.0 across with a
                // surface 5.0 across gives 2.5, which is over 2.2, so the surface is dropped; a
                // surface 0.8 across gives 0.4, which is under 0.45 and is also dropped.
                float bad = boneSpread > 0.0001f ? allSpread / boneSpread : 0f;
                // The size check is skipped for the one-bone fallback and when no point was
                // sampled.
                if (fit.All.Count > 0 && !singleBone)
                {
                    // A body far away from its skeleton is measured from
                    // the wrong thing and gives a part the wrong fit.
                    if (bad > 2.2f || bad < 0.45f)
                    {
                        // The point lists are emptied but the keys stay, so a piece is still
                        // looked up by the same key, only without a surface.
                        foreach (List<Vector3> v in fit.Pts.Values)
                        {
                            v.Clear();
                        }
                        fit.All.Clear();
                        if (headCopy != null)
                        {
                            // With no positions, HeadCopy.Build returns null and the made-up head
                            // is kept.
                            headCopy.Pos = null;
                        }
                        string why = id + ": the body surface is x" + bad.ToString("0.00") + " the skeleton's size - ignored, parts sized from the bones only";
                        Problems.Add(why);
                        diag.Add("SURFACE IGNORED");
                        Jotunn.Logger.LogWarning("Creature parts: " + why);
                    }
                }
                if (fit.Has("Head") && fit.Has("Hips"))
                {
                    // Only for the log: the head's offset from the hips in root space shows how
                    // the rest pose stands.
                    diag.Add("pose: head " + (fit.P("Head") - fit.P("Hips")).ToString("0.00") + " from the hips");
                }
                diag.Add("root scale " + root.lossyScale.x.ToString("0.00")
                    + ", renderer scale " + src.transform.lossyScale.ToString("0.000")
                    + ", root bone scale " + (src.rootBone != null ? src.rootBone.lossyScale.ToString("0.000") : "-"));

                // Missing keys are reported but building still goes on; any piece on such a key is
                // skipped later as a missing bone.
                List<string> need = FefCreaturePartModels.Needs(id).Where(k => !fit.Has(k)).ToList();
                if (need.Count > 0)
                {
                    string why = id + ": the rig has no " + string.Join("/", need.ToArray()) + " bone (" + src.name + ", " + rb.Length + " bones: " + string.Join(", ", boneNames.ToArray()) + ")";
                    Problems.Add(why);
                    Jotunn.Logger.LogWarning("Creature parts: " + why);
                }

                // For an empty suit the surface is thrown away, so pieces are sized from the bones
                // alone, and the body is hidden after the parts are made.
                bool empty = FefCreaturePartModels.HidesBody(id);
                if (empty)
                {
                    foreach (List<Vector3> v in fit.Pts.Values)
                    {
                        v.Clear();
                    }
                    fit.All.Clear();
                    diag.Add("empty suit: built from the bones, the body hidden");
                }
                // Build returns the pieces and, through fire, the emitters; both come from the
                // same fit.
                List<CreaturePiece> pieces = FefCreaturePartModels.Build(id, fit, out List<FireSpec> fire);

                List<GameObject> made = new List<GameObject>();
                bool head = false;
                if (headCopy != null)
                {
                    // The copy is moved by SecondHeadXf and mounted on Chest when that key exists,
                    // otherwise on Neck. With neither, the made-up head is kept.
                    Mesh hm = headCopy.Build(FefCreaturePartModels.SecondHeadXf(fit), src.sharedMesh.subMeshCount);
                    string hb = fit.Has("Chest") ? "Chest" : (fit.Has("Neck") ? "Neck" : null);
                    if (hm != null && hb != null)
                    {
                        // The copy replaces the made-up head.
                        pieces.RemoveAll(p => p.Name == "fef_cpart_ettinhead");
                        // The copy keeps the creature's own materials, one submesh per source
                        // submesh, so the texture lines up.
                        made.Add(Attach(parent, "fef_cpart_ettinhead",
                            hm, src.sharedMaterials, boneOf[hb], fit.Bind[hb], src.gameObject.layer));
                        head = true;
                    }
                    else
                    {
                        // headCopy.Info says why: no data, no normals or UVs, off the bones, or
                        // too few triangles.
                        Problems.Add(id + ": head copy failed (" + headCopy.Info + "), made-up head instead");
                    }
                }
                // One material object for every piece of one creature: the
                // GPU stops changing material between the pieces.
                Material mat = Template(src);
                // The head copy counts as a piece when it was made.
                int count = head ? 1 : 0;
                foreach (CreaturePiece p in pieces)
                {
                    // A piece needs both the bone and its bind matrix. One that lacks either is
                    // logged and skipped, and is not counted.
                    if (!boneOf.TryGetValue(p.Bone, out Transform bt) || !fit.Bind.TryGetValue(p.Bone, out Matrix4x4 bind))
                    {
                        Problems.Add(id + ": piece on missing bone " + p.Bone);
                        continue;
                    }
                    // Each mesh is named from the prefix, the creature id and the bone.
                    Mesh mesh = p.Mesh.Build(Prefix + id + "_" + p.Bone);
                    // Materials(mat) gets the shared template, so all pieces of one creature share
                    // one material object.
                    made.Add(Attach(parent, p.Name, mesh, p.Mesh.Materials(mat), bt, bind, src.gameObject.layer));
                    count++;
                }

                // Some creature models have a cheaper one for far away.
                JoinLods(prefab, src, made);
                // Fire specs go through AddFire, which drops any whose bone is unknown.
                if (fire.Count > 0)
                {
                    AddFire(prefab, fire, fit, boneOf, diag);
                }
                // The parts exist by now; HideBody leaves them on because it skips part components
                // and prefixed names.
                if (empty)
                {
                    HideBody(prefab, id);
                }
                // The helmet parts have to be the only head a creature wears:
                // its own random helmet would otherwise be worn on top of them.
                if (FefCreaturePartModels.StripsHelmet(id))
                {
                    StripHelmets(prefab, id);
                }

                // Every line of the status is written even on partial success, so Status always
                // shows what was built and from what.
                PieceCount[id] = count;
                string mats = count + " pieces (" + string.Join(", ",
                    pieces.Select(p => p.Bone + "=" + (boneOf.TryGetValue(p.Bone, out Transform bt) ? bt.name : "?")).ToArray()) + ")"
                    + (head ? ", head copied" : "")
                    + ", " + pts + " surface points from " + srcs.Count + " meshes; "
                    + string.Join("; ", diag.ToArray()) + "; bones " + string.Join(" ", fit.Bind.Keys.ToArray())
                    + (fit.Info.Length > 0 ? "; " + fit.Info : "");
                Status[id] = mats;
                Jotunn.Logger.LogInfo("Creature parts: " + id + ": " + mats);
                // True only when at least one piece or the head copy was made.
                return count > 0;
            }
            catch (Exception ex)
            {
                // Any exception from the steps above ends as a "failed:" Status and a Problems
                // line, with the full exception in the log.
                Fail(id, ex.GetType().Name + ": " + ex.Message);
                Jotunn.Logger.LogWarning("Creature parts: " + id + ": " + ex);
                return false;
            }
        }

        // The parts join every level of a creature's LOD group, so they stay
        // on when the game swaps the creature's renderers for a cheaper set.
        static void JoinLods(GameObject prefab, SkinnedMeshRenderer main, List<GameObject> made)
        {
            // The LOD group above the main renderer is preferred; otherwise the first one anywhere
            // under the prefab, inactive ones included.
            LODGroup group = main.GetComponentInParent<LODGroup>() ?? prefab.GetComponentInChildren<LODGroup>(true);
            if (group == null || made.Count == 0)
            {
                return;
            }
            LOD[] lods = group.GetLODs();
            if (lods == null || lods.Length == 0)
            {
                return;
            }
            // Only the made objects that carry a MeshRenderer are added.
            Renderer[] extra = made.Select(g => (Renderer)g.GetComponent<MeshRenderer>()).Where(r => r != null).ToArray();
            for (int i = 0; i < lods.Length; i++)
            {
                // Every level gets every part, so the parts stay drawn at any distance the group
                // still shows. A level with no renderer array starts from an empty one.
                lods[i].renderers = (lods[i].renderers ?? new Renderer[0]).Concat(extra).ToArray();
            }
            // GetLODs hands back an array, so the change takes effect only through SetLODs.
            group.SetLODs(lods);
        }

        // An empty suit: every body renderer that is not a part or an effect
        // is switched off, and the animators keep running so the parts move.
        public static int HideBody(GameObject go, string id)
        {
            int hidden = 0;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                // Effects, parts, prefixed objects and renderers already off are passed over, so
                // the count holds only what this call switched off.
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer
                    || r.GetComponent<FefCreaturePart>() != null || r.name.StartsWith(Prefix) || !r.enabled)
                {
                    continue;
                }
                r.enabled = false;
                hidden++;
            }
            foreach (Animator a in go.GetComponentsInChildren<Animator>(true))
            {
                // With every body renderer off, an animator that culls when unseen could stop
                // moving the bones; AlwaysAnimate keeps the parts moving.
                a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }
            // A null id, as the ragdoll passes, gives no log line.
            if (id != null)
            {
                Jotunn.Logger.LogInfo("Creature parts: " + id + ": hid " + hidden + " body renderers (an empty suit)");
            }
            return hidden;
        }

        // Fire emitters on bones, each pointed along its own direction so
        // its particles leave out of the bone.
        static void AddFire(GameObject prefab, List<FireSpec> fire, CreatureFit fit, Dictionary<string, Transform> boneOf, List<string> diag)
        {
            // Specs with no bone, or a bone without a handle or bind matrix, are dropped.
            List<FireSpec> ok = fire.Where(f => f.Bone != null && boneOf.ContainsKey(f.Bone) && fit.Bind.ContainsKey(f.Bone)).ToList();
            if (ok.Count == 0)
            {
                return;
            }
            // An existing fire component is reused, and its arrays are overwritten.
            FefCreatureFire fc = prefab.GetComponent<FefCreatureFire>() ?? prefab.AddComponent<FefCreatureFire>();
            // The arrays are parallel: entry i of each belongs to the same emitter. A bone is
            // found by its path from the prefab root.
            fc.Paths = ok.Select(f => PathFrom(prefab.transform, boneOf[f.Bone])).ToArray();
            // The emitter pose in root space, at f.C and facing f.Fwd, is carried into bone space
            // by the inverse bind matrix. A near-zero direction falls back to forward.
            fc.Offsets = ok.Select(f => fit.Bind[f.Bone].inverse
                * Matrix4x4.TRS(f.C, Quaternion.LookRotation(f.Fwd.sqrMagnitude > 1e-6f ? f.Fwd : Vector3.forward, Vector3.up), Vector3.one)).ToArray();
            fc.Boxes = ok.Select(f => f.Box).ToArray();
            fc.Kinds = ok.Select(f => f.Kind).ToArray();
            fc.Rates = ok.Select(f => f.Rate).ToArray();
            fc.Sizes = ok.Select(f => f.Size).ToArray();
            fc.Lives = ok.Select(f => f.Life).ToArray();
            fc.Rises = ok.Select(f => f.Rise).ToArray();
            fc.Lights = ok.Select(f => f.Light).ToArray();
            // The estimate is rate times life summed over emitters: two emitters at rate 20 with
            // life 1.5 give about 60.
            diag.Add(ok.Count + " fire emitters (~" + Mathf.RoundToInt(ok.Sum(f => f.Rate * f.Life)) + " particles)");
        }

        /// <summary>
        /// Collects names from just under root down to t, joined with "/" in the form
        /// Transform.Find takes. t equal to root gives an empty string, and a t outside root climbs
        /// to the top of its hierarchy.
        /// </summary>
        static string PathFrom(Transform root, Transform t)
        {
            List<string> seg = new List<string>();
            while (t != null && t != root)
            {
                seg.Insert(0, t.name);
                t = t.parent;
            }
            return string.Join("/", seg.ToArray());
        }

        /// <summary>
        /// Records a failure in both places: Status keeps only the latest reason for an id, while
        /// Problems keeps every one.
        /// </summary>
        static void Fail(string id, string why)
        {
            Status[id] = "failed: " + why;
            Problems.Add(id + ": " + why);
        }

        /// <summary>
        /// Reading bindposes can throw. Any exception gives false with bp null, and an empty array
        /// also gives false.
        /// </summary>
        static bool SafeBind(Mesh m, out Matrix4x4[] bp)
        {
            try
            {
                bp = m.bindposes;
                return bp != null && bp.Length > 0;
            }
            catch
            {
                bp = null;
                return false;
            }
        }

        // A mesh takes part only when at least half of its bones belong to
        // the main body's skeleton.
        static bool SharesSkeleton(SkinnedMeshRenderer r, Dictionary<Transform, int> index)
        {
            // Counts the renderer's bones that are in the main skeleton's index.
            int n = 0;
            foreach (Transform t in r.bones)
            {
                if (t != null && index.ContainsKey(t))
                {
                    n++;
                }
            }
            // With 10 bones, 5 known is enough and 4 is not. A renderer with no known bone never
            // counts.
            return n > 0 && n * 2 >= r.bones.Length;  // most of its bones
        }

        // The named part an object is on, or stands for one above it.
        static string KeyFor(Transform t, Dictionary<Transform, string> keyOf, Dictionary<Transform, string> cache)
        {
            // Climbs from t through its parents to the first transform that has a key. The result,
            // null included, is cached for t only, not for the transforms passed on the way.
            if (t == null)
            {
                return null;
            }
            if (cache.TryGetValue(t, out string v))
            {
                return v;
            }
            Transform up = t;
            v = null;
            while (up != null && !keyOf.TryGetValue(up, out v))
            {
                up = up.parent;
            }
            cache[t] = v;
            return v;
        }

        // Every bone to each of its child bones, in creature-root space.
        // A leaf bone is a segment of zero length at its own position.
        class Segs
        {
            public List<Vector3> A = new List<Vector3>();
            public List<Vector3> B = new List<Vector3>();
            public List<int> I = new List<int>();
        }

        /// <summary>
        /// A child counts only if it is in the bone array itself. A bone with several child bones
        /// gets one segment to each, all tagged with its own index.
        /// </summary>
        static Segs Segments(Transform[] rb, Matrix4x4 rootW2L)
        {
            Segs s = new Segs();
            for (int i = 0; i < rb.Length; i++)
            {
                if (rb[i] == null)
                {
                    continue;
                }
                // Bone positions are taken in creature-root space, like the sampled points.
                Vector3 p = rootW2L.MultiplyPoint3x4(rb[i].position);
                bool hasKid = false;
                foreach (Transform kid in rb[i])
                {
                    if (System.Array.IndexOf(rb, kid) >= 0)
                    {
                        s.A.Add(p);
                        s.B.Add(rootW2L.MultiplyPoint3x4(kid.position));
                        s.I.Add(i);
                        hasKid = true;
                    }
                }
                if (!hasKid)
                {
                    s.A.Add(p);       // a leaf: its own end point, so it
                    s.B.Add(p);       // can be named or be a bone to mount
                    s.I.Add(i);       // a part on
                }
            }
            return s;
        }

        /// <summary>
        /// Projects p onto each segment, clamped to its ends, and keeps the closest. It returns the
        /// rb index of that segment's bone, or -1 with d2 at MaxValue when there are no segments.
        /// </summary>
        static int Nearest(Segs s, Vector3 p, out float d2)
        {
            int best = -1;
            d2 = float.MaxValue;
            for (int i = 0; i < s.A.Count; i++)
            {
                Vector3 ab = s.B[i] - s.A[i];
                // For a leaf's zero-length segment t is 0, so the distance is to the bone's own
                // point.
                float t = ab.sqrMagnitude > 1e-10f ? Mathf.Clamp01(Vector3.Dot(p - s.A[i], ab) / ab.sqrMagnitude) : 0f;
                // Squared distance from p to the closest point on the segment; the smallest one
                // found so far wins.
                float d = (p - (s.A[i] + ab * t)).sqrMagnitude;
                if (d < d2)
                {
                    d2 = d;
                    best = s.I[i];
                }
            }
            return best;
        }

        // How close a guess sits to the skeleton, taking every surface point
        // towards its nearest bone. Through 0.06 is a surface on the bones;
        // past that it is floating somewhere the bones are not.
        static float Score(Vector3[] p, Segs segs, float spread)
        {
            // No points, or a skeleton with no size, scores as bad as possible, so such a
            // candidate never wins.
            if (p.Length == 0 || spread < 1e-5f)
            {
                return float.MaxValue;
            }
            List<float> d = new List<float>();
            // Samples at most about 800 points: 4000 points give a step of 5.
            int step = Mathf.Max(1, p.Length / 800);
            for (int i = 0; i < p.Length; i += step)
            {
                float d2;
                Nearest(segs, p[i], out d2);
                d.Add(Mathf.Sqrt(d2));
            }
            d.Sort();
            // The median distance divided by the skeleton's size. A median of 0.05 on a skeleton
            // 2.0 across scores 0.025, which is under the 0.06 limit.
            return d[d.Count / 2] / spread;
        }

        /// <summary>
        /// Turns one renderer's mesh into root-space surface points, each tagged with the key of
        /// its bone. Points go into fit and the head copy is filled; the return value is how many
        /// points were added, or 0 when the mesh is rejected.
        /// </summary>
        static int Sample(SkinnedMeshRenderer r, Transform root, CreatureFit fit,
            Dictionary<Transform, string> keyOf, HeadCopy head, Segs segs, float spread, List<string> diag)
        {
            Mesh m = r.sharedMesh;
            Dictionary<Transform, string> keyBuf = new Dictionary<Transform, string>();
            Transform[] rb = r.bones;
            Matrix4x4 rootW2L = root.worldToLocalMatrix;
            Matrix4x4[] bp;
            // The return value is not needed: bp is null on failure, and usable checks it.
            SafeBind(m, out bp);
            // Bind poses are usable only when there is exactly one per bone.
            bool usable = bp != null && bp.Length == rb.Length;
            Matrix4x4[] mfix = new Matrix4x4[rb.Length];
            for (int i = 0; i < rb.Length; i++)
            {
                // mfix carries a mesh vertex in bind pose to where it is now in root space: bind
                // pose to bone space, bone to world, world to creature root. It is identity for
                // null bones or unusable bind poses.
                mfix[i] = rb[i] != null && usable ? rootW2L * rb[i].localToWorldMatrix * bp[i] : Matrix4x4.identity;
            }
            string origin;

            // A readable mesh is skinned here from its own bind pose and
            // bones; an unreadable one is baked, and the placement of the
            // bake that sits best on the skeleton is taken.
            Vector3[] cand;
            Vector3[] nrm = null;
            Vector2[] uv = null;
            List<int[]> tris = null;
            int[] srcBone = null;
            // Readable with usable bind poses: every vertex is skinned here on the CPU.
            if (m.isReadable && usable)
            {
                Vector3[] verts = m.vertices;
                Vector3[] nms = m.normals;
                BoneWeight[] wts = m.boneWeights;
                cand = new Vector3[verts.Length];
                srcBone = new int[verts.Length];
                bool hasN = nms != null && nms.Length == verts.Length;
                if (hasN)
                {
                    nrm = new Vector3[verts.Length];
                }
                for (int i = 0; i < verts.Length; i++)
                {
                    // Vertices past the end of the weight array are placed with bone 0's matrix
                    // and given bone 0.
                    if (i >= wts.Length)
                    {
                        cand[i] = mfix[0].MultiplyPoint3x4(verts[i]);
                        srcBone[i] = 0;
                        continue;
                    }
                    BoneWeight w = wts[i];
                    // Bone weights need not add to one, and a vertex with
                    // no weights at all would otherwise go to the origin.
                    float tw = w.weight0 + w.weight1 + w.weight2 + w.weight3;
                    // Weights of 0.5 and 0.3 sum to 0.8; dividing by it turns them into 0.625 and
                    // 0.375 of the blend.
                    if (tw < 1e-6f)
                    {
                        tw = 1f;
                    }
                    cand[i] = (mfix[w.boneIndex0].MultiplyPoint3x4(verts[i]) * w.weight0
                        + mfix[w.boneIndex1].MultiplyPoint3x4(verts[i]) * w.weight1
                        + mfix[w.boneIndex2].MultiplyPoint3x4(verts[i]) * w.weight2
                        + mfix[w.boneIndex3].MultiplyPoint3x4(verts[i]) * w.weight3) / tw;
                    if (hasN)
                    {
                        // MultiplyVector ignores translation, so normals are only turned and
                        // scaled, then renormalized.
                        nrm[i] = (mfix[w.boneIndex0].MultiplyVector(nms[i]) * w.weight0
                            + mfix[w.boneIndex1].MultiplyVector(nms[i]) * w.weight1
                            + mfix[w.boneIndex2].MultiplyVector(nms[i]) * w.weight2
                            + mfix[w.boneIndex3].MultiplyVector(nms[i]) * w.weight3).normalized;
                    }
                    // srcBone is the vertex's heaviest bone; on a tie the lower slot keeps it.
                    int bi = w.boneIndex0;
                    float bw = w.weight0;
                    if (w.weight1 > bw)
                    {
                        bw = w.weight1; bi = w.boneIndex1;
                    }
                    if (w.weight2 > bw)
                    {
                        bw = w.weight2; bi = w.boneIndex2;
                    }
                    if (w.weight3 > bw)
                    {
                        bi = w.boneIndex3;
                    }
                    srcBone[i] = bi;
                }
                // UVs and per-submesh triangles are read only when a head copy is wanted.
                if (head != null)
                {
                    uv = m.uv;
                    tris = new List<int[]>();
                    for (int i = 0; i < m.subMeshCount; i++)
                    {
                        tris.Add(m.GetTriangles(i));
                    }
                }
                // srcSpread measures the raw mesh placed by the renderer's own transform. Only the
                // log line uses its ratio to the skinned size.
                Matrix4x4 reToRoot = rootW2L * r.transform.localToWorldMatrix;
                float srcSpread = Spread(verts, reToRoot);
                float ourSpread = Spread(cand);
                origin = r.name + ": skinned from the mesh (" + verts.Length
                    + " verts, score " + Score(cand, segs, spread).ToString("0.000")
                    + ", old way off by x" + (ourSpread > 1e-5f ? srcSpread / ourSpread : 0f).ToString("0.00") + ")";
            }
            else
            {
                // The mesh is not readable, so it is baked from the skinned
                // mesh renderer instead, which the game can always do.
                Mesh baked = new Mesh();
                // useScale false: the bake leaves out the renderer's scale, which is why one
                // candidate below puts the scale back and one does not.
                r.BakeMesh(baked, false);
                Vector3[] bv = baked.vertices;
                Vector3[] bn = baked.normals;
                // An empty bake adds nothing, and the baked mesh is destroyed before returning.
                if (bv == null || bv.Length == 0)
                {
                    UnityEngine.Object.Destroy(baked);
                    diag.Add(r.name + ": unreadable and the bake came back empty");
                    return 0;
                }
                // Candidates for where the points sit, and the best one
                // wins - the "bind mesh" one only when the bind poses
                // match the bones.
                List<KeyValuePair<string, Vector3[]>> cands = new List<KeyValuePair<string, Vector3[]>>();
                // "bake" places the points through the renderer's full transform, scale included.
                Matrix4x4 bakeToRoot = rootW2L * r.transform.localToWorldMatrix;
                // "bake unscaled" uses only the renderer's position and rotation.
                Matrix4x4 worldToRoot = rootW2L * Matrix4x4.TRS(r.transform.position, r.transform.rotation, Vector3.one);
                Vector3[] bk = new Vector3[bv.Length];
                Vector3[] bu = new Vector3[bv.Length];
                for (int i = 0; i < bv.Length; i++)
                {
                    bk[i] = bakeToRoot.MultiplyPoint3x4(bv[i]);
                    bu[i] = worldToRoot.MultiplyPoint3x4(bv[i]);
                }
                cands.Add(new KeyValuePair<string, Vector3[]>("bake", bk));
                cands.Add(new KeyValuePair<string, Vector3[]>("bake unscaled", bu));
                int[] fitBone = null;
                // "bind mesh" reads the bake as if it were in bind pose and poses it again bone by
                // bone; it needs a bind pose for every bone.
                if (usable)
                {
                    Segs rawSegs = new Segs();
                    for (int i = 0; i < rb.Length; i++)
                    {
                        if (rb[i] == null)
                        {
                            continue;
                        }
                        // Column 3 of the inverse bind pose is the bone's position in the mesh's
                        // bind space.
                        Vector3 a = bp[i].inverse.GetColumn(3);
                        bool hasKid = false;
                        foreach (Transform kid in rb[i])
                        {
                            int k = Array.IndexOf(rb, kid);
                            if (k >= 0)
                            {
                                rawSegs.A.Add(a);
                                rawSegs.B.Add(bp[k].inverse.GetColumn(3));
                                rawSegs.I.Add(i);
                                hasKid = true;
                            }
                        }
                        if (!hasKid)
                        {
                            rawSegs.A.Add(a);
                            rawSegs.B.Add(a);
                            rawSegs.I.Add(i);
                        }
                    }
                    // Each baked point takes the nearest bind-space bone and is carried to root
                    // space by that bone's mfix.
                    fitBone = new int[bv.Length];
                    Vector3[] padded = new Vector3[bv.Length];
                    for (int i = 0; i < bv.Length; i++)
                    {
                        int b = Nearest(rawSegs, bv[i], out _);
                        fitBone[i] = b;
                        // With no segment found, the point falls back to its "bake" position.
                        padded[i] = b >= 0 ? mfix[b].MultiplyPoint3x4(bv[i]) : bk[i];
                    }
                    cands.Add(new KeyValuePair<string, Vector3[]>("bind mesh", padded));
                }
                // Each candidate is scored where it actually sits.
                int best = 0;
                // Starts above any real score, so the first candidate scoring below MaxValue is
                // kept.
                float bestScore = float.MaxValue;
                List<string> scores = new List<string>();
                for (int c = 0; c < cands.Count; c++)
                {
                    // Every candidate is scored against the same main skeleton, and all the scores
                    // go into the log.
                    float s = Score(cands[c].Value, segs, spread);
                    scores.Add(cands[c].Key + " " + s.ToString("0.000"));
                    // A tie goes to the earlier candidate.
                    if (s < bestScore)
                    {
                        bestScore = s;
                        best = c;
                    }
                }
                // Index 0, "bake", is kept if nothing scores lower.
                cand = cands[best].Value;
                // Bone tags from the bind-space match are kept only when that candidate won.
                if (cands[best].Key == "bind mesh")
                {
                    srcBone = fitBone;
                }
                else
                {
                    // Any other winner tags each point with the nearest bone of this renderer's
                    // skeleton, where it now sits.
                    srcBone = new int[bv.Length];
                    Segs ownSegs = Segments(rb, rootW2L);
                    for (int i = 0; i < bv.Length; i++)
                    {
                        srcBone[i] = Nearest(ownSegs, cand[i], out _);
                    }
                }
                // Normals follow the winner: the bone's mfix for "bind mesh" points that have a
                // bone, and the renderer's transform otherwise.
                if (bn != null && bn.Length == bv.Length)
                {
                    nrm = new Vector3[bv.Length];
                    for (int i = 0; i < bv.Length; i++)
                    {
                        nrm[i] = (cands[best].Key == "bind mesh" && srcBone[i] >= 0 ? mfix[srcBone[i]].MultiplyVector(bn[i]) : bakeToRoot.MultiplyVector(bn[i])).normalized;
                    }
                }
                if (head != null)
                {
                    uv = baked.uv;
                    tris = new List<int[]>();
                    for (int i = 0; i < baked.subMeshCount; i++)
                    {
                        tris.Add(baked.GetTriangles(i));
                    }
                }
                // The baked mesh is only a source of data and is not kept.
                UnityEngine.Object.Destroy(baked);
                origin = r.name + ": unreadable, used " + cands[best].Key + " ("
                    + bv.Length + " verts; scores " + string.Join(", ", scores.ToArray()) + ")";
            }
            float s0 = Score(cand, segs, spread);
            // The 0.06 limit rejects only baked meshes; a readable mesh is kept whatever it
            // scores.
            bool off = s0 > 0.06f && origin.Contains("unreadable");
            diag.Add(origin + (off ? " - OFF THE BONES (" + s0.ToString("0.000") + "), not used" : ""));
            if (off)
            {
                // Whatever was read off it is not where it is: no surface,
                // and no head to copy from it either.
                if (head != null)
                {
                    head.Info = "the surface is off the bones";
                }
                return 0;
            }

            // Every vertex gets a key, since the head copy needs all of them, while only every
            // stride-th vertex goes into the fit.
            string[] keyOfV = new string[cand.Length];
            // Keeps the fit at about 12000 points or fewer: 30000 vertices give a stride of 2, and
            // 24000 or fewer give 1.
            int stride = Mathf.Max(1, cand.Length / 12000);
            int used = 0;
            for (int i = 0; i < cand.Length; i++)
            {
                int b = srcBone[i];
                // A bone index out of range gives no key, and the point goes only into All.
                keyOfV[i] = b >= 0 && b < rb.Length ? KeyFor(rb[b], keyOf, keyBuf) : null;
                if (i % stride == 0)
                {
                    // Keyed points go in through fit.Add; points with no key go straight into All.
                    if (keyOfV[i] != null)
                    {
                        fit.Add(keyOfV[i], cand[i]);
                    }
                    else
                    {
                        fit.All.Add(cand[i]);
                    }
                    used++;
                }
            }
            if (head != null)
            {
                // The copy needs a normal and a UV for every vertex as well as the triangles.
                if (nrm != null && uv != null && uv.Length == cand.Length && tris != null)
                {
                    head.Pos = cand;   // the copy is cut from this same mesh
                    head.Nrm = nrm;
                    head.Uv = uv;
                    head.Keys = keyOfV;
                    head.Tris = tris;
                }
                else
                {
                    head.Info = "no normals/uv";
                }
            }
            return used;
        }

        /// <summary>
        /// The diagonal of the bounding box, taken over at most about 2000 points: a box 1 by 2 by
        /// 2 gives 3. An empty array gives 0.
        /// </summary>
        static float Spread(Vector3[] v)
        {
            if (v.Length == 0)
            {
                return 0f;
            }
            Bounds b = new Bounds(v[0], Vector3.zero);
            for (int i = 0; i < v.Length; i += Mathf.Max(1, v.Length / 2000))
            {
                b.Encapsulate(v[i]);
            }
            return b.size.magnitude;
        }

        /// <summary>
        /// The same measure after moving each point by m. It needs at least one point.
        /// </summary>
        static float Spread(Vector3[] v, Matrix4x4 m)
        {
            Bounds b = new Bounds(m.MultiplyPoint3x4(v[0]), Vector3.zero);
            for (int i = 0; i < v.Length; i += Mathf.Max(1, v.Length / 2000))
            {
                b.Encapsulate(m.MultiplyPoint3x4(v[i]));
            }
            return b.size.magnitude;
        }

        /// <summary>
        /// Takes every point, with no sampling; it needs at least one point.
        /// </summary>
        static float Spread(List<Vector3> v)
        {
            Bounds b = new Bounds(v[0], Vector3.zero);
            foreach (Vector3 p in v)
            {
                b.Encapsulate(p);
            }
            return b.size.magnitude;
        }

        // The creature's own head and neck triangles, cut from the sampled
        // surface and moved into place as a second head.
        class HeadCopy
        {
            /// <summary>
            /// Pos, Nrm, Uv and Keys are indexed by the source vertex, and Tris holds the source's
            /// triangles per submesh.
            /// </summary>
            public Vector3[] Pos;
            public Vector3[] Nrm;
            public Vector2[] Uv;
            public string[] Keys;
            public List<int[]> Tris;
            public string Info = "no data";

            /// <summary>
            /// Keeps only the triangles whose three corners are all on Head, Neck or Jaw, and moves
            /// them by xf into a new mesh.
            /// </summary>
            public Mesh Build(Matrix4x4 xf, int subs)
            {
                if (Pos == null || Tris == null)
                {
                    return null;
                }
                Dictionary<int, int> map = new Dictionary<int, int>();
                List<Vector3> v = new List<Vector3>();
                List<Vector3> n = new List<Vector3>();
                List<Vector2> uv = new List<Vector2>();
                bool Want(int j)
                {
                    return Keys[j] == "Head" || Keys[j] == "Neck" || Keys[j] == "Jaw";
                }
                // The first time a source vertex is used it is copied through xf; later triangles
                // share that copy.
                int M(int k)
                {
                    if (map.TryGetValue(k, out int at))
                    {
                        return at;
                    }
                    at = v.Count;
                    map[k] = at;
                    v.Add(xf.MultiplyPoint3x4(Pos[k]));
                    n.Add(xf.MultiplyVector(Nrm[k]).normalized);
                    uv.Add(Uv[k]);
                    return at;
                }
                // One list per source submesh, even an empty one, so submesh i still matches the
                // creature's material i.
                List<List<int>> subTris = new List<List<int>>();
                int count = 0;
                foreach (int[] t in Tris)
                {
                    List<int> kept = new List<int>();
                    for (int i = 0; i + 2 < t.Length; i += 3)
                    {
                        if (Want(t[i]) && Want(t[i + 1]) && Want(t[i + 2]))
                        {
                            kept.Add(M(t[i]));
                            kept.Add(M(t[i + 1]));
                            kept.Add(M(t[i + 2]));
                            count++;
                        }
                    }
                    subTris.Add(kept);
                }
                // Under 30 triangles is too little to be a head, and null sends the caller to the
                // made-up head.
                if (count < 30)
                {
                    Info = "only " + count + " head triangles";
                    return null;
                }
                Mesh mesh = new Mesh { name = "fef_cpart_ettinhead" };
                // 16-bit indices reach only 65535, so larger copies switch to 32-bit.
                if (v.Count > 65000)
                {
                    mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                }
                mesh.SetVertices(v);
                mesh.SetNormals(n);
                mesh.SetUVs(0, uv);
                mesh.subMeshCount = subTris.Count;
                for (int i = 0; i < subTris.Count; i++)
                {
                    mesh.SetTriangles(subTris[i], i);
                }
                mesh.RecalculateBounds();
                Info = count + " triangles";
                return mesh;
            }
        }

        // A mesh bound to one bone, placed by the same bind pose as the
        // renderer so it is posed exactly like the body under it.
        static GameObject Attach(Transform parent, string name, Mesh mesh, Material[] mats, Transform bone, Matrix4x4 bindRoot, int layer)
        {
            // The piece takes the creature's layer and is parented without keeping world position.
            GameObject go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            Renderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = mats;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            FefCreaturePart part = go.AddComponent<FefCreaturePart>();
            part.Bone = bone;
            part.BoneName = bone.name;
            // Offset is the bind pose inverted; Place is called at once, so the piece starts posed
            // on its bone.
            part.Offset = bindRoot.inverse;
            part.Place();
            return go;
        }

        // The material the pieces share: a tinted armour material from the
        // game, or the creature's own when none is found.
        static Material Template(SkinnedMeshRenderer creature)
        {
            // A template that is already set wins over the search below.
            if (GearMaterials.Template != null)
            {
                return GearMaterials.Template;
            }
            // The first of these game prefabs that has a renderer with a _Color material gives the
            // template; a prefab that throws is skipped.
            foreach (string name in new[] { "ArmorIronChest", "HelmetIron", "ArmorBronzeChest" })
            {
                try
                {
                    GameObject g = PrefabManager.Cache.GetPrefab<GameObject>(name);
                    if (g == null)
                    {
                        continue;
                    }
                    foreach (Renderer r in g.GetComponentsInChildren<Renderer>(true))
                    {
                        // Particle renderers are left out, so the search does not pick up an
                        // effect's material.
                        if ((object)r is ParticleSystemRenderer)
                        {
                            continue;
                        }
                        if (r.sharedMaterial != null && r.sharedMaterial.HasProperty("_Color"))
                        {
                            return r.sharedMaterial;
                        }
                    }
                }
                catch { }
            }
            // Without any armour material, the creature's own first material is used.
            return creature.sharedMaterial;
        }

        // Helmets sit on the head bone like the parts, so a creature that
        // wears one would have its plate put on top of a helmet that looks
        // nothing like it. The creature's own helmets go, so the parts are
        // the only head there is.
        static void StripHelmets(GameObject prefab, string id)
        {
            // Only a Humanoid carries item lists; anything else is left alone.
            Humanoid h = prefab.GetComponent<Humanoid>();
            if (h == null)
            {
                return;
            }
            int removed = 0;
            // Counts as it filters, so removed is the number of helmet entries taken out of all
            // the lists together.
            bool IsHelmet(GameObject g)
            {
                ItemDrop d = g != null ? g.GetComponent<ItemDrop>() : null;
                if (d != null && d.m_itemData?.m_shared != null && d.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet)
                {
                    removed++;
                    return true;
                }
                return false;
            }
            if (h.m_defaultItems != null)
            {
                // Default items, random armour and every random set are all filtered, so no path
                // can hand the creature a helmet.
                h.m_defaultItems = h.m_defaultItems.Where(g => !IsHelmet(g)).ToArray();
            }
            if (h.m_randomArmor != null)
            {
                h.m_randomArmor = h.m_randomArmor.Where(g => !IsHelmet(g)).ToArray();
            }
            if (h.m_randomSets != null)
            {
                // Null sets, and sets with no item list, are left as they are.
                foreach (Humanoid.ItemSet set in h.m_randomSets)
                {
                    if (set?.m_items != null)
                    {
                        set.m_items = set.m_items.Where(g => !IsHelmet(g)).ToArray();
                    }
                }
            }
            if (removed > 0)
            {
                Jotunn.Logger.LogInfo("Creature parts: " + id + ": took off " + removed + " helmet item(s) that would hide its head parts");
            }
        }

        /// <summary>
        /// Reset at the start of each DressRagdoll call and set on every way out, so it always
        /// describes the last call.
        /// </summary>
        public static string LastDress = "";   // what the last dressing reported

        // A ragdoll is given copies of the prefab's parts, each on the
        // ragdoll's bone of the same path or name.
        public static int DressRagdoll(GameObject ragdoll, string prefabName)
        {
            LastDress = "";
            // Without the scene, the prefab cannot be looked up by name.
            if (ragdoll == null || ZNetScene.instance == null)
            {
                return 0;
            }
            // Parts it already carries stay when every one is on one of its
            // own bones and shown; otherwise they are replaced.
            List<FefCreaturePart> had = On(ragdoll);
            // Keeps the parts only when there are some and every one is on a bone inside this
            // ragdoll, active and shown.
            if (had.Count > 0 && had.All(p => p.Bone != null && p.Bone.IsChildOf(ragdoll.transform)
                && p.gameObject.activeInHierarchy && p.GetComponent<MeshRenderer>() != null && p.GetComponent<MeshRenderer>().enabled))
            {
                LastDress = "already wears " + had.Count;
                return 0;
            }
            foreach (FefCreaturePart p in had)
            {
                // Destroy runs at the end of the frame, so these objects are still in the
                // hierarchy during the rest of this call.
                UnityEngine.Object.Destroy(p.gameObject);
            }
            // Copies without their part component would never follow a bone.
            int loose = 0;
            foreach (MeshRenderer mr in ragdoll.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (mr.name.StartsWith(Prefix) && mr.GetComponent<FefCreaturePart>() == null)
                {
                    // Switched off at once because the Destroy waits for the end of the frame.
                    mr.enabled = false;
                    UnityEngine.Object.Destroy(mr.gameObject);
                    loose++;
                }
            }
            // The parts are copied from the prefab's own live parts.
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                LastDress = "no prefab " + prefabName;
                return 0;
            }
            FefCreaturePart[] parts = On(prefab).ToArray();
            if (parts.Length == 0)
            {
                LastDress = "the prefab has no parts";
                return 0;
            }
            Dictionary<string, Transform> boneAt = new Dictionary<string, Transform>();
            // The first transform with a given name wins, and part objects are never taken as
            // bones.
            foreach (Transform t in ragdoll.GetComponentsInChildren<Transform>(true))
            {
                if (!boneAt.ContainsKey(t.name) && t.GetComponent<FefCreaturePart>() == null)
                {
                    boneAt[t.name] = t;
                }
            }
            int made = 0;
            // The ragdoll is named after the prefab, so an "FEF_" in front is dropped to get the
            // id: "FEF_X" asks for "X".
            if (FefCreaturePartModels.HidesBody(prefabName.StartsWith("FEF_") ? prefabName.Substring(4) : prefabName))
            {
                HideBody(ragdoll, null);
            }
            List<string> gone = new List<string>();
            foreach (FefCreaturePart p in parts)
            {
                // The same path as on the prefab first, the bone's name second.
                Transform bt = null;
                // The same path under the ragdoll is tried first, which tells apart bones that
                // share a name.
                if (p.Bone != null && p.Bone.IsChildOf(prefab.transform))
                {
                    bt = ragdoll.transform.Find(PathFrom(prefab.transform, p.Bone));
                }
                if (bt == null && !string.IsNullOrEmpty(p.BoneName))
                {
                    boneAt.TryGetValue(p.BoneName, out bt);
                }
                if (bt == null)
                {
                    // Parts with no bone to go on are listed in LastDress.
                    gone.Add(p.BoneName);
                    continue;
                }
                MeshFilter f = p.GetComponent<MeshFilter>();
                MeshRenderer mr = p.GetComponent<MeshRenderer>();
                if (f == null || mr == null)
                {
                    continue;
                }
                // Each copy shares the prefab part's mesh and materials, takes the bone's layer,
                // and hangs under the ragdoll root with the same offset.
                GameObject go = new GameObject(p.name) { layer = bt.gameObject.layer };
                go.transform.SetParent(ragdoll.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = f.sharedMesh;
                go.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
                FefCreaturePart fp = go.AddComponent<FefCreaturePart>();
                fp.Bone = bt;
                fp.BoneName = p.BoneName;
                fp.Offset = p.Offset;
                fp.Place();
                made++;
            }
            LastDress = "dressed " + made + " of " + parts.Length
                + (had.Count > 0 ? " (replaced " + had.Count + " cut-off copies)" : "")
                + (loose > 0 ? " (removed " + loose + " loose copies)" : "")
                + (gone.Count > 0 ? ", no bone " + string.Join("/", gone.ToArray()) : "");
            // The count of parts placed, which can be fewer than the prefab has.
            return made;
        }

        // The parts on a creature.
        public static List<FefCreaturePart> On(GameObject creature)
        {
            // A null creature gives an empty list. The prefix filter keeps out any FefCreaturePart
            // that was not made here.
            if (creature == null)
            {
                return new List<FefCreaturePart>();
            }
            return creature.GetComponentsInChildren<FefCreaturePart>(true)
                .Where(p => p.name.StartsWith(Prefix)).ToList();
        }
    }
}
