/*
 * Implements a text command whose mode is a[1], used to trace how paint sits on the player's
 * FEF_Skin mesh and what state it is in. "paintdark" reads the chest texture back from the GPU and
 * tallies dark triangle centres on an 8x8 grid over the mesh. "paintflag" sets one RaceModel paint
 * or fit switch. "paintmat" flattens specular material properties and/or recomputes mesh normals.
 * Any other mode writes a dump of renderers, materials and normal-angle statistics from
 * PaintAngles. Files go under the BepInEx root, and a one-line summary is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using Jotunn;
using UnityEngine;
using UnityEngine.Rendering;

namespace FairyRace
{
    public partial class FefRaceModelBody: MonoBehaviour
    {
        /// <summary>
        /// a[1] must exist, and a[0] is never read. a[2] (default "t") is the file-name suffix and
        /// the paintflag key. a[3] (default "keep") picks the paintmat action.
        /// </summary>
        public string FitTracePaint(string[] a, Player p)
        {
            string mname = a[1];
            string sub = a.Length > 2 ? a[2] : "t";
            string which = a.Length > 3 ? a[3] : "keep";
            if (mname == "paintdark")
            {
                // where on the body is there paint: read the chest texture back, look up each
                // triangle's centre UV in it and tally the dark ones (max RGB < 60) per cell of an
                // 8x8 grid over the mesh bounds; also count painted-and-dark texels (alpha>120).
                var skinR = Enumerable.FirstOrDefault(p.GetComponentsInChildren<SkinnedMeshRenderer>(true),
                    x => x.name == "FEF_Skin" && x.sharedMesh != null && x.sharedMesh.isReadable);
                // The mesh must be readable because its vertices, uv and triangles arrays are read
                // below.
                if (skinR == null)
                {
                    return "FAIL no readable FEF_Skin";
                }

                // The cast yields null when the property holds a texture that is not a Texture2D,
                // as well as when it is unset.
                var chest = skinR.sharedMaterial.GetTexture(RaceModel.s_chestTex) as Texture2D;
                if (chest == null)
                {
                    return "FAIL no chest texture";
                }

                // read back the GPU texel data as it is NOW
                RenderTexture rt = RenderTexture.GetTemporary(chest.width, chest.height, 0,
                    RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                // Blitting into a temporary target and reading it back works even when the chest
                // texture has no CPU-side copy. The target is linear, so no sRGB conversion
                // happens on this write.
                Graphics.Blit(chest, rt);
                // ReadPixels reads from whatever RenderTexture.active is, so the previous target
                // is saved here and restored after the read.
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = rt;
                Texture2D cpx = new Texture2D(chest.width, chest.height, TextureFormat.RGBA32, false, true);
                cpx.ReadPixels(new Rect(0, 0, chest.width, chest.height), 0, 0);
                cpx.Apply();
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                // keep the texture itself
                try { File.WriteAllBytes(Path.Combine(Paths.BepInExRootPath, "fef-chesstex-" + sub + ".png"), cpx.EncodeToPNG()); } catch (Exception) { }
                // The pixel array is row-major from the bottom row, which is why Sample indexes it
                // as y * W + x.
                Color32[] px = cpx.GetPixels32();
                int W = cpx.width;
                int H = cpx.height;

                Mesh mesh = skinR.sharedMesh;
                Vector3[] verts = mesh.vertices;
                Vector2[] uvs = mesh.uv;
                int[] tris = mesh.triangles;
                var inv = System.Globalization.CultureInfo.InvariantCulture;

                Color32 Sample(Vector2 u) // wrap-addressed nearest, as the shader's texcoord wraps
                {
                    // Worked example with W = 1024: u.x = 1.25 repeats to 0.25 and gives texel
                    // 256, while u.x = -0.1 becomes 0.9 and gives texel 921. The clamp catches a
                    // product that rounds up to W.
                    int x = Mathf.Clamp((int) (Mathf.Repeat(u.x, 1f) * W), 0, W - 1);
                    int y = Mathf.Clamp((int) (Mathf.Repeat(u.y, 1f) * H), 0, H - 1);
                    return px[y * W + x];
                }

                // The bounds start from a referenced vertex with zero size, so only vertices used
                // by triangles widen them. This needs at least one triangle.
                Bounds vb = new Bounds(verts[tris[0]], Vector3.zero);
                for (int i = 0; i < tris.Length; i++)
                {
                    vb.Encapsulate(verts[tris[i]]);
                }
                int[,] darkG = new int[8, 8]; // [row 0..7 = y from bottom, col = x from left] dark counts
                int[,] allCells = new int[8, 8];
                int cov = 0; // triangles whose centre texel is dark
                int total = tris.Length / 3;
                var darkArea = new List<float>();
                for (int i = 0; i < tris.Length; i += 3)
                {
                    Vector2 cuv = (uvs[tris[i]] + uvs[tris[i + 1]] + uvs[tris[i + 2]]) / 3f;
                    Color32 c = Sample(cuv);
                    int m = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                    Vector3 cv = (verts[tris[i]] + verts[tris[i + 1]] + verts[tris[i + 2]]) / 3f;
                    // The column comes from the triangle centroid's position inside the mesh
                    // bounds. For bounds from x = -0.2 to 0.2, a centroid at 0.05 gives 0.25 / 0.4
                    // * 8 = 5. A centroid exactly at the maximum gives 8, which is clamped to 7.
                    // Max guards against a flat mesh.
                    int cx = Mathf.Clamp((int) ((cv.x - vb.min.x) / Mathf.Max(vb.size.x, 1e-9f) * 8f), 0, 7);
                    int cy = Mathf.Clamp((int) ((cv.y - vb.min.y) / Mathf.Max(vb.size.y, 1e-9f) * 8f), 0, 7);
                    allCells[cy, cx]++;
                    // The dark test uses only the brightest colour channel. Alpha is ignored here,
                    // unlike the texel count below.
                    if (m < 60)
                    {
                        darkG[cy, cx]++;
                        cov++;
                        // Half the cross-product magnitude is the triangle's area in mesh units.
                        darkArea.Add(Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]],
                            verts[tris[i + 2]] - verts[tris[i]]).magnitude * 0.5f);
                    }
                }

                // This count covers the whole texture, independent of which texels the mesh uses:
                // a texel counts when it is painted (alpha > 120) and dark.
                int dark = 0;
                foreach (Color32 c in px)
                {
                    if (c.a > 120 && Mathf.Max(c.r, Mathf.Max(c.g, c.b)) < 60)
                    {
                        dark++;
                    }
                }
                // Max(total, 1) keeps the percentage finite for a mesh with no triangles.
                var sbc = new StringBuilder("paintdark " + sub + " " + FitKeyNow + ": paint tris " + total +
                    ", centre texel dark (max channel under 60/255) " + cov + " (" +
                    (100f * cov / Mathf.Max(total, 1)).ToString("0.0", inv) + "%); texture " + W + "x" + H +
                    " painted-and-dark texels " + dark + " of " + Enumerable.Count(px, c => c.a > 120) +
                    " painted\n rows top (y high) to bottom, cols left x to right: dark/all per cell\n");
                // Rows are printed from 7 down, so the first printed row is the highest y band of
                // the mesh.
                for (int row = 7; row >= 0; row--)
                {
                    sbc.Append(' ');
                    for (int col = 0; col < 8; col++)
                    {
                        // Each cell prints as "dark/all". The counts are padded to fixed widths so
                        // the eight columns line up.
                        sbc.Append(darkG[row, col].ToString().PadLeft(4)).Append('/').Append(allCells[row, col].ToString().PadRight(4));
                    }
                    sbc.Append('\n');
                }
                try { File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "fef-paintdark-" + sub + ".txt"), sbc.ToString()); } catch (Exception) { }
                // Only the header line is returned. The grid is in the text file.
                return sbc.ToString().Split('\n')[0];
            }
            if (mname == "paintflag")
            {
                // The value comes from a[3] and defaults to "on". Boolean flags become true only
                // for exactly "on". Numeric flags throw on text that does not parse, before
                // anything is assigned.
                string fv = a.Length > 3 ? a[3] : "on";
                var fi = System.Globalization.CultureInfo.InvariantCulture;
                switch (sub)
                {
                    case "vote": RaceModel.ShellSkinVote = int.Parse(fv, fi); break;
                    case "subdiv": RaceModel.ShellSkinSubdiv = int.Parse(fv, fi); break;
                    case "neck": RaceModel.ShellSkinNeck = float.Parse(fv, fi); break;
                    case "stretch": RaceModel.ShellSkinStretch = float.Parse(fv, fi); break;
                    case "radial": RaceModel.ShellSkinRadial = (fv == "on"); break;
                    case "miss": RaceModel.ShellSkinMiss = (fv == "on"); break;
                    case "tilefill": RaceModel.PaintTileFill = (fv == "on"); break;
                    case "tileall": RaceModel.PaintTileAll = (fv == "on"); break;
                    case "mailfix": RaceModel.PaintMailFix = (fv == "on"); break;
                    case "tile": RaceModel.PaintTile = (fv == "on"); break;
                    case "tilecm": RaceModel.PaintTileCm = float.Parse(fv, fi); break;
                    case "dropfill": RaceModel.ShellSkinDropFill = (fv == "on"); break;
                    case "hips": RaceModel.PaintHips = (fv == "on"); break;
                    case "hide": RaceModel.PaintHideBody = (fv == "on"); break;
                    case "pull": RaceModel.PaintPull = (fv == "on"); break;
                    case "pullgap": RaceModel.PaintPullGapCm = float.Parse(fv, fi); break;
                    case "squeezesmooth": RaceModel.SqueezeSmooth = int.Parse(fv, fi); break;
                    // "clear" resets the fit switches with FitDevClear instead of setting Girth.
                    // The squeeze cache is emptied in both cases.
                    case "girth": if (fv == "clear") { RaceModel.FitDevClear(); } else { RaceModel.FitDevSet(FitSw.Girth, fv == "on"); } RaceModel.SqueezeCache.Clear(); break;
                    case "pushout": if (fv == "clear") { RaceModel.FitDevClear(); } else { RaceModel.FitDevSet(FitSw.PushOut, fv == "on"); } RaceModel.SqueezeCache.Clear(); break;
                    case "followsmooth": RaceModel.ShellFollowSmooth = int.Parse(fv, fi); break;
                    case "maildarken": RaceModel.PaintMailDarken = float.Parse(fv, fi); break;
                    case "maildark": RaceModel.PaintMailDark = int.Parse(fv, fi); break;
                    case "envsink": RaceModel.PaintEnvSink = float.Parse(fv, fi); break;
                    case "envelope": RaceModel.PaintSmoothPasses = int.Parse(fv, fi); break;
                    // Any key not matched above, including the default "t", sets this instance's
                    // PaintSmooth flag.
                    default: PaintSmooth = (fv == "on"); break;
                }
                // The echo lists only the shell-skin flags and PaintSmooth, whatever key was
                // changed.
                return "paintflag " + sub + " " + fv + " | radial " + RaceModel.ShellSkinRadial + " miss " + RaceModel.ShellSkinMiss + " dropfill " + RaceModel.ShellSkinDropFill + " vote " + RaceModel.ShellSkinVote + " subdiv " + RaceModel.ShellSkinSubdiv + " neck " + RaceModel.ShellSkinNeck + " stretch " + RaceModel.ShellSkinStretch + " smooth " + PaintSmooth;
            }

            // Unlike paintdark, this lookup does not require a readable mesh. Readability is
            // checked only where vertices or normals are touched.
            var fs = Enumerable.FirstOrDefault(p.GetComponentsInChildren<SkinnedMeshRenderer>(true),
                x => x.name == "FEF_Skin" && x.sharedMesh != null);
            if (mname == "paintmat")
            {
                // flatten the skin's specular properties and/or recalculate its normals
                if (fs == null)
                {
                    return "FAIL no FEF_Skin on the player";
                }

                var mic = System.Globalization.CultureInfo.InvariantCulture;
                var sbm = new StringBuilder("paintmat " + which + ":");
                // With the default "keep", neither branch runs and only the header is returned.
                if (which == "metal0" || which == "both")
                {
                    var mat = new Material(fs.sharedMaterial);
                    var mshader = mat.shader;
                    int mf = 0;
                    int mt = 0;
                    for (int i = 0; i < mshader.GetPropertyCount(); i++)
                    {
                        string pn = mshader.GetPropertyName(i);
                        var pv = mshader.GetPropertyType(i);
                        string low = pn.ToLowerInvariant();
                        // Matching is a case-insensitive substring test on property names.
                        // "_Glossiness" and "_Metallic" match, for example. "_SpecColor" also
                        // matches, but it is a Color, so neither branch below changes it.
                        bool specprop = low.Contains("metal") || low.Contains("gloss") || low.Contains("smooth") ||
                                        low.Contains("spec") || low.Contains("reflect") || low.Contains("rough");
                        if (specprop && (pv == ShaderPropertyType.Float || pv == ShaderPropertyType.Range))
                        {
                            mat.SetFloat(pn, 0f);
                            mf++;
                            sbm.Append(' ').Append(pn).Append("=0");
                        }
                        else if (specprop && pv == ShaderPropertyType.Texture)
                        {
                            // Specular-looking texture slots get the built-in black texture, so
                            // any map that scales those values reads zero.
                            mat.SetTexture(pn, Texture2D.blackTexture);
                            mt++;
                            sbm.Append(' ').Append(pn).Append("=black");
                        }
                    }
                    fs.sharedMaterial = mat;
                    sbm.Append(" (").Append(mf).Append(" floats, ").Append(mt).Append(" maps)");
                }
                if (which == "smooth" || which == "both")
                {
                    var pm = fs.sharedMesh;
                    // If the mesh is unreadable, "both" returns failure after the material change
                    // has already been applied.
                    if (!pm.isReadable)
                    {
                        return "FAIL paint mesh not readable";
                    }

                    // This edits the shared mesh in place, so every renderer using it sees the new
                    // normals. Tangents are computed after the normals because they are built from
                    // them.
                    pm.RecalculateNormals();
                    pm.RecalculateTangents();
                    sbm.Append(" normals recalculated on ").Append(pm.vertexCount).Append(" vertices");
                }
                return sbm.ToString();
            }

            // The fallback dump runs for any mode not handled above.
            var sb = new StringBuilder("paint dump " + sub + " body " +
                (m_body != null ? m_body.name : "-") + " model " + FitKeyNow + "\n");
            var skins = p.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (SkinnedMeshRenderer r in skins)
            {
                // Disabled, inactive, mesh-less and wing renderers are left out of the dump.
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy || r.sharedMesh == null ||
                    RaceModel.IsWingPiece(r.name))
                {
                    continue;
                }

                sb.Append("[renderer ").Append(r.name).Append(" mesh ").Append(r.sharedMesh.name)
                    .Append(" verts ").Append(r.sharedMesh.vertexCount).Append("]\n");
                Material[] mats = r.sharedMaterials;
                for (int mi = 0; mi < mats.Length; mi++)
                {
                    // Each material slot is labelled by its index, M0, M1 and so on.
                    PaintMatDump(sb, "M" + mi, mats[mi]);
                }
            }
            sb.Append("== normals\n");
            // fs, when found, already has a non-null sharedMesh because of the lookup's predicate.
            if (fs != null && fs.sharedMesh.isReadable)
            {
                PaintAngles(sb, "FEF_Skin", fs.sharedMesh);
            }
            else
            {
                sb.Append("  no readable FEF_Skin\n");
            }
            // The race body's normals are added only when its mesh exists and is readable.
            // Otherwise nothing is written for it.
            SkinnedMeshRenderer bodyR = RaceBodyRenderer();
            if (bodyR != null && bodyR.sharedMesh != null && bodyR.sharedMesh.isReadable)
            {
                PaintAngles(sb, "race body " + bodyR.sharedMesh.name, bodyR.sharedMesh);
            }

            string s = sb.ToString();
            try
            {
                File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "fef-paint-" + sub + ".txt"), s);
            }
            catch (Exception)
            {
            }

            return "wrote fef-paint-" + sub + ".txt, " + s.Length + " chars";
        }

        /// <summary>
        /// Returns the name of the bone with the largest weight. The strict comparisons keep the
        /// earlier slot on ties, so weights 0.4, 0.4, 0.2, 0 pick boneIndex0. An index outside the
        /// bone array or a null bone gives "?".
        /// </summary>
        private static string PcDom(BoneWeight w, Transform[] bones)
        {
            int bi = w.boneIndex0;
            float bw = w.weight0;
            if (w.weight1 > bw) { bw = w.weight1; bi = w.boneIndex1; }
            if (w.weight2 > bw) { bw = w.weight2; bi = w.boneIndex2; }
            if (w.weight3 > bw) { bi = w.boneIndex3; }
            return bi < 0 || bi >= bones.Length || bones[bi] == null ? "?" : bones[bi].name;
        }

        /// <summary>
        /// Builds two per-vertex angle distributions between each stored normal and a reference
        /// direction. One reference is the area-weighted face normal of the vertex's own triangles.
        /// The other is the area-weighted mean of the stored normals of its neighbours in those
        /// triangles. Percentiles and counts over 20 and 45 degrees are appended for each.
        /// </summary>
        private static void PaintAngles(StringBuilder sb, string label, Mesh m)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            Vector3[] verts = m.vertices;
            Vector3[] normals = m.normals;
            int[] tris = m.triangles;
            int n = verts.Length;
            // A mesh without normals returns an empty array, so the length test also catches that
            // case.
            if (normals == null || normals.Length != n)
            {
                sb.Append("  ").Append(label).Append(": mesh has no normals\n");
                return;
            }
            var faceSum = new Vector3[n];
            var nbrSum = new Vector3[n]; // area-weighted sum of the unit normals AROUND each vertex
            for (int i = 0; i < tris.Length; i += 3)
            {
                int a0 = tris[i];
                int a1 = tris[i + 1];
                int a2 = tris[i + 2];
                Vector3 fn = Vector3.Cross(verts[a1] - verts[a0], verts[a2] - verts[a0]);
                // The cross product's length is twice the triangle area, for example 1 for a right
                // triangle with unit legs (area 0.5). That common factor of two cancels when the
                // sums are normalised.
                float w = fn.magnitude;
                faceSum[a0] += fn;
                faceSum[a1] += fn;
                faceSum[a2] += fn;
                // Each corner adds the other two corners' stored normals weighted by the face
                // size. A vertex's own normal never enters its neighbour mean.
                nbrSum[a0] += (normals[a1] + normals[a2]) * w;
                nbrSum[a1] += (normals[a0] + normals[a2]) * w;
                nbrSum[a2] += (normals[a0] + normals[a1]) * w;
            }
            var ownFan = new List<float>(); // stored normal vs the area-weighted mean of NEIGHBOUR normals
            var bastard = new List<float>(); // stored normal vs geometric normal from the vertex's own faces
            for (int i = 0; i < n; i++)
            {
                // Vertices in no triangle, or whose sums cancel, have no usable reference
                // direction and are left out of both lists.
                if (nbrSum[i].sqrMagnitude < 1e-12f || faceSum[i].sqrMagnitude < 1e-12f)
                {
                    continue;
                }
                ownFan.Add(Vector3.Angle(normals[i], nbrSum[i].normalized));
                bastard.Add(Vector3.Angle(normals[i], faceSum[i].normalized));
            }
            // Sorting puts both lists in ascending order before they are passed to PenPct with
            // 0.5, 0.9 and 0.99.
            ownFan.Sort();
            bastard.Sort();
            int short64 = 0;
            for (int i = 0; i < n; i++)
            {
                // A squared length under 0.25 means the normal is shorter than 0.5.
                if (normals[i].sqrMagnitude < 0.25f)
                {
                    short64++;
                }
            }
            sb.Append("  ").Append(label).Append(" normals shorter than 0.5: ").Append(short64).Append(" of ").Append(n)
                .Append("; sample ").Append(normals[n / 2].ToString("F3")).Append(' ').Append(normals[n / 3].ToString("F3")).Append('\n');
            // Pen prints "-" for an empty list, which also keeps the percentage from dividing by
            // zero.
            Func<List<float>, string> Pen = l => l.Count == 0 ? "-" :
                "p50 " + PenPct(l, 0.5f).ToString("0.0", inv) + " p90 " + PenPct(l, 0.9f).ToString("0.0", inv) + " p99 " + PenPct(l, 0.99f).ToString("0.0", inv) +
                " over20deg " + l.Count(x => x > 20f) + " (" + (100f * l.Count(x => x > 20f) / l.Count).ToString("0.0", inv) + "%) over45deg " + l.Count(x => x > 45f);
            sb.Append("  ").Append(label).Append(" verts ").Append(n).Append(" tris ").Append(tris.Length / 3)
                .Append("\n    stored normal vs area-weighted mean of neighbour normals (deg): ").Append(Pen(ownFan))
                .Append("\n    stored normal vs geometric vertex normal (deg): ").Append(Pen(bastard)).Append('\n');
        }
    }
}
