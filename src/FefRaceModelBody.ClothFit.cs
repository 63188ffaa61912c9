/*
 * Fits worn pieces and their cloth to a race body whose shape differs from the vanilla body. Piece
 * vertices are measured against the vanilla body's surface, and the per-vertex clearance goes to
 * the shell wrapping step. Rest clones shift each bone's bind pose by its rest delta and are
 * recorded in m_rest. Cloth is rebuilt by resetting the shoulder item once and clearing
 * MagicaCloth's init data. Collider sizes are scaled by the ratio of the race body's radius to the
 * vanilla body's radius. Results and settings go through RaceModel statics, and per-object state
 * lives in m_body, m_rest and m_clothReattached.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Jotunn;
using UnityEngine;

namespace FairyRace
{
    public partial class FefRaceModelBody
    {
        // The triangles drawn for this mesh: the kept per-submesh sets when it is the hidden mesh, otherwise the mesh's own.
        public int[] DrawnFullTris(Mesh mesh)
        {
            // m_tris0 holds one triangle array per submesh, and they are concatenated in submesh
            // order into a single flat array.
            if (m_tris0 != null && m_hideMesh == mesh)
            {
                var all = new List<int>();
                foreach (var t in m_tris0) all.AddRange(t);
                return all.ToArray();
            }
            return mesh.triangles;
        }

        // Signed distance of every vertex of the original piece to the nearest vanilla body vertex within reach whose normal
        // faces the same way, measured along that body vertex's normal; NaN where none is in reach. Body vertices are bucketed
        // into 4 cm cells so only the neighbouring cells are searched.
        private float[] VanillaClearance(Mesh orig, float reach, out int found)
        {
            found = 0;
            // Returns null rather than an empty array when either mesh cannot be read on the CPU,
            // so callers can tell "not measurable" from "nothing in reach".
            if (m_body == null || m_body.sharedMesh == null || !m_body.sharedMesh.isReadable || !orig.isReadable) return null;
            var vm = m_body.sharedMesh;
            var bv = vm.vertices; var bn = vm.normals;
            // bn is indexed by body vertex below, so normals must pair one to one with vertices.
            if (bn == null || bn.Length != bv.Length) return null;
            var ov = orig.vertices; var on = orig.normals;
            var dist = new float[ov.Length];
            const float cell = 0.04f;
            // FloorToInt keeps negative coordinates in the right cell: x = -0.01 falls in cell -1,
            // and x = 0.01 falls in cell 0.
            Vector3Int cellOf(Vector3 a) => new Vector3Int(Mathf.FloorToInt(a.x / cell), Mathf.FloorToInt(a.y / cell), Mathf.FloorToInt(a.z / cell));
            var grid = new Dictionary<Vector3Int, List<int>>();
            for (int i = 0; i < bv.Length; i++)
            {
                var c = cellOf(bv[i]);
                if (!grid.TryGetValue(c, out var l)) grid[c] = l = new List<int>();
                l.Add(i);
            }
            // The search spans at least 3 cells each way and always covers the reach. For example,
            // reach 0.25 gives ceil(6.25) = 7, a 15×15×15 block of cells. The squared-distance
            // test still enforces the reach itself.
            int r = Mathf.Max(3, Mathf.CeilToInt(reach / cell));
            for (int k = 0; k < ov.Length; k++)
            {
                dist[k] = float.NaN;
                // Without a normal array matching the piece's vertices, n is zero, which turns off
                // the facing test below.
                var v = ov[k]; var n = on != null && on.Length == ov.Length ? on[k] : Vector3.zero;
                var c0 = cellOf(v);
                int best = -1;
                // Starting at reach² rejects anything beyond reach, and each accepted vertex
                // tightens the bound so the nearest one wins.
                float bd = reach * reach;
                for (int dx = -r; dx <= r; dx++)
                for (int dy = -r; dy <= r; dy++)
                for (int dz = -r; dz <= r; dz++)
                {
                    if (!grid.TryGetValue(new Vector3Int(c0.x + dx, c0.y + dy, c0.z + dz), out var list)) continue;
                    foreach (var i in list)
                    {
                        float d = (bv[i] - v).sqrMagnitude;
                        // A dot product of zero or less rejects body vertices facing away or
                        // sideways, such as the far side of a thin limb.
                        if (d >= bd || (n != Vector3.zero && Vector3.Dot(n, bn[i]) <= 0f)) continue;
                        bd = d; best = i;
                    }
                }
                // This projects onto the body normal, so positive means outside the surface and
                // negative means inside. A vertex 1 cm out along the normal gives 0.01.
                if (best >= 0) { dist[k] = Vector3.Dot(v - bv[best], bn[best]); found++; }
            }
            return dist;
        }

        internal string ClearanceFit(SkinnedMeshRenderer r, Mesh orig, Mesh clone, Matrix4x4[] nb)
        {
            // The clearance array is indexed by the original's vertices but applied to the clone,
            // so the counts must match.
            if (orig.vertexCount != clone.vertexCount) return "clearance " + r.name + ": vertex count differs, not fitted";
            var v = VanillaClearance(orig, RaceModel.ClearanceReach, out int found);
            // This failure is stored in LastClearance but not added to ClearanceLog.
            if (v == null) { RaceModel.LastClearance = "clearance " + r.name + ": no readable vanilla body/piece, not fitted"; return RaceModel.LastClearance; }
            float lo = float.MaxValue, hi = float.MinValue;
            // NaN entries are skipped. When found is 0, lo and hi stay at their extremes, which is
            // why the message prints "-" instead.
            foreach (var d in v) if (!float.IsNaN(d)) { lo = Mathf.Min(lo, d); hi = Mathf.Max(hi, d); }
            string note = WrapShellOutside(r, clone, nb, RaceModel.ClearancePush, -1f, -1f, "clearance " + r.name, v);
            // For example, lo -0.004 and hi 0.021 print as "-0.4..2.1 cm".
            RaceModel.LastClearance = "clearance " + r.name + ": " + found + "/" + v.Length + " vertices measured at vanilla ("
                + (found > 0 ? (lo * 100f).ToString("0.0") + ".." + (hi * 100f).ToString("0.0") + " cm" : "-") + "); " + note;
            RaceModel.ClearanceLog.Add(RaceModel.LastClearance);
            return RaceModel.LastClearance;
        }

        // Rest meshes end in '_rest' or '_rest_fatwist'.
        internal static bool IsRaceRestMesh(string n)
            => n != null && (n.EndsWith("_rest", StringComparison.Ordinal) || n.EndsWith("_rest_fatwist", StringComparison.Ordinal));

        // A piece is cloth when a MagicaCloth component sits on it or one of its parents.
        internal static bool IsClothPiece(SkinnedMeshRenderer r)
        {
            if (r == null) return false;
            // Inactive parents count too, and the component is matched by its type's simple name.
            foreach (var c in r.GetComponentsInParent<Component>(true))
                if (c != null && c.GetType().Name == "MagicaCloth") return true;
            return false;
        }

        /// <summary>
        /// The rest pose counts as ready only once it holds at least one bone delta.
        /// </summary>
        internal bool RestReady => m_rest != null && m_rest.Delta.Count > 0;

        // A copy of the piece whose bind poses carry the rest offsets of its bones, with the worn vertices carried along.
        internal Mesh CarriedCloneFor(SkinnedMeshRenderer r, out string log)
        {
            log = "";
            var rest = m_rest;
            if (rest == null || r == null || r.sharedMesh == null) return null;
            var src = r.sharedMesh;
            var bones = r.bones;
            var bind = src.bindposes;
            // Each bind pose pairs with the bone at the same index, so a length mismatch leaves no
            // safe way to shift them.
            if (bones == null || bind.Length != bones.Length) { log = "no bones"; return null; }
            var nb = new Matrix4x4[bind.Length];
            int shifted = 0;
            for (int i = 0; i < bind.Length; i++)
            {
                nb[i] = bind[i];
                if (bones[i] != null && rest.Delta.TryGetValue(bones[i].name, out var delta))
                {
                    // The inverse bind pose is the bone's bind-time transform in mesh space.
                    // Adding the delta to its translation column moves that bone's bind position
                    // by the delta, and inverting gives the new bind pose. Bones without a delta
                    // keep their original bind pose.
                    var m = bind[i].inverse;
                    m.SetColumn(3, m.GetColumn(3) + new Vector4(delta.x, delta.y, delta.z, 0f));
                    nb[i] = m.inverse;
                    shifted++;
                }
            }
            // Instantiate makes a new Mesh, so the bind poses are replaced on the copy and not on
            // the source asset.
            var clone = UnityEngine.Object.Instantiate<Mesh>(ReadableSourceFor(rest, src, src.name));
            // The "_rest" suffix is what IsRaceRestMesh recognises.
            clone.name = src.name + "_rest";
            clone.bindposes = nb;
            string carried = CarryWornVertices(rest, clone, bones);
            // The clone is recorded in rest.Meshes alongside the other rest meshes.
            rest.Meshes.Add(clone);
            log = shifted + "/" + bind.Length + " bones shifted; " + carried;
            return clone;
        }

        // Makes VisEquipment attach the shoulder item again once the rest pose is ready, so its cloth is built on the
        // carried body; only once per item.
        internal string ReattachCloth(SkinnedMeshRenderer r)
        {
            if (!RestReady) return "not carried (rest not ready)";
            var vis = GetComponent<VisEquipment>();
            if (vis == null) return "not carried (no VisEquipment)";
            // A zero in either hash means no shoulder item is equipped or none is attached yet.
            if (vis.m_shoulderItem == 0 || vis.m_currentShoulderItemHash == 0) return "not carried (no shoulder item to re-attach)";
            // m_clothReattached remembers the last item hash reset here, so each item is reset
            // once, and a different item gets its own single reset.
            if (m_clothReattached == vis.m_currentShoulderItemHash) return "not re-attached again (e2: a re-attach per rest pass looped 400+ times)";
            m_clothReattached = vis.m_currentShoulderItemHash;
            // Zeroing the stored hash leaves it different from m_shoulderItem, so the item no
            // longer counts as attached.
            vis.m_currentShoulderItemHash = 0;
            return "its cloth was built on the vanilla mesh before the body was ready: shoulder item re-attached once";
        }

        // Clears the recorded init data of a MagicaCloth component by reflection.
        internal static string DropClothInitData(Component magica)
        {
            // Only public instance members are looked up, and each missing step returns a short
            // reason instead of throwing.
            const BindingFlags b = BindingFlags.Instance | BindingFlags.Public;
            var gsd = magica.GetType().GetMethod("GetSerializeData2", b);
            if (gsd == null) return "no GetSerializeData2";
            var sd = gsd.Invoke(magica, null);
            if (sd == null) return "no serializeData2";
            var init = sd.GetType().GetField("initData", b); if (init == null) return "no initData field";
            var id = init.GetValue(sd); if (id == null) return "init data already absent";
            var hasData = id.GetType().GetMethod("HasData", b);
            // HasData is optional and only changes the wording of the result.
            bool had = hasData != null && hasData.Invoke(id, null) is bool v && v;
            var ver = id.GetType().GetField("initVersion", b); if (ver == null) return "no initVersion field";
            // Clearing means zeroing initVersion, and localHash when that field exists. The init
            // data object itself stays in place.
            ver.SetValue(id, 0);
            var lhf = id.GetType().GetField("localHash", b);
            if (lhf != null) lhf.SetValue(id, 0);
            return had ? "recorded vanilla init data dropped" : "init data (empty) dropped";
        }

        // Scales each non-leg cloth collider by the ratio of the race body's radius to the vanilla body's radius around it,
        // both bodies baked into this object's space.
        public string FitClothColliders()
        {
            // Bakes the current skinned pose with scale, forcing updateWhenOffscreen during the
            // bake and restoring it afterwards. It then destroys the temporary mesh and maps the
            // points into this object's local space, so both bodies compare in one frame.
            System.Collections.Generic.List<Vector3> bake(SkinnedMeshRenderer rr)
            {
                var mesh = new Mesh();
                bool old = rr.updateWhenOffscreen; rr.updateWhenOffscreen = true; rr.BakeMesh(mesh, true);
                rr.updateWhenOffscreen = old;
                var L = new System.Collections.Generic.List<Vector3>(); mesh.GetVertices(L); UnityEngine.Object.Destroy(mesh);
                for (int i = 0; i < L.Count; i++) L[i] = transform.InverseTransformPoint(rr.transform.TransformPoint(L[i]));
                return L;
            }
            var vis = GetComponent<VisEquipment>();
            if (vis == null) return "cloth fit: no VisEquipment";
            // The collider list is read by reflection, with non-public members included.
            var f = typeof(VisEquipment).GetField("m_clothColliders", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var list = f != null ? f.GetValue(vis) as System.Collections.IList : null;
            if (list == null || list.Count == 0) return "cloth fit: no cloth colliders";
            var own = RaceBodyRenderer();
            if (own == null || own.sharedMesh == null || m_body == null || m_body.sharedMesh == null) return "cloth fit: no race or vanilla body";
            var racePoly = bake(own);
            var vanPoly = bake(m_body);
            var desc = new System.Collections.Generic.List<string>();
            int fitted = 0;
            foreach (var o in list)
            {
                Component cc = o as Component; if (cc == null) continue;
                var t = cc.GetType();
                var getSize = t.GetMethod("GetSize", Type.EmptyTypes);
                var setSize = t.GetMethod("SetSize", new Type[] { typeof(Vector3) });
                if (getSize == null || setSize == null) continue;
                int id0 = cc.GetInstanceID();
                Vector3 baseSize;
                // The first size seen per collider instance is cached in s_clothBase, so repeated
                // fits scale from that size instead of compounding.
                if (!RaceModel.s_clothBase.TryGetValue(id0, out baseSize))
                {
                    baseSize = (Vector3)getSize.Invoke(cc, null);
                    RaceModel.s_clothBase[id0] = baseSize;
                }
                string role = cc.transform.parent != null ? cc.transform.parent.name : cc.name;
                bool leg = role.Contains("Leg");
                // Leg colliders are reset to their cached size and never scaled.
                if (leg) { setSize.Invoke(cc, new object[] { baseSize }); desc.Add(role + " vanilla (leg)"); continue; }
                var cp = transform.InverseTransformPoint(cc.transform.position);
                // On this path the sample box is 12 cm above and below the collider and 16 cm to
                // either side.
                float band = leg ? 0.10f : 0.12f, side = leg ? 0.12f : 0.16f;
                // Collects the horizontal x/z distance of each vertex in the box. For the torso it
                // drops points whose z is more than 2 cm past the collider's. Fewer than 8 samples
                // returns -1. Otherwise it returns the 90th percentile: with 20 samples, index 18
                // of the sorted list.
                static float radiusAbout(System.Collections.Generic.List<Vector3> vs, Vector3 cp, float band, float side, bool torso)
                {
                    var R = new System.Collections.Generic.List<float>();
                    foreach (var p in vs)
                        if (Mathf.Abs(p.y - cp.y) <= band && Mathf.Abs(p.x - cp.x) <= side && !(torso && p.z > cp.z + 0.02f))
                            R.Add(new Vector2(p.x - cp.x, p.z - cp.z).magnitude);
                    if (R.Count < 8) return -1f; R.Sort(); return R[Mathf.Clamp(Mathf.FloorToInt(R.Count * 0.9f), 0, R.Count - 1)];
                }
                if (!RaceModel.ClothFit) { setSize.Invoke(cc, new object[] { baseSize }); desc.Add(role + " vanilla"); continue; }
                float rr = radiusAbout(racePoly, cp, band, side, !leg);
                float vr = radiusAbout(vanPoly, cp, band, side, !leg);
                // An unmeasured collider keeps whatever size it already has.
                if (rr <= 0f || vr <= 0.005f) { desc.Add(role + " unmeasured"); continue; }
                // For example, a race radius of 12 cm over a vanilla radius of 15 cm gives 0.8.
                // That is clamped to ClothFitMin..ClothFitMax and then multiplied by
                // ClothFitScale.
                float factor = Mathf.Clamp(rr / vr, RaceModel.ClothFitMin, RaceModel.ClothFitMax) * RaceModel.ClothFitScale;
                // Types with "Sphere" in the name scale only x, others scale x and y, and z is
                // never scaled.
                var newSize = t.Name.Contains("Sphere") ? new Vector3(baseSize.x * factor, baseSize.y, baseSize.z)
                           : new Vector3(baseSize.x * factor, baseSize.y * factor, baseSize.z);
                setSize.Invoke(cc, new object[] { newSize });
                fitted++; desc.Add(role + " x" + factor.ToString("0.00") + " (race " + (rr * 100f).ToString("0") + " / vanilla " + (vr * 100f).ToString("0") + " cm)");
            }
            RaceModel.LastClothFit = "cloth fit: " + fitted + "/" + list.Count + " colliders scaled to the race body" + (RaceModel.ClothFitScale != 1f ? " x" + RaceModel.ClothFitScale : "") + ": " + string.Join(", ", desc);
            return RaceModel.LastClothFit;
        }

        // Order-independent key for a triangle's three vertex indices.
        internal static long WebKey(int a, int b, int c)
        {
            // Three compare-swaps sort the indices ascending: (9,2,5) becomes (2,9,5), then
            // (2,5,9), and the last swap leaves it unchanged.
            if (a > b) { int t = a; a = b; b = t; }
            if (b > c) { int t = b; b = c; c = t; }
            if (a > b) { int t = a; a = b; b = t; }
            // Each index gets a 21-bit field, so keys stay distinct only while indices are below
            // 2,097,152.
            return ((long)a << 42) | ((long)b << 21) | c;
        }

        // Appends the skirt mask count to the note unless the mask is off.
        static void LastSkirtNote(ref string note, int n, string what)
        { if (what != "off") note += ", skirtmask " + n + " vertices (" + what + ")"; }

        // Bones a cover skips: hands and feet always, the head and its parts unless there is a hood.
        static bool CoverSkipBone(string n, bool hood)
        {
            // These are substring tests, so any bone name containing one of these words counts,
            // wherever it appears.
            if (n.Contains("Hand") || n.Contains("Finger") || n.Contains("Thumb") || n.Contains("Index")
                || n.Contains("Middle") || n.Contains("Ring") || n.Contains("Pinky")) return true;
            if (n.Contains("Foot") || n.Contains("Toe")) return true;
            // The head group is skipped only when there is no hood.
            return (n.Contains("Head") || n.Contains("Neck") || n.Contains("Jaw") || n.Contains("Eye") || n.Contains("Hair") || n.Contains("Ear")) && !hood;
        }
    }
}
