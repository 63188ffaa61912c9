/*
 * Builds procedural triangle meshes for gear pieces from simple shapes such as tubes, lofts, tori,
 * ellipsoids, boxes, cut gems, extruded plates, shells, lathes and wings. GearMat describes a
 * surface look and acts as the key that groups triangles into submeshes. GearMesh collects
 * vertices, normals and UVs in parallel lists and keeps one triangle index list per distinct
 * GearMat. Every vertex passes through the current matrix on a push/pop transform stack, so parts
 * can be placed relative to a parent. Build fixes triangle winding against the stored normals,
 * then writes everything into a Unity Mesh, and Materials returns one material per submesh in the
 * same order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Value type whose field-by-field equality decides whether two parts share a submesh in
    /// GearMesh.Sub, so two colours that differ by any float amount give separate submeshes.
    /// </summary>
    public struct GearMat : IEquatable<GearMat>
    {
        public Color C;
        public float Metal;    // PBR metallic
        public float Smooth;   // PBR smoothness
        public float Glow;     // self-lit emission factor (gems, magic)
        public string Tex;     // tiling procedural texture (leather, weave, fur)
        public bool Cutout;

        public GearMat(Color c, float metal = 0, float smooth = 0.25f, float glow = 0, string tex = null)
        { C = c; Metal = metal; Smooth = smooth; Glow = glow; Tex = tex; Cutout = false; }

        /// <summary>
        /// Compares floats and colours exactly and the Tex strings by value, with no tolerance.
        /// </summary>
        public bool Equals(GearMat o) => C == o.C && Metal == o.Metal && Smooth == o.Smooth &&
            Glow == o.Glow && Tex == o.Tex && Cutout == o.Cutout;
        public override bool Equals(object o) => o is GearMat m && Equals(m);
        /// <summary>
        /// Smooth and Cutout are left out of the hash, so they only take part through Equals; equal
        /// values still hash the same.
        /// </summary>
        public override int GetHashCode() => C.GetHashCode() ^ (Tex ?? "").GetHashCode() ^
            (Metal.GetHashCode() * 7) ^ (Glow.GetHashCode() * 13);
        /// <summary>
        /// Text form rounded to fixed decimals, for example colour to three places and Metal to
        /// two, so values that differ only below that rounding give the same Key even though Equals
        /// tells them apart.
        /// </summary>
        public string Key => C.ToString("F3") + "|" + Metal.ToString("F2") + "|" + Smooth.ToString("F2") + "|" +
            Glow.ToString("F2") + "|" + Tex + "|" + Cutout.ToString();

        // Material archetypes
        public static GearMat Leather(Color c) => new GearMat(c, 0, 0.28f, 0, "leather");
        /// <summary>
        /// Preset constructors that only vary metallic, smoothness, glow and texture name; Wood
        /// reuses the "leather" texture and the metal and gem presets use no texture.
        /// </summary>
        public static GearMat Suede(Color c) => new GearMat(c, 0, 0.12f, 0, "leather");
        public static GearMat Cloth(Color c, string tex = "weave") => new GearMat(c, 0, 0.1f, 0, tex);
        public static GearMat Fur(Color c) => new GearMat(c, 0, 0.05f, 0, "fur");
        public static GearMat Metal_(Color c, float smooth = 0.65f) => new GearMat(c, 0.85f, smooth, 0, null);
        public static GearMat Gem(Color c, float glow = 0.35f) => new GearMat(c, 0.2f, 0.92f, glow, null);
        public static GearMat Shine(Color c, float glow = 1.2f) => new GearMat(c, 0, 0.6f, glow, null);
        public static GearMat Wood(Color c) => new GearMat(c, 0, 0.3f, 0, "leather");
        public static GearMat Stone(Color c) => new GearMat(c, 0.05f, 0.55f, 0, null);

        /// <summary>
        /// Shared base colours for use with the presets, such as Metal_(GearMat.Gold).
        /// </summary>
        public static readonly Color Gold = new Color(0.86f, 0.66f, 0.24f);
        public static readonly Color Silver = new Color(0.78f, 0.80f, 0.84f);
        public static readonly Color Bronze = new Color(0.72f, 0.46f, 0.20f);
        public static readonly Color Iron = new Color(0.42f, 0.43f, 0.46f);
        public static readonly Color Steel = new Color(0.60f, 0.63f, 0.68f);
        public static readonly Color Copper = new Color(0.72f, 0.38f, 0.22f);
        public static readonly Color Black = new Color(0.08f, 0.08f, 0.09f);
        public static readonly Color Bone = new Color(0.86f, 0.82f, 0.70f);
    }

    // Triangle-mesh builder with a transform stack and one submesh per
    // material. Higher-level parts decompose into quads and ringed lofts.
    public class GearMesh
    {
        /// <summary>
        /// Parallel per-vertex lists: index k in V, N and UV all describe the same vertex, and Vert
        /// is the only method here that appends to them.
        /// </summary>
        public readonly List<Vector3> V = new List<Vector3>();
        public readonly List<Vector3> N = new List<Vector3>();
        public readonly List<Vector2> UV = new List<Vector2>();
        /// <summary>
        /// One index list per submesh; T[i] belongs to Mats[i], and Sub keeps the two lists the
        /// same length.
        /// </summary>
        public readonly List<List<int>> T = new List<List<int>>();
        public readonly List<GearMat> Mats = new List<GearMat>();
        /// <summary>
        /// Current model matrix and its inverse transpose, which is used for normals so that
        /// non-uniform scale keeps them perpendicular to the surface.
        /// </summary>
        private Matrix4x4 m_m = Matrix4x4.identity, m_n = Matrix4x4.identity;
        private readonly Stack<Matrix4x4> m_stack = new Stack<Matrix4x4>();
        /// <summary>
        /// Set when the current matrix mirrors space (negative determinant); Tri then swaps two
        /// indices so the faces keep their outward side.
        /// </summary>
        private bool m_flip;

        public bool Empty => V.Count == 0;

        /// <summary>
        /// Resets all geometry and materials and drops any pushed matrices, so a new build starts
        /// from the identity transform.
        /// </summary>
        public void Clear()
        {
            V.Clear(); N.Clear(); UV.Clear(); T.Clear(); Mats.Clear(); m_stack.Clear();
            Set(Matrix4x4.identity);
        }

        // ---- transform stack ----
        public void Push(Matrix4x4 local) { m_stack.Push(m_m); Set(m_m * local); }
        /// <summary>
        /// Each Push overload saves the current matrix and then multiplies the new local transform
        /// on the right, so it acts in the parent's space; every Push needs a matching Pop.
        /// </summary>
        public void Push(Vector3 pos, Quaternion rot, Vector3 scale) => Push(Matrix4x4.TRS(pos, rot, scale));
        public void Push(Vector3 pos, Quaternion rot) => Push(Matrix4x4.TRS(pos, rot, Vector3.one));
        public void Push(Vector3 pos) => Push(Matrix4x4.Translate(pos));
        /// <summary>
        /// Popping an empty stack does nothing and leaves the current matrix as it is.
        /// </summary>
        public void Pop() { if (m_stack.Count > 0) Set(m_stack.Pop()); }
        /// <summary>
        /// Recomputes the normal matrix and the mirror flag whenever the model matrix changes, so
        /// Vert and Tri always agree with it.
        /// </summary>
        private void Set(Matrix4x4 m) { m_m = m; m_n = m.inverse.transpose; m_flip = m.determinant < 0; }

        /// <summary>
        /// Returns the submesh index for a material and adds a new empty triangle list the first
        /// time it sees a material; IndexOf uses GearMat.Equals.
        /// </summary>
        public int Sub(GearMat m)
        {
            int i = Mats.IndexOf(m);
            if (i >= 0) return i;
            Mats.Add(m); T.Add(new List<int>());
            return Mats.Count - 1;
        }

        /// <summary>
        /// Adds one vertex in world space and returns its index, which later goes to Tri or Quad.
        /// </summary>
        public int Vert(Vector3 p, Vector3 n, Vector2 uv)
        {
            V.Add(m_m.MultiplyPoint3x4(p));
            // The transformed normal is normalized here, so callers may pass unnormalized normals
            // such as raw cross products; a near-zero result falls back to straight up.
            Vector3 nn = m_n.MultiplyVector(n); float mag = nn.magnitude;
            N.Add(mag > 1e-12f ? nn / mag : Vector3.up);
            UV.Add(uv);
            return V.Count - 1;
        }

        /// <summary>
        /// Appends one triangle to submesh s, reversing b and c under a mirroring transform to keep
        /// the winding consistent.
        /// </summary>
        public void Tri(int s, int a, int b, int c)
        {
            List<int> t = T[s];
            if (m_flip) { t.Add(a); t.Add(c); t.Add(b); }
            else { t.Add(a); t.Add(b); t.Add(c); }
        }

        /// <summary>
        /// Splits quad a-b-c-d along the a-c diagonal, so the four indices must go around the quad
        /// in order.
        /// </summary>
        public void Quad(int s, int a, int b, int c, int d) { Tri(s, a, b, c); Tri(s, a, c, d); }

        /// <summary>
        /// Gives all three corners their own vertex with the face normal, so the triangle shades
        /// flat and shares no vertices with its neighbours.
        /// </summary>
        public void FlatTri(int s, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 n = Vector3.Cross(b - a, c - a);
            Tri(s, Vert(a, n, new Vector2(0, 0)), Vert(b, n, new Vector2(1, 0)),
                Vert(c, n, new Vector2(0, 1)));
        }

        /// <summary>
        /// The second call lists the corners in reverse order, so its cross-product normal points
        /// the other way and the quad is visible from both sides.
        /// </summary>
        public void FlatQuad2(int s, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            FlatQuad(s, a, b, c, d);
            FlatQuad(s, a, d, c, b); // two-sided
        }

        /// <summary>
        /// Makes four new vertices with UVs (0,0),(1,0),(1,1),(0,1) and a normal taken from the
        /// first three corners, so the corners should be coplanar.
        /// </summary>
        public void FlatQuad(int s, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            Vector3 n = Vector3.Cross(b - a, c - a);
            int A = Vert(a, n, new Vector2(0, 0)), B = Vert(b, n, new Vector2(1, 0)),
                C = Vert(c, n, new Vector2(1, 1)), D = Vert(d, n, new Vector2(0, 1));
            Quad(s, A, B, C, D);
        }

        // ---- ringed tubes and tapered prisms ----
        public struct Ring
        {
            /// <summary>
            /// Cross-section ring: centre C and two radius vectors X and Y that trace an ellipse as
            /// the angle goes around.
            /// </summary>
            public Vector3 C, X, Y;
            public Ring(Vector3 c, Vector3 x, Vector3 y) { C = c; X = x; Y = y; }
            /// <summary>
            /// At(a) moves a radians from X toward Y; for example a = π/2 gives C + Y.
            /// </summary>
            public Vector3 At(float a) => C + X * Mathf.Cos(a) + Y * Mathf.Sin(a);
            // outward normal for axis-aligned scaled ellipse rings
            public Vector3 Normal(float a) { float xx = Mathf.Max(1e-8f, X.sqrMagnitude), yy = Mathf.Max(1e-8f, Y.sqrMagnitude); return X / xx * Mathf.Cos(a) + Y / yy * Mathf.Sin(a); }
        }

        /// <summary>
        /// Joins consecutive rings with a strip of quads, seg quads around each ring and seg+1
        /// vertices per ring, because the seam vertex is repeated with UV u=1; arc0 and arc limit
        /// the sweep to a partial angle range.
        /// </summary>
        public void Loft(IList<Ring> rings, GearMat m, int seg = 12, bool capStart = true, bool capEnd = true,
            float arc0 = 0f, float arc = 2 * Mathf.PI, bool invert = false)
        {
            // Fewer than two rings cannot form a strip, so nothing is added, not even a submesh.
            if (rings.Count < 2) return;
            int s = Sub(m);

            // The quad strip's winding depends on the handedness of the cross
            // sections relative to the direction from the first to the last ring.
            Vector3 along = rings[rings.Count - 1].C - rings[0].C;
            // If the rings run against the right-handed normal of the first ring's X and Y, the
            // quads are turned over; when first and last centres coincide, no flip is applied.
            bool flip = along.sqrMagnitude > 1e-12f && Vector3.Dot(
                Vector3.Cross(rings[0].X, rings[0].Y), along) < 0f;
            if (invert) flip = !flip;

            // Only full-circle rings enclose an end that can be capped.
            bool closed = arc >= 2 * Mathf.PI - 1e-4f;

            // baseIndex is taken before any vertices are added so the strip indices below can
            // address this loft's grid as ring i, step j.
            int seg1 = seg + 1, baseIndex = V.Count;
            for (int i = 0; i < rings.Count; i++)
                for (int j = 0; j <= seg; j++)
                {
                    // Angle at step j; with arc0 = 0, arc = 2π and seg = 12, step 3 lies at π/2.
                    float a = arc0 + arc * j / seg;
                    Vector3 n = rings[i].Normal(a);
                    // UV u runs around the ring and v runs from the first ring (0) to the last
                    // (1).
                    Vert(rings[i].At(a), invert ? -n : n, new Vector2((float)j / seg, (float)i / (rings.Count - 1)));
                }

            for (int i = 0; i < rings.Count - 1; i++)
                for (int j = 0; j < seg; j++)
                {
                    // Grid indices for one quad: with seg = 12 (seg1 = 13), ring 1 and step 0 give
                    // a = base+13, b = base+14, c = base+27, d = base+26.
                    int a = baseIndex + i * seg1 + j, b = a + 1, c = a + seg1 + 1, d = a + seg1;
                    if (flip) Quad(s, a, d, c, b); else Quad(s, a, b, c, d);
                }

            // closed ends
            if (!closed) return;
            // The start cap faces backward along the first segment and the end cap forward along
            // the last, each computed from its two nearest rings.
            if (capStart)
            { Vector3 axisN = -Axis(rings[0], rings[1]); Cap(rings[0], axisN, s, seg, false); }
            if (capEnd)
            { Vector3 axisN = Axis(rings[rings.Count - 2], rings[rings.Count - 1]);
                Cap(rings[rings.Count - 1], axisN, s, seg, true); }
        }

        /// <summary>
        /// Direction from ring a to ring b; when the centres coincide, the normal of ring a's own
        /// plane is used instead.
        /// </summary>
        private static Vector3 Axis(Ring a, Ring b)
        {
            Vector3 d = b.C - a.C;
            return d.sqrMagnitude > 1e-10f ? d.normalized : Vector3.Cross(a.X, a.Y).normalized;
        }

        /// <summary>
        /// Closes a ring with a triangle fan around its centre, using a separate set of vertices
        /// that all carry the cap normal so the cap edge shades hard.
        /// </summary>
        private void Cap(Ring r, Vector3 n, int s, int seg, bool end)
        {
            // A ring collapsed to a point needs no cap.
            if (r.X.sqrMagnitude < 1e-10f && r.Y.sqrMagnitude < 1e-10f) return;
            // The rim vertices start right after the centre vertex, at b0, and the first rim point
            // is repeated at j = seg to close the fan.
            int center = Vert(r.C, n, new Vector2(0.5f, 0.5f)), b0 = V.Count;
            for (int j = 0; j <= seg; j++)
            {
                float ang = 2 * Mathf.PI * j / seg;
                Vert(r.At(ang), n, new Vector2(0.5f + 0.5f * Mathf.Cos(ang), 0.5f + 0.5f * Mathf.Sin(ang)));
            }
            // wind the fan so that it faces along `n`
            bool ccw = Vector3.Dot(Vector3.Cross(r.X, r.Y), n) > 0;
            // The dot product of the ring's plane normal with n decides the order, so the fan
            // faces along n whatever the handedness of X and Y.
            for (int j = 0; j < seg; j++)
                if (ccw) Tri(s, center, b0 + j, b0 + j + 1);
                else Tri(s, center, b0 + j + 1, b0 + j);
        }

        /// <summary>
        /// Builds two unit vectors perpendicular to the axis and to each other; a zero axis counts
        /// as straight up.
        /// </summary>
        public static void Frame(Vector3 axis, out Vector3 x, out Vector3 y)
        {
            axis = axis.sqrMagnitude > 1e-10f ? axis.normalized : Vector3.up;
            // Near-vertical axes (|dot| ≥ 0.95) use forward as the helper vector, because a cross
            // product with a nearly parallel vector loses precision.
            Vector3 up = Mathf.Abs(Vector3.Dot(axis, Vector3.up)) < 0.95f ? Vector3.up : Vector3.forward;
            x = Vector3.Cross(up, axis).normalized; y = Vector3.Cross(axis, x);
        }

        /// <summary>
        /// Straight capped cone or cylinder from a to b with end radii r0 and r1, made as a
        /// two-ring loft.
        /// </summary>
        public void Tube(Vector3 a, Vector3 b, float r0, float r1, GearMat m, int seg = 10, bool caps = true)
        {
            Frame(b - a, out Vector3 x, out Vector3 y);
            Loft(new[] { new Ring(a, x * r0, y * r0), new Ring(b, x * r1, y * r1) }, m, seg, caps, caps);
        }

        // Tapered free-form tube through a polyline with per-point radius.
        public void Path(IList<Vector3> pts, Func<float, float> radius, GearMat m, int seg = 8, bool caps = true,
            float flatten = 1f)
        {
            // A polyline needs at least two points to define a direction.
            if (pts.Count < 2) return;
            var rings = new List<Ring>();
            // The starting frame comes from the first segment and is then carried from point to
            // point in the loop.
            Frame(pts[1] - pts[0], out Vector3 x, out Vector3 y);
            for (int i = 0; i < pts.Count; i++)
            {
                // The tangent is a forward difference at the first point, a backward difference at
                // the last point and a central difference elsewhere.
                Vector3 t = i == 0 ? pts[1] - pts[0]
                    : i == pts.Count - 1 ? pts[i] - pts[i - 1] : pts[i + 1] - pts[i - 1];
                t.Normalize();
                // parallel-transport the frame so neighbouring rings don't twist
                x = (x - Vector3.Dot(x, t) * t).normalized;
                y = Vector3.Cross(t, x);
                // The radius function gets the point's position along the list from 0 to 1; with
                // five points, point 2 passes 0.5, and flatten scales only the y radius.
                float r = radius(i / (float)(pts.Count - 1));
                rings.Add(new Ring(pts[i], x * r, y * r * flatten));
            }
            Loft(rings, m, seg, caps, caps);
        }

        /// <summary>
        /// Sweeps a tube of radius r along the ellipse c + ax·cos + az·sin from a0 to a1; ends are
        /// capped only when the sweep is shorter than a full circle.
        /// </summary>
        public void Torus(Vector3 c, Vector3 ax, Vector3 az, float r, GearMat m, int segMajor = 24, int segMinor = 8,
            float a0 = 0f, float a1 = 2 * Mathf.PI, float flat = 1f)
        {
            // Each tube cross-section uses the radial direction and this normal of the major
            // ellipse's plane as its two axes.
            Vector3 ay = Vector3.Cross(az, ax).normalized;
            var pts = new List<Vector3>();
            // A full turn is detected with a small tolerance, so 2π minus a rounding error still
            // counts as closed.
            bool circle = (a1 - a0) >= 2 * Mathf.PI - 1e-4f;
            int last = segMajor + (circle ? 1 : 1);
            for (int i = 0; i < last; i++)
            {
                // Points are spaced evenly over the angle range, so the point at i = segMajor
                // lands on a1; for a full circle this repeats the start point and closes the loop
                // without a gap.
                float a = a0 + (a1 - a0) * i / segMajor;
                pts.Add(c + ax * Mathf.Cos(a) + az * Mathf.Sin(a));
            }
            var rings = new List<Ring>();
            for (int i = 0; i < pts.Count; i++)
            {
                // The ring's X axis points from the centre to the point on the major path; for a
                // path point on the centre, ax is used instead.
                Vector3 dir = (pts[i] - c); dir = dir.sqrMagnitude > 1e-10f ? dir.normalized : ax.normalized;
                rings.Add(new Ring(pts[i], dir * r, ay * r * flat));
            }
            Loft(rings, m, segMinor, !circle, !circle);
        }

        /// <summary>
        /// Round torus with major radius R around a normal, built on a Frame so the ring lies in
        /// the plane perpendicular to that normal.
        /// </summary>
        public void Torus(Vector3 c, Vector3 normal, float R, float r, GearMat m, int segMajor = 24, int segMinor = 8)
        {
            Vector3 ax, ay; Frame(normal, out ax, out ay);
            Torus(c, ax * R, ay * R, r, m, segMajor, segMinor);
        }

        // ---- solid revolutions (balls, lobes, skirts...) ----
        public void Ellipsoid(Vector3 c, Vector3 ax, Vector3 ay, Vector3 az, GearMat m, int seg = 12,
            float lat0 = -Mathf.PI / 2, float lat1 = Mathf.PI / 2, int rows = 0,
            float lon0 = 0f, float lon1 = 2 * Mathf.PI, bool invert = false)
        {
            // Default latitude rows are half the longitude steps with a minimum of three; for
            // example seg 12 gives 6 rows and seg 4 gives 3.
            if (rows <= 0) rows = Mathf.Max(3, seg / 2);
            var rs = new List<Ring>();
            for (int i = 0; i <= rows; i++)
            {
                float lat = Mathf.Lerp(lat0, lat1, i / (float)rows); float cl = Mathf.Cos(lat);
                rs.Add(new Ring(c + ay * Mathf.Sin(lat), ax * cl, az * cl));
            }
            int s = Sub(m);
            // The sign of the triple product of the three axes decides the quad order, so mirrored
            // axis sets still face outward.
            bool flip = Vector3.Dot(Vector3.Cross(ax, az), ay) > 0;
            int seg1 = seg + 1, baseIdx = V.Count;
            // Squared axis lengths, clamped away from zero, are used below to turn the position
            // formula into a surface normal.
            float ax2 = Mathf.Max(1e-8f, ax.sqrMagnitude), ay2 = Mathf.Max(1e-8f, ay.sqrMagnitude),
                  az2 = Mathf.Max(1e-8f, az.sqrMagnitude);
            for (int i = 0; i < rs.Count; i++)
            {
                float lat = Mathf.Lerp(lat0, lat1, i / (float)rows);
                for (int j = 0; j <= seg; j++)
                {
                    float lon = Mathf.Lerp(lon0, lon1, j / (float)seg);
                    Vector3 p = c + ax * (Mathf.Cos(lat) * Mathf.Cos(lon)) + ay * Mathf.Sin(lat)
                              + az * (Mathf.Cos(lat) * Mathf.Sin(lon));
                    // Dividing each axis by its squared length gives the gradient of the
                    // ellipsoid; with ax = 2·right, a point on the equator at lon 0 gets normal
                    // right/2, which Vert then normalizes.
                    Vector3 n = ax / ax2 * (Mathf.Cos(lat) * Mathf.Cos(lon)) + ay / ay2 * Mathf.Sin(lat)
                              + az / az2 * (Mathf.Cos(lat) * Mathf.Sin(lon));
                    // invert turns the normals inward, but the triangle order below does not
                    // depend on it.
                    Vert(p, invert ? -n : n, new Vector2((float)j / seg, (float)i / rows));
                }
            }
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < seg; j++)
                {
                    // Same grid layout as in Loft: seg+1 vertices per latitude row, starting at
                    // baseIdx.
                    int a = baseIdx + i * seg1 + j, b = a + 1, cc = a + seg1 + 1, d = a + seg1;
                    if (flip) Quad(s, a, b, cc, d); else Quad(s, a, d, cc, b);
                }
        }

        /// <summary>
        /// Sphere built from three perpendicular axes of equal length r.
        /// </summary>
        public void Ball(Vector3 c, float r, GearMat m, int seg = 10)
            => Ellipsoid(c, Vector3.right * r, Vector3.up * r, Vector3.forward * r, m, seg);

        /// <summary>
        /// Box from a centre and three half-extent vectors, which need not be axis-aligned or
        /// perpendicular.
        /// </summary>
        public void Box(Vector3 c, Vector3 hx, Vector3 hy, Vector3 hz, GearMat m)
        {
            // Corner at the given sign along each half axis; P(+1,+1,+1) is c + hx + hy + hz.
            Vector3 P(int i, int j, int k) => c + hx * i + hy * j + hz * k;
            int s = Sub(m);
            // each face as one flat quad
            FlatQuad(s, P(+1, -1, -1), P(+1, 1, -1), P(+1, 1, 1), P(+1, -1, 1));
            FlatQuad(s, P(-1, -1, 1), P(-1, 1, 1), P(-1, 1, -1), P(-1, -1, -1));
            FlatQuad(s, P(-1, 1, -1), P(-1, 1, 1), P(+1, 1, 1), P(+1, 1, -1));
            FlatQuad(s, P(-1, -1, 1), P(-1, -1, -1), P(+1, -1, -1), P(+1, -1, 1));
            FlatQuad(s, P(-1, -1, 1), P(+1, -1, 1), P(+1, 1, 1), P(-1, 1, 1));
            FlatQuad(s, P(+1, -1, -1), P(-1, -1, -1), P(-1, 1, -1), P(+1, 1, -1));
        }

        /// <summary>
        /// Size holds full edge lengths along world axes, so it is halved into half extents.
        /// </summary>
        public void Box(Vector3 c, Vector3 size, GearMat m)
            => Box(c, Vector3.right * size.x * 0.5f, Vector3.up * size.y * 0.5f, Vector3.forward * size.z * 0.5f, m);

        // Faceted cut gem (crown, table and pavilion).
        public void Gem(Vector3 c, Vector3 up, float r, GearMat m, int facets = 8, float crown = 0.45f,
            float pavilion = 0.9f, float table = 0.55f, float stretch = 1f)
        {
            // The girdle is a ring of radius r around c; the table top sits crown·r above it and
            // the pavilion point pavilion·r below it.
            int s = Sub(m); up = up.normalized;
            // Only vy is scaled, so stretch other than 1 makes the outline oval.
            Frame(up, out Vector3 vx, out Vector3 vy); vy *= stretch;
            Vector3 top = c + up * r * crown, bot = c - up * r * pavilion;
            // Each facet adds one crown quad from girdle to table, one table triangle to the top
            // centre, and one pavilion triangle to the bottom point, all shaded flat.
            for (int i = 0; i < facets; i++)
            {
                float a0 = 2 * Mathf.PI * i / facets, a1 = 2 * Mathf.PI * (i + 1) / facets;
                Vector3 e0 = c + (vx * Mathf.Cos(a0) + vy * Mathf.Sin(a0)) * r;
                Vector3 e1 = c + (vx * Mathf.Cos(a1) + vy * Mathf.Sin(a1)) * r;
                Vector3 t0 = top + (vx * Mathf.Cos(a0) + vy * Mathf.Sin(a0)) * r * table;
                Vector3 t1 = top + (vx * Mathf.Cos(a1) + vy * Mathf.Sin(a1)) * r * table;
                FlatQuad(s, e0, e1, t1, t0);          // crown
                FlatTri(s, top, t0, t1);              // table
                FlatTri(s, bot, e1, e0);              // pavilion
            }
        }

        /// <summary>
        /// Dome-shaped stone: the upper half of an ellipsoid with radii rx and ry in the base plane
        /// and height h along up.
        /// </summary>
        public void Cabochon(Vector3 c, Vector3 up, float rx, float ry, float h, GearMat m, int seg = 12)
        {
            Frame(up, out Vector3 x, out Vector3 y);
            // Latitude runs from 0 to π/2 with rows = max(3, seg/3), so seg 12 gives 4 rows, and
            // the flat bottom is left open.
            Ellipsoid(c, x * rx, up.normalized * h, y * ry, m, seg, 0, Mathf.PI / 2, Mathf.Max(3, seg / 3));
        }

        // ---- extruded free shapes (wings, crystals, flames, leaves...) ----
        public void Plate(IList<Vector2> outline, Vector3 o, Vector3 ax, Vector3 ay, float thick, GearMat m,
            bool bevel = false)
        {
            // ax/ay are the outline's two local axes; W maps an outline point
            int n = outline.Count;
            // W maps an outline point into 3D using the axis vectors as given, so their lengths
            // scale the shape.
            Vector3 W(Vector2 v) => o + ax * v.x + ay * v.y;
            int s = Sub(m);
            // The plate is centred on its outline plane; d moves the top face half the thickness
            // along nf and the bottom face half the thickness the other way.
            Vector3 nf = Vector3.Cross(ay, ax).normalized, d = nf * (thick * 0.5f);
            Vector2 c2 = Vector2.zero;
            // The centroid is the plain average of the outline points and is the hub of both face
            // fans, which works for star-shaped outlines around that point.
            foreach (var v in outline) c2 += v; c2 /= n;
            // Centre vertices of the top and bottom faces; their UVs use raw outline coordinates.
            int cu = Vert(W(c2) + d, nf, c2), cl = Vert(W(c2) - d, -nf, c2);
            var up = new int[n]; var lo = new int[n];
            for (int i = 0; i < n; i++)
            {
                Vector3 p = W(outline[i]);
                // Bevel pulls every outline point 6% of the way toward the centroid, shrinking the
                // shape a little.
                Vector3 bv = bevel ? (W(c2) - p) * 0.06f : Vector3.zero;
                up[i] = Vert(p + d + bv, nf, outline[i]);
                lo[i] = Vert(p - d + bv, -nf, outline[i]);
            }
            // upper and lower faces: fan from centroid
            // outline winding sense
            float area = 0f;
            // Shoelace sum of the outline: the square (0,0),(1,0),(1,1),(0,1) gives +2, so it
            // counts as counter-clockwise.
            for (int i = 0; i < n; i++)
            { Vector2 q = outline[i], r = outline[(i + 1) % n]; area += q.x * r.y - r.x * q.y; }
            bool ccw = area > 0;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                if (ccw)
                { Tri(s, cu, up[j], up[i]); Tri(s, cl, lo[i], lo[j]); }
                else
                { Tri(s, cu, up[i], up[j]); Tri(s, cl, lo[j], lo[i]); }
                // side edge
                Vector3 p = W(outline[i]), q = W(outline[j]);
                if (bevel) { p += (W(c2) - p) * 0.06f; q += (W(c2) - q) * 0.06f; }
                // Side normal is perpendicular to the edge within the plate plane and is negated
                // for clockwise outlines so it points outward.
                Vector3 side = Vector3.Cross(nf, q - p);
                if (!ccw) side = -side;
                // Each side edge gets four new vertices so the rim is shaded flat, apart from the
                // faces.
                int a = Vert(p + d, side, new Vector2(0, 0)), b = Vert(q + d, side, new Vector2(1, 0));
                int e = Vert(q - d, side, new Vector2(1, 1)), f = Vert(p - d, side, new Vector2(0, 1));
                if (ccw) Quad(s, a, b, e, f); else Quad(s, a, f, e, b);
            }
        }

        // Tubular shell segment between two radial angles.
        public void Shell(Vector3 c, Vector3 axis, Vector3 x, Vector3 y, float len0, float len1,
            float a0, float a1, float thick, GearMat m, int seg = 10, float taper = 1f)
        {
            // Outer and inner wall of a thick partial cylinder between angles a0 and a1 and
            // heights len0 and len1 along the axis, with both ends narrowed by taper.
            axis = axis.normalized;
            // Thickness as a fraction of each radius: thick 0.1 with |x| = 0.5 gives sx = 0.2, so
            // the inner ring is 0.8 of the outer.
            float sx = thick / Mathf.Max(0.0001f, x.magnitude), sy = thick / Mathf.Max(0.0001f, y.magnitude);
            Ring ro0 = new Ring(c + axis * len0, x, y), ro1 = new Ring(c + axis * len1, x * taper, y * taper);
            Ring ri0 = new Ring(c + axis * len0, x * (1 - sx), y * (1 - sy)),
                 ri1 = new Ring(c + axis * len1, x * (1 - sx) * taper, y * (1 - sy) * taper);
            // The outer wall is an uncapped partial loft; the inner wall uses invert so its faces
            // and normals point toward the axis.
            Loft(new[] { ro0, ro1 }, m, seg, false, false, a0, a1 - a0, false);
            Loft(new[] { ri0, ri1 }, m, seg, false, false, a0, a1 - a0, true);
            // end caps
            int s = Sub(m);
            var outerES = new[] { ro0, ro1 }; var innerES = new[] { ri0, ri1 };
            // Closes the two ends with strips of quads between the outer and inner rings, drawn
            // two-sided so either winding shows.
            for (int e = 0; e < 2; e++)
            {
                Ring o = outerES[e], i = innerES[e];
                for (int j = 0; j < seg; j++)
                {
                    float pa = a0 + (a1 - a0) * j / seg, pb = a0 + (a1 - a0) * (j + 1) / seg;
                    FlatQuad2(s, o.At(pa), i.At(pa), i.At(pb), o.At(pb));
                }
            }
            // side faces at angle ends
            for (int e = 0; e < 2; e++)
            {
                // Closes the two radial cut faces at the start and end angles, also two-sided.
                float a = e == 0 ? a0 : a1;
                Vector3 o0 = ro0.At(a), o1 = ro1.At(a), i0 = ri0.At(a), i1 = ri1.At(a);
                FlatQuad2(s, o0, o1, i1, i0);
            }
        }

        // Lathe a 2D profile about an axis.
        public void Lathe(Vector3 c, Vector3 up, IList<Vector2> profile, GearMat m, int seg = 16,
            float sx = 1f, float sz = 1f)
        {
            // Each profile point (radius, height) becomes a ring at that height along up; sx and
            // sz scale the radius on the two frame axes.
            Frame(up, out Vector3 x, out Vector3 y);
            var rings = new List<Ring>();
            foreach (var p in profile)
                rings.Add(new Ring(c + up.normalized * p.y, x * p.x * sx, y * p.x * sz));
            // No end caps are added, so a profile has to end on the axis (radius 0) to come out
            // closed.
            Loft(rings, m, seg, false, false);
        }

        /// <summary>
        /// Feathered wing outline in the plane of dir and side, extruded by Plate.
        /// </summary>
        public void Wing(Vector3 root, Vector3 dir, Vector3 side, float len, float width, int feathers,
            float thick, GearMat m)
        {
            // The outline starts at the root; feather tips fan from 0.15 to 1.35 radians,
            // shrinking from len to 0.55·len, and a notch at 0.82 of the radius sits halfway
            // between tips.
            var pts = new List<Vector2> { new Vector2(0f, 0f) };
            for (int i = 0; i <= feathers; i++)
            {
                float t = i / (float)feathers;
                float ang = Mathf.Lerp(0.15f, 1.35f, t);
                float r = len * Mathf.Lerp(1f, 0.55f, t);
                pts.Add(new Vector2(Mathf.Cos(ang) * r, Mathf.Sin(ang) * r * width / len));
                if (i < feathers)
                {
                    // The notch sits half a step past tip i, and the last tip has none; with
                    // feathers = 3 the outline has 9 points.
                    float a2 = Mathf.Lerp(0.15f, 1.35f, t + 0.5f / feathers);
                    float r2 = len * Mathf.Lerp(1f, 0.55f, t + 0.5f / feathers) * 0.82f;
                    pts.Add(new Vector2(Mathf.Cos(a2) * r2, Mathf.Sin(a2) * r2 * width / len));
                }
            }
            // The final point near the root closes the outline back toward the starting point.
            pts.Add(new Vector2(0.05f * len, 0.18f * width));
            Plate(pts, root, dir.normalized, side.normalized, thick, m, false);
        }

        /// <summary>
        /// Flips triangles whose winding disagrees with their own normals.
        /// Returns the number of triangles flipped.
        /// </summary>
        public int FixWinding()
        {
            // Counts triangles, across all submeshes, whose geometric normal points away from the
            // sum of their three vertex normals.
            int flipped = 0;
            foreach (var tr in T)
                for (int i = 0; i + 2 < tr.Count; i += 3)
                {
                    int a = tr[i], b = tr[i + 1], c2 = tr[i + 2];
                    Vector3 n = Vector3.Cross(V[b] - V[a], V[c2] - V[a]);
                    if (n.sqrMagnitude < 1e-16f) continue; // degenerate, leave it
                    // The stored vertex normals decide outward; a triangle whose vertex normals
                    // point inward, as with an inverted loft, is turned to face inward.
                    if (Vector3.Dot(n, N[a] + N[b] + N[c2]) < 0f)
                    {
                        // Swapping the last two indices in place reverses the triangle and keeps
                        // all other triangles at their positions.
                        tr[i + 1] = c2; tr[i + 2] = b; // reverse, keeps triangle list aligned
                        flipped++;
                    }
                }
            return flipped;
        }

        /// <summary>
        /// Returns a new Mesh; the builder keeps its data, so further parts can be added and Build
        /// called again.
        /// </summary>
        public Mesh Build(string name)
        {
            // Winding is corrected before upload, so the index lists are changed in place.
            FixWinding();
            var mesh = new Mesh { name = name };
            // large meshes exceed the 16-bit index range
            if (V.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            // The vertex, normal and UV lists have the same length because Vert adds to all three
            // at once.
            mesh.SetVertices(V); mesh.SetNormals(N); mesh.SetUVs(0, UV);
            mesh.subMeshCount = T.Count;
            // Submesh i gets triangle list i, matching the order of the array returned by
            // Materials.
            for (int i = 0; i < T.Count; i++) mesh.SetTriangles(T[i], i);
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Returns materials in Mats order, so the array lines up with the submeshes of a mesh from
        /// Build.
        /// </summary>
        public Material[] Materials(Material template)
        {
            var r = new Material[Mats.Count];
            for (int i = 0; i < Mats.Count; i++) r[i] = GearMaterials.Make(template, Mats[i]);
            return r;
        }

        /// <summary>
        /// An empty builder returns a default Bounds at the origin with zero size.
        /// </summary>
        public Bounds Bounds()
        {
            if (V.Count == 0) return new Bounds();
            // Starts from the first vertex with zero size, so the origin is not included unless a
            // vertex lies there.
            var b = new Bounds(V[0], Vector3.zero);
            foreach (var v in V) b.Encapsulate(v);
            return b;
        }
    }
}
