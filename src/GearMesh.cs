/*
 * Builds procedural triangle geometry for Unity meshes. Position, normal and UV lists grow in
 * parallel, and triangle indices go into one list per material. Every shape builder sends its
 * points through the current matrix from a push/pop stack and emits them through Vert, Tri and
 * Quad, so mirrored or scaled transforms are handled in one place. Builders open a part record on
 * entry; Floaters later uses these records to group parts that touch and to report detached groups
 * with their gap, subject to static allow-prefixes. Build repairs triangle facing against the
 * normals and uploads everything into a Mesh, and Materials returns one material per submesh in
 * the same order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public class GearMesh
    {
        /// <summary>
        /// Vert appends to V, N and UV together, so one index names the same vertex in all three. V
        /// holds positions already transformed by the current matrix, not the local coordinates the
        /// builders pass in.
        /// </summary>
        public readonly List<Vector3> V = new List<Vector3>();
        public readonly List<Vector3> N = new List<Vector3>();
        public readonly List<Vector2> UV = new List<Vector2>();
        /// <summary>
        /// Sub adds a material and its empty triangle list in the same step, so T[i] holds the
        /// triangles drawn with Mats[i] and becomes submesh i in Build. Indices are appended three
        /// per triangle.
        /// </summary>
        public readonly List<List<int>> T = new List<List<int>>();
        public readonly List<GearMat> Mats = new List<GearMat>();
        /// <summary>
        /// Build stores this builder, not the Mesh, under the mesh name and overwrites any earlier
        /// entry. Being static, the table is shared by every instance.
        /// </summary>
        public static readonly Dictionary<string, GearMesh> Built = new Dictionary<string, GearMesh>();
        /// <summary>
        /// Maps a piece id to part-name prefixes that Floaters accepts as deliberately detached.
        /// Matching is an ordinal prefix test, so "Ellipsoid#9" also covers a part named
        /// "Ellipsoid#90", and a bare "Path" covers every Path part.
        /// </summary>
        public static readonly Dictionary<string, string[]> Allow = new Dictionary<string, string[]>()
        {
            { "RelicTidecaller", new[] { "Ellipsoid#9" } },
            { "FoldingBoat", new[] { "Box#10", "Tube#9" } },
            { "RelicOathbow", new[] { "Path" } },
            { "RelicStormcaller", new[] { "Path" } },
            { "BallBearings", new[] { "Ball", "Ellipsoid" } },
        };
        public static GearMat? ShieldRootMat;
        public static GearMat? ShieldTipMat;
        public static GearMat? ShieldAltMat;
        /// <summary>
        /// m_m is the current model matrix. m_n is its inverse transpose, which keeps normals
        /// perpendicular to surfaces under non-uniform scale. Both change only through Set.
        /// </summary>
        private Matrix4x4 m_m = Matrix4x4.identity, m_n = Matrix4x4.identity;
        /// <summary>
        /// Push saves the previous matrix here and Pop restores it, so calls must pair up for later
        /// builders to land in the intended space.
        /// </summary>
        private readonly Stack<Matrix4x4> m_stack = new Stack<Matrix4x4>();
        /// <summary>
        /// PartStart lists the first vertex index of each part and stays ascending, which Floaters'
        /// binary search needs. PartName holds the matching "Prim#k" label, where k is the record
        /// count after the record is added.
        /// </summary>
        public readonly List<int>    PartStart = new List<int>();
        public readonly List<string> PartName  = new List<string>();
        /// <summary>
        /// Set turns this on when the matrix mirrors space (negative determinant). Tri then emits b
        /// and c swapped, so triangle facing still agrees with the transformed normals.
        /// </summary>
        private bool m_flip;
        public bool Empty { get { return V.Count == 0; } }
        /// <summary>
        /// Resets geometry, parts, the stack and the matrix. The static Built and Allow tables are
        /// left unchanged.
        /// </summary>
        public void Clear() { V.Clear(); N.Clear(); UV.Clear(); T.Clear(); Mats.Clear(); m_stack.Clear(); Set(Matrix4x4.identity); PartStart.Clear(); PartName.Clear(); }
        /// <summary>
        /// The new matrix is parent times local, so local applies inside the parent's space.
        /// Example: Push(Translate(0,1,0)) followed by a push of scale 2 sends local (1,0,0) to
        /// (2,1,0).
        /// </summary>
        public void Push(Matrix4x4 local) { m_stack.Push(m_m); Set(m_m * local); }
        public void Push(Vector3 pos, Quaternion rot, Vector3 scale) { Push(Matrix4x4.TRS(pos, rot, scale)); }
        public void Push(Vector3 pos, Quaternion rot) { Push(Matrix4x4.TRS(pos, rot, Vector3.one)); }
        public void Push(Vector3 pos) { Push(Matrix4x4.Translate(pos)); }
        /// <summary>
        /// An unmatched Pop is ignored, and the current matrix stays in force.
        /// </summary>
        public void Pop() { if (m_stack.Count > 0) Set(m_stack.Pop()); }
        private void Set(Matrix4x4 m) { m_m = m; m_n = m.inverse.transpose; m_flip = m.determinant < 0f; }

        /// <summary>
        /// Returns the submesh slot for m, reusing an existing slot when IndexOf finds an equal
        /// material. Repeated calls with the same material therefore share one submesh.
        /// </summary>
        public int Sub(GearMat m)
        {
            int i = Mats.IndexOf(m);
            if (i >= 0) return i;
            Mats.Add(m); T.Add(new List<int>()); return Mats.Count - 1;
        }
        /// <summary>
        /// Positions use MultiplyPoint3x4, which skips projective division. Normals go through m_n
        /// and are normalized here, so callers may pass unnormalized vectors such as raw cross
        /// products. A normal shorter than 1e-12 after transforming becomes up.
        /// </summary>
        public int Vert(Vector3 p, Vector3 n, Vector2 uv)
        {
            V.Add(m_m.MultiplyPoint3x4(p));
            Vector3 tn = m_n.MultiplyVector(n); float q = tn.magnitude;
            N.Add(q > 1e-12f ? tn / q : Vector3.up);
            UV.Add(uv);
            return V.Count - 1;
        }
        public void Tri(int s, int a, int b, int c)
        {
            List<int> t = T[s];
            if (m_flip) { t.Add(a); t.Add(c); t.Add(b); } else { t.Add(a); t.Add(b); t.Add(c); }
        }
        public void Quad(int s, int a, int b, int c, int d) { Tri(s, a, b, c); Tri(s, a, c, d); }
        /// <summary>
        /// Gives the triangle three new vertices that share the unnormalized normal (b−a)×(c−a).
        /// The triangle shades flat and shares no vertices with its neighbours.
        /// </summary>
        public void FlatTri(int s, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 n = Vector3.Cross(b - a, c - a);
            Tri(s, Vert(a, n, new Vector2(0f, 0f)), Vert(b, n, new Vector2(1f, 0f)), Vert(c, n, new Vector2(0f, 1f)));
        }
        /// <summary>
        /// Draws the quad from both sides. The second pass orders it a,d,c,b, whose cross product
        /// (d−a)×(c−a) points opposite to the first for a convex planar quad, giving back-to-back
        /// faces with their own normals.
        /// </summary>
        public void FlatQuad2(int s, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            FlatQuad(s, a, b, c, d); FlatQuad(s, a, d, c, b);
        }
        /// <summary>
        /// The normal comes from a, b and c only, so for a non-planar quad d gets the same normal.
        /// UVs map a, b, c, d to the unit-square corners (0,0), (1,0), (1,1), (0,1).
        /// </summary>
        public void FlatQuad(int s, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            Vector3 n = Vector3.Cross(b - a, c - a);
            int i0 = Vert(a, n, new Vector2(0f, 0f));
            int i1 = Vert(b, n, new Vector2(1f, 0f));
            int i2 = Vert(c, n, new Vector2(1f, 1f));
            int i3 = Vert(d, n, new Vector2(0f, 1f));
            Quad(s, i0, i1, i2, i3);
        }
        /// <summary>
        /// One cross-section: centre C with in-plane axes X and Y, which need not be unit length or
        /// perpendicular. E above 2.001 switches At and Normal to a superellipse; the default 0 and
        /// the value 2 both give the plain ellipse.
        /// </summary>
        public struct Ring
        {
            public Vector3 C, X, Y; public float E;
            public Ring(Vector3 c, Vector3 x, Vector3 y, float e = 0f) { C = c; X = x; Y = y; E = e; }
            public Vector3 At(float a)
            {
                // Superellipse example: E=4 gives k=0.5. At a=π/4 each coefficient is
                // 0.707^0.5≈0.841 instead of 0.707, which pushes the point toward the corner of
                // the X/Y box.
                if (E <= 2.001f) return C + X * Mathf.Cos(a) + Y * Mathf.Sin(a);
                float cx = Mathf.Cos(a), cy = Mathf.Sin(a), k = 2f / E;
                return C + X * (Mathf.Sign(cx) * Mathf.Pow(Mathf.Abs(cx), k)) + Y * (Mathf.Sign(cy) * Mathf.Pow(Mathf.Abs(cy), k));
            }
            /// <summary>
            /// Returns an in-plane outward direction that is not unit length; Vert normalizes it.
            /// For perpendicular X and Y, dividing each axis by its squared length gives the
            /// gradient of the ellipse's implicit equation, so stretched rings still get normals
            /// perpendicular to their outline.
            /// </summary>
            public Vector3 Normal(float a)
            {
                // The 1e-8 floor keeps a collapsed axis, as on a pointed tip ring, from dividing
                // by zero.
                float x2 = Mathf.Max(1e-8f, X.sqrMagnitude), y2 = Mathf.Max(1e-8f, Y.sqrMagnitude);
                if (E > 2.001f)
                {
                    float cx = Mathf.Cos(a), cy = Mathf.Sin(a), k = 2f - 2f / E;
                    return (X / x2) * (Mathf.Sign(cx) * Mathf.Pow(Mathf.Abs(cx), k)) + (Y / y2) * (Mathf.Sign(cy) * Mathf.Pow(Mathf.Abs(cy), k));
                }
                return (X / x2) * Mathf.Cos(a) + (Y / y2) * Mathf.Sin(a);
            }
        }
        /// <summary>
        /// Builds a swept surface with seg+1 samples on every ring, then quads between consecutive
        /// rings. For a full circle the last sample repeats the first angle, so the seam has its
        /// own vertices with U=1. Caps are added only when the sweep covers the full circle.
        /// </summary>
        public void Loft(IList<Ring> rings, GearMat m, int seg = 12, bool capStart = true, bool capEnd = true,
                         float arc0 = 0f, float arc = Mathf.PI * 2f, bool invert = false, float[] tilt = null, float roll = 0f)
        {
            // roll turns where the seam and the ring samples start, in radians.
            arc0 += roll;
            // The part record opens before the ring-count check. A call with fewer than two rings
            // can therefore leave a record with no vertices, which Floaters skips.
            BeginPart("Loft"); if (rings.Count < 2) return;
            int s = Sub(m);
            Vector3 dir = rings[rings.Count - 1].C - rings[0].C;
            // Compares the first ring's X×Y with the overall direction from the first to the last
            // centre; if they oppose, quads are emitted in the other order. When the first and
            // last centres coincide, as on a closed loop, no swap is taken.
            bool swap = dir.sqrMagnitude > 1e-12f && Vector3.Dot(Vector3.Cross(rings[0].X, rings[0].Y), dir) < 0f;
            if (invert) swap = !swap;
            // The 1e-4 tolerance treats arcs that fall just short of 2π through float error as
            // full.
            bool full = arc >= Mathf.PI * 2f - 1e-4f;
            int sides = seg + 1;
            int baseV = V.Count;
            for (int i = 0; i < rings.Count; i++)
                for (int j = 0; j <= seg; j++)
                {
                    float a = arc0 + arc * j / seg;
                    Vector3 n = rings[i].Normal(a);
                    // tilt[i] blends the ring normal toward the sweep direction; 0.5 averages the
                    // two unit vectors before renormalizing. Entries past the array's end, zero
                    // entries and a zero sweep direction leave the normal unchanged.
                    if (tilt != null && i < tilt.Length && tilt[i] > 0f && dir.sqrMagnitude > 1e-12f)
                        n = (n.normalized * (1f - tilt[i]) + dir.normalized * tilt[i]).normalized;
                    // V runs from 0 on the first ring to 1 on the last. invert flips only the
                    // normals; triangle order comes from swap.
                    Vert(rings[i].At(a), invert ? -n : n, new Vector2((float)j / seg, (float)i / (rings.Count - 1)));
                }
            for (int i = 0; i < rings.Count - 1; i++)
                for (int j = 0; j < seg; j++)
                {
                    // Vertex (ring i, column j) sits at baseV + i*sides + j. Example: seg=4 gives
                    // sides=5, so i=1, j=2 yields p=baseV+7, q=+8, o=+12, r=+13.
                    int p = baseV + i * sides + j, q = p + 1, r = p + sides + 1, o = p + sides;
                    if (swap) Quad(s, p, o, r, q); else Quad(s, p, q, r, o);
                }
            // Partial sweeps return here, so capStart and capEnd have no effect on them.
            if (!full) return;
            // The start cap's normal points away from the second ring and the end cap's away from
            // the next-to-last ring, so both face outward along the sweep.
            if (capStart) Cap(rings[0], -Axis(rings[0], rings[1]), s, seg, false);
            if (capEnd)   Cap(rings[rings.Count - 1], Axis(rings[rings.Count - 2], rings[rings.Count - 1]), s, seg, true);
        }
        private static Vector3 Axis(Ring a, Ring b) { Vector3 d = b.C - a.C; return d.sqrMagnitude > 1e-10f ? d.normalized : Vector3.Cross(a.X, a.Y).normalized; }
        /// <summary>
        /// Adds a triangle fan from a centre vertex over seg+1 rim vertices of its own, all sharing
        /// normal n, so the cap has a hard edge against the sweep. Rim sampling starts at angle 0,
        /// whatever arc0 the sweep used. A ring whose axes are both below 1e-10 in squared length
        /// is skipped, since it would give zero-area triangles.
        /// </summary>
        private void Cap(Ring r, Vector3 n, int s, int seg, bool end)
        {
            if (r.X.sqrMagnitude < 1e-10f && r.Y.sqrMagnitude < 1e-10f) return;
            int ic = Vert(r.C, n, new Vector2(0.5f, 0.5f));
            int b = V.Count;
            for (int j = 0; j <= seg; j++)
            {
                float a = Mathf.PI * 2f * j / seg;
                Vert(r.At(a), n, new Vector2(0.5f + 0.5f * Mathf.Cos(a), 0.5f + 0.5f * Mathf.Sin(a)));
            }
            // The fan order follows whether the ring's X×Y agrees with n.
            bool flat = Vector3.Dot(Vector3.Cross(r.X, r.Y), n) > 0f;
            for (int j = 0; j < seg; j++)
            {
                if (flat) Tri(s, ic, b + j, b + j + 1);
                else      Tri(s, ic, b + j + 1, b + j);
            }
        }
        /// <summary>
        /// Returns unit x and y spanning the plane perpendicular to axis, with y = axis×x. Up
        /// serves as the reference unless the axis is within about 18° of it (|dot| ≥ 0.95); then
        /// forward is used so the cross product does not collapse. A zero axis is treated as up.
        /// </summary>
        public static void Frame(Vector3 axis, out Vector3 x, out Vector3 y)
        {
            axis = axis.sqrMagnitude > 1e-10f ? axis.normalized : Vector3.up;
            Vector3 r = Mathf.Abs(Vector3.Dot(axis, Vector3.up)) < 0.95f ? Vector3.up : Vector3.forward;
            x = Vector3.Cross(r, axis).normalized; y = Vector3.Cross(axis, x);
        }
        /// <summary>
        /// sides is another name for seg, capped for caps; addCapStart caps the start even when
        /// caps is off.
        /// </summary>
        public void Tube(Vector3 a, Vector3 b, float r0, float r1, GearMat m, int seg = 10, bool caps = true,
                         int sides = 0, bool capped = true, bool addCapStart = false)
        {
            BeginPart("Tube");
            if (sides > 0) seg = sides;
            caps = caps && capped;
            Vector3 ex, ey; Frame(b - a, out ex, out ey);
            // A two-ring loft: radius r0 at a and r1 at b give a cylinder or a cone frustum. The
            // seam sits where Frame's x axis points.
            Loft(new[] { new Ring(a, ex * r0, ey * r0), new Ring(b, ex * r1, ey * r1) }, m, seg, caps || addCapStart, caps);
        }
        /// <summary>
        /// Rings follow a parallel-transport frame. u is re-projected off each tangent, so the tube
        /// does not twist. The radius function gets the point index scaled to 0..1, not the arc
        /// length. flatten scales only the v radius. sides is another name for seg; cap and capped for caps. closed joins the last point to
        /// the first; spinClosed ends each open end in a ball of the end radius. capB caps only the
        /// start, with a dome capB radii deep. sag lowers the middle of the path by sag radii
        /// (zero at the ends). seamSeal is accepted for the older callers and changes nothing.
        /// </summary>
        public void Path(IList<Vector3> pts, Func<float, float> radius, GearMat m, int seg = 8, bool caps = true, float flatten = 1f,
                         int sides = 0, bool closed = false, bool spinClosed = false, bool cap = true, bool capped = true,
                         float capB = 0f, float sag = 0f, float seamSeal = 0f)
        {
            BeginPart("Path");
            if (pts.Count < 2) return;
            if (sides > 0) seg = sides;
            // A closed path's ends meet, so caps are suppressed whatever the other flags say.
            caps = caps && cap && capped && !closed;
            if (closed || sag != 0f)
            {
                // Works on a copy, so the caller's list is not changed.
                var q = new List<Vector3>(pts);
                if (closed) q.Add(pts[0]);
                if (sag != 0f)
                    for (int i = 0; i < q.Count; i++)
                    {
                        // The drop is sag × radius × 4f(1−f): zero at both ends and full at the
                        // middle. Example: sag 1 with radius 0.1 everywhere drops the middle point
                        // by 0.1 and a point at f=0.25 by 0.075.
                        float f = (float)i / (q.Count - 1);
                        q[i] += Vector3.down * (sag * radius(f) * 4f * f * (1f - f));
                    }
                pts = q;
            }
            if (spinClosed)
            {
                // The balls sit on the adjusted end points, after sagging and closing.
                Ball(pts[0], radius(0f), m, seg);
                Ball(pts[pts.Count - 1], radius(1f), m, seg);
            }
            if (capB > 0f)
            {
                // t0 points backward out of the start. Ellipsoid over latitudes 0..π/2 makes a
                // half dome whose pole, t0·r0·capB, lies capB radii beyond the start, with its
                // open rim at the start ring.
                Vector3 t0 = (pts[0] - pts[1]).normalized, bx, by; Frame(t0, out bx, out by);
                float r0 = radius(0f);
                Ellipsoid(pts[0], bx * r0, t0 * r0 * capB, by * r0, m, seg, 0f, Mathf.PI / 2f);
            }
            List<Ring> rs = new List<Ring>();
            Vector3 tan0 = pts[1] - pts[0], _u, _v; Frame(tan0, out _u, out _v);
            Vector3 u = _u, v = _v;
            for (int i = 0; i < pts.Count; i++)
            {
                Vector3 tan = i == 0 ? (pts[i + 1] - pts[i]) : i == pts.Count - 1 ? (pts[i] - pts[i - 1]) : (pts[i + 1] - pts[i - 1]);
                tan.Normalize();
                // Projects the previous u off the new tangent and rebuilds v, so the frame turns
                // only as much as the tangent does.
                u = (u - Vector3.Dot(u, tan) * tan).normalized; v = Vector3.Cross(tan, u);
                // The radius input is i/(count−1): with 5 points it is 0, 0.25, 0.5, 0.75 and 1,
                // however unevenly the points are spaced.
                float r = radius((float)i / (pts.Count - 1));
                rs.Add(new Ring(pts[i], u * r, v * r * flatten));
            }
            Loft(rs, m, seg, caps, caps);
        }
        /// <summary>
        /// ax and az span the circle of ring centres, and the tube's cross-section lies in the
        /// plane of the radial direction and ay. flat squashes the tube along ay. A full loop gets
        /// no caps because its first and last rings coincide.
        /// </summary>
        /// <summary>
        /// sides and rings are other names for segMajor and segMinor. tension shapes the loop of
        /// ring centres as a superellipse (2 an ellipse, higher squarer, to hug a boxy head);
        /// radial stretches the tube's section along the radial direction.
        /// </summary>
        public void Torus(Vector3 c, Vector3 ax, Vector3 az, float r, GearMat m,
                          int segMajor = 24, int segMinor = 8, float a0 = 0f, float a1 = Mathf.PI * 2f, float flat = 1f,
                          int sides = 0, int rings = 0, float tension = 2f, float radial = 1f)
        {
            BeginPart("Torus");
            if (sides > 0) segMajor = sides;
            if (rings > 0) segMinor = rings;
            // Exponent on cos and sin for the loop of centres. Tension 2 gives 1, a plain ellipse;
            // tension 4 gives 0.5, so at 45° each coordinate is 0.841 of its axis instead of
            // 0.707. Zero or negative tension falls back to 1.
            float ex = tension > 0f ? 2f / tension : 1f;
            // Normal of the loop plane, normalized so that r·flat is the true half-thickness
            // across it.
            Vector3 ay = Vector3.Cross(az, ax).normalized;
            List<Vector3> rp = new List<Vector3>();
            bool full = a1 - a0 >= Mathf.PI * 2f - 1e-4f;
            int nrp = segMajor + 1;
            for (int i = 0; i < nrp; i++)
            {
                float a = a0 + (a1 - a0) * i / segMajor;
                float ca = Mathf.Cos(a), sa = Mathf.Sin(a);
                rp.Add(c + ax * (Mathf.Sign(ca) * Mathf.Pow(Mathf.Abs(ca), ex)) + az * (Mathf.Sign(sa) * Mathf.Pow(Mathf.Abs(sa), ex)));
            }
            List<Ring> rs = new List<Ring>();
            for (int i = 0; i < rp.Count; i++)
            {
                // Ring X points from c to the ring centre; if that centre sits on c, ax supplies
                // the direction.
                Vector3 dir = rp[i] - c; dir = dir.sqrMagnitude > 1e-10f ? dir.normalized : ax.normalized;
                rs.Add(new Ring(rp[i], dir * r * radial, ay * r * flat));
            }
            // For a full loop, Loft's first-to-last direction is zero, so Loft keeps its unswapped
            // winding. For an arc, that direction is the chord between the end rings.
            Loft(rs, m, segMinor, !full, !full);
        }
        public void Torus(Vector3 c, Vector3 normal, float R, float r, GearMat m, int segMajor = 24, int segMinor = 8,
                          int majorSegs = 0, int minorSegs = 0, int seg = 0, int sides = 0)
        {
            // majorSegs (or seg) and minorSegs (or sides) are other names for segMajor and segMinor.
            BeginPart("Torus");
            // Later checks win: seg overrides majorSegs and sides overrides minorSegs. For
            // example, majorSegs=12 with seg=30 gives 30.
            if (majorSegs > 0) segMajor = majorSegs;
            if (seg > 0) segMajor = seg;
            if (minorSegs > 0) segMinor = minorSegs;
            if (sides > 0) segMinor = sides;
            Vector3 ex, ey; Frame(normal, out ex, out ey);
            // The loop lies in the plane perpendicular to normal, with radius R along both Frame
            // axes and the default tension.
            Torus(c, ex * R, ey * R, r, m, segMajor, segMinor);
        }
        public void Ellipsoid(Vector3 c, Vector3 ax, Vector3 ay, Vector3 az, GearMat m, int seg = 12,
                              float lat0 = -Mathf.PI / 2f, float lat1 = Mathf.PI / 2f, int rows = 0,
                              float lon0 = 0f, float lon1 = Mathf.PI * 2f, bool invert = false,
                              int sides = 0, int rings = 0, float sMin = float.NaN, float sMax = float.NaN, bool closeCaps = false, bool hollow = false)
        {
            // sides, rings, sMin/sMax and hollow are other names for seg, rows, lat0/lat1 and
            // invert; the ends of a partial ellipsoid stay open whatever closeCaps says.
            BeginPart("Ellipsoid");
            if (sides > 0) seg = sides;
            if (rings > 0) rows = rings;
            if (!float.IsNaN(sMin)) lat0 = sMin;
            if (!float.IsNaN(sMax)) lat1 = sMax;
            invert |= hollow;
            // Automatic rows: half of seg, at least 3. When the longest semi-axis is more than
            // three times the shortest, an odd count is raised to even, which for the default
            // latitude range puts a row exactly at latitude 0. Example: seg=10 gives 5 rows, or 6
            // for a 4:1 shape.
            if (rows <= 0)
            {
                rows = Mathf.Max(3, seg / 2);
                float ma = ax.magnitude, mb = ay.magnitude, mc = az.magnitude;
                float big = Mathf.Max(ma, Mathf.Max(mb, mc)), sml = Mathf.Min(ma, Mathf.Min(mb, mc));
                if (sml > 1e-6f && big / sml > 3f && (rows & 1) == 1) rows += 1;
            }
            List<Ring> rs = new List<Ring>();
            for (int i = 0; i <= rows; i++)
            {
                float la = Mathf.Lerp(lat0, lat1, (float)i / rows);
                float r = Mathf.Cos(la);
                rs.Add(new Ring(c + ay * Mathf.Sin(la), ax * r, az * r));
            }
            int s = Sub(m);
            // ay is the polar axis. swap follows the handedness of (ax, ay, az).
            bool swap = Vector3.Dot(Vector3.Cross(ax, az), ay) > 0f;
            int cols = seg + 1; int baseV = V.Count;
            // Normals use axis/|axis|², which is the gradient of the implicit ellipsoid when the
            // three axes are mutually perpendicular. The 1e-8 floors guard zero-length axes.
            float ax2 = Mathf.Max(1e-8f, ax.sqrMagnitude), ay2 = Mathf.Max(1e-8f, ay.sqrMagnitude), az2 = Mathf.Max(1e-8f, az.sqrMagnitude);
            for (int i = 0; i < rs.Count; i++)
            {
                float la = Mathf.Lerp(lat0, lat1, (float)i / rows);
                for (int j = 0; j <= seg; j++)
                {
                    float lo = Mathf.Lerp(lon0, lon1, (float)j / seg);
                    // Position from latitude la, measured toward ay, and longitude lo, measured
                    // from ax toward az.
                    Vector3 p = c + ax * (Mathf.Cos(la) * Mathf.Cos(lo)) + ay * Mathf.Sin(la) + az * (Mathf.Cos(la) * Mathf.Sin(lo));
                    Vector3 n = ax / ax2 * (Mathf.Cos(la) * Mathf.Cos(lo)) + ay / ay2 * Mathf.Sin(la) + az / az2 * (Mathf.Cos(la) * Mathf.Sin(lo));
                    Vert(p, invert ? -n : n, new Vector2((float)j / seg, (float)i / rows));
                }
            }
            // Same grid layout as Loft, with cols = seg+1 per row. At a pole the row collapses to
            // one point, so those quads reduce to zero-area triangles, which FixWinding leaves
            // alone.
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < seg; j++)
                {
                    int p = baseV + i * cols + j, q = p + 1, r = p + cols + 1, o = p + cols;
                    if (swap) Quad(s, p, q, r, o); else Quad(s, p, o, r, q);
                }
        }
        public void Ball(Vector3 c, float r, GearMat m, int seg = 10, int sides = 0)
        {
            if (sides > 0) seg = sides;
            // Axes run along the local right, up and forward, scaled by r; the current matrix
            // still applies through Vert.
            Ellipsoid(c, Vector3.right * r, Vector3.up * r, Vector3.forward * r, m, seg);
        }
        public void Box(Vector3 c, Vector3 hx, Vector3 hy, Vector3 hz, GearMat m)
        {
            // P gives the corner at c + i·hx + j·hy + k·hz, with i, j and k each ±1.
            Vector3 P(int i, int j, int k) { return c + hx * i + hy * j + hz * k; }
            BeginPart("Box");
            // Each face gets four vertices of its own through FlatQuad, so edges stay hard. Faces
            // are listed in the order +hx, −hx, +hy, −hy, +hz, −hz.
            int s = Sub(m);
            FlatQuad(s, P(1, -1, -1), P(1, 1, -1), P(1, 1, 1), P(1, -1, 1));
            FlatQuad(s, P(-1, -1, 1), P(-1, 1, 1), P(-1, 1, -1), P(-1, -1, -1));
            FlatQuad(s, P(-1, 1, -1), P(-1, 1, 1), P(1, 1, 1), P(1, 1, -1));
            FlatQuad(s, P(-1, -1, 1), P(-1, -1, -1), P(1, -1, -1), P(1, -1, 1));
            FlatQuad(s, P(-1, -1, 1), P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1));
            FlatQuad(s, P(1, -1, -1), P(-1, -1, -1), P(-1, 1, -1), P(1, 1, -1));
        }
        /// <summary>
        /// size holds the full extents along the local axes, halved into the three half-axes.
        /// </summary>
        public void Box(Vector3 c, Vector3 size, GearMat m) { Box(c, Vector3.right * size.x * 0.5f, Vector3.up * size.y * 0.5f, Vector3.forward * size.z * 0.5f, m); }

        public void Gem(Vector3 c, Vector3 up, float r, GearMat m,
                        int facets = 8, float crown = 0.45f, float pavilion = 0.9f, float table = 0.55f, float stretch = 1f)
        {
            BeginPart("Gem");
            // A stone with saturation above 0.2 is deepened: saturation ×1.25 (capped at 1), value
            // ×0.72, alpha kept, glow halved. Example: saturation 0.6 and value 1 become 0.75 and
            // 0.72.
            float h, sat, v; Color.RGBToHSV(m.C, out h, out sat, out v);
            if (sat > 0.2f) { Color f = Color.HSVToRGB(h, Mathf.Min(1f, sat * 1.25f), v * 0.72f); f.a = m.C.a; m = new GearMat(f, m.Metal, m.Smooth, m.Glow * 0.5f, m.Tex); }
            int s = Sub(m); up = up.normalized;
            Vector3 x, z; Frame(up, out x, out z); z *= stretch;
            // Facets get their own shades as separate submeshes: lighter crown and table tones,
            // and pavilion shades darkened to 50% and 68% through Dk.
            GearMat upA = new GearMat(Color.Lerp(m.C, Color.white, 0.05f), m.Metal, 0.97f, m.Glow + 0.03f, null);
            GearMat upB = new GearMat(Color.Lerp(m.C, Color.white, 0.35f), m.Metal, 1.0f, m.Glow + 0.08f, null);
            GearMat upT = new GearMat(Color.Lerp(m.C, Color.white, 0.1f), m.Metal, 1.0f, m.Glow + 0.04f, null);
            int sU = Sub(upA), sU2 = Sub(upB), sT = Sub(upT);
            int sD = Sub(new GearMat(Dk(m.C, 0.50f), m.Metal, 0.90f, m.Glow * 0.25f, null));
            int sD2 = Sub(new GearMat(Dk(m.C, 0.68f), m.Metal, 0.90f, m.Glow * 0.35f, null));
            // btm is the table centre, crown·r above c along up; apex sits pavilion·r below c.
            // With the defaults and r=1, the table is at +0.45 with radius 0.55, the apex at −0.9,
            // and the girdle radius is 1.
            Vector3 btm = c + up * r * crown, apex = c - up * r * pavilion;
            for (int i = 0; i < facets; i++)
            {
                float a0 = Mathf.PI * 2f * i / facets, a1 = Mathf.PI * 2f * (i + 1) / facets;
                Vector3 g0 = c + (x * Mathf.Cos(a0) + z * Mathf.Sin(a0)) * r, g1 = c + (x * Mathf.Cos(a1) + z * Mathf.Sin(a1)) * r;
                Vector3 t0 = btm + (x * Mathf.Cos(a0) + z * Mathf.Sin(a0)) * r * table, t1 = btm + (x * Mathf.Cos(a1) + z * Mathf.Sin(a1)) * r * table;
                // For 8 facets, crown facets 0, 2, 4 and 6 use the base shade, 3, 5 and 7 the
                // light shade, and facet 1 the brightest.
                FlatQuad(i == 1 ? sU2 : ((i % 2 == 0) ? s : sU), g0, g1, t1, t0);
                // Each facet adds a crown quad from girdle to table, a table wedge to btm, and a
                // pavilion triangle down to apex. Pavilion shades alternate by facet parity.
                FlatTri(sT, btm, t0, t1); FlatTri((i % 2 == 0) ? sD : sD2, apex, g1, g0);
            }
        }
        /// <summary>
        /// Scales RGB by f and forces alpha to 1.
        /// </summary>
        internal static Color Dk(Color c, float f) { return new Color(c.r * f, c.g * f, c.b * f, 1f); }
        public void Cabochon(Vector3 c, Vector3 up, float rx, float ry, float h, GearMat m, int seg = 12)
        {
            BeginPart("Cabochon");
            Vector3 ex, ey; Frame(up, out ex, out ey);
            // An upper half ellipsoid with base radii rx and ry, height h along up, and seg/3 rows
            // (at least 3). The base circle is left open.
            Ellipsoid(c, ex * rx, up.normalized * h, ey * ry, m, seg, 0f, Mathf.PI / 2f, Mathf.Max(3, seg / 3));
        }
        /// <summary>
        /// Extrudes a 2D outline into a slab of the given thickness centred on the plane, with face
        /// normal ay×ax. Faces are fanned from the outline's average point, so the outline must be
        /// non-empty and star-shaped around that point. bevel pulls both face rims 6% toward that
        /// point.
        /// </summary>
        /// <remarks>
        /// pointsUp turns the top face to +y; doubleSided false leaves the bottom face out;
        /// spikeTips thins the slab toward the outline's far points, to 1/spikeTips of the
        /// thickness at the farthest; cutBevel sets the bevel pull (0.015 per unit) and turns the
        /// bevel on. seam and seamSeal are accepted for the older callers and change nothing.
        /// </remarks>
        public void Plate(IList<Vector2> outline, Vector3 o, Vector3 ax, Vector3 ay, float thick, GearMat m, bool bevel = false, float uvScale = 1f,
                          float spikeTips = 0f, bool seam = false, bool pointsUp = false, bool doubleSided = true, float seamSeal = 0f, float cutBevel = 0f)
        {
            // W maps outline coordinates into the plane spanned by ax and ay around o.
            Vector3 W(Vector2 an) { return o + ax * an.x + ay * an.y; }
            BeginPart("Plate");
            int s = Sub(m); Vector3 n0 = Vector3.Cross(ay, ax).normalized;
            // Flipping ax together with n0 mirrors the outline and keeps n0 equal to ay×ax, so the
            // winding logic below still holds.
            if (pointsUp && n0.y < 0f) { n0 = -n0; ax = -ax; }
            Vector3 d = n0 * (thick * 0.5f);
            // cutBevel takes precedence over bevel; cutBevel 4 gives the same 0.06 pull as bevel.
            float pull = cutBevel > 0f ? 0.015f * cutBevel : bevel ? 0.06f : 0f;
            Vector2 ctr = Vector2.zero; foreach (Vector2 v in outline) ctr += v; ctr /= outline.Count;
            // Starting at 1e-6 keeps the division in the spike taper finite when every point sits
            // on the centre.
            float far = 1e-6f; foreach (Vector2 v in outline) far = Mathf.Max(far, (v - ctr).magnitude);
            // Centre vertices of the top and bottom fans. UVs are the outline coordinates times
            // uvScale, a planar projection.
            int K = outline.Count, cTop = Vert(W(ctr) + d, n0, ctr * uvScale), cBot = Vert(W(ctr) - d, -n0, ctr * uvScale);
            int[] ct = new int[K], cb = new int[K];
            Vector3[] dk = new Vector3[K];
            for (int i = 0; i < K; i++)
            {
                Vector3 w = W(outline[i]), bv = (W(ctr) - w) * pull;
                // With spikeTips above 1, the half-thickness shrinks with the square of the
                // relative distance from the centre. Example: spikeTips 4 at half the farthest
                // distance gives 1 − 0.25·0.75 = 0.8125 of full thickness.
                dk[i] = spikeTips > 1f ? d * Mathf.Lerp(1f, 1f / spikeTips, Mathf.Pow((outline[i] - ctr).magnitude / far, 2f)) : d;
                // Face rims get vertices of their own, separate from the side walls built below,
                // so the rim edge stays hard.
                ct[i] = Vert(w + dk[i] + bv, n0, outline[i] * uvScale); cb[i] = Vert(w - dk[i] + bv, -n0, outline[i] * uvScale);
            }
            // Shoelace sum, equal to twice the signed area in outline coordinates. Example: the
            // square (0,0), (1,0), (1,1), (0,1) sums to 2 and counts as counter-clockwise.
            float sum = 0f; for (int i = 0; i < K; i++) { Vector2 a = outline[i], b = outline[(i + 1) % K]; sum += a.x * b.y - b.x * a.y; }
            bool ccw = sum > 0f;
            for (int i = 0; i < K; i++)
            {
                int j = (i + 1) % K;
                // The fan order depends on the outline's direction, so the top fan faces n0 and
                // the bottom fan faces −n0.
                if (ccw) { Tri(s, cTop, ct[j], ct[i]); if (doubleSided) Tri(s, cBot, cb[i], cb[j]); }
                else { Tri(s, cTop, ct[i], ct[j]); if (doubleSided) Tri(s, cBot, cb[j], cb[i]); }
                Vector3 A = W(outline[i]), B = W(outline[j]);
                // The wall edge is pulled by the same fraction as the rims, so walls meet the face
                // edges.
                A += (W(ctr) - A) * pull; B += (W(ctr) - B) * pull;
                // n0×edge lies in the plate plane, perpendicular to the edge. The sign flip for
                // clockwise outlines keeps it pointing away from the centre.
                Vector3 en = Vector3.Cross(n0, B - A); if (!ccw) en = -en;
                int a0 = Vert(A + dk[i], en, new Vector2(0f, 0f)), a1 = Vert(B + dk[j], en, new Vector2(1f, 0f));
                int b1 = Vert(B - dk[j], en, new Vector2(1f, 1f)), b0 = Vert(A - dk[i], en, new Vector2(0f, 1f));
                if (ccw) Quad(s, a0, a1, b1, b0); else Quad(s, a0, b0, b1, a1);
            }
        }
        public void PlateT(IList<Vector2> outline, Vector3 o, Vector3 ax, Vector3 ay, Func<Vector2, float> half, GearMat m)
        {
            Vector3 W(Vector2 ar) { return o + ax * ar.x + ay * ar.y; }
            // Same fans and walls as Plate, with these differences: the half-thickness at each
            // point comes from half(point), there is no bevel or spike taper, the bottom is always
            // built, and UVs are the raw outline coordinates.
            BeginPart("PlateT");
            int s = Sub(m); Vector3 n0 = Vector3.Cross(ay, ax).normalized;
            Vector2 ctr = Vector2.zero; foreach (Vector2 v in outline) ctr += v; ctr /= outline.Count;
            int K = outline.Count, cTop = Vert(W(ctr) + n0 * half(ctr), n0, ctr), cBot = Vert(W(ctr) - n0 * half(ctr), -n0, ctr);
            int[] ct = new int[K], cb = new int[K];
            for (int i = 0; i < K; i++)
            {
                // Rim normals lean inward by 0.35 before normalizing, about 19° toward the centre,
                // which softens shading at the face edges.
                Vector3 w = W(outline[i]); float h = half(outline[i]); Vector3 tilt = (W(ctr) - w).normalized * 0.35f;
                ct[i] = Vert(w + n0 * h, (n0 + tilt).normalized, outline[i]);
                cb[i] = Vert(w - n0 * h, (-n0 + tilt).normalized, outline[i]);
            }
            float sum = 0f; for (int i = 0; i < K; i++) { Vector2 a = outline[i], b = outline[(i + 1) % K]; sum += a.x * b.y - b.x * a.y; }
            bool ccw = sum > 0f;
            for (int i = 0; i < K; i++)
            {
                int j = (i + 1) % K;
                if (ccw) { Tri(s, cTop, ct[j], ct[i]); Tri(s, cBot, cb[i], cb[j]); } else { Tri(s, cTop, ct[i], ct[j]); Tri(s, cBot, cb[j], cb[i]); }
                Vector3 A = W(outline[i]), B = W(outline[j]); float hA = half(outline[i]), hB = half(outline[j]);
                Vector3 en = Vector3.Cross(n0, B - A); if (!ccw) en = -en;
                int a0 = Vert(A + n0 * hA, en, new Vector2(0f, 0f)), a1 = Vert(B + n0 * hB, en, new Vector2(1f, 0f));
                int b1 = Vert(B - n0 * hB, en, new Vector2(1f, 1f)), b0 = Vert(A - n0 * hA, en, new Vector2(0f, 1f));
                if (ccw) Quad(s, a0, a1, b1, b0); else Quad(s, a0, b0, b1, a1);
            }
        }
        /// <summary>
        /// Builds a curved slab between angles a0 and a1 around an axis from four pieces: an outer
        /// sweep, an inner sweep with inward normals, double-sided strips closing both axial ends,
        /// and radial walls at a0 and a1. The inner radii shrink by thick along each axis: with
        /// |x|=1 and thick 0.1, fx=0.1 and the inner x axis is 0.9 long.
        /// </summary>
        public void Shell(Vector3 c, Vector3 axis, Vector3 x, Vector3 y, float len0, float len1,
                          float a0, float a1, float thick, GearMat m, int seg = 10, float taper = 1f)
        {
            BeginPart("Shell");
            axis = axis.normalized;
            float fx = thick / Mathf.Max(1e-4f, x.magnitude), fy = thick / Mathf.Max(1e-4f, y.magnitude);
            Ring[] outer = { new Ring(c + axis * len0, x, y), new Ring(c + axis * len1, x * taper, y * taper) };
            Ring[] inner = { new Ring(c + axis * len0, x * (1 - fx), y * (1 - fy)), new Ring(c + axis * len1, x * (1 - fx) * taper, y * (1 - fy) * taper) };
            // Shell's own record already starts here, so the outer sweep adds no record. The inner
            // sweep starts after new vertices and opens a separate Loft record.
            Loft(outer, m, seg, false, false, a0, a1 - a0);
            Loft(inner, m, seg, false, false, a0, a1 - a0, invert: true);
            int s = Sub(m);
            // For each axial end, adds strips between the outer and inner arcs; FlatQuad2 makes
            // them visible from both sides.
            for (int k = 0; k < 2; k++)
            {
                Ring o = outer[k], i2 = inner[k];
                for (int j = 0; j < seg; j++)
                {
                    float t0 = a0 + (a1 - a0) * j / seg, t1 = a0 + (a1 - a0) * (j + 1) / seg;
                    FlatQuad2(s, o.At(t0), i2.At(t0), i2.At(t1), o.At(t1));
                }
            }
            for (int k = 0; k < 2; k++)
            {
                float a = k == 0 ? a0 : a1;
                Vector3 o0 = outer[0].At(a), o1 = outer[1].At(a), i0 = inner[0].At(a), i1 = inner[1].At(a);
                FlatQuad2(s, o0, o1, i1, i0);
            }
        }
        public void Lathe(Vector3 c, Vector3 up, IList<Vector2> profile, GearMat m, int seg = 16, float sx = 1f, float sz = 1f,
                          float squash = 1f, float k1 = 1f)
        {
            // squash and k1 scale the ring's second axis too (an oval turning).
            sz *= squash * k1;
            BeginPart("Lathe"); Vector3 x, z; Frame(up, out x, out z);
            List<Ring> rs = new List<Ring>();
            // One ring per profile point: x is the radius and y the height along up.
            foreach (Vector2 p in profile) rs.Add(new Ring(c + up.normalized * p.y, x * p.x * sx, z * p.x * sz));
            // Ring normals stay in each ring's plane and so ignore the profile's slope; LatheS
            // computes sloped normals. No caps are added.
            Loft(rs, m, seg, false, false);
        }
        /// <summary>
        /// Turns a radius function about the local vertical through c. Row i sits at height
        /// lerp(h0,h1,i/rows) with radius radius(i/rows).
        /// </summary>
        public void Revolve(Vector3 c, Func<float, float> radius, float h0, float h1, int rows, int seg, GearMat m)
        {
            BeginPart("Revolve");
            int s = Sub(m);
            int baseV = V.Count, sides = seg + 1;
            for (int i = 0; i <= rows; i++)
            {
                float f = (float)i / rows;
                const float eps = 0.004f;
                // Estimates dR/df with a centred difference of ±0.004 in f, clamped to 0..1, so
                // the ends use one-sided samples over a shorter span.
                float rA = radius(Mathf.Max(0f, f - eps)), rB = radius(Mathf.Min(1f, f + eps));
                float dRdF = (rB - rA) / (Mathf.Min(1f, f + eps) - Mathf.Max(0f, f - eps));
                float dh = h1 - h0, len = Mathf.Sqrt(dRdF * dRdF + dh * dh);
                // The profile tangent in (radius, height) is (dR/df, dh), and (dh, −dR/df)/len is
                // its outward normal. Example: radius 1−f with h0=0 and h1=1 gives nr=ny=0.707, a
                // normal leaning up 45°.
                float nr = dh / len, ny = -dRdF / len;
                float r = radius(f), h = Mathf.Lerp(h0, h1, f);
                for (int j = 0; j <= seg; j++)
                {
                    float a = Mathf.PI * 2f * j / seg;
                    float cx = Mathf.Cos(a), cy = Mathf.Sin(a);
                    Vert(c + new Vector3(cx * r, h, cy * r), new Vector3(cx * nr, ny, cy * nr), new Vector2((float)j / seg, f));
                }
            }
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < seg; j++)
                {
                    int p = baseV + i * sides + j, q = p + 1, r = p + sides + 1, o = p + sides;
                    Quad(s, p, q, r, o);
                }
        }
        public void Wing(Vector3 root, Vector3 dir, Vector3 side, float len, float width, int feathers, float thick, GearMat m)
        {
            BeginPart("Wing");
            // The outline starts at the root origin and adds feathers+1 tips on an arc from 0.15
            // to 1.35 radians, with the radius shrinking from len to 0.55·len. A notch at 82%
            // radius sits halfway between neighbouring tips, and the outline ends near the root.
            // Example: feathers 2 gives 7 points.
            List<Vector2> o = new List<Vector2> { new Vector2(0f, 0f) };
            for (int i = 0; i <= feathers; i++)
            {
                float f = (float)i / feathers, ang = Mathf.Lerp(0.15f, 1.35f, f), rr = len * Mathf.Lerp(1f, 0.55f, f);
                // y is scaled by width/len, so the fan spans width across while reaching len along
                // dir.
                o.Add(new Vector2(Mathf.Cos(ang) * rr, Mathf.Sin(ang) * rr * width / len));
                if (i < feathers)
                {
                    float a2 = Mathf.Lerp(0.15f, 1.35f, f + 0.5f / feathers), r2 = len * Mathf.Lerp(1f, 0.55f, f + 0.5f / feathers) * 0.82f;
                    o.Add(new Vector2(Mathf.Cos(a2) * r2, Mathf.Sin(a2) * r2 * width / len));
                }
            }
            o.Add(new Vector2(0.05f * len, 0.18f * width));
            Plate(o, root, dir.normalized, side.normalized, thick, m);
        }
        /// <summary>
        /// For each triangle, compares the geometric normal with the sum of its vertex normals and
        /// swaps the last two indices when they disagree. Returns the number flipped. Triangles
        /// whose squared cross product is under 1e-16 are left alone. T is reordered in place.
        /// </summary>
        public int FixWinding()
        {
            int n = 0;
            foreach (List<int> t in T)
                for (int i = 0; i + 2 < t.Count; i += 3)
                {
                    int a = t[i], b = t[i + 1], c = t[i + 2];
                    Vector3 g = Vector3.Cross(V[b] - V[a], V[c] - V[a]);
                    if (g.sqrMagnitude < 1e-16f) continue;
                    if (Vector3.Dot(g, N[a] + N[b] + N[c]) < 0f) { t[i + 1] = c; t[i + 2] = b; n++; }
                }
            return n;
        }
        public Mesh Build(string name)
        {
            FixWinding();
            Mesh me = new Mesh { name = name };
            // Registers this builder, so later edits to it show through Built. Winding was already
            // repaired above, so T stays changed.
            Built[name] = this;
            // Above 65000 vertices the index buffer switches to 32-bit, since 16-bit indices stop
            // at 65535.
            if (V.Count > 65000) me.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            me.SetVertices(V); me.SetNormals(N); me.SetUVs(0, UV);
            me.subMeshCount = T.Count;
            for (int i = 0; i < T.Count; i++) me.SetTriangles(T[i], i);
            // Tangents are computed after normals and UV0 are set, because they depend on both.
            me.RecalculateTangents(); me.RecalculateBounds();
            return me;
        }
        /// <summary>
        /// One material per submesh in Mats order, so index i matches submesh i from Build.
        /// </summary>
        public Material[] Materials(Material template)
        {
            Material[] o = new Material[Mats.Count];
            for (int i = 0; i < Mats.Count; i++) o[i] = GearMaterials.Make(template, Mats[i]);
            return o;
        }
        public Bounds Bounds()
        {
            // Starts from the first vertex with zero size rather than a default box, so the origin
            // is not pulled in. An empty mesh returns a zero-size box at the origin.
            if (V.Count == 0) return new Bounds();
            Bounds b = new Bounds(V[0], Vector3.zero);
            foreach (Vector3 v in V) b.Encapsulate(v);
            return b;
        }
        /// <summary>
        /// Appends prefixes to any already registered for id; duplicates are kept.
        /// </summary>
        public static void MarkIntentional(string id, params string[] prefixes)
        {
            string[] old; Allow.TryGetValue(id, out old);
            List<string> l = new List<string>(old ?? new string[0]);
            l.AddRange(prefixes);
            Allow[id] = l.ToArray();
        }
        private bool IsAllowed(string[] pre, string partName)
        {
            if (pre == null) return false;
            foreach (string p in pre) if (partName.StartsWith(p, StringComparison.Ordinal)) return true;
            return false;
        }
        /// <summary>
        /// Counts the detached groups that the most recent Floaters call passed over as allowed;
        /// reset at the start of each call.
        /// </summary>
        public int AllowedLast;
        /// <summary>
        /// Opens a record only if vertices were added since the last one, so a builder that calls
        /// another (Tube into Loft, Ball into Ellipsoid) yields one record named after the outer
        /// call. Example: Tube entered at V.Count 100 adds "Tube#k", and its Loft also sees 100 and
        /// adds nothing. By the same rule, a later builder's vertices can fall under a record that
        /// received none.
        /// </summary>
        private void BeginPart(string prim)
        {
            int s = V.Count;
            if (PartStart.Count > 0 && PartStart[PartStart.Count - 1] == s) return;
            PartStart.Add(s);
            PartName.Add(prim + "#" + PartStart.Count.ToString());
        }
        /// <summary>
        /// Shifts src records by dstBase, the index at which src's vertices were appended into dst.
        /// Records that would not lie past dst's last start are skipped, keeping the list
        /// ascending. Example: with dst's last start 200 and dstBase 200, src start 0 maps to 200
        /// and is skipped, while 50 maps to 250 and is added.
        /// </summary>
        public static void CopyParts(GearMesh src, GearMesh dst, int dstBase)
        {
            for (int i = 0; i < src.PartStart.Count; i++)
            {
                int nb = dstBase + src.PartStart[i];
                if (dst.PartStart.Count > 0 && dst.PartStart[dst.PartStart.Count - 1] >= nb) continue;
                dst.PartStart.Add(nb); dst.PartName.Add(src.PartName[i]);
            }
        }
        /// <summary>
        /// Floaters stops above this many parts, because it tests part pairs and each pair compares
        /// vertices against triangles.
        /// </summary>
        public const int FloaterMaxParts = 300;
        public class FloaterInfo { public string Part; public float GapMm; }
        private struct PBox { public Vector3 Min, Max; }
        /// <summary>
        /// Euclidean distance between two axis-aligned boxes, zero when they overlap on every axis.
        /// Example: x spans [0,1] and [3,4] with overlapping y and z give 2. It never exceeds the
        /// distance between the parts inside, which makes it a cheap lower bound.
        /// </summary>
        private static float BoxGap(PBox a, PBox b)
        {
            float dx = Mathf.Max(0f, Mathf.Max(a.Min.x - b.Max.x, b.Min.x - a.Max.x));
            float dy = Mathf.Max(0f, Mathf.Max(a.Min.y - b.Max.y, b.Min.y - a.Max.y));
            float dz = Mathf.Max(0f, Mathf.Max(a.Min.z - b.Max.z, b.Min.z - a.Max.z));
            return Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
        }
        /// <summary>
        /// Distance from p to the closest point of triangle abc. Dot-product tests check, in turn,
        /// the regions around vertex a, vertex b, edge ab, vertex c, edge ac and edge bc; otherwise
        /// p is projected onto the face with barycentric weights.
        /// </summary>
        private static float PointTri(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return ap.magnitude;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return bp.magnitude;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) { float v = d1 / (d1 - d3); return (p - (a + ab * v)).magnitude; }
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return cp.magnitude;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) { float w = d2 / (d2 - d6); return (p - (a + ac * w)).magnitude; }
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && (d4 - d3) >= 0f && (d5 - d6) >= 0f)
            {
                float w = (d4 - d3) / ((d4 - d3) + (d5 - d6));
                return (p - (b + (c - b) * w)).magnitude;
            }
            float denom = 1f / (va + vb + vc);
            float vv = vb * denom, ww = vc * denom;
            return (p - (a + ab * vv + ac * ww)).magnitude;
        }
        /// <summary>
        /// Smallest vertex-to-triangle distance between parts i and j, measured both ways. It
        /// returns as soon as a value at or below stopAt turns up, so with stopAt = gap it only
        /// answers whether the parts touch. A part with no triangles contributes nothing, leaving
        /// float.MaxValue.
        /// </summary>
        private float PartDist(int i, int j, List<int>[] tris, int[] vEnd, float stopAt)
        {
            float best = float.MaxValue;
            for (int side = 0; side < 2; side++)
            {
                int A = side == 0 ? i : j, B = side == 0 ? j : i;
                List<int> bt = tris[B];
                for (int v = PartStart[A]; v < vEnd[A]; v++)
                {
                    Vector3 p = V[v];
                    for (int k = 0; k + 2 < bt.Count; k += 3)
                    {
                        float d = PointTri(p, V[bt[k]], V[bt[k + 1]], V[bt[k + 2]]);
                        if (d < best) { best = d; if (best <= stopAt) return best; }
                    }
                }
            }
            return best;
        }
        public List<FloaterInfo> Floaters(float gapMm, float scale, out string note) { return Floaters(gapMm, scale, out note, null); }
        /// <summary>
        /// Groups parts lying within gapMm of each other and treats the group with the most
        /// vertices as the main body. Every other group is reported with its distance to that body.
        /// pieceId selects allow-prefixes from Allow.
        /// </summary>
        public List<FloaterInfo> Floaters(float gapMm, float scale, out string note, string pieceId)
        {
            List<FloaterInfo> result = new List<FloaterInfo>(); note = ""; AllowedLast = 0;
            string[] pre = null; if (pieceId != null) Allow.TryGetValue(pieceId, out pre);

            int n = PartStart.Count;
            // With no records the note says so; with a single record there is nothing to compare
            // and the note stays empty.
            if (n < 2) { note = n == 0 ? "no part records" : ""; return result; }
            if (n > FloaterMaxParts) { note = "skipped: " + n + " parts (cap " + FloaterMaxParts + ")"; return result; }

            // Converts the millimetre threshold to mesh units, with scale as metres per mesh unit.
            // Example: gapMm 2 with scale 0.5 gives 0.004 units.
            float gap = gapMm / 1000f / Mathf.Max(1e-6f, scale);
            int[] vEnd = new int[n];
            PBox[] box = new PBox[n];
            List<int>[] tris = new List<int>[n];
            int[] vCount = new int[n];
            for (int i = 0; i < n; i++)
            {
                vEnd[i] = (i + 1 < n) ? PartStart[i + 1] : V.Count;
                tris[i] = new List<int>();
                // Boxes start inverted, so a part with no vertices keeps an empty box; vCount
                // marks it for skipping.
                Vector3 lo = new Vector3(1e9f, 1e9f, 1e9f), hi = -lo;
                for (int v = PartStart[i]; v < vEnd[i]; v++) { lo = Vector3.Min(lo, V[v]); hi = Vector3.Max(hi, V[v]); }
                box[i] = new PBox { Min = lo, Max = hi };
                vCount[i] = vEnd[i] - PartStart[i];
            }
            // Binary search for the last part whose start is ≤ v. Example: starts [0,40,90] and
            // v=60: mid 1 (40≤60) sets lo=1, then mid 2 (90>60) sets hi=1, giving 1.
            Func<int, int> find = (int v) =>
            {
                int lo = 0, hi = n - 1;
                while (lo < hi) { int mid = (lo + hi + 1) / 2; if (PartStart[mid] <= v) lo = mid; else hi = mid - 1; }
                return lo;
            };
            // A triangle is filed under the part that owns its first index.
            foreach (List<int> t in T)
                for (int k = 0; k + 2 < t.Count; k += 3)
                {
                    List<int> bt = tris[find(t[k])];
                    bt.Add(t[k]); bt.Add(t[k + 1]); bt.Add(t[k + 2]);
                }
            // Union-find over parts; root halves the path as it climbs.
            int[] uf = new int[n];
            for (int i = 0; i < n; i++) uf[i] = i;
            Func<int, int> root = null;
            root = (int x) => { while (uf[x] != x) x = uf[x] = uf[uf[x]]; return x; };
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                {
                    if (vCount[i] == 0 || vCount[j] == 0) continue;
                    if (root(i) == root(j)) continue;
                    // The box gap is checked first because it is cheap and never exceeds the true
                    // distance.
                    if (BoxGap(box[i], box[j]) > gap) continue;
                    if (PartDist(i, j, tris, vEnd, gap) <= gap) uf[root(i)] = root(j);
                }
            Dictionary<int, int> vertsIn = new Dictionary<int, int>();
            Dictionary<int, List<int>> members = new Dictionary<int, List<int>>();
            for (int i = 0; i < n; i++)
            {
                if (vCount[i] == 0) continue;
                int r = root(i);
                if (!vertsIn.ContainsKey(r)) { vertsIn[r] = 0; members[r] = new List<int>(); }
                vertsIn[r] += vCount[i];
                members[r].Add(i);
            }
            if (vertsIn.Count < 2) return result;
            int main = -1;
            // The main group is the one with the most vertices; on a tie, the group the
            // enumeration met first is kept.
            foreach (KeyValuePair<int, int> kv in vertsIn) if (main < 0 || kv.Value > vertsIn[main]) main = kv.Key;
            foreach (KeyValuePair<int, List<int>> kv in members)
            {
                if (kv.Key == main) continue;

                // A group is skipped and counted in AllowedLast only when every part name in it
                // matches an allowed prefix.
                if (pre != null)
                {
                    bool all = true;
                    foreach (int pi in kv.Value) if (!IsAllowed(pre, PartName[pi])) { all = false; break; }
                    if (all) { AllowedLast++; continue; }
                }

                float dist = float.MaxValue;
                foreach (int i in kv.Value)
                    foreach (int j in members[main])
                    {
                        // Pairs whose box gap already reaches the best distance found cannot
                        // improve on it and are skipped. stopAt 0 makes PartDist search fully.
                        if (BoxGap(box[i], box[j]) >= dist) continue;
                        dist = Mathf.Min(dist, PartDist(i, j, tris, vEnd, 0f));
                    }
                System.Text.StringBuilder who = new System.Text.StringBuilder();
                // Labels list at most four part names joined by '+', then the remainder: six parts
                // give "A+B+C+D+2 more".
                for (int k = 0; k < kv.Value.Count && k < 4; k++)
                {
                    if (k > 0) who.Append('+');
                    who.Append(PartName[kv.Value[k]]);
                }
                if (kv.Value.Count > 4) who.Append("+" + (kv.Value.Count - 4) + " more");
                result.Add(new FloaterInfo { Part = who.ToString(), GapMm = dist * scale * 1000f });
            }
            // Farthest groups come first.
            result.Sort(delegate (FloaterInfo x, FloaterInfo y) { return y.GapMm.CompareTo(x.GapMm); });
            return result;
        }
        public List<FloaterInfo> Floaters(float gapMm = 2f)
        {
            string note;
            return Floaters(gapMm, 1f, out note);
        }

        public void SetGem(Vector3 c, Vector3 up, float r, GearMat gem, GearMat metal, int claws = 4,
                           int facets = 8, float crown = 0.45f, float pavilion = 0.9f, float table = 0.55f)
        {
            // Builds a metal cup turned around up below the stone, then the faceted stone, then
            // the claws. Profile points are (radius, height) measured from axle.
            up = up.normalized; Vector3 x, z; Frame(up, out x, out z);
            // The axle sits 2% of the pavilion depth below the stone's apex, so the cup's base
            // stays under the stone.
            Vector3 axle = c - up * r * pavilion * 1.02f;
            List<Vector2> o = new List<Vector2> {
                    new Vector2(0.12f * r, 0f), new Vector2(0.42f * r, 0.12f * r),
                    new Vector2(0.86f * r, 0.5f * r), new Vector2(1.12f * r, 0.95f * r * pavilion) };
            // Without claws, the profile rises into a lip above the girdle; with claws, it stops
            // just above it. Example: r=1 and pavilion 0.9 put the fourth point 0.855 above the
            // axle, which lies 0.918 below c, so the point is 0.063 below c.
            if (claws <= 0)
            {
                o.Add(new Vector2(1.14f * r, 1.04f * r * pavilion + 0.12f * r));
                o.Add(new Vector2(1.00f * r, 1.04f * r * pavilion + 0.17f * r));
            }
            else
            {
                o.Add(new Vector2(1.06f * r, 0.95f * r * pavilion + 0.1f * r));
            }
            Lathe(axle, up, o, metal);
            Gem(c, up, r, gem, facets, crown, pavilion, table);
            for (int i = 0; i < claws; i++)
            {
                // Claws sit at half-step angles; four claws land at 45°, 135°, 225° and 315° from
                // x.
                float a = Mathf.PI * 2f * (i + 0.5f) / claws;
                Vector3 rad = x * Mathf.Cos(a) + z * Mathf.Sin(a);
                Vector3 low = c - up * r * 0.5f + rad * r * 1.08f, out_ = c + rad * r * 1.13f;
                // Each claw runs from below the girdle, out past it, back in and over the table
                // edge. With the defaults, top lies 0.459·r above c and 0.6325·r out, beyond the
                // 0.55·r table.
                Vector3 mid = c + up * r * 0.22f + rad * r * 0.95f, top = c + up * r * crown * 1.02f + rad * r * table * 1.15f;
                // The claw radius tapers from 0.2·r to 0.11·r along the path, with a ball of
                // 0.13·r at the tip.
                Path(new[] { low, out_, mid, top }, (float u) => Mathf.Lerp(0.2f, 0.11f, u) * r, metal, 5);
                Ball(top, r * 0.13f, metal, 6);
            }
        }
        /// <summary>
        /// Double-pointed prism: a band of side faces between ±mid along ay, plus two pyramids up
        /// to apexes at ±ay. Each face's winding is tested against the direction from c to the face
        /// centre, so its normal points away from c.
        /// </summary>
        public void Crystal(Vector3 c, Vector3 ax, Vector3 ay, Vector3 az, float mid, GearMat m, int sides = 6)
        {
            BeginPart("Crystal");
            int s = Sub(m);
            Vector3 topApex = c + ay, botApex = c - ay;
            for (int j = 0; j < sides; j++)
            {
                float a0 = Mathf.PI * 2f * j / sides, a1 = Mathf.PI * 2f * (j + 1) / sides;
                Vector3 r0 = ax * Mathf.Cos(a0) + az * Mathf.Sin(a0), r1 = ax * Mathf.Cos(a1) + az * Mathf.Sin(a1);
                Vector3 m0 = c + ay * mid + r0, m1 = c + ay * mid + r1, l0 = c - ay * mid + r0, l1 = c - ay * mid + r1;
                Vector3 want1 = (l0 + l1 + m0 + m1) * 0.25f - c;
                if (Vector3.Dot(Vector3.Cross(l1 - l0, m1 - l0), want1) >= 0f) FlatQuad(s, l0, l1, m1, m0); else FlatQuad(s, m0, m1, l1, l0);
                Vector3 want_t = (topApex + m0 + m1) / 3f - c;
                if (Vector3.Dot(Vector3.Cross(m0 - topApex, m1 - topApex), want_t) >= 0f) FlatTri(s, topApex, m0, m1); else FlatTri(s, topApex, m1, m0);
                Vector3 want_b = (botApex + l0 + l1) / 3f - c;
                if (Vector3.Dot(Vector3.Cross(l1 - botApex, l0 - botApex), want_b) >= 0f) FlatTri(s, botApex, l1, l0); else FlatTri(s, botApex, l0, l1);
            }
        }
        public void LatheS(Vector3 c, Vector3 up, IList<Vector2> profile, GearMat m, int seg = 16, float sx = 1f, float sz = 1f)
        {
            // Unlike Lathe, normals follow the profile's slope and sharp corners are split. Fewer
            // than two points leave only a part record.
            BeginPart("Lathe"); if (profile.Count < 2) return;
            Vector3 x, z; Frame(up, out x, out z); Vector3 u = up.normalized;
            int s = Sub(m);
            int np = profile.Count;
            Vector2[] seg_n = new Vector2[np - 1];
            for (int i = 0; i < np - 1; i++)
            {
                Vector2 tan = profile[i + 1] - profile[i];
                // The segment tangent turned clockwise: a profile climbing straight up at positive
                // radius, with tangent (0,1), gets the outward normal (1,0). A zero-length segment
                // gets (1,0).
                Vector2 nr = new Vector2(tan.y, -tan.x);
                seg_n[i] = nr.sqrMagnitude > 1e-14f ? nr.normalized : new Vector2(1f, 0f);
            }
            List<Vector2> P = new List<Vector2>(), Nn = new List<Vector2>();
            List<float> F = new List<float>();
            float tot = 0f; for (int i = 1; i < np; i++) tot += (profile[i] - profile[i - 1]).magnitude;
            float[] cum = new float[np];
            for (int i = 1; i < np; i++) { cum[i] = cum[i - 1] + (profile[i] - profile[i - 1]).magnitude; }
            for (int i = 0; i < np; i++)
            {
                // F is the arc-length fraction used for V, falling back to the index fraction when
                // the profile has no length.
                float f = tot > 0f ? cum[i] / tot : (float)i / (np - 1);
                if (i == 0) { P.Add(profile[0]); Nn.Add(seg_n[0]); F.Add(f); continue; }
                if (i == np - 1) { P.Add(profile[i]); Nn.Add(seg_n[np - 2]); F.Add(f); continue; }
                Vector2 na = seg_n[i - 1], nb = seg_n[i];
                // Where neighbouring segments bend by more than about 40° (cos 40° ≈ 0.766), the
                // point is emitted twice, once per segment normal, giving a hard crease. Gentler
                // bends share the averaged normal.
                if (Vector2.Dot(na, nb) < 0.766f)
                {
                    P.Add(profile[i]); Nn.Add(na); F.Add(f);
                    P.Add(profile[i]); Nn.Add(nb); F.Add(f);
                }
                else
                {
                    P.Add(profile[i]); Nn.Add((na + nb).normalized); F.Add(f);
                }
            }
            int sides = seg + 1; int baseV = V.Count;
            for (int i = 0; i < P.Count; i++)
            {
                for (int j = 0; j <= seg; j++)
                {
                    float a = Mathf.PI * 2f * j / seg;
                    float cx = Mathf.Cos(a), cy = Mathf.Sin(a);
                    Vector3 pos = c + u * P[i].y + x * (P[i].x * sx * cx) + z * (P[i].x * sz * cy);
                    // Normal components are divided by sx and sz, the inverse-transpose rule for
                    // the oval stretch. The 1e-4 floor keeps zero scales finite.
                    Vector3 nm = u * Nn[i].y + x * (Nn[i].x * cx / Mathf.Max(1e-4f, sx)) + z * (Nn[i].x * cy / Mathf.Max(1e-4f, sz));
                    Vert(pos, nm, new Vector2((float)j / seg, F[i]));
                }
            }
            for (int i = 0; i < P.Count - 1; i++)
            {
                // The strip between a split point and its duplicate has zero height and is
                // skipped.
                if ((P[i + 1] - P[i]).sqrMagnitude < 1e-14f) continue;
                for (int j = 0; j < seg; j++)
                {
                    int p = baseV + i * sides + j, q = p + 1, r = p + sides + 1, o = p + sides;
                    Quad(s, p, q, r, o);
                }
            }
        }
        /// <summary>
        /// Half-width along the plate length u in 0..1. A quarter-ellipse rises from 0 at u=0 to
        /// wid/2 at u=0.3, then a taper with extra linear narrowing returns to 0 at u=1. Example:
        /// u=0.65 gives t=0.5 and about 0.345·wid.
        /// </summary>
        public static float ScaleHw(float u, float wid)
        {
            if (u < 0.3f) return wid * 0.5f * Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow((0.3f - u) / 0.3f, 2f)));
            float t = (u - 0.3f) / 0.7f;
            return wid * 0.5f * Mathf.Pow(Mathf.Max(0f, 1f - Mathf.Pow(t, 2.2f)), 0.6f) * (1f - 0.4f * t);
        }
        /// <summary>
        /// Underside height made of four terms: a crown across v (highest at v=0), an arch along u
        /// peaking at the middle, an upturn after u=0.75, and a constant 0.0006 lift.
        /// </summary>
        private static float ScaleBot(float u, float v, float len, float wid)
        {
            return wid * 0.07f * (1f - v * v) + len * 0.035f * (1f - Mathf.Pow(2f * u - 1f, 2f)) + len * 0.05f * Mathf.Pow(Mathf.Max(0f, u - 0.75f) / 0.25f, 2f) + 0.0006f;
        }
        /// <summary>
        /// Thickness over the underside: full on the centre line, 25% at v=±1, and scaled down to
        /// 45% at the tip.
        /// </summary>
        private static float ScaleTh(float u, float v, float thick)
        {
            return thick * (0.25f + 0.75f * (1f - v * v)) * Mathf.Lerp(1f, 0.45f, u);
        }
        /// <summary>
        /// Ridge on the centre line, fading in over u 0.12..0.42 and out over 0.7..0.9. Its
        /// Gaussian width is 7.5% of wid, measured in lateral distance v·hw.
        /// </summary>
        private static float ScaleKeel(float u, float v, float wid, float keel)
        {
            float e = Mathf.Clamp01((u - 0.12f) / 0.3f) * Mathf.Clamp01((0.9f - u) / 0.2f);
            return keel * e * Mathf.Exp(-Mathf.Pow(v * ScaleHw(u, wid) / (wid * 0.075f), 2f));
        }
        public static float ScaleTopY(float u, float v, float len, float wid, float thick, float keel)
        { return ScaleBot(u, v, len, wid) + ScaleTh(u, v, thick) + ScaleKeel(u, v, wid, keel); }
        /// <summary>
        /// Surface point: x runs along the length centred on 0, y is the top or bottom height, and
        /// z is v times the local half-width.
        /// </summary>
        private static Vector3 grb(float u, float v, bool top, ref bpm a) { return new Vector3((u - 0.5f) * a.len, top ? ScaleTopY(u, v, a.len, a.wid, a.thick, a.keel) : ScaleBot(u, v, a.len, a.wid), v * ScaleHw(u, a.wid)); }
        /// <summary>
        /// Normal from centred differences of ±0.004 in u and v, flipped so top normals point
        /// toward +y and bottom normals toward −y.
        /// </summary>
        private static Vector3 grc(float u, float v, bool top, ref bpm a)
        {
            Vector3 ds = grb(Mathf.Clamp01(u + 0.004f), v, top, ref a) - grb(Mathf.Clamp01(u - 0.004f), v, top, ref a);
            Vector3 dt = grb(u, Mathf.Clamp(v + 0.004f, -1f, 1f), top, ref a) - grb(u, Mathf.Clamp(v - 0.004f, -1f, 1f), top, ref a);
            Vector3 nm = Vector3.Cross(dt, ds); if (nm.sqrMagnitude < 1e-14f) nm = Vector3.up; nm.Normalize();
            if (!top) return nm.y > 0f ? -nm : nm; return nm.y < 0f ? -nm : nm;
        }
        private struct bpm { public float len, wid, thick, keel; }
        /// <summary>
        /// Top and bottom grids of (nu+1)×(nv+1) points across v in −1..1, then side walls along
        /// v=±1. The half-width is 0 at u=0 and u=1, so the outline closes to points there and
        /// needs no end walls.
        /// </summary>
        public void ScalePlate(float len, float wid, float thick, float keel, GearMat m, int nu = 22, int nv = 12)
        {
            bpm a; a.len = len; a.wid = wid; a.thick = thick; a.keel = keel;
            BeginPart("ScalePlate");
            int s = Sub(m), nrp = nv + 1;
            for (int side = 0; side < 2; side++)
            {
                bool top = side == 0;
                int bv = V.Count;
                for (int i = 0; i <= nu; i++)
                {
                    float u = (float)i / nu, uc = Mathf.Clamp(u, 0.002f, 0.998f);
                    for (int j = 0; j <= nv; j++)
                    {
                        float v = -1f + 2f * j / nv;
                        // Normal samples use u clamped to 0.002..0.998 and v scaled by 0.98,
                        // keeping them off the outline.
                        Vert(grb(u, v, top, ref a), grc(uc, v * 0.98f, top, ref a), new Vector2(u, (v + 1f) * 0.5f));
                    }
                }
                for (int i = 0; i < nu; i++)
                    for (int j = 0; j < nv; j++)
                    {
                        // Grid index is bv + i·nrp + j, where q steps along u and o along v. Top
                        // and bottom use opposite orders so both face away from the slab.
                        int p = bv + i * nrp + j, q = p + nrp, r2 = q + 1, o = p + 1;
                        if (top) Quad(s, p, o, r2, q); else Quad(s, p, q, r2, o);
                    }
            }
            // Each wall is a strip of top/bottom pairs: vertex 2i is the top and 2i+1 the bottom.
            // Normals are ±z, with the end columns set to ±x.
            for (int ei = 0; ei < 2; ei++)
            {
                float v = ei == 0 ? -1f : 1f;
                int bv = V.Count;
                for (int i = 0; i <= nu; i++)
                {
                    float u = (float)i / nu;
                    Vector3 tp = grb(u, v, true, ref a), bt = grb(u, v, false, ref a);
                    Vector3 nm = new Vector3(0f, 0f, v); if (i == 0) nm = Vector3.left; if (i == nu) nm = Vector3.right;
                    Vert(tp, nm, new Vector2(u, 1f)); Vert(bt, nm, new Vector2(u, 0f));
                }
                for (int i = 0; i < nu; i++)
                {
                    int p = bv + i * 2, q = p + 1, r2 = p + 2, o = p + 3;
                    if (ei == 1) Quad(s, p, q, o, r2); else Quad(s, p, r2, o, q);
                }
            }
        }
        /// <summary>
        /// Thickens a parametric surface p(u,v), with u and v in 0..1, into a slab. It samples a
        /// mid-surface grid, takes normals from finite differences, offsets top and bottom skins by
        /// ±thick/2 along those normals, and walls the edges.
        /// </summary>
        public void Sheet(Func<float, float, Vector3> p, int nu, int nv, float thick, GearMat m, bool closedU = false)
        {
            BeginPart("Sheet");
            int s = Sub(m);
            int X = nu + 1, Y = nv + 1;
            Vector3[,] mid = new Vector3[X, Y], nrm = new Vector3[X, Y];
            for (int i = 0; i < X; i++)
                for (int j = 0; j < Y; j++)
                    mid[i, j] = p((float)i / nu, (float)j / nv);
            for (int i = 0; i < X; i++)
                for (int j = 0; j < Y; j++)
                {
                    int a = Mathf.Max(0, i - 1), b = Mathf.Min(nu, i + 1);
                    int c = Mathf.Max(0, j - 1), d = Mathf.Min(nv, j + 1);
                    // For closedU, the seam columns 0 and nu take neighbours nu−1 and 1, treating
                    // columns 0 and nu as the same place, so the seam shades smoothly.
                    if (closedU) { if (i == 0 || i == nu) { a = nu - 1; b = 1; } }
                    Vector3 n = Vector3.Cross(mid[b, j] - mid[a, j], mid[i, d] - mid[i, c]);
                    nrm[i, j] = n.sqrMagnitude > 1e-20f ? n.normalized : Vector3.up;
                }
            float hEff = thick * 0.5f;
            int[,] T0 = new int[X, Y], B0 = new int[X, Y];
            for (int i = 0; i < X; i++)
                for (int j = 0; j < Y; j++)
                {
                    Vector2 uv = new Vector2((float)i / nu, (float)j / nv);
                    T0[i, j] = Vert(mid[i, j] + nrm[i, j] * hEff, nrm[i, j], uv);
                    B0[i, j] = Vert(mid[i, j] - nrm[i, j] * hEff, -nrm[i, j], uv);
                }
            for (int i = 0; i < nu; i++)
                for (int j = 0; j < nv; j++)
                {
                    Quad(s, T0[i, j], T0[i + 1, j], T0[i + 1, j + 1], T0[i, j + 1]);
                    Quad(s, B0[i, j], B0[i, j + 1], B0[i + 1, j + 1], B0[i + 1, j]);
                }
            // Builds the wall between two adjacent edge samples. Its order makes the face normal
            // agree with outward, the direction from the inner neighbour to the edge.
            void Rim(int ia, int ja, int ib, int jb, Vector3 outward)
            {
                Vector3 tA = mid[ia, ja] + nrm[ia, ja] * hEff, bA = mid[ia, ja] - nrm[ia, ja] * hEff;
                Vector3 tB = mid[ib, jb] + nrm[ib, jb] * hEff, bB = mid[ib, jb] - nrm[ib, jb] * hEff;
                if (Vector3.Dot(Vector3.Cross(tB - tA, bA - tA), outward) < 0f)
                    FlatQuad(s, tA, bA, bB, tB);
                else
                    FlatQuad(s, tA, tB, bB, bA);
            }
            for (int i = 0; i < nu; i++)
            {
                Rim(i, 0, i + 1, 0, mid[i, 0] - mid[i, 1]);
                Rim(i, nv, i + 1, nv, mid[i, nv] - mid[i, nv - 1]);
            }
            // A closed U has no edge along u=0 or u=1, so only the v edges are walled.
            if (!closedU)
                for (int j = 0; j < nv; j++)
                {
                    Rim(0, j, 0, j + 1, mid[0, j] - mid[1, j]);
                    Rim(nu, j, nu, j + 1, mid[nu, j] - mid[nu - 1, j]);
                }
        }
        /// <summary>
        /// Builds an ellipsoid from separate patches, each assigned a material by pick applied to
        /// the patch's central direction on the unit sphere. Every patch has vertices of its own,
        /// so material borders are crisp.
        /// </summary>
        public void PatchBall(Vector3 c, Vector3 ax, Vector3 ay, Vector3 az, GearMat[] mats, Func<Vector3, int> pick,
                              int seg = 24, int rows = 16, bool flat = false)
        {
            BeginPart("PatchBall");
            int nm = mats.Length; int[] S = new int[nm];
            for (int i = 0; i < nm; i++) S[i] = Sub(mats[i]);
            // M maps unit-sphere directions onto the ellipsoid axes; NM, its inverse transpose,
            // maps unit-sphere normals to ellipsoid normals.
            Matrix4x4 M = new Matrix4x4(); M.SetColumn(0, ax); M.SetColumn(1, ay); M.SetColumn(2, az); M.SetColumn(3, new Vector4(0f, 0f, 0f, 1f));
            Matrix4x4 NM = M.inverse.transpose;
            System.Func<int, int, Vector3> dir = (int i, int j) =>
            {
                float a = Mathf.PI * 2f * i / seg, la = -Mathf.PI / 2f + Mathf.PI * j / rows;
                return new Vector3(Mathf.Cos(la) * Mathf.Cos(a), Mathf.Sin(la), Mathf.Cos(la) * Mathf.Sin(a));
            };
            System.Func<Vector3, Vector3> P = (Vector3 lp) => c + ax * lp.x + ay * lp.y + az * lp.z;
            System.Func<Vector3, Vector3> Nn = (Vector3 ln) => NM.MultiplyVector(ln).normalized;
            for (int i = 0; i < seg; i++)
                for (int j = 0; j < rows; j++)
                {
                    Vector3 d00 = dir(i, j), d10 = dir(i + 1, j), d11 = dir(i + 1, j + 1), d01 = dir(i, j + 1);
                    Vector3 cen = (d00 + d10 + d11 + d01).normalized;
                    // Out-of-range picks are clamped: with 3 materials, 5 becomes 2 and −1 becomes
                    // 0.
                    int g = S[Mathf.Clamp(pick(cen), 0, nm - 1)];
                    Vector3 p00 = P(d00), p10 = P(d10), p11 = P(d11), p01 = P(d01);
                    if (flat)
                    {
                        // In flat mode the whole patch gets one normal, the ellipsoid normal at
                        // its centre.
                        Vector3 fn = Nn(cen);
                        int a0 = Vert(p00, fn, new Vector2(0f, 0f)), b0 = Vert(p01, fn, new Vector2(0f, 1f));
                        int c1 = Vert(p11, fn, new Vector2(1f, 1f)), d1 = Vert(p10, fn, new Vector2(1f, 0f));
                        // In the bottom row, d00 and d10 are both the south pole, so a0 and d1
                        // coincide and a triangle suffices. In the top row, the north-pole corners
                        // b0 and c1 coincide.
                        if (j == 0) Tri(g, a0, b0, c1);
                        else if (j == rows - 1) Tri(g, a0, b0, d1);
                        else Quad(g, a0, b0, c1, d1);
                    }
                    else
                    {
                        int v00 = Vert(p00, Nn(d00), new Vector2((float)i / seg, (float)j / rows));
                        int v01 = Vert(p01, Nn(d01), new Vector2((float)i / seg, (float)(j + 1) / rows));
                        int v11 = Vert(p11, Nn(d11), new Vector2((float)(i + 1) / seg, (float)(j + 1) / rows));
                        int v10 = Vert(p10, Nn(d10), new Vector2((float)(i + 1) / seg, (float)j / rows));
                        Quad(g, v00, v01, v11, v10);
                    }
                }
        }
        /// <summary>
        /// Static tuning shared by every shield plate; changing one value affects all later
        /// ShieldHw, ShieldTopY and ShieldPlate results. A zero for ShieldKeel, ShieldRings,
        /// ShieldRingAmp, ShieldKnob or ShieldChip turns that feature off.
        /// </summary>
        public static float ShieldP = 2.3f, ShieldU0 = 0.40f, ShieldKeel = 0f, ShieldDome = 1f, ShieldBulge = 0.03f,
                            ShieldFloor = 0.16f, ShieldRootW = 0.62f, ShieldRings = 0f, ShieldRingAmp = 0f, ShieldKnob = 0f,
                            ShieldChip = 0f, ShieldSeed = 0f,
                            ShieldZRoot = 0.22f, ShieldZTip = 0.93f, ShieldPatch = 0.74f, ShieldTipT = 0.22f;
        /// <summary>
        /// Smooth value noise in 0..1: hashed values at integer lattice points, blended with a
        /// smoothstep curve in x and y. ShieldSeed shifts the hash, so a new seed gives a new
        /// pattern.
        /// </summary>
        private static float ShNoise(float x, float y)
        {
            float H(int i, int j) { float s = Mathf.Sin(i * 127.1f + j * 311.7f + ShieldSeed * 17.3f) * 43758.547f; return s - Mathf.Floor(s); }
            int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y); float fx = x - ix, fy = y - iy;
            fx = fx * fx * (3f - 2f * fx); fy = fy * fy * (3f - 2f * fy);
            return Mathf.Lerp(Mathf.Lerp(H(ix, iy), H(ix + 1, iy), fx), Mathf.Lerp(H(ix, iy + 1), H(ix + 1, iy + 1), fx), fy);
        }
        /// <summary>
        /// Half-width along u. From u=0 to ShieldU0 it rises elliptically from ShieldRootW of full
        /// width to full width, then tapers as a superellipse with exponent ShieldP to 0 at u=1.
        /// With the defaults, u=0 gives 0.31·wid, u=0.4 gives 0.5·wid and u=1 gives 0.
        /// </summary>
        public static float ShieldHw(float u, float wid)
        {
            float u0 = ShieldU0;
            if (u < u0) { float t = (u0 - u) / u0; return wid * 0.5f * (ShieldRootW + (1f - ShieldRootW) * Mathf.Sqrt(Mathf.Max(0f, 1f - t * t))); }
            float s = (u - u0) / (1f - u0);
            return wid * 0.5f * Mathf.Pow(Mathf.Max(0f, 1f - Mathf.Pow(s, ShieldP)), 1f / ShieldP);
        }
        private static float ShieldThick(float u, float v, float thick)
        {
            // Dome across v, from 1 on the centre line down to ShieldFloor at v=±1. A larger
            // ShieldDome raises the exponent, so the sides drop sooner.
            float dome = ShieldFloor + (1f - ShieldFloor) * Mathf.Pow(Mathf.Max(0f, 1f - v * v), 0.55f * ShieldDome + 0.2f);
            float keel = ShieldKeel * 0.2f * Mathf.Pow(Mathf.Max(0f, 1f - Mathf.Abs(v) * 2.6f), 1.6f) * Mathf.Lerp(1f, 0.55f, u);
            float rings = 0f;
            if (ShieldRings > 0f && ShieldRingAmp > 0f)
            {
                // Ring ridges repeat ShieldRings times per unit of an elliptical distance from the
                // root centre. Each ridge rises over 78% of its period and falls over the rest,
                // shifted down by 0.4 so grooves form too, and ridges fade in over u 0.05..0.22.
                float t = Mathf.Sqrt(u * u + v * v * 0.36f) * ShieldRings;
                float f = t - Mathf.Floor(t);
                rings = ShieldRingAmp * (Mathf.SmoothStep(0f, 1f, f / 0.78f) * (1f - Mathf.SmoothStep(0f, 1f, (f - 0.78f) / 0.22f)) - 0.4f) * Mathf.Clamp01((u - 0.05f) * 6f);
            }
            float knob = 0f;
            // Knobs use noise recentred to −1..1, faded in near the root over u 0..0.2 and
            // weakened toward the edges.
            if (ShieldKnob > 0f) knob = ShieldKnob * (ShNoise(u * 13f, v * 7f + 40f) - 0.5f) * 2f * Mathf.Clamp01(u * 5f) * Mathf.Clamp01(1.6f - Mathf.Abs(v) * 1.3f);
            // Thickness tapers to ShieldTipT at the tip, and the profile factor never drops below
            // 0.12. With the defaults, the centre line is thick at u=0 and 0.22·thick at u=1.
            return thick * Mathf.Lerp(1f, ShieldTipT, Mathf.Pow(u, 0.8f)) * Mathf.Max(0.12f, dome + keel + rings + knob);
        }
        private static float ShieldBot(float u, float v, float len, float wid, float slope, float baseH)
        {
            // Underside height: baseH, plus slope·len rising toward the root at u=0, plus a bulge
            // across v that halves toward the tip.
            return baseH + slope * len * (1f - u) + wid * ShieldBulge * (1f - v * v) * (1f - u * 0.5f);
        }
        public static float ShieldTopY(float u, float v, float len, float wid, float thick, float slope, float baseH)
        {
            return ShieldBot(u, v, len, wid, slope, baseH) + ShieldThick(u, v, thick);
        }
        private struct bpg { public float wid, len, thick, slope, baseH; public int nu, nv; public bool mirror; }
        private static Vector3 gri(float u, float v, bool top, ref bpg a)
        {
            float hw = ShieldHw(u, a.wid);
            // Chipping notches the half-width over the outer 30% of the length wherever the noise
            // exceeds 0.45.
            if (ShieldChip > 0f && u > 0.7f) hw *= 1f - ShieldChip * Mathf.Clamp01((u - 0.7f) / 0.3f) * Mathf.Max(0f, ShNoise(v * 7f + 3f, u * 2f) - 0.45f) * 1.8f * (1f - Mathf.Abs(v) * 0.4f);
            return new Vector3((u - 0.5f) * a.len, top ? ShieldTopY(u, v, a.len, a.wid, a.thick, a.slope, a.baseH) : ShieldBot(u, v, a.len, a.wid, a.slope, a.baseH), v * hw);
        }
        /// <summary>
        /// Top UVs squeeze v into the band 0.54..0.98: v=−1 maps to 0.54 and v=1 to 0.98, with
        /// mirror swapping the sides.
        /// </summary>
        private static Vector2 grk(float u, float v, ref bpg a) { float vv = a.mirror ? -v : v; return new Vector2(u, 0.54f + 0.44f * (vv + 1f) * 0.5f); }
        private static Vector3 grj(float u, float v, bool top, ref bpg a)
        {
            // Differences span one grid step each way, so normal smoothness follows the mesh
            // resolution.
            float du = 1f / a.nu, dv = 2f / a.nv;
            Vector3 lu = gri(Mathf.Clamp01(u + du), v, top, ref a) - gri(Mathf.Clamp01(u - du), v, top, ref a);
            Vector3 lv = gri(u, Mathf.Clamp(v + dv, -1f, 1f), top, ref a) - gri(u, Mathf.Clamp(v - dv, -1f, 1f), top, ref a);
            Vector3 nm = Vector3.Cross(lv, lu); if (nm.sqrMagnitude < 1e-14f) nm = Vector3.up; nm.Normalize();
            if (!top) return nm.y > 0f ? -nm : nm;
            return nm.y < 0f ? -nm : nm;
        }
        /// <summary>
        /// Builds a top skin, a bottom skin, a root wall at u=0 and side walls along v=±1. The tip
        /// closes because the half-width reaches 0 at u=1. Bottom and wall UVs are held at fixed
        /// values.
        /// </summary>
        public void ShieldPlate(float len, float wid, float thick, float slope, float baseH, GearMat m,
                                bool mirror = false, int nu = 72, int nv = 40)
        {
            bpg a; a.wid = wid; a.len = len; a.thick = thick; a.slope = slope; a.baseH = baseH; a.nu = nu; a.nv = nv; a.mirror = mirror;
            BeginPart("ShieldPlate");
            int s = Sub(m), nrp = a.nv + 1;
            for (int side = 0; side < 2; side++)
            {
                bool top = side == 0;
                int bv = V.Count;
                for (int i = 0; i <= a.nu; i++)
                {
                    float u = (float)i / a.nu, uc = Mathf.Clamp(u, 0.002f, 0.998f);
                    for (int j = 0; j <= a.nv; j++)
                    {
                        float v = -1f + 2f * j / a.nv;
                        Vert(gri(u, v, top, ref a), grj(uc, v * 0.98f, top, ref a), top ? grk(u, v, ref a) : new Vector2(u, 0.2f));
                    }
                }
                for (int i = 0; i < a.nu; i++)
                    for (int j = 0; j < a.nv; j++)
                    {
                        int p = bv + i * nrp + j, q = p + nrp, r2 = q + 1, o = p + 1;
                        if (top) Quad(s, p, o, r2, q); else Quad(s, p, q, r2, o);
                    }
            }
            {
                // Root wall strip: vertex 2j is the top and 2j+1 the bottom, with normals along
                // −x.
                int bv = V.Count;
                for (int j = 0; j <= a.nv; j++)
                {
                    float v = -1f + 2f * j / a.nv;
                    Vert(gri(0f, v, true, ref a), Vector3.left, new Vector2(0.05f, 0.3f));
                    Vert(gri(0f, v, false, ref a), Vector3.left, new Vector2(0.05f, 0.1f));
                }
                for (int j = 0; j < a.nv; j++)
                {
                    int p = bv + j * 2, q = p + 1, r2 = p + 2, o = p + 3;
                    Quad(s, p, q, o, r2);
                }
            }
            for (int ei = 0; ei < 2; ei++)
            {
                float v = ei == 0 ? -1f : 1f;
                int bv = V.Count;
                for (int i = 0; i <= a.nu; i++)
                {
                    float u = (float)i / a.nu;
                    Vector3 tp = gri(u, v, true, ref a), bt = gri(u, v, false, ref a);
                    Vector3 nm = new Vector3(0f, 0f, v); if (i == 0) nm = Vector3.left; if (i == a.nu) nm = Vector3.right;
                    Vert(tp, nm, new Vector2(u, 0.3f)); Vert(bt, nm, new Vector2(u, 0.1f));
                }
                for (int i = 0; i < a.nu; i++)
                {
                    int p = bv + i * 2, q = p + 1, r2 = p + 2, o = p + 3;
                    if (ei == 1) Quad(s, p, q, o, r2); else Quad(s, p, r2, o, q);
                }
            }
        }
        /// <summary>
        /// Turns profile points (radius, height) around the vertical through c. Every segment gets
        /// its own two rows of vertices, so creases stay hard unless a neighbour's normal is
        /// blended in.
        /// </summary>
        public void Dish(Vector3 c, IList<Vector2> profile, GearMat m, int seg)
        {
            BeginPart("Dish");
            int s = Sub(m);
            int np = profile.Count, sides = seg + 1;
            Vector2[] sn = new Vector2[np - 1];
            bool[] sv = new bool[np - 1];
            for (int i = 0; i < np - 1; i++)
            {
                Vector2 tg = profile[i + 1] - profile[i];
                // Tangent turned clockwise: a segment running outward, with tangent (1,0), gets
                // the normal (0,−1), facing down. sv marks segments whose normal is almost
                // vertical, which are flat horizontal rings that never blend.
                Vector2 nr = new Vector2(tg.y, -tg.x);
                float ln = Mathf.Sqrt(nr.x * nr.x + nr.y * nr.y);
                sn[i] = ln < 1e-9f ? new Vector2(0f, 1f) : new Vector2(nr.x / ln, nr.y / ln);
                sv[i] = Mathf.Abs(sn[i].x) < 0.02f;
            }
            for (int i = 0; i < np - 1; i++)
            {
                int bv = V.Count;
                for (int lr = 0; lr < 2; lr++)
                {
                    Vector2 n = sn[i];
                    int nb_ = lr == 0 ? i - 1 : i + 1;
                    // An end row blends with the adjoining segment only when neither is flat and
                    // their normals are within about 37° (dot > 0.8). Gentle curves shade smoothly
                    // while corners stay sharp.
                    if (!sv[i] && nb_ >= 0 && nb_ < np - 1 && !sv[nb_] && Vector2.Dot(sn[i], sn[nb_]) > 0.8f)
                    {
                        Vector2 b = sn[i] + sn[nb_]; float ln = Mathf.Sqrt(b.x * b.x + b.y * b.y);
                        n = new Vector2(b.x / ln, b.y / ln);
                    }
                    Vector2 P = profile[i + lr];
                    for (int j = 0; j <= seg; j++)
                    {
                        float th = Mathf.PI * 2f * j / seg;
                        float cx = Mathf.Cos(th), cy = Mathf.Sin(th);
                        Vert(c + new Vector3(cx * P.x, P.y, cy * P.x), new Vector3(cx * n.x, n.y, cy * n.x), new Vector2((float)j / seg, (float)(i + lr) / (np - 1)));
                    }
                }
                for (int j = 0; j < seg; j++)
                {
                    int p = bv + j, q = p + 1, r = p + sides + 1, o = p + sides;
                    Quad(s, p, o, r, q);
                }
            }
        }
        /// <summary>
        /// Turns profile points (radius, height) into an oval disc, scaling radii by rx along x and
        /// rz along z. Unlike Dish, the grid shares vertices between segments. Each point's normal
        /// averages the normals of the one or two segments meeting there.
        /// </summary>
        public void SlabDisc(Vector3 c, IList<Vector2> profile, GearMat m, int seg, float rx, float rz)
        {
            BeginPart("SlabDisc");
            int s = Sub(m);
            int np = profile.Count, sides = seg + 1, bv = V.Count;
            float[] nx = new float[np], ny = new float[np];
            for (int i = 0; i < np; i++)
            {
                float ax = 0f, ay = 0f;
                for (int dir = -1; dir <= 0; dir++)
                {
                    int k0 = i + dir, k1 = i + dir + 1;
                    if (k0 < 0 || k1 >= np) continue;
                    Vector2 tg = profile[k1] - profile[k0];
                    Vector2 nr = new Vector2(tg.y, -tg.x);
                    float ln = Mathf.Sqrt(nr.x * nr.x + nr.y * nr.y);
                    if (ln < 1e-6f) continue;
                    ax += nr.x / ln; ay += nr.y / ln;
                }
                float L = Mathf.Sqrt(ax * ax + ay * ay);
                if (L < 1e-6f) { ax = 0f; ay = 1f; L = 1f; }
                nx[i] = ax / L; ny[i] = ay / L;
            }
            // The first two and last two points are forced to straight down and straight up,
            // giving flat bottom and top faces.
            nx[0] = 0f; ny[0] = -1f; nx[1] = 0f; ny[1] = -1f;
            nx[np - 1] = 0f; ny[np - 1] = 1f; nx[np - 2] = 0f; ny[np - 2] = 1f;
            for (int i = 0; i < np; i++)
                for (int j = 0; j <= seg; j++)
                {
                    float th = Mathf.PI * 2f * j / seg;
                    float cx = Mathf.Cos(th), cy = Mathf.Sin(th);
                    // The horizontal part of the normal is the ellipse gradient (cos/rx, sin/rz).
                    // Example: rx=2 and rz=1 at 45° give (0.354, 0.707), normalized to (0.447,
                    // 0.894), leaning toward z.
                    Vector2 n = new Vector2(cx / rx, cy / rz);
                    float ln = Mathf.Sqrt(n.x * n.x + n.y * n.y);
                    n = new Vector2(n.x / ln, n.y / ln);
                    // The combined normal is not renormalized here; Vert does that.
                    Vert(c + new Vector3(cx * profile[i].x * rx, profile[i].y, cy * profile[i].x * rz),
                         new Vector3(n.x * nx[i], ny[i], n.y * nx[i]),
                         new Vector2((float)j / seg, (float)i / (np - 1)));
                }
            for (int i = 0; i < np - 1; i++)
                for (int j = 0; j < seg; j++)
                {
                    int p = bv + i * sides + j, q = p + 1, r = p + sides + 1, o = p + sides;
                    Quad(s, p, o, r, q);
                }
        }

    }
}
