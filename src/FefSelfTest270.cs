/*
 * Dumps the player's skeleton and both body meshes to text files in Visual space, reads them back
 * to check them against the live body, and can also run the worn-armour steps. Run splits a
 * '+'-joined filter and yields the steps of DumpSteps and/or FefSelfTest270Worn, the latter inside
 * the scope returned by FefArmourHideTest.Shown(). DumpSteps saves the race and model index,
 * switches to a plain body, calls Dump, parses the written files and then restores what it saved,
 * so its steps depend on running in order. Dump runs every rig check through E before writing
 * skeleton.txt, but the weight and UV checks run per mesh, so a failure on body 1 can leave
 * body_0.txt already written.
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

namespace FairyRace
{
    /// <summary>The rigdump scope. <b>dump</b> writes the player's body to BepInEx/fef-rig as
    /// <c>fef-rig/1</c> text: every bone (index, name, parent name and the bone's bind matrix in
    /// Visual space), then both body meshes, one
    /// <c>v x y z nx ny nz u v b0 w0 b1 w1 b2 w2 b3 w3</c> line a vertex and <c>f s a b c</c> per
    /// triangle, and each body's skin texture when it can be read.
    /// <b>worn</b> runs the worn-armour steps with the armour shown.</summary>
    public static class FefSelfTest270
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Turns a failed check into an exception carrying the message, which aborts the rest of
        /// the current dump or step action.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }
        public static string DumpDir => Path.Combine(Paths.BepInExRootPath, "fef-rig");

        /// <summary>
        /// Prints at most six decimals with the invariant culture, so 1.5f becomes "1.5" and
        /// 0.1234567f becomes "0.123457"; the read-back parses with the same culture.
        /// </summary>
        static string F(float f) => f.ToString("0.######", Inv);

        /// <summary>
        /// Writes the 16 elements row by row as m[r,c], so the translation column lands at
        /// positions 3, 7 and 11 of the sixteen numbers.
        /// </summary>
        static string M(Matrix4x4 m)
        {
            var sb = new StringBuilder();
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                {
                    if (sb.Length > 0) sb.Append(' ');
                    sb.Append(F(m[r, c]));
                }
            return sb.ToString();
        }

        public static string Dump(Player p, string dir, Action<string> Log)
        {
            var vis = p.GetComponent<VisEquipment>();
            var body = vis != null ? vis.m_bodyModel : null;
            E(body != null, "no body model");
            Directory.CreateDirectory(dir);
            // Maps the body renderer's local space into the local space of the Visual transform,
            // or of the VisEquipment's own transform when m_visual is null: body local to world,
            // then world to Visual local. Every vertex, normal and bone matrix in the dump passes
            // through this.
            var toVis = (vis.m_visual != null ? vis.m_visual.transform : vis.transform).worldToLocalMatrix
                        * body.transform.localToWorldMatrix;
            var bones = body.bones;
            // More than 20 bones, as many as Needed lists.
            E(bones != null && bones.Length > 20, "body has " + (bones != null ? bones.Length : 0) + " bones");
            var names = bones.Select(b => b != null ? b.name : "").ToArray();
            // A null bone was given an empty name above, so this check catches it.
            E(names.All(n => n.Length > 0), "a null bone in the body's array");
            // Names must be unique because parents are matched by name below and the read-back
            // finds Hips by name.
            E(names.Distinct().Count() == names.Length, "bone names aren't unique: " + string.Join(",",
                names.GroupBy(n => n).Where(g => g.Count() > 1).Select(g => g.Key).ToArray()));
            var missing = Needed.Where(n => !names.Contains(n)).ToArray();
            E(missing.Length == 0, "the body has no bone " + string.Join(", ", missing));
            // Exactly two models are expected; index 0 is labelled male and index 1 female in the
            // body file headers.
            var meshes = vis.m_models.Select(m => m.m_mesh).ToArray();
            E(meshes.Length == 2, meshes.Length + " body models");
            for (int mi = 0; mi < meshes.Length; mi++)
            {
                E(meshes[mi] != null && meshes[mi].isReadable, "body model " + mi + " is missing or not readable");
                // One bindpose per bone in both meshes keeps bp0[i] and bp[i] in range in the
                // loops below.
                E(meshes[mi].bindposes.Length == bones.Length, "body model " + mi + " has " + meshes[mi].bindposes.Length + " bindposes for " + bones.Length + " bones");
            }
            // Bone matrices come from model 0 only; model 1 is compared against these through
            // bpDiff.
            var bp0 = meshes[0].bindposes;
            // fef-rig/1 bone lines: index, name, parent and the bind matrix in Visual space
            var sb = new StringBuilder();
            sb.Append("# fef-rig/1 rigdump v270 ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm", Inv))
              .Append(" game ").Append(Version.GetVersionString(false)).Append('\n');
            sb.Append("# bone lines: index name parent, then the bone's bind matrix in Visual space (row-major, from body model 0)\n");
            sb.Append("body ").Append(body.name).Append(" bones ").Append(bones.Length)
              .Append(" root ").Append(body.rootBone != null ? body.rootBone.name : "-").Append('\n');
            sb.Append("tovis ").Append(M(toVis)).Append('\n');
            for (int i = 0; i < bones.Length; i++)
            {
                var par = bones[i].parent;
                // "-" marks the root bone or a bone whose parent lies outside the skin's bone
                // array.
                string parName = par != null && names.Contains(par.name) ? par.name : "-";
                sb.Append("bone ").Append(i).Append(' ').Append(names[i]).Append(' ').Append(parName)
                  .Append(' ').Append(M(toVis * bp0[i].inverse)).Append('\n');
            }
            File.WriteAllText(Path.Combine(dir, "skeleton.txt"), sb.ToString());
            var meshSb = new List<string>();
            for (int mi = 0; mi < meshes.Length; mi++)
            {
                var m = meshes[mi];
                var bp = m.bindposes;
                float bpDiff = 0f;
                for (int i = 0; i < bp.Length; i++)
                    for (int e = 0; e < 16; e++) bpDiff = Mathf.Max(bpDiff, Mathf.Abs(bp[i][e] - bp0[i][e]));
                var verts = m.vertices;
                var normals = m.normals;
                var uvs = m.uv;
                var boneW = m.boneWeights;
                E(boneW.Length == verts.Length, "body model " + mi + " has " + boneW.Length + " bone weights for " + verts.Length + " vertices");
                E(uvs.Length == verts.Length, "body model " + mi + " has no UVs");
                var vsb = new StringBuilder(verts.Length * 110);
                vsb.Append("# fef-rig/1 body model ").Append(mi).Append(mi == 0 ? " (male)" : " (female)")
                   .Append(": bp = raw bindposes; v = x y z nx ny nz u v b0 w0 b1 w1 b2 w2 b3 w3 (Visual space); f = submesh a b c\n");
                vsb.Append("mesh ").Append(m.name).Append(" model ").Append(mi)
                   .Append(" verts ").Append(verts.Length).Append(" tris ").Append(m.triangles.Length / 3)
                   .Append(" sub ").Append(m.subMeshCount).Append(" bindposes_vs_model0 ").Append(F(bpDiff)).Append('\n');
                // The bp lines are written raw, without toVis, unlike the bone lines in
                // skeleton.txt.
                for (int i = 0; i < bp.Length; i++) vsb.Append("bp ").Append(i).Append(' ').Append(M(bp[i])).Append('\n');
                int badW = 0;
                for (int i = 0; i < verts.Length; i++)
                {
                    var v = toVis.MultiplyPoint3x4(verts[i]);
                    // Without one normal per vertex, every normal is written as up.
                    var n = normals.Length == verts.Length ? toVis.MultiplyVector(normals[i]).normalized : Vector3.up;
                    var w = boneW[i];
                    // Counts vertices whose four weights sum to more than 0.02 away from 1.
                    if (Mathf.Abs(w.weight0 + w.weight1 + w.weight2 + w.weight3 - 1f) > 0.02f) badW++;
                    vsb.Append("v ").Append(F(v.x)).Append(' ').Append(F(v.y)).Append(' ').Append(F(v.z)).Append(' ')
                       .Append(F(n.x)).Append(' ').Append(F(n.y)).Append(' ').Append(F(n.z)).Append(' ')
                       .Append(F(uvs[i].x)).Append(' ').Append(F(uvs[i].y)).Append(' ')
                       .Append(w.boneIndex0).Append(' ').Append(F(w.weight0)).Append(' ')
                       .Append(w.boneIndex1).Append(' ').Append(F(w.weight1)).Append(' ')
                       .Append(w.boneIndex2).Append(' ').Append(F(w.weight2)).Append(' ')
                       .Append(w.boneIndex3).Append(' ').Append(F(w.weight3)).Append('\n');
                }
                // Allows under one percent of vertices to be off: with 5000 vertices up to 50 may
                // be, and a mesh under 100 vertices allows none.
                E(badW < verts.Length / 100 + 1, "body model " + mi + ": " + badW + " vertices whose weights don't add up to 1");
                for (int s = 0; s < m.subMeshCount; s++)
                {
                    var tris = m.GetTriangles(s);
                    // The i + 2 bound skips a trailing partial triangle.
                    for (int i = 0; i + 2 < tris.Length; i += 3)
                        vsb.Append("f ").Append(s).Append(' ').Append(tris[i]).Append(' ').Append(tris[i + 1]).Append(' ').Append(tris[i + 2]).Append('\n');
                }
                File.WriteAllText(Path.Combine(dir, "body_" + mi + ".txt"), vsb.ToString());
                // the current body skin, when the model's texture can be read
                try
                {
                    var tex = vis.m_models[mi].m_baseMaterial != null ? vis.m_models[mi].m_baseMaterial.GetTexture("_MainTex") : null;
                    // The skin PNG is written only when Readable returns a texture; any exception
                    // is only logged, so a missing skin never fails the dump.
                    var r = tex != null ? FefHeadSculpt.Readable(tex) : null;
                    if (r != null) File.WriteAllBytes(Path.Combine(dir, "skin_" + mi + ".png"), r.EncodeToPNG());
                }
                catch (Exception e) { Log("  skin " + mi + ": " + e.Message); }
                // Per-model summaries are joined into the returned line that the dump step logs.
                meshSb.Add("model " + mi + " " + m.name + " " + verts.Length + " verts " + (m.triangles.Length / 3)
                           + " tris, bindposes vs model 0 " + F(bpDiff));
            }
            return bones.Length + " bones (root " + (body.rootBone != null ? body.rootBone.name : "-")
                   + "); " + string.Join("; ", meshSb.ToArray());
        }

        /// <summary>Runs the scope's steps; <c>filter</c> picks <c>dump</c> and/or <c>worn</c>,
        /// joined by '+', and an empty filter runs both.</summary>
        [FefScopeAttribute("rigdump", "v270", new string[]{}, Doc = "dump: the player's skeleton and both body meshes -> BepInEx/fef-rig, for Blender; worn: the Blender test tabard on attach_skin (plan §0.5); filter dump+worn")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            bool all = string.IsNullOrEmpty(filter);
            // The filter is lowercased and split on '+', so "Dump+worn" runs both, and a name that
            // matches neither runs nothing.
            var want = all ? new string[0] : filter.ToLowerInvariant().Split(new[] { '+' });
            if (all || want.Contains("dump")) foreach (var st in DumpSteps(player, Step, Log)) yield return st;
            // The Shown() scope stays open across all worn steps and is disposed when they finish
            // or enumeration stops.
            if (all || want.Contains("worn")) using (FefArmourHideTest.Shown()) foreach (var st in FefSelfTest270Worn.Steps(player, Step, Log)) yield return st;
        }

        /// <summary>
        /// The bones Dump requires by name; a body lacking any of them fails the dump.
        /// </summary>
        public static readonly string[] Needed = {
            "Hips", "Spine", "Spine1", "Spine2", "Neck", "Head",
            "LeftShoulder", "LeftArm", "LeftForeArm", "LeftHand",
            "RightShoulder", "RightArm", "RightForeArm", "RightHand",
            "LeftUpLeg", "LeftLeg", "LeftFoot", "RightUpLeg", "RightLeg", "RightFoot"
        };

        static IEnumerable<object> DumpSteps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // The race and model index saved here are put back by the restore step.
            string before = Race.Get(player);
            var vis = player.GetComponent<VisEquipment>();
            int model0 = vis.m_modelIndex;

            // A plain human body first
            yield return Step("rigdump: plain human body", () =>
            {
                // A null race gives the plain human body the dump is taken from.
                Race.Set(player, null);
            }, 1.2f);

            yield return Step("rigdump: write skeleton and both bodies to BepInEx/fef-rig", () =>
            {
                var line = Dump(player, DumpDir, Log);
                Log("  " + line + " -> " + DumpDir);
                // Each file must exceed 1000 bytes, so a file holding only its header lines fails.
                foreach (var f in new[] { "skeleton.txt", "body_0.txt", "body_1.txt" })
                    E(File.Exists(Path.Combine(DumpDir, f)) && new FileInfo(Path.Combine(DumpDir, f)).Length > 1000, "no " + f);
            }, 0.2f);

            // Parse the dump back and check it against the live body
            yield return Step("rigdump: the dump reads back (bones, bind matrices, both bodies)", () =>
            {
                var lines = File.ReadAllLines(Path.Combine(DumpDir, "skeleton.txt"));
                int boneLines = lines.Count(l => l.StartsWith("bone "));
                E(boneLines == vis.m_bodyModel.bones.Length, boneLines + " bone lines for " + vis.m_bodyModel.bones.Length + " bones");
                var gb = GearBody.Of(vis);
                // The first line whose third token is "Hips" is the Hips bone line, since other
                // lines have a different third token. Its tokens 4 to 19 hold the matrix, so 7, 11
                // and 15 are the translation x, y and z.
                string[] hips = lines.First(l => l.Split(' ')[2] == "Hips").Split(' ');
                var hp = new Vector3(float.Parse(hips[7], Inv), float.Parse(hips[11], Inv), float.Parse(hips[15], Inv));
                Log("  Hips at " + hp.ToString("F3") + " (GearBody " + gb.P("Hips").ToString("F3") + "), " + gb.Info);
                // The dumped Hips must sit between 0.6 and 1.4 m above the Visual origin.
                E(hp.y > 0.6f && hp.y < 1.4f, "Hips at height " + hp.y.ToString("F2") + " m");
                // Skipped when GearBody has no Hips; otherwise both positions must agree within 1
                // cm.
                E(!gb.Has("Hips") || (hp - gb.P("Hips")).magnitude < 0.01f, "the dumped Hips is not where GearBody's bind pose has it");
                for (int mi = 0; mi < 2; mi++)
                {
                    int nv = 0, nt = 0;
                    // The seeds lie outside any plausible height, so the first vertex sets both.
                    float min = 9f, max = -9f;
                    foreach (var l in File.ReadLines(Path.Combine(DumpDir, "body_" + mi + ".txt")))
                    {
                        // Token 2 of a "v x y z ..." line is the vertex height.
                        if (l.StartsWith("v ")) { nv++; float y = float.Parse(l.Split(' ')[2], Inv); min = Mathf.Min(min, y); max = Mathf.Max(max, y); }
                        else if (l.StartsWith("f ")) nt++;
                    }
                    Log("  body " + mi + ": " + nv + " vertices, " + nt + " triangles, " + min.ToString("F2") + ".." + max.ToString("F2") + " m tall");
                    E(nv == vis.m_models[mi].m_mesh.vertexCount, "body " + mi + " vertex lines " + nv);
                    // The feet must lie below 0.15 m and the top of the head between 1.6 and 2.2
                    // m.
                    E(min < 0.15f && max > 1.6f && max < 2.2f, "body " + mi + " spans " + min.ToString("F2") + ".." + max.ToString("F2") + " m (feet to head expected)");
                }
            }, 0.1f);

            // Restore the body model and race
            yield return Step("rigdump: restore", () =>
            {
                // Puts back the model index read before the first step.
                vis.SetModel(model0);
                Race.Set(player, before);
            }, 0.8f);
        }
    }
}
