/*
 * Builds and maintains a "shell": a copy of the body mesh cut down to the triangles that the worn
 * chest and leg textures cover, drawn over the body and skinned with it. SyncShell folds every
 * input into a key and rebuilds only when the key changes, first trying the skin-shell path and
 * otherwise cutting triangles by texture alpha. DropShell tears down everything the previous build
 * created. Around this sit a per-fit cache of refined girth pairs, a gather of worn robe geometry
 * with a signature for the wrap cache, a displacement probe against the pre-squeeze positions in
 * m_sqOrig, a guarded BakeMesh and a cache of armor shell materials.
 */
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        /// <summary>
        /// Results are cached statically by fit key (or race) plus "|ringsurf", so only the first
        /// call per key does the work; later calls return the same dictionary instance, so changing
        /// it changes the cache. Girth bones, sink-extended girths and nearest segments are found
        /// for both the race surface and vs, and then a cloned copy of basePairs is refined against
        /// both meshes.
        /// </summary>
        Dictionary<string, FefGearSqueezeMath.GirthPair> RingSurfPairsCached(SkinnedMeshRenderer race, SqSkinned rs, SqSkinned vs,
            Dictionary<string, FefGearSqueezeMath.GirthPair> basePairs)
        {
            string key = (FitKeyNow ?? m_race) + "|ringsurf";
            Dictionary<string, FefGearSqueezeMath.GirthPair> hit;
            if (s_ringSurfCache.TryGetValue(key, out hit)) return hit;
            // When m_sqOrig matches rs in vertex count, the surface is skinned again from those
            // unmodified positions, so any squeeze already applied does not affect the
            // measurement; otherwise rs is used as given.
            SqSkinned web = m_sqOrig != null && m_sqOrig.Length == rs.V.Length ? SqSkin(race, m_sqMesh, rs.Tris, m_sqOrig) : null;
            SqSkinned surf = web ?? rs;
            var wB = GirthBones(surf);
            var vB = GirthBones(vs);
            var wU = GirthWithSinks(surf, wB);
            var vU = GirthWithSinks(vs, vB);
            var wSeg = FefGearSqueezeMath.NearestSegments(surf.V, wU);
            var vSeg = FefGearSqueezeMath.NearestSegments(vs.V, vU);
            TorsoByWeight(surf, wSeg);
            TorsoByWeight(vs, vSeg);
            TrunkNames(wSeg);
            TrunkNames(vSeg);
            // Keyed by the source pair, so two keys that share one pair in basePairs also share
            // one clone afterwards. basePairs itself is never refined.
            var clone = new Dictionary<FefGearSqueezeMath.GirthPair, FefGearSqueezeMath.GirthPair>();
            var pairs = new Dictionary<string, FefGearSqueezeMath.GirthPair>();
            foreach (var kv in basePairs)
            {
                FefGearSqueezeMath.GirthPair gp;
                if (!clone.TryGetValue(kv.Value, out gp))
                {
                    gp = kv.Value.Clone();
                    clone[kv.Value] = gp;
                }
                pairs[kv.Key] = gp;
            }
            string log;
            FefGearSqueezeMath.RingSurfRefine(pairs, surf.V, surf.Tris, wSeg, vs.V, vs.Tris, vSeg, wB, vB, TrunkBone(surf, wB), TrunkBone(vs, vB), out log);
            s_ringSurfCache[key] = pairs;
            Jotunn.Logger.LogInfo("RaceModel ringsurf " + m_race + (m_model == 1 ? "_f" : "_m") + " " + log);
            // A failed file write is ignored, so the pairs are still returned.
            try { File.AppendAllText(Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-girth.txt"), m_race + (m_model == 1 ? "_f " : "_m ") + "SURF " + log); } catch (Exception) { }
            return pairs;
        }
        /// <summary>
        /// Robe body for the shrinkwrap: the worn gear's robe mesh geometry in this
        /// body's own space. Sig keys the wrap cache so a gear flip rebuilds immediately.
        /// </summary>
        bool RobeSurface(out Vector3[] V, out int[] F, out string sig)
        {
            // Outputs are cleared first, so a false return leaves null arrays and an empty sig.
            V = null;
            F = null;
            sig = "";
            if (m_vis == null || m_vis.m_shoulderItemInstances == null) return false;
            var verts = new List<Vector3>();
            var tris = new List<int>();
            var sb = new StringBuilder();
            bool any = false;
            foreach (var go in m_vis.m_shoulderItemInstances)
            {
                if (go == null) continue;
                var wear = go.GetComponent<FefGearWear>();
                // Only items whose id FefGearCape counts as a robe add geometry.
                if (wear == null || !FefGearCape.IsRobe(wear.ItemId)) continue;
                foreach (var mf in go.GetComponentsInChildren<MeshFilter>(true))
                {
                    var gearMesh = mf.sharedMesh;
                    var mr = mf.GetComponent<MeshRenderer>();
                    // Vertices can only be read from readable meshes, and only enabled "fef_gear_"
                    // children count, so hidden or foreign parts do not change the robe body.
                    if (gearMesh == null || mr == null || !mr.enabled || !gearMesh.isReadable
                        || !mf.name.StartsWith("fef_gear_", StringComparison.Ordinal)) continue;
                    var mv = gearMesh.vertices;
                    int start = verts.Count;
                    var tr = mf.transform;
                    for (int i = 0; i < mv.Length; i++)
                        verts.Add(transform.InverseTransformPoint(tr.TransformPoint(mv[i])));
                    // Indices are offset by the vertex count before this mesh; if the first mesh
                    // had 100 vertices, index 0 of the second becomes 100.
                    foreach (int t in gearMesh.triangles) tris.Add(t + start);
                    // Each mesh adds "id:vertexCount;", so swapping, adding or removing a robe
                    // mesh changes sig and forces a wrap rebuild.
                    sb.Append(gearMesh.GetInstanceID()).Append(':').Append(mv.Length).Append(';');
                    any = true;
                }
            }
            if (!any) return false;
            V = verts.ToArray();
            F = tris.ToArray();
            sig = sb.ToString();
            return true;
        }
        /// <summary>
        /// Convenience overload that discards the top and bottom band readings.
        /// </summary>
        public bool RobeShrinkProbe(out int changed, out float maxCm, out string why)
        {
            float topCm, bottomCm;
            return RobeShrinkProbe(out changed, out maxCm, out why, out topCm, out bottomCm);
        }
        /// <summary>
        /// Measures how far the current body vertices sit from the pre-squeeze positions in
        /// m_sqOrig. It returns false early when the renderer, mesh or m_sqOrig is missing or the
        /// counts differ; otherwise it fills every output and returns whether the applied squeeze
        /// is the robe one.
        /// </summary>
        public bool RobeShrinkProbe(out int changed, out float maxCm, out string why, out float topCm, out float bottomCm)
        {
            changed = 0;
            maxCm = 0f;
            topCm = 0f;
            bottomCm = 0f;
            why = m_sqWhy;
            var race = RaceBodyRenderer();
            if (race == null || race.sharedMesh == null || m_sqOrig == null) return false;
            var cur = race.sharedMesh.vertices;
            if (cur.Length != m_sqOrig.Length) return false;
            // Height range of the rest shape, used to place the top and bottom bands.
            float lo = float.MaxValue, hi = float.MinValue;
            for (int i = 0; i < cur.Length; i++)
            {
                float y = m_sqOrig[i].y;
                if (y < lo) lo = y;
                if (y > hi) hi = y;
            }
            // Top band is the highest 4% of the height and bottom band the lowest 2%: with lo 0
            // and hi 2, topY is 1.92 and bottomY 0.04.
            float topY = hi - 0.04f * (hi - lo);
            float bottomY = lo + 0.02f * (hi - lo);
            for (int i = 0; i < cur.Length; i++)
            {
                // Displacement is scaled by 100 into centimetres; moves of 0.01 or less are not
                // counted as changed.
                float cm = (cur[i] - m_sqOrig[i]).magnitude * 100f;
                if (cm > 0.01f)
                {
                    changed++;
                    if (cm > maxCm) maxCm = cm;
                }
                if (m_sqOrig[i].y >= topY && cm > topCm) topCm = cm;
                if (m_sqOrig[i].y <= bottomY && cm > bottomCm) bottomCm = cm;
            }
            // Outputs are filled even when this is false, so a caller can read movement from a
            // non-robe squeeze.
            return m_sqApplied && m_sqKey != null && m_sqKey.Contains("|robe");
        }
        /// <summary>
        /// Runs BakeMesh only after checking that the renderer, bones, bindposes and bone weights
        /// agree; on any mismatch it logs a warning naming who and returns false. Weight checks run
        /// only on readable meshes, and an exception inside the checks is reported as the reason.
        /// </summary>
        internal static bool SafeBake(SkinnedMeshRenderer r, Mesh into, bool useScale, string who)
        {
            string why = null;
            try
            {
                var mesh = r != null ? r.sharedMesh : null;
                var bones = r != null ? r.bones : null;
                if (r == null || mesh == null) why = "no renderer or mesh";
                else if (bones == null || bones.Length == 0) why = "no bones";
                else if (mesh.bindposeCount != bones.Length) why = "bones " + bones.Length + " vs bindposes " + mesh.bindposeCount;
                else if (mesh.vertexCount == 0) why = "empty mesh";
                else if (mesh.isReadable)
                {
                    var bw = mesh.boneWeights;
                    if (bw != null && bw.Length != 0)
                    {
                        if (bw.Length != mesh.vertexCount) why = "boneWeights " + bw.Length + " vs vertices " + mesh.vertexCount;
                        else
                        {
                            // Highest bone index that carries positive weight; zero-weight slots
                            // are ignored. With 30 bones, a weight on bone 31 rejects the bake.
                            int top = -1;
                            foreach (var w in bw)
                            {
                                if (w.weight0 > 0f && w.boneIndex0 > top) top = w.boneIndex0;
                                if (w.weight1 > 0f && w.boneIndex1 > top) top = w.boneIndex1;
                                if (w.weight2 > 0f && w.boneIndex2 > top) top = w.boneIndex2;
                                if (w.weight3 > 0f && w.boneIndex3 > top) top = w.boneIndex3;
                            }
                            if (top >= bones.Length) why = "a weight names bone " + top + " of " + bones.Length;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                why = "check failed: " + e.Message;
            }
            if (why != null)
            {
                Jotunn.Logger.LogWarning("RaceModel SafeBake: " + who + " (" + (r != null ? r.name : "null") + ") not baked: " + why);
                return false;
            }
            // Reached only when no reason was found, so r is non-null here.
            r.BakeMesh(into, useScale);
            return true;
        }
        /// <summary>
        /// Cached by set, tile and bump, so changing either setting builds a new material while
        /// older entries stay in the cache. A destroyed entry compares equal to null and is
        /// rebuilt.
        /// </summary>
        static Material ArmShellMat(string set)
        {
            string k = set + "|" + RaceModel.ArmShellTile + "|" + RaceModel.ArmShellBump;
            Material hit;
            if (s_armShellMat.TryGetValue(k, out hit) && hit != null) return hit;
            var r = new Material(GearMaterials.Make(null, FefArmoryModels.UnderMat(set)));
            // Bump strength and tiling are set only when the shader has these properties; the same
            // tiling goes to the main texture and the bump map.
            if (r.HasProperty("_BumpScale")) r.SetFloat("_BumpScale", RaceModel.ArmShellBump);
            var tsc = new Vector2(RaceModel.ArmShellTile, RaceModel.ArmShellTile);
            r.mainTextureScale = tsc;
            if (r.HasProperty("_BumpMap")) r.SetTextureScale("_BumpMap", tsc);
            s_armShellMat[k] = r;
            return r;
        }
        /// <summary>
        /// Maps a bone name to its region through GfRegion, sending the two shoulders to "chest"
        /// and any other unmapped name to null.
        /// </summary>
        internal static string ShellRegion(string n)
        {
            string g = RaceModel.GfRegion(n);
            if (g == null)
            {
                if (n == "LeftShoulder" || n == "RightShoulder") g = "chest";
                else return null;
            }
            return g;
        }
        /// <summary>
        /// Picks the chest and leg textures, letting equipped armor skins replace them, and builds
        /// a key from every setting that affects the shell. It rebuilds only when that key changes,
        /// and it stores the key before building, so a build that fails is not retried until an
        /// input changes.
        /// </summary>
        void SyncShell(RestState st)
        {
            if (m_body == null || m_body.sharedMesh == null) return;
            RehideVanilla();
            var sharedMat = m_body.material;
            var chest = sharedMat.HasProperty(RaceModel.s_chestTex) ? sharedMat.GetTexture(RaceModel.s_chestTex) : null;
            var legs = sharedMat.HasProperty(RaceModel.s_legsTex) ? sharedMat.GetTexture(RaceModel.s_legsTex) : null;
            // When both textures are missing or the empty defaults, both are dropped together.
            if (m_vis != null && ((chest == null || chest == m_vis.m_emptyBodyTexture)
                && (legs == null || legs == m_vis.m_emptyLegsTexture))) chest = legs = null;
            // With ShellSkipEmpty, each empty default texture is also dropped on its own.
            if (RaceModel.ShellSkipEmpty && m_vis != null)
            {
                if (chest == m_vis.m_emptyBodyTexture) chest = null;
                if (legs == m_vis.m_emptyLegsTexture) legs = null;
            }
            Material armMat = null;
            string armSig = "";
            bool fullC = false, fullL = false;
            if (RaceModel.ArmShell && m_vis != null)
            {
                // Chest is checked before legs. A skin name ending in "Legs" is a leg skin; the
                // set name is the skin name minus 4 characters for legs or 5 otherwise, so "XLegs"
                // gives "X".
                foreach (int inst in new[] { m_vis.m_chestItem, m_vis.m_legItem })
                {
                    KeyValuePair<Material, string> sk;
                    if (inst == 0 || !FefArmory.SkinOf.TryGetValue(inst, out sk) || sk.Key == null) continue;
                    bool leg = sk.Value.EndsWith("Legs");
                    int prop = leg ? RaceModel.s_legsTex : RaceModel.s_chestTex;
                    var armTex = sk.Key.HasProperty(prop) ? sk.Key.GetTexture(prop) : null;
                    if (armTex == null) continue;
                    if (leg) legs = armTex; else chest = armTex;
                    // A leg skin sets the material only when none exists yet, so the chest set
                    // wins when both are worn.
                    if (armMat == null || !leg)
                        armMat = ArmShellMat(sk.Value.Substring(0, sk.Value.Length - (leg ? 4 : 5)));
                    // Every armor-shell setting goes into the signature so that changing any of
                    // them forces a rebuild.
                    armSig += ":" + sk.Value + ":" + RaceModel.ArmShellCm
                        + ":" + RaceModel.ArmShellTile + ":" + RaceModel.ArmShellBump
                        + ":" + RaceModel.ArmShellStand + ":" + RaceModel.ArmShellFull
                        + ":" + RaceModel.ArmShellSector
                        + ":" + RaceModel.FitFor(FitSw.HardPart, FitKeyNow) + ":" + RaceModel.HardPartStand
                        + ":" + RaceModel.HardSmoothRounds + ":" + RaceModel.HardSmoothMin;
                    if (RaceModel.ArmShellFull
                        && FefArmoryModels.UnderFull(sk.Value.Substring(0, sk.Value.Length - (leg ? 4 : 5))))
                        { if (leg) fullL = true; else fullC = true; }
                }
            }
            // -1 marks that no armor material applies.
            m_shellLiftCm = armMat != null ? RaceModel.ArmShellCm : -1f;
            m_shellFullC = fullC; m_shellFullL = fullL;
            // Texture instance ids identify the textures, with 0 when one is missing.
            string key = armSig + (RaceModel.Shell ? "on" : "off") + ":"
                + (chest != null ? chest.GetInstanceID() : 0) + ":"
                + (legs != null ? legs.GetInstanceID() : 0) + ":" + RaceModel.ShellAlpha + ":"
                + RaceModel.ShellFlipV + ":" + RaceModel.ShellSubdiv + ":" + RaceModel.ShellNeckDrop + ":"
                + RaceModel.ShellFromBody + ":" + RaceModel.ShellSkinCm
                + ":" + RaceModel.ShellPaintGrow + ":" + RaceModel.ShellTailRest
                + ":pr" + (RaceModel.PaintReach && RaceModel.FitFor(FitSw.TrunkReach, FitKeyArm) ? "1" : "0");
            // Same inputs as the last call means nothing to do.
            if (key == m_shellKey) return;
            m_shellKey = key;
            // The previous shell is removed before any new build, including when the shell is
            // turned off.
            DropShell(st);
            if (!RaceModel.Shell)
            {
                RaceModel.LastShell = "RaceModel shell: off";
                return;
            }
            var mesh = m_body.sharedMesh;
            if (!mesh.isReadable)
            {
                RaceModel.LastShell = "RaceModel shell: vanilla body mesh " + mesh.name + " is not readable";
                Jotunn.Logger.LogWarning(RaceModel.LastShell);
                return;
            }
            var aChest = RaceModel.AlphaOf(chest);
            var aLegs = RaceModel.AlphaOf(legs);
            // AlphaOf gives the alpha bytes of each texture; with neither present there is nothing
            // to cover.
            if (aChest.Value == null && aLegs.Value == null)
            {
                RaceModel.LastShell = "RaceModel shell: no chest or legs texture, no shell";
                return;
            }
            // The skin-shell path is tried first. If it returns true the work is done; on false or
            // an exception, anything it left is dropped and the triangle cut below runs instead.
            if (RaceModel.ShellFromBody)
            {
                m_shellFull.Clear();
                try
                {
                    if (BuildSkinShell(armMat ?? sharedMat, aChest, aLegs,
                        (chest != null ? chest.name : "-") + " + " + (legs != null ? legs.name : "-")))
                        return;
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogWarning("RaceModel skin shell failed: " + e);
                    DropShell(st);
                }
            }
            var uv = mesh.uv;
            var triangles = mesh.GetTriangles(0);
            float thr = RaceModel.ShellAlpha;
            var keep = new List<int>(triangles.Length);
            var bws = mesh.boneWeights;
            var sbones = m_body.bones;
            var triByRegion = new Dictionary<string, int>();
            var covByRegion = new Dictionary<string, int>();
            // First pass is loose: a triangle is kept when any corner or its centroid is covered.
            // Each triangle is also tallied under the region of its first corner's primary bone,
            // with a second tally for fully covered triangles.
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int ia = triangles[i], ib = triangles[i + 1], ic = triangles[i + 2];
                Vector2 a = uv[ia], b = uv[ib], c = uv[ic];
                Vector2 cen = (a + b + c) / 3f;
                bool fully = Covered(aChest, aLegs, a, thr) && Covered(aChest, aLegs, b, thr) && Covered(aChest, aLegs, c, thr) && Covered(aChest, aLegs, cen, thr);
                if (fully || Covered(aChest, aLegs, a, thr) || Covered(aChest, aLegs, b, thr) || Covered(aChest, aLegs, c, thr) || Covered(aChest, aLegs, cen, thr))
                { keep.Add(ia); keep.Add(ib); keep.Add(ic); }
                if (bws != null && bws.Length > ia && bws[ia].boneIndex0 < sbones.Length && sbones[bws[ia].boneIndex0] != null)
                    { var gfr = RaceModel.GfRegion(sbones[bws[ia].boneIndex0].name); if (gfr != null) { int n; triByRegion[gfr] = (triByRegion.TryGetValue(gfr, out n) ? n : 0) + 1; if (fully) { int cov; covByRegion[gfr] = (covByRegion.TryGetValue(gfr, out cov) ? cov : 0) + 1; } } }
            }
            m_shellFull.Clear();
            // A region counts as fully covered only when every triangle tallied for it was fully
            // covered.
            foreach (var kv in triByRegion) { int c; if (kv.Value > 0 && covByRegion.TryGetValue(kv.Key, out c) && c == kv.Value) m_shellFull.Add(kv.Key); }
            string tex = (chest != null ? chest.name : "-") + " + " + (legs != null ? legs.name : "-");
            if (keep.Count == 0)
            {
                RaceModel.LastShell = "RaceModel shell: textures " + tex + " cover no triangle of " + mesh.name;
                Jotunn.Logger.LogInfo(RaceModel.LastShell);
                return;
            }
            // The shell is a copy of the body mesh reduced to one submesh holding the kept
            // triangles.
            m_shellMesh = UnityEngine.Object.Instantiate(mesh);
            m_shellMesh.name = "FEF_Shell";
            m_shellMesh.subMeshCount = 1;
            m_shellMesh.SetTriangles(keep, 0);
            m_shellMesh.RecalculateBounds();
            // A failed subdivision is logged, and the unsubdivided shell is used.
            if (RaceModel.ShellSubdiv > 0)
            {
                try { SubdivideShell(m_shellMesh, RaceModel.ShellSubdiv, null); }
                catch (Exception e) { Jotunn.Logger.LogWarning("RaceModel shell subdivide failed: " + e.Message); }
            }
            {
                // Second pass on the possibly subdivided mesh is strict: only triangles with all
                // three corners and the centroid covered survive, and triangles weighted mostly to
                // the neck are dropped.
                var shellUv = m_shellMesh.uv;
                var shellTris = m_shellMesh.GetTriangles(0);
                var keep2 = new List<int>(shellTris.Length);
                var swbs = m_shellMesh.boneWeights;
                // Sums a vertex's weights on bones named "Neck" or "Head".
                float neckW(int vi)
                {
                    var w = swbs[vi];
                    float sum = 0f;
                    int[] ix = { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 };
                    float[] wg = { w.weight0, w.weight1, w.weight2, w.weight3 };
                    for (int k = 0; k < 4; k++)
                    {
                        var bn = ix[k] < sbones.Length ? sbones[ix[k]] : null;
                        if (bn != null && (bn.name == "Neck" || bn.name == "Head")) sum += wg[k];
                    }
                    return sum;
                }
                float nd = RaceModel.ShellNeckDrop;
                for (int i = 0; i + 2 < shellTris.Length; i += 3)
                {
                    Vector2 a = shellUv[shellTris[i]], b = shellUv[shellTris[i + 1]], c = shellUv[shellTris[i + 2]];
                    // Applied only when ShellNeckDrop is above 0 and the bone weights line up with
                    // the UVs. With nd 0.5, corner weights 1, 0.4 and 0.3 average about 0.57 and
                    // the triangle is dropped.
                    if (nd > 0f && swbs != null && swbs.Length == shellUv.Length
                        && (neckW(shellTris[i]) + neckW(shellTris[i + 1]) + neckW(shellTris[i + 2])) / 3f > nd) continue;
                    if (Covered(aChest, aLegs, a, thr) && Covered(aChest, aLegs, b, thr)
                        && Covered(aChest, aLegs, c, thr) && Covered(aChest, aLegs, (a + b + c) / 3f, thr))
                    { keep2.Add(shellTris[i]); keep2.Add(shellTris[i + 1]); keep2.Add(shellTris[i + 2]); }
                }
                // If the strict pass keeps nothing, the loose triangle set stays.
                if (keep2.Count > 0) m_shellMesh.SetTriangles(keep2, 0);
            }
            // The holder is a sibling of the body with the same local transform and shares its
            // bones and root, so the shell deforms exactly with the body.
            var holder = new GameObject("FEF_Shell");
            holder.layer = m_body.gameObject.layer;
            holder.transform.SetParent(m_body.transform.parent, false);
            holder.transform.localPosition = m_body.transform.localPosition;
            holder.transform.localRotation = m_body.transform.localRotation;
            holder.transform.localScale = m_body.transform.localScale;
            m_shell = holder.AddComponent<SkinnedMeshRenderer>();
            m_shell.sharedMesh = m_shellMesh;
            m_shell.sharedMaterials = new[] { sharedMat };
            m_shell.bones = m_body.bones;
            m_shell.rootBone = m_body.rootBone;
            m_shell.localBounds = m_body.localBounds;
            // Always updated, so the shell keeps skinning even when its bounds are out of view.
            m_shell.updateWhenOffscreen = true;
            m_shell.shadowCastingMode = m_body.shadowCastingMode;
            m_shell.receiveShadows = m_body.receiveShadows;
            // The reported count comes from the loose first pass, not the final triangle set.
            RaceModel.LastShell = "RaceModel shell: " + keep.Count / 3 + "/" + triangles.Length / 3
                + " body triangles under " + tex + " (alpha > " + thr
                + "), fully covered regions: "
                + (m_shellFull.Count > 0 ? string.Join(", ", m_shellFull) : "none");
            Jotunn.Logger.LogInfo(RaceModel.LastShell);
        }
        /// <summary>
        /// A UV point is covered when either texture's alpha there exceeds the threshold.
        /// </summary>
        static bool Covered(KeyValuePair<Vector2Int, byte[]> chest, KeyValuePair<Vector2Int, byte[]> legs,
            Vector2 uv, float th)
        {
            float a = RaceModel.Alpha(chest, uv), b = RaceModel.Alpha(legs, uv);
            return a > th || b > th;
        }
        /// <summary>
        /// Removes the shell's worn-mesh entry and destroys its baked mesh, unregisters it from
        /// hiding, and destroys its object at once so it is gone before any rebuild. It also drops
        /// the pull and paint-hide state and the shell mesh and material, and does nothing harmful
        /// when no shell exists.
        /// </summary>
        void DropShell(RestState st)
        {
            if (m_shell != null)
            {
                KeyValuePair<Mesh, Mesh> worn;
                if (st != null && st.Worn.TryGetValue(m_shell, out worn))
                {
                    st.Worn.Remove(m_shell);
                    if (worn.Value != null) UnityEngine.Object.Destroy(worn.Value);
                }
                m_hideBy.Remove(m_shell);
                UnityEngine.Object.DestroyImmediate(m_shell.gameObject);
            }
            PullDrop();
            PaintHideDrop();
            if (m_shellMesh != null) UnityEngine.Object.Destroy(m_shellMesh);
            if (m_shellMat != null)
            {
                UnityEngine.Object.Destroy(m_shellMat);
                m_shellMat = null;
            }
            m_shell = null;
            m_shellMesh = null;
        }
        /// <summary>
        /// A hair or beard (re)instanced since the last look is hidden on its own.
        /// </summary>
        void RehideVanilla()
        {
            // Only instances not seen on the last call are hidden; a null instance is simply
            // recorded as seen.
            if (m_vis == null) return;
            if (m_vis.m_hairItemInstance != m_hairSeen)
            {
                m_hairSeen = m_vis.m_hairItemInstance;
                if (m_hairSeen != null)
                    foreach (var r in m_hairSeen.GetComponentsInChildren<Renderer>(true)) HideOne(r);
            }
            if (m_vis.m_beardItemInstance != m_beardSeen)
            {
                m_beardSeen = m_vis.m_beardItemInstance;
                if (m_beardSeen != null)
                    foreach (var r in m_beardSeen.GetComponentsInChildren<Renderer>(true)) HideOne(r);
            }
        }
    }
}
