/*
 * Runs a staged self-test that puts every generated race look on both body models, checks it,
 * takes head photos, and then checks the helmet and hat rules on one race. Run forwards the steps
 * that Steps builds. Each step is a closure handed to Step.Invoke with a delay, so the helper
 * checks run later, one step at a time. The helpers are Pick, CheckLook, Photos, EyeSeats,
 * CheckHelm and CheckKit. They report through Log and fail by throwing from E. The setup step
 * saves the race, body model, worn helmet and shoulder items and debug time of day, and the last
 * step puts them back. Setup also empties the shared problem lists that CheckLook later requires
 * to be empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn;
using UnityEngine;

namespace FairyRace
{
    /// <summary>v272: every generated race look on both bodies: the sculpted head and its shape, the baked
    /// head skin, the generated parts on the skin, the eyes in their sockets, the helmet and hat rules,
    /// and photos of each head.</summary>
    public static class FefSelfTest272
    {
        /// <summary>how far a head part's nearest vertex may be from the posed skin (m)</summary>
        private const float SkinReach = 0.01f;

        /// <summary>the furthest a body part's nearest skin point may be from the bone it rides</summary>
        private const float BodyReach = 0.025f;

        /// <summary>how far an eye may move in its socket, in radii of its disc</summary>
        private const float EyeSeat = 0.75f;

        /// <summary>
        /// The single failure path for every check: a false condition becomes an exception whose
        /// message is the given text, so a step fails on its first unmet condition.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok)
            {
                throw new Exception(what);
            }
        }

        /// <summary>the v272 gallery's folder</summary>
        public static string Dir
        {
            // Photos go to one folder per race under this path. Photos creates the race folder
            // before shooting, and the setup step creates this one.
            get { return Path.Combine(Path.Combine(Paths.BepInExRootPath, "fef-photos"), "race3d"); }
        }

        /// <summary>the dumps the Blender pipeline reads</summary>
        private static string DumpDir
        {
            // The full run writes head_model0.txt and head_model1.txt here and then checks that
            // both exist.
            get { return Path.Combine(Paths.BepInExRootPath, "fef-dragonborn"); }
        }

        /// <summary>every race that has a generated look, worn on both bodies and checked; filter: race ids,
        /// colours or a family prefix, "+"-separated</summary>
        [FefScope("race3d", "v272",
            Doc = "every generated race look (tools/racegen) on both bodies: shape, kit, head skin, "
                + "parts on the skin, eyes, helmets, photos; filter: race ids, colours or a family prefix, '+'-separated")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Forwards each object from Steps unchanged, so the caller drives the same sequence of
            // step results.
            foreach (object x in Steps(player, Step, Log, filter))
            {
                yield return x;
            }
        }

        /// <summary>what the generator made: a look with a head shape of three levels, and a head part
        /// with a model or a head texture in the shape</summary>
        public static bool IsGenerated(string race)
        {
            // A race counts only if it has a look that names a shape.
            LookSpec look = RaceLooks.Get(race);
            if (look == null || string.IsNullOrEmpty(look.Shape))
            {
                return false;
            }
            HeadShape shape = HeadShape.Get(look.Shape);
            // Shapes with any other number of levels are rejected, even when they have parts or
            // textures.
            if (shape == null || shape.Levels != 3)
            {
                return false;
            }
            // Either a head-bone part with a model of its own is enough, or failing that, a
            // texture entry in the shape with an albedo map.
            if (look.Parts.Any(p => p.Bone == "Head" && !string.IsNullOrEmpty(p.Model)))
            {
                return true;
            }
            return shape.Tex.Any(t => t != null && !string.IsNullOrEmpty(t.Albedo));
        }

        /// <summary>the generated races, keys starting with "_" excluded, in ordinal order</summary>
        public static List<string> Generated()
        {
            // Keys beginning with an underscore are left out, and the ordinal sort keeps the run
            // order fixed regardless of culture.
            return RaceLooks.Specs.Keys.Where(k => !k.StartsWith("_") && IsGenerated(k))
                .OrderBy(k => k, StringComparer.Ordinal).ToList();
        }

        /// <summary>the generated races the filter names; all of them without a filter</summary>
        private static List<string> Pick(string filter)
        {
            List<string> all = Generated();
            // A null or empty filter selects every generated race; the full run also does this.
            if (string.IsNullOrEmpty(filter))
            {
                return all;
            }
            // Entries are trimmed and lowercased, and empty pieces are dropped, so "red+ +elf"
            // gives the two entries "red" and "elf".
            List<string> want = filter.Split('+').Select(s => s.Trim().ToLowerInvariant())
                .Where(s => s.Length > 0).ToList();
            // a race id, colour or prefix; a name without its "dragonborn" prefix matches too
            return all.Where(r => {
                // Matching ignores case. A race matches an entry equal to its id, a prefix of its
                // id, or its id with the leading "dragonborn" removed, so "dragonbornred" matches
                // "red" through the last rule and "dragon" through the prefix rule.
                string l = r.ToLowerInvariant();
                return want.Any(w => l == w || l.StartsWith(w)
                    || (l.StartsWith("dragonborn") && l.Substring("dragonborn".Length) == w));
            }).ToList();
        }

        /// <summary>male/female, the gallery's names</summary>
        private static string Sex(int model)
        {
            // Only model index 1 is female; every other index, 0 included, is named male.
            return model == 1 ? "female" : "male";
        }

        /// <summary>photos straight ahead, three quarters and in profile, of the head: the Head bone
        /// where the body has one, 1.6 m above the feet where it doesn't</summary>
        private static void Photos(Player player, string race, int model)
        {
            // The Head bone is looked up on the equipment's gear body, and the fallback point is
            // 1.6 m up from the player's position.
            GearBody gear = GearBody.Of(player.m_visEquipment);
            Transform t = player.transform;
            Vector3 fwd = t.forward, side = t.right, up = Vector3.up;
            // Every camera offset below is multiplied by the Visual child's x scale, so a
            // scaled-up race keeps the same framing; without that child the factor is 1.
            float s = t.Find("Visual") != null ? t.Find("Visual").localScale.x : 1f;
            Transform anchor = gear.Bone("Head");
            // The aim point is 0.1 m (scaled) above the head anchor.
            Vector3 head = (anchor != null ? anchor.position : t.position + up * 1.6f)
                + up * 0.1f * s;
            string dir = Path.Combine(Dir, race);
            Directory.CreateDirectory(dir);
            // Three shots per body, named by sex: face from the front, three-quarter from front
            // and right, and profile from the right side. Each aims slightly below the head point
            // and is passed a 30 or 32 and a 900 to the shooter.
            FefSelfTest180.Shot(Sex(model) + "_face.jpg", head + (fwd * EyeSeat + up * 0.03f) * s,
                head - up * 0.02f * s, 30f, 900, dir);
            FefSelfTest180.Shot(Sex(model) + "_3q.jpg", head + (fwd * 0.6f + side * 0.5f + up * 0.06f) * s,
                head - up * SkinReach * s, 32f, 900, dir);
            FefSelfTest180.Shot(Sex(model) + "_profile.jpg", head + (side * 0.8f + fwd * 0.08f) * s,
                head + (fwd * 0.08f - up * 0.02f) * s, 32f, 900, dir);
        }

        /// <summary>the character's meshes named racepart_model_&lt;Model&gt; or racepart_model_&lt;ModelF&gt;
        /// of one of the look's parts</summary>
        private static List<MeshFilter> GeneratedParts(Player player, LookSpec spec)
        {
            // Both the male and female model names of every modelled part are collected, so meshes
            // for either body are found.
            HashSet<string> models = new HashSet<string>(spec.Parts.Where(p => !string.IsNullOrEmpty(p.Model))
                .SelectMany(p => new[] { p.Model, p.ModelF }).Where(m => !string.IsNullOrEmpty(m)));
            // Inactive children are included, and a mesh matches by name prefix, so a model name
            // also matches any longer name that starts with it.
            return player.GetComponentsInChildren<MeshFilter>(true).Where(m =>
                m.sharedMesh != null && m.sharedMesh.name.StartsWith("racepart_model_")
                && models.Any(x => m.sharedMesh.name.StartsWith("racepart_model_" + x))).ToList();
        }

        /// <summary>one race's look on the worn body: the sculpted head and its shape, the baked head
        /// skin, the generated parts with their maps and on the skin, the eyes in their sockets</summary>
        private static void CheckLook(Player player, string race, Action<string> Log)
        {
            // The checks read the worn body's model index, mesh and materials after the race was
            // set by the previous step.
            VisEquipment vis = player.GetComponent<VisEquipment>();
            int model = vis.m_modelIndex;
            LookSpec spec = RaceLooks.Get(race);
            E(spec != null, race + ": no look");
            HeadShape shape = HeadShape.Get(spec.Shape);
            // The shape lookup's problem list is put in the message so a failed load explains
            // itself.
            E(shape != null, race + ": no head shape: " + string.Join("; ", HeadShape.Problems.ToArray()));

            Mesh mesh = vis.m_bodyModel.sharedMesh;
            // Logs the sculptor's last report before the checks, so it is in the log even when the
            // next check fails.
            Log("  " + race + " " + Sex(model) + ": " + FefHeadSculpt.LastInfo);
            // The worn mesh must be the sculpted copy, and the shape applied to it must be the one
            // the look names.
            E(FefHeadSculpt.IsSculpted(mesh), race + ": the body isn't the sculpted copy");
            HeadShape onMesh = FefHeadSculpt.ShapeOf(vis);
            E(onMesh != null && onMesh.Name == spec.Shape, race + ": the head wears "
                + (onMesh != null ? onMesh.Name : "no shape") + ", not " + spec.Shape);
            E(shape.Levels == 3, race + ": the shape asks for " + shape.Levels
                + " levels, the generator makes them on 3");
            // For example, a shape with 2800 points for body 1 fails here, even though it has
            // three levels.
            E(shape.Points(model) > 3000, race + ": the head shape has only " + shape.Points(model)
                + " points for body " + model);

            List<MeshFilter> parts = GeneratedParts(player, spec);
            // A plate part with a model is preferred as the reference part; otherwise the first
            // head part with a model is used.
            LookPart first = spec.Parts.FirstOrDefault(p => p.Kind == "plate" && !string.IsNullOrEmpty(p.Model))
                ?? spec.Parts.FirstOrDefault(p => p.Bone == "Head" && !string.IsNullOrEmpty(p.Model));
            if (first == null)
            {
                Log("    " + race + ": no generated parts (the shape and the baked head skin)");
            }
            else
            {
                // The female body uses ModelF when the part has one; otherwise both bodies expect
                // Model.
                string want = "racepart_model_" + (model == 1 && !string.IsNullOrEmpty(first.ModelF) ? first.ModelF : first.Model);
                List<MeshFilter> named = parts.Where(m => m.sharedMesh.name.StartsWith(want)).ToList();
                bool single = first.Kind == "plate";
                // A plate must appear exactly once. Another kind may appear once or as a pair, for
                // example left and right copies.
                E(single ? named.Count == 1 : named.Count >= 1 && named.Count <= 2,
                    race + ": " + named.Count + " " + first.Kind + " meshes named " + want
                    + " (" + (single ? "one" : "one or a pair") + " expected): "
                    + string.Join("; ", FefRaceParts.ModelProblems.ToArray()));
                // Every part with a model should have at least one mesh on the body, so the found
                // count must reach the count of modelled parts.
                int generatedCount = spec.Parts.Count(p => !string.IsNullOrEmpty(p.Model));
                E(parts.Count >= generatedCount, race + ": " + parts.Count
                    + " generated parts on the body, the look lists " + generatedCount);
            }
            foreach (MeshFilter f in parts)
            {
                MeshRenderer r = f.GetComponent<MeshRenderer>();
                // The owning part is found by the same prefix rule as GeneratedParts, trying Model
                // first and then ModelF.
                LookPart owner = spec.Parts.FirstOrDefault(x =>
                    (!string.IsNullOrEmpty(x.Model) && f.sharedMesh.name.StartsWith("racepart_model_" + x.Model))
                    || (!string.IsNullOrEmpty(x.ModelF) && f.sharedMesh.name.StartsWith("racepart_model_" + x.ModelF)));
                // A part marked mat=body must share the body's first material. Any other part, or
                // one with no owner found, must have both a colour texture and a _BumpMap texture.
                if (owner != null && owner.Mat == "body")
                {
                    E(r != null && r.sharedMaterial == vis.m_bodyModel.materials[0],
                        race + ": " + f.sharedMesh.name + " doesn't wear the body's skin material (mat=body)");
                }
                else
                {
                    E(r != null && r.sharedMaterial != null && r.sharedMaterial.mainTexture != null,
                        race + ": " + f.sharedMesh.name + " has no baked colour map");
                    E(r.sharedMaterial.HasProperty("_BumpMap") && r.sharedMaterial.GetTexture("_BumpMap") != null,
                        race + ": " + f.sharedMesh.name + " has no baked normal map");
                }
            }

            // The body's _MainTex name and size are logged together with the sculptor's head-skin
            // report.
            Texture tex = vis.m_bodyModel.material.GetTexture("_MainTex");
            Log("    head skin: " + (tex != null ? tex.name + " " + tex.width + "x" + tex.height : "none")
                + "; " + FefHeadSculpt.HeadSkinInfo);
            E(FefHeadSculpt.HeadSkinOn(vis), race + ": the baked head skin isn't on: "
                + string.Join("; ", FefHeadSculpt.HeadSkinProblems.ToArray()));
            // The shape keeps one texture entry per body, and the model index is clamped to 0 or 1
            // to pick it.
            HeadShape.HeadTex wantTex = shape.Tex[Mathf.Clamp(model, 0, 1)];
            // The expected texture is matched by name: an albedo named X_Albedo passes when the
            // body texture's name contains X.
            E(wantTex != null && tex != null && tex.name.Contains(wantTex.Albedo.Replace("_Albedo", "")),
                race + ": _MainTex is " + (tex != null ? tex.name : "none") + ", not the baked head skin "
                + (wantTex != null ? wantTex.Albedo : "(none in the shape file)"));
            // These lists are emptied only in the setup step, so a problem recorded while an
            // earlier race or body was on also fails every later look.
            E(FefRaceParts.ModelProblems.Count == 0, race + ": part problems: "
                + string.Join("; ", FefRaceParts.ModelProblems.ToArray()));
            E(FefHeadSculpt.HeadSkinProblems.Count == 0, race + ": head skin problems: "
                + string.Join("; ", FefHeadSculpt.HeadSkinProblems.ToArray()));
            E(HeadShape.Problems.Count == 0, race + ": head shape problems: "
                + string.Join("; ", HeadShape.Problems.ToArray()));

            SkinnedMeshRenderer body = vis.m_bodyModel;
            Mesh baked = new Mesh();
            // Bakes the skinned body in its current pose; the baked vertices are copied out before
            // the temporary mesh is destroyed.
            body.BakeMesh(baked, true);
            Vector3[] posd = baked.vertices;
            UnityEngine.Object.Destroy(baked);
            // A bake of 1000 vertices or fewer is treated as a failed bake.
            E(posd.Length > 1000, race + ": the posed body bake has " + posd.Length + " vertices");
            // The Head bone's world position is the reference for choosing which space the baked
            // vertices are in.
            Vector3 headBone = GearBody.Of(vis).Bone("Head").position;
            // the space the bake's vertices are in: the one whose bounds reach the head bone and stand
            // the body's height
            (string, Matrix4x4)[] spaces = new (string, Matrix4x4)[]
            {
                ("rotation+position", Matrix4x4.TRS(body.transform.position, body.transform.rotation, Vector3.one)),
                ("localToWorld", body.transform.localToWorldMatrix),
                ("world", Matrix4x4.identity)
            };
            // The best candidate is the one with the lowest score, starting from float.MaxValue,
            // so the first space tried always sets it.
            Vector3[] best = null;
            string bestSpace = "";
            Bounds bestB = default(Bounds);
            float bestScore = float.MaxValue;
            foreach ((string space, Matrix4x4 mtx) in spaces)
            {
                // Every baked vertex is mapped through the candidate matrix, and the bounds grow
                // from the first mapped point.
                Vector3[] pts = posd.Select(v => mtx.MultiplyPoint3x4(v)).ToArray();
                Bounds bb = new Bounds(pts[0], Vector3.zero);
                foreach (Vector3 pt in pts)
                {
                    bb.Encapsulate(pt);
                }
                // The score is the squared distance from the bounds to the head bone, plus 0.01
                // times the gap between the bounds' height and 1.8 m times the player's scale.
                // Reaching the head bone therefore outweighs a height mismatch: a 0.2 m height gap
                // adds only 0.002.
                float score = bb.SqrDistance(headBone)
                    + Mathf.Abs(bb.size.y - 1.8f * player.transform.lossyScale.y) * SkinReach;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = pts;
                    bestSpace = space;
                    bestB = bb;
                }
            }
            Log("    posed body (" + bestSpace + "): " + best.Length + " vertices, bounds centre "
                + (bestB.center - player.transform.position).ToString("F2") + " from the feet, size "
                + bestB.size.ToString("F2"));
            // The chosen bounds must have a squared distance to the head bone below 0.01, that is,
            // reach within 0.1 m of it.
            E(bestB.SqrDistance(headBone) < SkinReach,
                race + ": the posed body doesn't reach the head bone in any space tried");

            // The same Visual x scale that Photos uses widens the allowed skin distance.
            float s = player.transform.Find("Visual") != null ? player.transform.Find("Visual").localScale.x : 1f;
            FefRaceModelBody tripo = player.GetComponent<FefRaceModelBody>();
            // While the race model body is shown, the distance checks on code-built parts are
            // skipped.
            if (tripo != null && tripo.Shown)
            {
                Log("    Tripo body shown: " + parts.Count
                    + " code-built part(s) are hidden by design; skin distance not checked");
            }
            else
            {
                foreach (MeshFilter f in parts)
                {
                    Bounds b = f.GetComponent<MeshRenderer>().bounds;
                    // Only baked skin points within 0.2 m of the part's bounds are compared,
                    // because 0.04 is a squared distance. When none are that close, the whole body
                    // is used.
                    Vector3[] near = best.Where(p => b.SqrDistance(p) < 0.04f).ToArray();
                    if (near.Length == 0)
                    {
                        near = best;
                    }
                    Vector3[] pv = f.sharedMesh.vertices;
                    float dist = float.MaxValue;
                    // Every third vertex of the part is sampled, and the smallest squared distance
                    // to any nearby skin point is kept.
                    for (int i = 0; i < pv.Length; i += 3)
                    {
                        Vector3 wp = f.transform.TransformPoint(pv[i]);
                        foreach (Vector3 q in near)
                        {
                            float dd = (q - wp).sqrMagnitude;
                            if (dd < dist)
                            {
                                dist = dd;
                            }
                        }
                    }
                    dist = Mathf.Sqrt(dist);
                    Log("    " + f.sharedMesh.name + ": " + pv.Length + " vertices, bounds centre "
                        + (b.center - player.transform.position).ToString("F2") + " from the feet, nearest skin "
                        + (dist * 100f).ToString("0.00") + " cm (" + near.Length + " skin points near it)");
                    LookPart pspec = spec.Parts.FirstOrDefault(x =>
                        (!string.IsNullOrEmpty(x.Model) && f.sharedMesh.name.StartsWith("racepart_model_" + x.Model))
                        || (!string.IsNullOrEmpty(x.ModelF) && f.sharedMesh.name.StartsWith("racepart_model_" + x.ModelF)));
                    // The limit is 2.5 cm for a part on another bone and 1 cm for a head part,
                    // times the scale. A part with no owner found uses the head limit. At scale
                    // 1.2 a head part may sit 1.2 cm from the skin.
                    float reach = (pspec != null && pspec.Bone != "Head" ? BodyReach : SkinReach) * s;
                    if (pspec != null && pspec.Bone != "Head")
                    {
                        // a body part is measured against the skin its bone carries from the bind pose
                        Mesh sm = body.sharedMesh;
                        // The part's bone is found by name among the renderer's bones, and its
                        // index must also have a bind pose in a readable mesh.
                        int bi = Array.FindIndex(body.bones, t => t != null && t.name == pspec.Bone);
                        E(sm.isReadable && bi >= 0 && bi < sm.bindposes.Length, race + ": can't carry the skin on "
                            + pspec.Bone + " (readable " + sm.isReadable + ", bone " + bi + ")");
                        // The bone's current transform times its bind pose carries every bind-pose
                        // vertex as if it were fully weighted to that bone, which gives a skin
                        // surface that follows the bone's pose.
                        Matrix4x4 carry = body.bones[bi].localToWorldMatrix * sm.bindposes[bi];
                        Vector3[] carried = sm.vertices.Select(v => carry.MultiplyPoint3x4(v))
                            .Where(q => b.SqrDistance(q) < 0.04f).ToArray();
                        float cd = float.MaxValue;
                        // With no carried points within 0.2 m of the part, the distance stays
                        // float.MaxValue and the limit check below fails.
                        if (carried.Length != 0)
                        {
                            for (int i = 0; i < pv.Length; i += 3)
                            {
                                Vector3 wp = f.transform.TransformPoint(pv[i]);
                                foreach (Vector3 q in carried)
                                {
                                    float dd = (q - wp).sqrMagnitude;
                                    if (dd < cd)
                                    {
                                        cd = dd;
                                    }
                                }
                            }
                        }
                        // For body parts, this carried distance replaces the posed-skin distance
                        // before the limit check.
                        dist = Mathf.Sqrt(cd);
                        Log("    " + f.sharedMesh.name + ": against the skin carried by " + pspec.Bone
                            + " from the bind pose " + (dist * 100f).ToString("0.00") + " cm ("
                            + carried.Length + " skin points near it)");
                    }
                    // The check compares the distance with the scaled limit, and the message shows
                    // both in centimetres.
                    E(dist <= reach, race + ": " + f.sharedMesh.name + " is " + (dist * 100f).ToString("0.0")
                        + " cm from the skin (within " + (reach * 100f).ToString("0.0") + " expected)");
                }
            }

            LookSpec look = RaceLooks.Get(race);
            // A look with a head plate whose model name ends in Hair skips the eye check and ends
            // here.
            bool plated = look != null && look.Parts.Any(p => p.Kind == "plate" && p.Bone == "Head"
                && p.Model != null && p.Model.EndsWith("Hair"));
            if (plated)
            {
                Log("    eyes: " + race + " wears its own head (the vanilla eyes are inside it)");
                return;
            }
            // The eyes are measured against the unsculpted source mesh, which must be readable.
            Mesh src = FefHeadSculpt.SourceOf(mesh);
            E(src != null && src.isReadable, race + ": no readable source body to measure the eyes against");
            // If the Head bone is not among the renderer's bones the index is -1, EyeSeats reports
            // no head bone weights with zero discs found, and the count check fails.
            int headIdx = Array.IndexOf(body.bones, GearBody.Of(vis).Bone("Head"));
            string seats = EyeSeats(src, mesh, headIdx, out float worst, out int found, out float growth);
            Log("    eyes: " + seats);
            // Both eyes must be found, and neither may have shifted more than 0.75 of its disc
            // radius relative to its socket.
            E(found == 2, race + ": " + found + " eye discs found on the body (2 expected): " + seats);
            E(worst <= EyeSeat, race + ": an eye moved in its socket by " + worst.ToString("0.00")
                + " of its radius (limit " + EyeSeat + "): " + seats);
        }

        /// <summary>The races that keep the vanilla look</summary>
        public static readonly string[] Baseline = new string[] { "Human", "VersatileHuman", "HalfElf" };

        /// <summary>races with no look yet</summary>
        public static readonly string[] Pending = new string[0];

        /// <summary>the eye discs of the source body (small welded pieces on the head bone) and how far
        /// the sculpt moved each against its socket, in radii of the disc</summary>
        internal static string EyeSeats(Mesh src, Mesh sculpted, int headIdx, out float worst, out int found,
            out float growth)
        {
            // The early returns below leave worst at 0, found at 0 and growth at float.MaxValue,
            // so callers fail on the disc count.
            worst = 0f;
            found = 0;
            growth = float.MaxValue;
            Vector3[] sv = src.vertices, cv = sculpted.vertices;
            // The sculpted copy must have at least as many vertices as the source, because source
            // indices are reused on it.
            if (cv.Length < sv.Length)
            {
                return "the sculpted copy has fewer vertices than its source";
            }
            int[] subOf = new int[sv.Length];
            for (int i = 0; i < sv.Length; i++)
            {
                // A value of -1 marks a vertex that no triangle uses.
                subOf[i] = -1;
            }
            List<int> tri = new List<int>();
            for (int s = 0; s < src.subMeshCount; s++)
            {
                foreach (int x in src.GetTriangles(s))
                {
                    tri.Add(x);
                    // A vertex used by sub-mesh 0 stays at 0; any other keeps the last sub-mesh
                    // that used it.
                    if (subOf[x] != 0)
                    {
                        subOf[x] = s;
                    }
                }
            }
            int[] tris = tri.ToArray();
            // vertices at the same position are welded, so the pieces don't split along the seams
            Dictionary<Vector3Int, int> weldOf = new Dictionary<Vector3Int, int>();
            int[] weld = new int[sv.Length];
            for (int i = 0; i < sv.Length; i++)
            {
                // Positions are rounded to 1e-5 units per axis, so 0.1234501 and 0.1234504 share
                // the key 12345 and weld, while seam copies split by more than rounding do not.
                Vector3Int key = new Vector3Int(Mathf.RoundToInt(sv[i].x * 100000f), Mathf.RoundToInt(sv[i].y * 100000f),
                    Mathf.RoundToInt(sv[i].z * 100000f));
                if (!weldOf.TryGetValue(key, out int g))
                {
                    // A new position gets the next group number, which is the dictionary's count
                    // before the insert.
                    weldOf[key] = g = weldOf.Count;
                }
                weld[i] = g;
            }
            // This is a union-find over weld groups. Find walks to the root and halves the path on
            // the way, pointing each node at its grandparent.
            int[] par = Enumerable.Range(0, weldOf.Count).ToArray();
            int Find(int x)
            {
                for (; par[x] != x; x = par[x])
                {
                    par[x] = par[par[x]];
                }
                return x;
            }
            HashSet<int> used = new HashSet<int>();
            // Each triangle joins the groups of its three edges, so connected welded surfaces
            // become one piece, and every vertex a triangle uses is recorded.
            for (int i = 0; i < tris.Length; i += 3)
            {
                for (int k = 0; k < 3; k++)
                {
                    int a = weld[tris[i + k]], b = weld[tris[i + (k + 1) % 3]];
                    used.Add(tris[i + k]);
                    int ra = Find(a), rb = Find(b);
                    if (ra != rb)
                    {
                        par[ra] = rb;
                    }
                }
            }
            BoneWeight[] bw = src.boneWeights;
            // Head weights need one bone weight per vertex and a head index; otherwise no discs
            // are looked for.
            if (headIdx < 0 || bw.Length != sv.Length)
            {
                return "no head bone weights";
            }
            // Sums the head bone's share over the four weight slots of a vertex, so a vertex split
            // 0.2 and 0.1 across two head slots counts 0.3.
            float HeadW(int i)
            {
                BoneWeight w = bw[i];
                return (w.boneIndex0 == headIdx ? w.weight0 : 0f) + (w.boneIndex1 == headIdx ? w.weight1 : 0f)
                    + (w.boneIndex2 == headIdx ? w.weight2 : 0f) + (w.boneIndex3 == headIdx ? w.weight3 : 0f);
            }
            Dictionary<int, List<int>> pieces = new Dictionary<int, List<int>>();
            // Used vertices are grouped by the root of their weld group, which gives one list per
            // connected piece.
            foreach (int v in used)
            {
                int r = Find(weld[v]);
                if (!pieces.TryGetValue(r, out List<int> piece))
                {
                    pieces[r] = piece = new List<int>();
                }
                piece.Add(v);
            }
            List<string> tally = new List<string>();
            HashSet<int> eyeSet = new HashSet<int>();
            // an eye disc: at most 60 welded points, on the head bone, not wholly in sub-mesh 1
            List<List<int>> discs = pieces.Values.Where(l =>
                l.Select(i => weld[i]).Distinct().Count() <= 60
                && l.Max(i => HeadW(i)) >= 0.3f
                && l.Any(i => subOf[i] != 1)).ToList();
            foreach (List<int> disc in discs)
            {
                foreach (int x in disc)
                {
                    eyeSet.Add(x);
                }
            }
            found = discs.Count;
            // When the count is not two, up to eight of the smallest pieces (400 vertices or
            // fewer) are described, with their weld count, head-weight range and sub-mesh, to show
            // what was found instead.
            if (found != 2)
            {
                tally.Add("small pieces: " + string.Join(", ", pieces.Values.Where(l => l.Count <= 400)
                        .OrderBy(l => l.Count).Take(8)
                        .Select(l => l.Select(i => weld[i]).Distinct().Count() + "v head "
                            + l.Min(i => HeadW(i)).ToString("0.00") + "-" + l.Max(i => HeadW(i)).ToString("0.00")
                            + " sub " + subOf[l[0]]).ToArray())
                    + " of " + pieces.Count + " pieces (" + sv.Length + " vertices, sub-meshes " + src.subMeshCount + ")");
            }
            foreach (List<int> disc in discs)
            {
                // the socket: the used vertices around the disc that aren't an eye's own
                Vector3 c0 = Vector3.zero;
                // c0 is the disc's source centroid, and r is its largest distance from that
                // centroid.
                foreach (int v in disc)
                {
                    c0 += sv[v];
                }
                c0 /= disc.Count;
                float r = disc.Max(v => (sv[v] - c0).magnitude);
                // The socket is every used non-eye vertex within 1.8 radii of the disc centre.
                // Fewer than three such vertices, or a zero radius, forces worst to
                // float.MaxValue.
                List<int> pool = used.Where(v => !eyeSet.Contains(v) && (sv[v] - c0).magnitude < r * 1.8f).ToList();
                if (pool.Count < 3 || r <= 0f)
                {
                    tally.Add("disc without a socket");
                    worst = float.MaxValue;
                    continue;
                }
                // The socket centroid is taken on both meshes with the same indices: b0 on the
                // source and b1 on the sculpted copy.
                Vector3 b0 = Vector3.zero, b1 = Vector3.zero, c1 = Vector3.zero;
                foreach (int v in pool)
                {
                    b0 += sv[v];
                    b1 += cv[v];
                }
                b0 /= pool.Count;
                b1 /= pool.Count;
                foreach (int v in disc)
                {
                    c1 += cv[v];
                }
                c1 /= disc.Count;
                // The seat shift is how far the disc moved relative to its socket, in radii. For
                // example, with r 0.01, a source offset (0.002,0,0) and a sculpted offset
                // (0.005,0,0), the shift is 0.3.
                float seat = ((c1 - b1) - (c0 - b0)).magnitude / r;
                // growth keeps the smallest ratio, over all discs, of the sculpted disc's largest
                // spread from its centre to the source radius.
                growth = Mathf.Min(growth, disc.Max(v => (cv[v] - c1).magnitude) / r);
                worst = Mathf.Max(worst, seat);
                // Each disc's entry is labelled by the sign of its source x, which tells the two
                // eyes apart.
                tally.Add((c0.x >= 0f ? "x+" : "x-") + " " + disc.Count + " vertices, radius " + r.ToString("0.0000")
                    + ", seat shift " + seat.ToString("0.00") + " r");
            }
            return string.Join("; ", tally.ToArray());
        }

        /// <summary>one of FairyRaceLooks' private kind lists, by field name</summary>
        private static HashSet<string> Kinds(string field)
        {
            // The list is read by reflection from a non-public static field. A missing field gives
            // an empty set, and a value that isn't a sequence of strings throws.
            FieldInfo f = typeof(FairyRaceLooks).GetField(field, BindingFlags.NonPublic | BindingFlags.Static);
            return f != null ? new HashSet<string>((IEnumerable<string>)f.GetValue(null)) : new HashSet<string>();
        }

        /// <summary>True while a Tripo body is shown</summary>
        private static bool TripoShown(Player p)
        {
            FefRaceModelBody m = p.GetComponent<FefRaceModelBody>();
            return m != null && m.Shown;
        }

        /// <summary>One race's generated kit is shown or hidden as expected</summary>
        private static void CheckKit(Player player, string race, bool wantShown, string when, Action<string> Log)
        {
            // Only the hidden-kit expectation is skipped while the race model body is shown; a
            // shown-kit check still runs.
            if (!wantShown && TripoShown(player))
            {
                Log("    " + when + ": Tripo body shown, helmets are not drawn on it; hat hiding of "
                    + "the code-built kit not checked");
                return;
            }
            LookSpec spec = RaceLooks.Get(race);
            // The kit is the first part that FefRaceShape.IsGeneratedKit accepts, and its meshes
            // are found by name prefix, including inactive ones.
            LookPart kit = spec.Parts.FirstOrDefault(FefRaceShape.IsGeneratedKit);
            E(kit != null, race + " has no generated head kit");
            List<MeshFilter> fs = player.GetComponentsInChildren<MeshFilter>(true).Where(m =>
                m.sharedMesh != null && (m.sharedMesh.name.StartsWith("racepart_model_" + kit.Model)
                    || (!string.IsNullOrEmpty(kit.ModelF) && m.sharedMesh.name.StartsWith("racepart_model_" + kit.ModelF)))).ToList();
            E(fs.Count > 0, race + ": the kit mesh isn't on the character");
            // One active kit mesh, in the hierarchy, is enough to count the whole kit as shown.
            bool shown = fs.Any(m => m.gameObject.activeInHierarchy);
            Log("    " + when + ": the kit is " + (shown ? "shown" : "hidden"));
            E(shown == wantShown, race + ": " + when + " the generated kit is " + (shown ? "shown" : "hidden"));
        }

        /// <summary>a closed helm hides every listed kind's object, the rest stay up</summary>
        private static void CheckHelm(Player player, string race, Action<string> Log)
        {
            // The closed-helm rule is not checked while the race model body is shown.
            if (TripoShown(player))
            {
                Log("    Tripo body shown: helmets are not drawn on a race body (FefHelmHide), the "
                    + "helmet lists hide nothing; not checked");
                return;
            }
            // Both helmet lists must be readable and non-empty; otherwise every kind would wrongly
            // be expected to stay shown.
            HashSet<string> hide = Kinds("s_hatKinds"), face = Kinds("s_faceKinds");
            E(hide.Count > 0 && face.Count > 0, "can't read the helmet lists (FairyRaceLooks.s_hatKinds / s_faceKinds)");
            LookSpec spec = RaceLooks.Get(race);
            List<string> shown = new List<string>(), hidden = new List<string>();
            foreach (MeshFilter f in player.GetComponentsInChildren<MeshFilter>(true).Where(m =>
                m.gameObject.name.StartsWith("RaceLook_")))
            {
                // The part kind comes from the object name after "RaceLook_", with "_R" removed,
                // so a right-side copy checks against the same kind.
                string kind = f.gameObject.name.Substring("RaceLook_".Length).Replace("_R", "");
                LookPart part = spec.Parts.FirstOrDefault(p => p.Kind == kind);
                // Only kinds that the look puts on the Head bone are judged.
                if (part == null || part.Bone != "Head")
                {
                    continue;
                }
                // A kind must hide if it is on the hat list or the face list, or if it is a
                // generated kit on the head.
                bool should = hide.Contains(kind) || face.Contains(kind)
                    || spec.Parts.Any(p => p.Kind == kind && p.Bone == "Head" && FefRaceShape.IsGeneratedKit(p));
                bool is_ = f.gameObject.activeInHierarchy;
                (is_ ? shown : hidden).Add(kind);
                // An object must be active exactly when it should not hide, so any object shown
                // while it should hide, or hidden while it should show, fails.
                E(is_ != should, race + ": under a closed helm the " + kind + " is " + (is_ ? "shown" : "hidden")
                    + " (the helmet lists say " + (should ? "hide" : "show") + ")");
            }
            Log("    closed helm: hidden [" + string.Join(", ", hidden.ToArray()) + "], shown [" + string.Join(", ", shown.ToArray()) + "]");
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step,
            Action<string> Log, string filter)
        {
            // The filter both picks the races and, when it is empty, turns on the coverage and
            // dump steps.
            List<string> races = Pick(filter);
            bool full = string.IsNullOrEmpty(filter);
            // The race, body model, worn items and debug time are captured before any step runs,
            // so the restore step can put them back.
            string before = Race.Get(player);
            VisEquipment vis = player.GetComponent<VisEquipment>();
            int model0 = vis.m_modelIndex;
            List<ItemDrop.ItemData> kept = new List<ItemDrop.ItemData>();
            ItemDrop.ItemData helm = null;
            bool dbg0 = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
            float t0 = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0.5f;
            yield return Step.Invoke("v272 setup", () => {
                // Fails at once, listing the generated races, when the filter matches none of
                // them.
                Directory.CreateDirectory(Dir);
                E(races.Count > 0, "no generated look matches '" + filter + "' (generated: "
                    + string.Join(", ", Generated().ToArray()) + ")");
                Log("  generated looks: " + string.Join(", ", races.ToArray()));
                // Fixes the debug time of day at 0.5 so every photo gets the same light; the
                // restore step returns both values.
                if (EnvMan.instance != null)
                {
                    EnvMan.instance.m_debugTimeOfDay = true;
                    EnvMan.instance.m_debugTime = 0.5f;
                }
                // The helmet and shoulder items are taken off so they don't cover the head or
                // parts, and they are kept for the restore step.
                foreach (ItemDrop.ItemData item in new[] { player.m_helmetItem, player.m_shoulderItem })
                {
                    if (item != null)
                    {
                        kept.Add(item);
                        player.UnequipItem(item, false);
                    }
                }
                // The race is set to null before the first look is worn.
                Race.Set(player, null);
                FefRaceParts.ModelProblems.Clear();
                FefHeadSculpt.HeadSkinProblems.Clear();
                HeadShape.Problems.Clear();
                return;
            }, 1.2f);
            if (full)
            {
                // Each defined race must be covered by exactly one route: generated, baseline, a
                // race model row, or pending. A generated race still listed as pending is also an
                // error.
                yield return Step.Invoke("v272 every race is generated, baseline or pending", () => {
                    HashSet<string> genOf = new HashSet<string>(Generated());
                    List<string> bad = new List<string>();
                    foreach (RaceDef d in RaceDefs.All)
                    {
                        bool gen = genOf.Contains(d.Id);
                        bool nope = Baseline.Contains(d.Id) || RaceModel.RowOf(d.Id) != null;
                        bool pend = Pending.Contains(d.Id);
                        if (gen && pend)
                        {
                            bad.Add(d.Id + " is generated now: take it off FefSelfTest272.Pending");
                        }
                        else if (!gen && !nope && !pend)
                        {
                            bad.Add(d.Id + " has no generated look and isn't on the baseline, Tripo-body or pending list");
                        }
                    }
                    Log("  " + genOf.Count + " generated, " + Baseline.Length + " baseline, "
                        + RaceDefs.All.Count(d => Pending.Contains(d.Id))
                        + " pending of " + RaceDefs.All.Count() + " races");
                    E(bad.Count == 0, string.Join("; ", bad.ToArray()));
                    return;
                }, 0.1f);
                yield return Step.Invoke("v272 dump the real head for the generator", () => {
                    // Writes the current head for both bodies into the dump folder, then checks
                    // that both head files exist.
                    string where = FefHeadSculpt.DumpForBlender(player, DumpDir);
                    Log("  " + where + " -> " + DumpDir);
                    E(File.Exists(Path.Combine(DumpDir, "head_model0.txt"))
                        && File.Exists(Path.Combine(DumpDir, "head_model1.txt")), "head dump missing");
                    return;
                }, 0.3f);
            }

            // The current body is checked first, then the other one, using 1 minus the index, so
            // model indices are taken to be 0 and 1.
            foreach (int m in new[] { model0, 1 - model0 })
            {
                // The loop values are copied into locals so each closure keeps its own body index
                // and race when Step runs it later.
                int mm = m;
                yield return Step.Invoke("v272 body " + mm, () => {
                    vis.SetModel(mm);
                    return;
                }, 1.2f);
                foreach (string race in races)
                {
                    string r = race;
                    // Wearing a race gets a longer delay than the checks, which run in a separate
                    // step after it.
                    yield return Step.Invoke("v272 wear " + r + " (" + Sex(mm) + ")", () => {
                        Race.Set(player, r);
                        return;
                    }, 1.8f);
                    yield return Step.Invoke("v272 " + r + " " + Sex(mm) + ": shape, kit, skin, parts, eyes", () => {
                        // Photos are taken before the checks, so a failing look still leaves its
                        // pictures.
                        Photos(player, r, mm);
                        CheckLook(player, r, Log);
                        return;
                    }, 0.4f);
                }
            }

            // The helmet steps use the first race with a generated kit, or the first race when
            // none has one.
            string hr = races.FirstOrDefault(r => RaceLooks.Get(r).Parts.Any(FefRaceShape.IsGeneratedKit)) ?? races[0];
            bool hasKit = RaceLooks.Get(hr).Parts.Any(FefRaceShape.IsGeneratedKit);
            yield return Step.Invoke("v272 " + hr + " under a closed helm", () => {
                vis.SetModel(model0);
                Race.Set(player, hr);
                // A plate helm is added to the inventory and equipped; it is kept in helm so later
                // steps can remove it.
                helm = player.GetInventory().AddItem("FEF_ARM_PlateHelm", 1, 1, 0, 0L, "", false, false);
                E(helm != null, "couldn't add FEF_ARM_PlateHelm");
                player.EquipItem(helm, false);
                return;
            }, 1.8f);
            yield return Step.Invoke("v272 the closed helm hides the listed part kinds", () => {
                CheckHelm(player, hr, Log);
                return;
            }, 0.2f);
            ItemDrop.ItemData hat = null;
            yield return Step.Invoke("v272 " + hr + " under a hat", () => {
                // The plate helm is taken off and removed before the hat goes on, so only the hat
                // is worn.
                if (helm != null)
                {
                    player.UnequipItem(helm, false);
                    player.GetInventory().RemoveItem(helm);
                    helm = null;
                }
                // The hat is the first helmet item in the object database, other than the plate
                // helm, whose hair hiding is HiddenHat.
                GameObject hatPrefab = ObjectDB.instance.m_items.FirstOrDefault(o => {
                    if (o != null && o.name != "FEF_ARM_PlateHelm")
                    {
                        ItemDrop drop = o.GetComponent<ItemDrop>();
                        if (drop != null && drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet)
                        {
                            return drop.m_itemData.m_shared.m_helmetHideHair == ItemDrop.ItemData.HelmetHairType.HiddenHat;
                        }
                    }
                    return false;
                });
                E(hatPrefab != null, "no helmet that hides the hair as a hat");
                hat = player.GetInventory().AddItem(hatPrefab.name, 1, 1, 0, 0L, "", false, false);
                E(hat != null, "couldn't add " + hatPrefab.name);
                player.EquipItem(hat, false);
                Log("  hat: " + hatPrefab.name);
                return;
            }, 1.2f);
            yield return Step.Invoke("v272 the hat hides the generated kit (a hide=helm kit stays)", () => {
                // A hat should hide the kit unless the kit part is marked to hide only under a
                // helm; races without a kit are just logged.
                if (hasKit)
                {
                    CheckKit(player, hr, RaceLooks.Get(hr).Parts.Any(p => FefRaceShape.IsGeneratedKit(p) && p.Hide == "helm"),
                        "under a hat", Log);
                    return;
                }
                Log("    " + hr + " has no kit: nothing for a hat to hide");
                return;
            }, 0.2f);
            yield return Step.Invoke("v272 " + hr + " helmet off", () => {
                // The hat is unequipped and removed from the inventory, so the next step sees the
                // head with no helmet.
                if (hat != null)
                {
                    player.UnequipItem(hat, false);
                    player.GetInventory().RemoveItem(hat);
                    hat = null;
                }
                return;
            }, 1f);
            yield return Step.Invoke("v272 the kit is back without a helmet", () => {
                // Without a helmet the kit must be shown again.
                if (hasKit)
                {
                    CheckKit(player, hr, true, "without a helmet", Log);
                }
                return;
            }, 0.2f);
            yield return Step.Invoke("v272 restore", () => {
                // The helm is removed here only if a step left it in place.
                if (helm != null)
                {
                    player.UnequipItem(helm, false);
                    player.GetInventory().RemoveItem(helm);
                }
                vis.SetModel(model0);
                Race.Set(player, before);
                // Saved items are equipped again only if they are still in the inventory.
                foreach (ItemDrop.ItemData item in kept)
                {
                    if (player.GetInventory().ContainsItem(item))
                    {
                        player.EquipItem(item, false);
                    }
                }
                if (EnvMan.instance != null)
                {
                    EnvMan.instance.m_debugTimeOfDay = dbg0;
                    EnvMan.instance.m_debugTime = t0;
                }
                // Reports where the photos were saved.
                Log("  photos in " + Dir);
                return;
            }, 1f);
        }
    }
}
