/*
 * Builds procedural shield meshes with painted face textures, and a shell lofted around a body
 * spine. Shield picks geometry by id: a dished disc for the round shield, an outline passed to
 * ShieldPlate for the heater, and helper routines for relic and tower shields. Shield also stores
 * a ShieldTex delegate under the face material's texture key. ShieldTex paints a 128×128 field per
 * id and overlays one heraldic emblem, which Emblem tests pixel by pixel using the SegD, SegDT and
 * Circ distance helpers. Shell lofts rings along a spine, fitting each ring's radius to nearby
 * body surface points or, where there are none, to an ellipse.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Shields: heater / tower / round / relic shields with heraldic emblems.</summary>
    public static partial class FefArmoryModels
    {
        /// <summary>
        /// Unknown ids fall to the tower branch, and relic ids return early, so relic shields get
        /// no grip box. Every other id adds the grip after its switch branch.
        /// </summary>
        public static GearMesh Shield(string id, int emblem)
        {
            var m = new GearMesh();
            // The emblem is clamped into the Emblems range, so an out-of-range index uses the
            // first or last emblem. The material name combines id and clamped emblem, so each pair
            // gets its own texture key.
            var face = new GearMat(Color.white, 0, 0.25f, 0, "shield_" + id + "_" + Mathf.Clamp(emblem, 0, Emblems.Length - 1));
            // The same clamp is repeated inside the delegate, so the texture it builds matches the
            // key it is stored under.
            GearTex.Custom[face.Tex] = () => ShieldTex(id, Mathf.Clamp(emblem, 0, Emblems.Length - 1));
            switch (id)
            {
                case "RoundShield":
                {
                    // Boss shield: dished disc + central boss
                    float r = 0.38f;
                    // Index returned by m.Sub for the face material; every disc triangle and quad
                    // below is passed this index.
                    int root = m.Sub(face);
                    const int rings = 7, segs = 40;
                    // Grid of vertex indices: rings+1 radial steps by 40 angular steps, giving 8
                    // rings from centre to rim.
                    var gp = new int[rings + 1, segs];
                    for (int ri = 0; ri <= rings; ri++)
                    for (int s = 0; s < segs; s++)
                    {
                        // u01 runs from 0 at the centre to 1 at the rim, so ring radius rr grows
                        // linearly to r.
                        float u01 = ri / (float)rings, a = s * Mathf.PI * 2f / segs, rr = r * u01;
                        // The dish depth 0.075·(1−u01²) gives z 0.075 at the centre and 0 at the
                        // rim, so the face bulges forward.
                        var p = new Vector3(Mathf.Cos(a) * rr, Mathf.Sin(a) * rr, 0.075f * (1 - u01 * u01));
                        // The normal tilts outward more toward the rim. The x tilt (0.35) is
                        // larger than the y tilt (0.2), so the shading is not round.
                        var n = new Vector3(Mathf.Cos(a) * 0.35f * u01, Mathf.Sin(a) * 0.2f * u01, 1f).normalized;
                        // UVs map the disc of radius r onto 0..1 with u mirrored. For example, a
                        // rim point at x = r gets u = 0.
                        gp[ri, s] = m.Vert(p, n, new Vector2(0.5f - p.x / (2 * r), p.y / (2 * r) + 0.5f));
                    }
                    for (int ri = 0; ri < rings; ri++)
                    for (int s = 0; s < segs; s++)
                    {
                        int s2 = (s + 1) % segs;
                        // Ring 0 has radius 0, so all its vertices sit at the centre. The inner
                        // band is therefore a fan from gp[0, 0] alone, and quads start at ring 1.
                        if (ri == 0) m.Tri(root, gp[0, 0], gp[1, s], gp[1, s2]);
                        else m.Quad(root, gp[ri, s], gp[ri + 1, s], gp[ri + 1, s2], gp[ri, s2]);
                    }
                    // Outer rim torus at radius r, with thin inner decorative ring and boss set
                    // further forward at the dish's height.
                    m.Torus(Vector3.zero, Vector3.forward, r, 0.024f, DarkSteel, 48, 8);
                    m.Torus(new Vector3(0, 0, 0.04817f), Vector3.forward, r * 0.62f, 0.008f, Iron, 40, 6);
                    m.Ellipsoid(new Vector3(0, 0, 0.069f), Vector3.right * 0.1f, Vector3.forward * 0.075f, Vector3.up * 0.1f, Steel, 18, 0, Mathf.PI / 2, 0, 0, Mathf.PI * 2);
                    m.Torus(new Vector3(0, 0, 0.069f), Vector3.forward, 0.104f, 0.01f, DarkSteel, 24, 6);
                    // Ten rivets spaced 36° apart at 93% of the radius, just inside the rim torus.
                    for (int i = 0; i < 10; i++) { float a = Mathf.PI * 2 * i / 10; m.Ball(new Vector3(Mathf.Cos(a) * r * 0.93f, Mathf.Sin(a) * r * 0.93f, 0.02f), 0.012f, Steel, 6); }
                    // Thin wooden ellipsoid of full radius r forming the back of the disc.
                    m.Ellipsoid(Vector3.zero, Vector3.right * r, Vector3.forward * 0.02f, Vector3.up * r, Wood(0.35f, 0.24f, 0.15f), 24, -Mathf.PI / 2, 0);
                    break;
                }
                case "HeaterShield":
                {
                    var l = new List<Vector2>();
                    // Right edge of the outline: a quarter-ellipse from (0.27, 0.2) at a = 0 down
                    // to the tip (0, −0.32) at a = π/2.
                    for (int i = 0; i <= 20; i++) { float t = i / 20f, a = Mathf.Lerp(0, Mathf.PI / 2, t); l.Add(new Vector2(0.27f * Mathf.Cos(a), 0.2f - 0.52f * Mathf.Sin(a))); }
                    // Left edge mirrored and walked back up from the tip, so the outline keeps one
                    // winding direction. Both arcs include the tip point.
                    for (int i = 20; i >= 0; i--) { float t = i / 20f, a = Mathf.Lerp(0, Mathf.PI / 2, t); l.Add(new Vector2(-0.27f * Mathf.Cos(a), 0.2f - 0.52f * Mathf.Sin(a))); }
                    // The two top corners at y = 0.28 close the outline across the top edge.
                    l.Add(new Vector2(-0.27f, 0.28f)); l.Add(new Vector2(0.27f, 0.28f));
                    ShieldPlate(m, l, 0.065f, face, DarkSteel);
                    m.Ellipsoid(new Vector3(0, 0.02f, 0.075f), Vector3.right * 0.055f, Vector3.forward * 0.042f, Vector3.up * 0.055f, Brass, 16, 0, Mathf.PI / 2, 0, 0, Mathf.PI * 2);
                    m.Torus(new Vector3(0, 0.02f, 0.075f), Vector3.forward, 0.058f, 0.0075f, Brass, 24, 6);
                    // A rivet on every fourth outline point, pulled in to 93%. The rivet's z
                    // follows the same parabolic bulge ShieldPlate uses (0 at |x| = 0.27), lifted
                    // by 0.02 so it sits on the face.
                    for (int i = 0; i < l.Count; i += 4) m.Ball(new Vector3(l[i].x * 0.93f, l[i].y * 0.93f + (i > 20 ? 0 : 0), 0.062f * (1 - Mathf.Pow(l[i].x * 0.93f / 0.27f, 2)) + 0.02f), 0.01f, Steel, 6);
                    break;
                }
                case "RelicDawnplate": case "RelicRimeheart": case "RelicWyrmscaleAegis": case "RelicLastStand": case "RelicAnimatedShield":
                    RelicShield(m, id);
                    return m;
                default: // TowerShield
                    TowerShieldF13(m, face);
                    break;
            }
            m.Box(new Vector3(0, 0.05f, -0.02f), new Vector3(0.18f, OathRecurve, 0.016f), Leather(0.25f, 0.16f, 0.1f)); // grip
            return m;
        }

        /// <summary>Extruded shield plate from a 2D outline, with rim band.</summary>
        static void ShieldPlate(GearMesh m, List<Vector2> outline, float curve, GearMat face, GearMat rim,
            GearMat? backMat = null, float backThick = 0.024f, float backZ = -0.004f)
        {
            int root = m.Sub(face);
            // c is the average of the outline points. The face is fan-triangulated from c, which
            // relies on every outline point being visible from it.
            Vector2 c = Vector2.zero; foreach (var p in outline) c += p; c /= outline.Count;
            // maxX is the half-width used to normalise the bulge; Front floors it at 0.01 so a
            // thin outline cannot divide by zero.
            float maxX = 0; foreach (var p in outline) maxX = Mathf.Max(maxX, Mathf.Abs(p.x));
            // The front z is ez + curve·(1 − (x/maxX)²). With curve 0.065 this is 0.065 above ez
            // on the centre line and 0 at the widest x.
            Vector3 Front(Vector2 p, float ez) => new Vector3(p.x, p.y, ez + curve * (1 - Mathf.Pow(p.x / Mathf.Max(0.01f, maxX), 2)));
            var mn = new Vector2(float.MaxValue, float.MaxValue); var mx = new Vector2(float.MinValue, float.MinValue);
            foreach (var p in outline) { mn = Vector2.Min(mn, p); mx = Vector2.Max(mx, p); }
            // The UV square is centred on the bounding box, with side 1.1 × the smaller extent.
            // For the heater outline (0.54 wide, 0.6 tall) that gives 0.594, so the width spans
            // about 0.91 of the texture.
            var cen = (mn + mx) * 0.5f; float sz = Mathf.Min(mx.x - mn.x, mx.y - mn.y) * 1.1f;
            var ring = new List<int>();
            // The centre vertex sits 0.008 in front of the back, matching the ring vertices'
            // offset.
            int ci = m.Vert(Front(c, 0.008f), Vector3.forward, new Vector2(0.5f - (c.x - cen.x) / sz, (c.y - cen.y) / sz + 0.5f));
            foreach (var p in outline)
            {
                var uv = new Vector2(0.5f - (p.x - cen.x) / sz, (p.y - cen.y) / sz + 0.5f);
                // Normals tilt sideways in proportion to x·curve·4, so shading follows the barrel
                // curve.
                ring.Add(m.Vert(Front(p, 0.008f), (Vector3.forward + new Vector3(p.x, 0, 0) * curve * 4).normalized, uv));
            }
            for (int i = 0; i < ring.Count; i++) m.Tri(root, ci, ring[i], ring[(i + 1) % ring.Count]);
            var rimLine = new List<Vector3>();
            foreach (var p in outline) rimLine.Add(Front(p, 0.008f));
            // Repeating the first point closes the rim path around the whole outline.
            rimLine.Add(rimLine[0]);
            m.Path(rimLine, _ => 0.019f, rim, 8);
            var back = new List<Vector2>();
            // The back plate is the outline shrunk to 98%, so its edge stays inside the rim band.
            foreach (var p in outline) back.Add(p * 0.98f);
            m.Plate(back, new Vector3(0, 0, backZ), Vector3.right, Vector3.up, backThick,
                backMat ?? new GearMat(new Color(0.38f, 0.24f, 0.13f), 0, 0.2f));
        }

        static Texture2D ShieldTex(string id, int emblem)
        {
            // The texture name matches the material name built in Shield for the same id and
            // clamped emblem.
            var t = GearTex.New(128, 128, "shield_" + id + "_" + emblem);
            t.wrapMode = TextureWrapMode.Clamp;
            var px = new Color[128 * 128];
            // Field colour per id: tower brown, heater red, and a lighter brown for all others.
            Color red = id == "TowerShield" ? new Color(0.4f, 0.28f, 0.17f) : id == "HeaterShield" ? new Color(0.5f, 0.1f, 0.09f) : new Color(0.5f, 0.36f, 0.2f);
            // Emblem colour is gold on the heater, near-black by default, and overridden to pale
            // grey on the tower below.
            Color dark = id == "HeaterShield" ? new Color(0.92f, 0.82f, 0.4f) : new Color(0.12f, 0.12f, 0.14f);
            if (id == "TowerShield") dark = new Color(0.85f, 0.85f, 0.88f);
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    // u and v map pixel indices 0..127 to −1..1, the space Emblem works in.
                    float u = x / 127f * 2 - 1, v = y / 127f * 2 - 1;
                    // g is a wavy grain factor between 0.84 and 1.0; only round and tower shields
                    // use it.
                    float g = 0.92f + 0.08f * Mathf.Sin(u * 60 + Mathf.Sin(v * 9) * 2);
                    Color c = red * (id == "RoundShield" || id == "TowerShield" ? g : 0.96f + OathRecurve * Mathf.Sin(v * 40));
                    // FloorToInt((u+1)·3) gives indices 0..6 across the width. Each index is
                    // hashed to a brightness between 0.9 and 1.0, giving vertical slats.
                    if (id == "TowerShield") { float slat = GearTex.Hash(Mathf.FloorToInt((u + 1) * 3), 0, 71); c *= 0.9f + 0.1f * slat; }
                    // Emblem pixels replace the field colour outright, so the grain and slat
                    // shading are lost there.
                    if (Emblem(emblem, u, v)) c = dark;
                    // rim band
                    if (id == "RoundShield" || id == "TowerShield")
                    { float d = Mathf.Abs(Mathf.Repeat(u * (id == "TowerShield" ? 3 : 4), 1f) - 0.5f); if (d > 0.47f) c *= 0.7f; }
                    // Alpha is forced to 1, since the colour multiplications above also scaled it.
                    c.a = 1;
                    px[y * 128 + x] = c;
                }
            // Apply(true) uploads the pixels and generates mipmaps.
            t.SetPixels(px); t.Apply(true); return t;
        }

        static float SegD(float u, float v, float x0, float y0, float x1, float y1) // stroke distance
        {
            // t is the projection of (u, v) onto the segment, clamped to 0..1 so the nearest point
            // stays between the endpoints. A zero-length segment divides by zero.
            float a = x1 - x0, b = y1 - y0, t = Mathf.Clamp01(((u - x0) * a + (v - y0) * b) / (a * a + b * b));
            float dx = x0 + a * t - u, dy = y0 + b * t - v; return Mathf.Sqrt(dx * dx + dy * dy);
        }
        /// <summary>
        /// Same distance as SegD, but also returns t so callers can taper stroke width along the
        /// segment with Lerp.
        /// </summary>
        static float SegDT(float u, float v, float x0, float y0, float x1, float y1, out float t)
        {
            float a = x1 - x0, b = y1 - y0;
            t = Mathf.Clamp01(((u - x0) * a + (v - y0) * b) / (a * a + b * b));
            float dx = x0 + a * t - u, dy = y0 + b * t - v; return Mathf.Sqrt(dx * dx + dy * dy);
        }
        static bool Circ(float u, float v, float x, float y, float r) => (u - x) * (u - x) + (v - y) * (v - y) < r * r;

        /// <summary>Emblem shapes (UV, -1..1, y up) per shield face.</summary>
        static bool Emblem(int e, float u, float v)
        {
            // d and ang are polar coordinates about the face centre; only the sun emblem uses
            // them.
            float d = Mathf.Sqrt(u * u + v * v), ang = Mathf.Atan2(v, u);
            // An emblem name with no case below falls through to false, leaving the face plain.
            switch (Emblems[e])
            {
                case "dragon": // head
                {
                    // The head is an ellipse plus a snout stroke, a second ellipse and a horn
                    // stroke, all on the right side.
                    bool head = (u * u) / 0.017f + (v + 0.05f) * (v + 0.05f) / 0.08f < 1
                        || SegD(u, v, 0.02f, 0.12f, 0.2f, 0.42f) < 0.055f
                        || (u - 0.29f) * (u - 0.29f) / 0.012f + (v - 0.45f) * (v - 0.45f) / 0.0036f < 1
                        || SegD(u, v, 0.2f, 0.5f, 0.14f, 0.62f) < 0.02f;
                    bool jaw = SegD(u, v, 0, -0.3f, 0.02f, -0.45f) < OathRecurve || Mathf.Abs(Mathf.Sqrt((u - 0.12f) * (u - 0.12f) + (v + 0.47f) * (v + 0.47f)) - 0.11f) < 0.03f && (Mathf.Atan2(v + 0.47f, u - 0.12f) < 0 || Mathf.Atan2(v + 0.47f, u - 0.12f) > 2.6f);
                    float s = (Mathf.Abs(u) - 0.08f) / 0.55f;
                    // Using |u| mirrors the neck to both sides. s runs 0..1 outward, with a rising
                    // lower edge that is scalloped by |sin(3πs)|.
                    bool neck = s > 0 && s < 1 && v < 0.22f + 0.4f * s && v > -0.05f + 0.62f * Mathf.Pow(s, 1.4f) + 0.07f * Mathf.Abs(Mathf.Sin(s * Mathf.PI * 3)) * (1 - s);
                    return head || neck || jaw;
                }
                case "wolf": // head in profile
                {
                    // Each stroke tapers between two widths along t1. The ear narrows to 0.01 at
                    // its tip, while the neck widens toward its lower end.
                    bool head = Circ(u, v, 0.08f, 0.08f, 0.22f)
                        || SegDT(u, v, -0.08f, 0.04f, -0.5f, -0.06f, out float t1) < Mathf.Lerp(0.11f, 0.05f, t1)
                        || SegDT(u, v, -0.05f, -0.06f, -0.4f, -0.14f, out t1) < Mathf.Lerp(0.07f, 0.03f, t1)
                        || SegDT(u, v, 0.15f, 0.22f, 0.24f, 0.55f, out t1) < Mathf.Lerp(0.085f, 0.01f, t1)
                        || SegDT(u, v, 0.15f, -0.05f, 0.38f, -0.55f, out t1) < Mathf.Lerp(0.17f, 0.22f, t1);
                    // The eye is cut out of the head as a hole.
                    bool eye = Circ(u, v, -0.02f, 0.12f, 0.03f);
                    return head && !eye;
                }
                case "tree": // yew
                {
                    bool foliage = Circ(u, v, 0, 0.4f, 0.2f) || Circ(u, v, -0.24f, 0.24f, 0.18f) || Circ(u, v, 0.24f, 0.24f, 0.18f)
                        || Circ(u, v, -0.12f, 0.08f, 0.15f) || Circ(u, v, 0.12f, 0.08f, 0.15f) || Circ(u, v, 0, 0.2f, 0.18f);
                    // The trunk widens by 0.4 per unit below v = −0.35 to form a flared base. The
                    // two SegD strokes are roots.
                    bool trunk = Mathf.Abs(u) < 0.055f + Mathf.Max(0, -0.35f - v) * 0.4f && v < 0.1f && v > -0.6f
                        || SegD(u, v, 0, -0.5f, -0.3f, -0.63f) < 0.03f || SegD(u, v, 0, -0.5f, 0.3f, -0.63f) < 0.03f;
                    return foliage || trunk;
                }
                // |sin(6·ang)| peaks 12 times per turn, giving 12 rays in the ring from radius
                // 0.28 to 0.55 around a disc of radius 0.22.
                case "sun": return d < 0.22f || (d < 0.55f && d > 0.28f && Mathf.Abs(Mathf.Sin(ang * 6)) > 0.65f);
                case "raven":
                {
                    float ca = Mathf.Cos(0.35f), sa = Mathf.Sin(0.35f); // wings swept up
                    // Only the body ellipse uses the rotated (cu, cv) frame. The head, beak, wings
                    // and tail are tested in plain (u, v).
                    float cu = u * ca + (v + 0.05f) * sa, cv = -u * sa + (v + 0.05f) * ca; // rotate by -0.35
                    bool body = cu * cu / 0.09f + cv * cv / 0.012f < 1 || Circ(u, v, -0.3f, 0.07f, 0.09f) || SegDT(u, v, -0.36f, 0.07f, -0.52f, 0.03f, out float t1) < Mathf.Lerp(0.035f, 0.004f, t1);
                    bool wing = false;
                    // The four right-wing feathers fan out from just left of centre, each tapering
                    // from 0.06 to 0.025 wide.
                    foreach (var w in new[] { new Vector2(0.08f, 0.6f), new Vector2(0.2f, 0.6f), new Vector2(0.31f, 0.54f), new Vector2(0.4f, 0.44f), })
                    { Vector2 from = new Vector2(-0.02f, 0); wing |= SegDT(u, v, from.x, from.y, w.x, w.y, out float t) < Mathf.Lerp(0.06f, 0.025f, t); }
                    foreach (var w in new[] { new Vector2(-0.22f, 0.5f), new Vector2(-0.12f, 0.56f) })
                    { Vector2 from = new Vector2(-0.06f, 0); wing |= SegDT(u, v, from.x, from.y, w.x, w.y, out float t) < Mathf.Lerp(0.05f, 0.02f, t); }
                    bool tail = false;
                    // Tail feathers widen toward their tips (0.03 to 0.045), unlike the wing
                    // feathers.
                    foreach (var w in new[] { new Vector2(0.52f, -0.2f), new Vector2(0.52f, -0.3f), new Vector2(0.46f, -0.38f) })
                    { Vector2 from = new Vector2(0.22f, -0.15f); tail |= SegDT(u, v, from.x, from.y, w.x, w.y, out float t) < Mathf.Lerp(0.03f, 0.045f, t); }
                    return body || wing || tail;
                }
                case "tower":
                {
                    bool t = Mathf.Abs(u) < 0.32f && v < 0.25f && v > -0.55f;
                    // The battlement is 0.64 wide at a period of 0.16, giving 4 merlons that each
                    // fill 55% of their period.
                    bool merlon = v >= 0.25f && v < 0.38f && Mathf.Abs(u) < 0.32f && Mathf.Repeat((u + 0.32f) / 0.16f, 1f) < 0.55f;
                    bool gate = Mathf.Abs(u) < 0.1f && v < -0.25f && v > -0.55f;
                    // The gate is subtracted last, so it cuts through the wall.
                    return (t || merlon) && !gate;
                }
            }
            return false;
        }

        /// <summary>One-piece shell along a spine from <paramref name="a"/> to <paramref name="bEnd"/>: the cross-section is an ellipse
        /// (<paramref name="rx"/>, <paramref name="rz"/>) over <paramref name="arc0"/>..<paramref name="arc1"/>, or is fitted to the body's
        /// surface points where there are any; <paramref name="padAlong"/> scales the padding along the spine.</summary>
        public static void Shell(GearMesh m, GearBody b,
            Vector3 a, Vector3 bEnd, Vector3 side, float pad, float rx, float rz, GearMat mat,
            int rings = 6, int seg = 20, float arc0 = 0, float arc1 = 2 * Mathf.PI,
            Func<float, float> padAlong = null, Vector3? avoidA = null, Vector3? avoidB = null, float maxR = 0.30f,
            Func<float, float> topDrop = null, Func<float, float, float> radial = null,
            float fieldBack = 0f, Func<float, float, float> shB = null)
        {
            // fieldBack, when given, is how far from the spine skin points are read (maxR); shB
            // scales the radius at (u, angle), as for a back flattened under a strap.
            if (fieldBack > 0f) maxR = fieldBack;
            // The spine direction and length; later steps normalise ax and place rings at
            // fractions of len.
            Vector3 ax = bEnd - a; float len = ax.magnitude;
            // A degenerate spine returns before anything is added to the mesh.
            if (len < 0.0001f) return;
            ax /= len;
            // Denser lofting so the shell follows the limb contour.
            rings = Mathf.Max(rings, Mathf.Min(14, Mathf.CeilToInt(len / 0.025f)));
            // Angular segments grow by 1.4×, so the default 20 becomes 28.
            seg = Mathf.RoundToInt(seg * 1.4f);
            // e is side with its spine component removed, and f completes the frame, so angle 0
            // points toward side.
            Vector3 e = (side - Vector3.Dot(side, ax) * ax).normalized, f = Vector3.Cross(ax, e);
            // A sweep within 0.001 of 2π counts as a full tube and uses the wrap-around paths
            // below.
            bool full = (arc1 - arc0) >= 2 * Mathf.PI - 0.001f;
            int sv = seg + 1; // seam vertex pair (not welded)
            var pos = new Vector3[rings + 1, sv];
            var rad = new float[rings + 1, sv];
            var skin = new bool[rings + 1];
            // Forearm-to-hand segments (extended past the hand): surface points near them are ignored
            var gearC = new List<Vector3>(); var gearT = new List<Vector3>();
            // Each arm with both forearm and hand joints adds a segment from the forearm to 60%
            // past the hand.
            if (b != null)
                foreach (var s in new[] { "Left", "Right" })
                    if (b.Has(s + "ForeArm") && b.Has(s + "Hand")) { Vector3 cuff = b.P(s + "ForeArm"), tip = b.P(s + "Hand"); gearC.Add(cuff); gearT.Add(tip + (tip - cuff) * 0.6f); }
            for (int i = 0; i <= rings; i++)
            {
                float u = i / (float)rings;
                var sp = a + ax * (len * u);
                // skin-on: angular depth buffer of limb surface points (covers bulges the centerline tube misses, e.g. deltoid caps)
                var depth = new float[seg];
                bool any = false;
                if (b != null && b.HasSurf)
                {
                    // Only surface points within this axial slab of the ring count: three quarters
                    // of the ring spacing plus 1 cm.
                    float slab = len / rings * 0.75f + 0.01f;
                    foreach (var sp2 in b.Surf)
                    {
                        Vector3 dd = sp2 - sp;
                        float along = Vector3.Dot(dd, ax);
                        if (Mathf.Abs(along) > slab) continue;
                        Vector3 rv = dd - ax * along;
                        float ad = rv.magnitude;
                        if (ad > maxR) continue; // too far from the spine
                        // reject points lying near a forearm/hand segment
                        bool nearSeg = false;
                        for (int sgi = 0; sgi < gearC.Count; sgi++)
                        {
                            Vector3 segd = gearT[sgi] - gearC[sgi]; float segl = segd.magnitude; segd /= Mathf.Max(1e-5f, segl);
                            Vector3 bd = sp2 - gearC[sgi]; float bdp = Mathf.Clamp(Vector3.Dot(bd, segd), 0, segl);
                            Vector3 bo = bd - segd * bdp;
                            // A point closer to the arm segment than 0.4 × its spine distance is
                            // dropped, which keeps sleeves from bulging around the arm.
                            if (bo.magnitude < 0.4f * ad) { nearSeg = true; break; }
                        }
                        if (nearSeg) continue;
                        if (avoidA.HasValue && avoidB.HasValue) // skip points closer to the avoided segment than to the spine
                        {
                            Vector3 aa = avoidA.Value, adv = avoidB.Value - aa; float al = adv.magnitude; adv /= Mathf.Max(1e-5f, al);
                            Vector3 bb = sp2 - aa; float bp = Mathf.Clamp(Vector3.Dot(bb, adv), 0, al);
                            Vector3 bo = bb - adv * bp;
                            if (bo.magnitude < ad) continue;
                        }
                        // Angle of the point in the e/f frame, shifted to 0..2π and scaled to a
                        // fractional bin index.
                        float sAng = Mathf.Atan2(Vector3.Dot(rv, f), Vector3.Dot(rv, e));
                        if (sAng < 0) sAng += Mathf.PI * 2;
                        float fi = sAng / (Mathf.PI * 2) * seg;
                        int k0 = Mathf.Clamp((int)fi, 0, seg - 1);
                        for (int o = -3; o <= 3; o++) // splat over neighbouring angular bins
                        {
                            // The double modulo keeps negative bin indices in range 0..seg−1.
                            int ko = ((k0 + o) % seg + seg) % seg;
                            float dAngle = (ko + 0.5f - fi) / seg * Mathf.PI * 2;
                            // The spread-out radius shrinks by the cosine of the angular offset.
                            // At seg 28, a bin three away gets about 0.71 of the radius.
                            float rr = ad * Mathf.Cos(dAngle);
                            if (rr > depth[ko]) { depth[ko] = rr; any = true; }
                        }
                    }
                }
                if (any) // fill empty bins from their neighbours, then smooth
                {
                    // Each round gives empty bins the larger of their neighbours' depths. Bins are
                    // updated in place, so values can spread several bins per round. It stops when
                    // a round fills nothing, after at most seg rounds.
                    for (int rep = 0; rep < seg; rep++)
                    {
                        bool filled = false;
                        for (int k2 = 0; k2 < seg; k2++)
                        {
                            if (depth[k2] > 0) continue;
                            float lo = depth[(k2 + seg - 1) % seg], hi = depth[(k2 + 1) % seg];
                            if (lo > 0 || hi > 0) { depth[k2] = Mathf.Max(lo, hi); filled = true; }
                        }
                        if (!filled) break;
                    }
                    var dpass = new float[seg];
                    // Smoothing keeps the larger of each bin and its 1-2-1 average, so a ring can
                    // widen but never shrink here.
                    for (int k3 = 0; k3 < seg; k3++) dpass[k3] = Mathf.Max(depth[k3], (depth[(k3 + seg - 1) % seg] + 2 * depth[k3] + depth[(k3 + 1) % seg]) * 0.25f);
                    depth = dpass;
                }
                for (int j = 0; j < sv; j++)
                {
                    // In a full tube, j = seg lands on 2π, the same angle as j = 0; this is the
                    // unwelded seam pair.
                    float t = full ? 2 * Mathf.PI * j / seg : Mathf.Lerp(arc0, arc1, j / (float)seg);
                    float rAng;
                    if (any)
                    {
                        float fi2 = t / (2 * Mathf.PI) * seg;
                        // The angle is turned back into a bin index, and the radius is
                        // interpolated linearly between bins k0 and k1.
                        int k0 = (int)Mathf.Floor(fi2) % seg; if (k0 < 0) k0 += seg;
                        int k1 = (k0 + 1) % seg; float fr = fi2 - Mathf.Floor(fi2);
                        rAng = Mathf.Lerp(depth[k0], depth[k1], fr);
                    }
                    else
                    {
                        float ex = Mathf.Cos(t) * rx, ez = Mathf.Sin(t) * rz;
                        // Without skin points, the radius is the distance to the ellipse point
                        // (rx·cos t, rz·sin t).
                        rAng = Mathf.Sqrt(ex * ex + ez * ez);
                    }
                    rad[i, j] = rAng; skin[i] = any;
                }
            }
            // Two passes over skin-fitted rings: radii must stay close to their neighbours; end rings are clamped tighter.
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i <= rings; i++)
                    if (skin[i])
                        for (int j = 0; j < sv; j++)
                        {
                            // Missing neighbours at the ends become MaxValue. For end rings, Min
                            // therefore picks the one real neighbour.
                            float nb = i > 0 ? rad[i - 1, j] : float.MaxValue, np = i < rings ? rad[i + 1, j] : float.MaxValue;
                            bool end = (i == 0 || i == rings);
                            // For example, an interior value of 0.09 between neighbours 0.05 and
                            // 0.06 exceeds 0.06 + 0.015 and becomes 0.055. An end ring over its
                            // neighbour + 0.025 is set to neighbour + 0.008.
                            float lo = end ? Mathf.Min(nb, np) : Mathf.Max(nb, np);
                            float hi = lo + (end ? 0.025f : 0.015f);
                            // only pull back local spikes well above the neighbours
                            if (rad[i, j] > hi) rad[i, j] = end ? lo + 0.008f : 0.5f * (nb + np);
                        }
            for (int i = 0; i <= rings; i++)
            {
                float u = i / (float)rings;
                var sp = a + ax * (len * u);
                // Padding is added after fitting, scaled along the spine by padAlong when given.
                float pd = pad * (padAlong != null ? padAlong(u) : 1f);
                for (int j = 0; j < sv; j++)
                {
                    float t = full ? 2 * Mathf.PI * j / seg : Mathf.Lerp(arc0, arc1, j / (float)seg);
                    // shB multiplies the padded radius, and radial is then added. topDrop pulls
                    // vertices back along the spine by u²·topDrop(t), so the first ring does not
                    // move and the last moves by the full amount.
                    pos[i, j] = sp + (e * Mathf.Cos(t) + f * Mathf.Sin(t)) * ((rad[i, j] + pd) * (shB != null ? shB(u, t) : 1f) + (radial != null ? radial(u, t) : 0f))
                        - (topDrop != null ? ax * (u * u * topDrop(t)) : Vector3.zero); // cowl top rim dips toward the neck
                }
            }
            int root = m.Sub(mat);
            // per-vertex normals from neighbouring grid points, turned to face outward
            var vi = new int[rings + 1, sv];
            for (int i = 0; i <= rings; i++)
                for (int j = 0; j < sv; j++)
                {
                    // A full tube wraps its neighbours past the seam (j = seg uses j = 1, j = 0
                    // uses seg−1). A partial arc clamps at its edges, using one-sided differences.
                    int jp = j + 1 <= seg ? j + 1 : (full ? 1 : seg), jm = j - 1 >= 0 ? j - 1 : (full ? seg - 1 : 0);
                    // Along the spine, the first and last rings also use one-sided differences.
                    Vector3 dt = pos[i, jp] - pos[i, jm], dph = pos[Math.Min(rings, i + 1), j] - pos[Math.Max(0, i - 1), j];
                    var nrm = Vector3.Cross(dt, dph).normalized;
                    // The normal is flipped if it points toward the spine, so winding direction
                    // does not decide facing.
                    Vector3 outward = pos[i, j] - (a + ax * (len * i / rings));
                    if (Vector3.Dot(nrm, outward) < 0) nrm = -nrm;
                    // UVs run 0..1 around the sweep and along the spine.
                    vi[i, j] = m.Vert(pos[i, j], nrm, new Vector2(j / (float)seg, i / (float)rings));
                }
            // The quads cover columns 0..seg, including the seam column, so the tube closes
            // without shared vertices.
            for (int i = 0; i < rings; i++)
                for (int j = 0; j < seg; j++)
                    m.Quad(root, vi[i, j], vi[i, j + 1], vi[i + 1, j + 1], vi[i + 1, j]);
        }

        /// <summary>
        /// True if any component is NaN or infinite.
        /// </summary>
        static bool Bad(Vector3 v) => float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z) || float.IsInfinity(v.x) || float.IsInfinity(v.y) || float.IsInfinity(v.z);
    }
}
