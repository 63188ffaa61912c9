/*
 * Builds the 2D stroke lists for weapon and armour rune glyphs, chosen by an id string, plus
 * helpers that rotate or rescale those strokes. It also supplies a value-noise function and a
 * smoothstep that feed a procedural 256×256 scale texture; that texture is registered as a factory
 * under a per-id key. Potion-bottle lathe profiles come as (radius, height) points from base to
 * lip, with the circumference segment count and fill height returned through out parameters. A
 * ribbon loft along a polyline and a tapering width curve complete the set.
 */
using UnityEngine;

namespace FairyRace
{
    /// <summary>藥水瓶身輪廓、武器符文筆畫與程序化鱗紋材質。</summary>
    public static partial class FefPotionModels
    {
        /// <summary>
        /// 武器符文:Weapon{n} → n 組劍形筆畫、Armor/Shield{n} → 盾框 + n 道橫筆;其餘依 id 取符號,未知 id 用預設筆畫。
        /// </summary>
        private static System.Collections.Generic.List<UnityEngine.Vector2[]> RuneStrokes(string rid, int h, bool shieldR, bool armorR)
        {
            // Collects every stroke. Each branch returns early, and an empty list at the end falls
            // through to a default sign. `rid` must be non-null, because `StartsWith` is called on
            // it directly.
            var o = new System.Collections.Generic.List<UnityEngine.Vector2[]>();
            if (rid.StartsWith("Weapon"))
            {
                // The character after "Weapon" is read as a digit and clamped to 1..3. "Weapon2"
                // gives 2. A bare "Weapon" gives 1. A non-digit above '9' clamps to 3, and one
                // below '0' clamps to 1.
                int q = rid.Length > 6 ? Mathf.Clamp(rid[6] - '0', 1, 3) : 1;
                for (int k = 0; k < q; k++)
                {
                    // Swords are centred on x = 0 and spaced 0.68 apart; for q = 3 they sit at
                    // -0.68, 0 and 0.68. Even swords have their guard at y -0.2 and odd ones at
                    // -0.42, so neighbouring hilts are staggered.
                    float x = (k - (q- 1) * 0.5f) * 0.68f, y0= k % 2 == 0 ? -0.2f : -0.42f;
                    // Each sword is three strokes: a blade from the guard up to 0.95, a crossguard
                    // 0.4 wide, and a grip 0.45 long below the guard.
                    o.Add(RPT(1.7f, new[] { x, y0, x, 0.95f }));
                    o.Add(RP(new[] { x - 0.2f, y0, x + 0.2f, y0 }));
                    o.Add(RP(new[] { x, y0, x, y0 - 0.45f }));
                }
                return o;
            }
            if (rid.StartsWith("Armor"))
            {
                // "Armor" has five letters, so the count digit sits at index 5 rather than 6; it
                // is clamped the same way.
                int n = rid.Length > 5 ? Mathf.Clamp(rid[5] - '0', 1, 3) : 1;
                o.AddRange(Shield());
                // Bars step down by 0.33 from y 0.5, so three bars land at 0.5, 0.17 and -0.16
                // inside the shield outline.
                for (int i = 0; i < n; i++) { float y = 0.5f - i * 0.33f; o.Add(RP(new[] { -0.22f, y, 0.22f, y })); }
                return o;
            }
            if (rid.StartsWith("Shield"))
            {
                int n = rid.Length > 6 ? Mathf.Clamp(rid[6] - '0', 1, 3) : 1;
                o.AddRange(Shield());
                // Each mark is a chevron: its middle point dips 0.15 below its ends, and marks are
                // stacked on the same 0.33 spacing as the armour bars.
                for (int i = 0; i < n; i++) { float y = 0.5f - i * 0.33f; o.Add(RP(new[] { -0.3f, y, 0f, y - 0.15f, 0.3f, y })); }
                return o;
            }
            // Built for every id that reaches the switch, but only the fire, cold, lightning and
            // poison resistance cases add it.
            var ring = RPCircle(0f, 0f, 0.95f, 0.95f, 18); // 法球外圍圓
            switch (rid)
            {
                case "FlameTongue":
                    o.Add(FlameLoop()); break;
                case "Thunderbolts":
                    // Two parallel zigzag bolts. The right one is shorter and shifted, so they
                    // don't overlap.
                    o.Add(RPW(1.3f, new[] { -0.1f, 1f, -0.65f, 0.05f, -0.4f, 0.05f, -0.7f, -1f }));
                    o.Add(RPW(1.3f, new[] { 0.75f, 0.8f, 0.3f, 0f, 0.55f, 0f, 0.2f, -0.8f }));
                    break;
                case "Lightning":
                    o.Add(RPW(2f, new[] { 0.3f, 0.95f, -0.45f, 0f, 0.05f, 0f, -0.3f, -0.95f })); break;
                case "FrostBrand":
                    o.AddRange(GlyphKind("frost")); break;
                case "Venom":
                    // Two fangs slant inward, with the shared drop glyph shrunk to half size and
                    // moved down by 0.5 beneath them.
                    o.Add(RPT(2.6f, new[] { -0.5f, 0.95f, -0.34f, 0.05f }));
                    o.Add(RPT(2.6f, new[] { 0.5f, 0.95f, 0.34f, 0.05f }));
                    o.AddRange(ScaleAll(GlyphKind("drop"), 0.5f, 0f, -0.5f));
                    break;
                case "HolyAvenger":
                    o.AddRange(GlyphKind("sun")); break;
                case "Sharpness":
                    o.Add(RPT(1.7f, new[] { -0.5f, -0.4f, 0.8f, 0.9f }));
                    o.Add(RP(new[] { -0.72f, -0.18f, -0.28f, -0.62f }));
                    o.Add(RP(new[] { -0.5f, -0.4f, -0.8f, -0.7f }));
                    o.Add(RP(new[] { -0.3f, 0.55f, -0.3f, 0.85f }));
                    o.Add(RP(new[] { -0.45f, 0.7f, -0.15f, 0.7f }));
                    break;
                case "Smiting":
                    o.AddRange(GlyphKind("hammer")); break;
                case "Vorpal":
                    // A closed four-point loop that returns to its first point, making a thin
                    // diagonal blade. The next three strokes add a fuller line, a crossguard and a
                    // grip along the same diagonal.
                    o.Add(RP(new[] { -0.18f, -0.42f, 0.92f, 0.92f, -0.42f, -0.18f, -0.18f, -0.42f }));
                    o.Add(RP(new[] { -0.3f, -0.3f, 0.6f, 0.6f }));
                    o.Add(RPW(1.3f, new[] { -0.57f, -0.03f, -0.03f, -0.57f }));
                    o.Add(RPW(1.6f, new[] { -0.3f, -0.3f, -0.82f, -0.82f }));
                    break;
                case "Wounding":
                    o.Add(RPW(1.8f, new[] { -0.75f, 0.9f, 0.35f, -0.05f }));
                    // Three small ellipses at fixed offsets, each drawn with 8 segments, form the
                    // wound marks below the slash.
                    var mx = new[] {new Vector2(0.62f, -0.45f), new Vector2(0.05f, -0.62f), new Vector2(-0.5f, -0.2f)};
                    foreach (var m in mx) o.Add(RPCircle(m.x, m.y, 0.13f, 0.17f, 8));
                    break;
                case "LifeStealing":
                    // A closed heart outline: the path starts and ends at (0, -0.9) and dips to
                    // (0, 0.45) at the top centre.
                    o.Add(RP(new[] { 0f, -0.9f, -0.55f, -0.35f, -0.8f, 0.15f, -0.65f, 0.65f, -0.3f, 0.82f, 0f, 0.45f, 0.3f, 0.82f, 0.65f, 0.65f, 0.8f, 0.15f, 0.55f, -0.35f, 0f, -0.9f })); break;
                case "DragonSlayer":
                    o.Add(RP(new[] { -0.2f, -0.95f, 0.2f, -0.95f, 0.5f, -0.4f, 0.5f, 0.2f, 0.8f, 0.95f, 0.35f, 0.55f, -0.35f, 0.55f, -0.8f, 0.95f, -0.5f, 0.2f, -0.5f, -0.4f, -0.2f, -0.95f }));
                    o.Add(RPW(1.3f, new[] { -0.36f, 0.22f, -0.14f, 0.08f }));
                    o.Add(RPW(1.3f, new[] { 0.36f, 0.22f, 0.14f, 0.08f }));
                    break;
                case "GiantSlayer":
                    o.AddRange(GlyphKind("gskull")); break;
                case "Disruption": // 圓外三弧 + 折筆
                    for (int k = 0; k < 3; k++)
                        { float a = k * Mathf.PI * 2f / 3f + 0.25f; o.Add(RPArc(0f, 0f, 0.95f, 0.95f, a, a + 1.65f, 6)); }
                    o.Add(RPW(1.2f, new[] { 0.15f, 0.5f, -0.2f, 0.1f, 0.2f, -0.1f, -0.15f, -0.5f })); break;
                case "NineLives":
                    o.Add(RPCircle(0f, 0.5f, 0.4f, 0.42f, 12));
                    o.Add(RP(new[] { 0f, 0.08f, 0f, -0.95f }));
                    o.Add(RP(new[] { -0.65f, -0.25f, 0.65f, -0.25f })); break;
                case "Berserker":
                    // k = -1..1 puts three slanted claw marks at x = -0.62, 0 and 0.62. Each is
                    // four points dropping from 0.95 to -0.95.
                    for (int k = -1; k <= 1; k++) { float x = k * 0.62f; o.Add(RPT(1.7f, new[] { x - 0.25f, 0.95f, x - 0.05f, 0.4f, x + 0.05f, -0.25f, x + 0.25f, -0.95f })); }
                    break;
                case "Vicious": // 惡刃:底線 + 鋸齒
                    o.Add(RP(new[] { -0.95f, -0.45f, 0.95f, -0.45f }));
                    // The teeth alternate between the base line at -0.45 and peaks at 0.55, every
                    // 0.19 in x, across -0.95..0.95.
                    o.Add(RP(new[] { -0.95f, -0.45f, -0.76f, 0.55f, -0.57f, -0.45f, -0.38f, 0.55f,
                        -0.19f, -0.45f, 0f, 0.55f, 0.19f, -0.45f, 0.38f, 0.55f, 0.57f, -0.45f, 0.76f, 0.55f, 0.95f, -0.45f })); break;
                case "ArrowCatching":
                    o.Add(RP(new[] { 0f, 0.95f, 0f, -0.2f }));
                    o.Add(RP(new[] { -0.3f, 0.2f, 0f, -0.2f, 0.3f, 0.2f }));
                    o.Add(RP(new[] { -0.28f, 0.98f, 0f, 0.72f, 0.28f, 0.98f }));
                    o.Add(RPArc(0f, -0.05f, 0.85f, 0.85f, Mathf.PI, Mathf.PI * 2f, 10)); break;
                case "Spellguard":
                    o.AddRange(Shield());
                    // The diamond is added as a literal Vector2 array, not through RP. It closes
                    // on itself at (0, 0.65).
                    o.Add(new[] { new Vector2(0f, 0.65f), new Vector2(0.2f, 0.3f), new Vector2(0.42f, 0.1f), new Vector2(0.2f, -0.1f),
                        new Vector2(0f, -0.45f), new Vector2(-0.2f, -0.1f), new Vector2(-0.42f, 0.1f), new Vector2(-0.2f, 0.3f), new Vector2(0f, 0.65f) });
                    break;
                case "Adamantine":
                    o.Add(RP(new[] { -0.45f, 0.8f, 0.45f, 0.8f, 0.9f, 0.3f, 0f, -0.95f, -0.9f, 0.3f, -0.45f, 0.8f }));
                    o.Add(RP(new[] { -0.9f, 0.3f, 0.9f, 0.3f }));
                    o.Add(RP(new[] { -0.3f, 0.3f, 0f, -0.95f }));
                    o.Add(RP(new[] { 0.3f, 0.3f, 0f, -0.95f })); break;
                case "Mithral": // 叠環 ∞
                    o.Add(RPCircle(-0.4f, 0f, 0.58f, 0.58f, 14));
                    o.Add(RPCircle(0.4f, 0f, 0.58f, 0.58f, 14)); break;
                case "ElvenChain": // 叠環 + 葉脈 V
                    o.Add(RPCircle(-0.38f, -0.5f, 0.5f, 0.3f, 14));
                    o.Add(RPCircle(0.38f, -0.5f, 0.5f, 0.3f, 14));
                    o.Add(RP(new[] { 0f, 0.95f, 0.3f, 0.65f, 0f, 0.3f, -0.3f, 0.65f, 0f, 0.95f }));
                    o.Add(RP(new[] { 0f, 0.3f, 0f, 0f })); break;
                case "EfreetiChain": // 叠環 + 焰
                    o.Add(RPCircle(-0.38f, -0.58f, 0.5f, 0.28f, 14));
                    o.Add(RPCircle(0.38f, -0.58f, 0.5f, 0.28f, 14));
                    o.Add(RPScale(FlameLoop(), 0.5f, 0f, 0.5f)); break;
                case "DwarvenPlate":
                    o.AddRange(Shield());
                    o.Add(RP(new[] { -0.42f, 0.6f, 0.42f, 0.6f, 0.36f, 0.36f, 0.16f, 0.26f, 0.16f, -0.05f,
                        0.3f, -0.2f, -0.3f, -0.2f, -0.16f, -0.05f, -0.16f, 0.26f, -0.36f, 0.36f, -0.42f, 0.6f })); break;
                case "DragonScale": // 五鱗板
                    // Five plates in a quincunx: four corners at (±0.45, ±0.5) and one at the
                    // centre.
                    var dp = new[] { new Vector2(-0.45f, 0.5f), new Vector2(0.45f, 0.5f), new Vector2(0f, 0f), new Vector2(-0.45f, -0.5f), new Vector2(0.45f, -0.5f) };
                    for (int i = 0; i < dp.Length; i++)
                    {
                        var q = dp[i];
                        // Each arc's centre is raised 0.35 above its plate position, with an
                        // 8-segment span from π to 2π.
                        o.Add(RPArc(q.x, q.y + 0.35f, 0.45f, 0.5f, Mathf.PI, Mathf.PI * 2f, 8));
                    }
                    break;
                case "Invulnerability":
                    o.AddRange(Shield());
                    o.Add(RP(new[] { 0f, 0.6f, 0f, -0.55f }));
                    o.Add(RP(new[] { -0.38f, 0.22f, 0.38f, 0.22f })); break;
                case "ResistFire":
                    o.Add(ring); o.AddRange(ScaleAll(GlyphKind("flame"), 0.55f, 0f, 0f)); break;
                case "ResistCold":
                    o.Add(ring); o.AddRange(ScaleAll(GlyphKind("asterisk"), 0.6f, 0f, 0f)); break;
                case "ResistLightning":
                    o.Add(ring); o.Add(RPW(1.5f, new[] { 0.17f, 0.6f, -0.3f, 0f, 0.04f, 0f, -0.18f, -0.6f })); break;
                case "ResistPoison":
                    o.Add(ring); o.AddRange(ScaleAll(GlyphKind("drop"), 0.55f, 0f, 0f)); break;
                case "ResistNecrotic":
                    // Unlike the other resistance cases, this one adds no ring; the skull is
                    // scaled to 0.95 and nudged up by 0.05.
                    o.AddRange(ScaleAll(GlyphKind("skull"), 0.95f, 0f, 0.05f)); break;
            }
            // Any id not matched above leaves the list empty. It then gets the default sign: a
            // vertical stem with one branch to the upper right and one to the lower left.
            if (o.Count > 0) return o;
            o.Add(RP(new[] { 0f, -0.9f, 0f, 0.9f }));
            o.Add(RP(new[] { 0f, 0.3f, 0.5f, 0.7f }));
            o.Add(RP(new[] { 0f, -0.2f, -0.5f, 0.2f }));
            return o;
        }

        /// <summary>RP 表繞原點 ccw 旋轉 deg 度(x≥90 視為無效點不轉)</summary>
        private static UnityEngine.Vector2[] RPRot(UnityEngine.Vector2[] s, float deg)
        {
            // Uses the standard 2D rotation matrix. Rotating (1, 0) by 90 degrees gives (0, 1).
            // Points with x ≥ 90 are copied unchanged, so sentinel entries survive rotation.
            var r = new UnityEngine.Vector2[s.Length];
            float c = Mathf.Cos(deg * Mathf.Deg2Rad), sn = Mathf.Sin(deg * Mathf.Deg2Rad);
            for (int i = 0; i < s.Length; i++)
                r[i] = s[i].x >= 90f ? s[i] : new UnityEngine.Vector2(s[i].x * c - s[i].y * sn, s[i].x * sn + s[i].y * c);
            return r;
        }

        /// <summary>筆畫表等比縮放並平移</summary>
        private static System.Collections.Generic.List<UnityEngine.Vector2[]> ScaleAll(System.Collections.Generic.List<UnityEngine.Vector2[]> src, float k, float dx, float dy)
        {
            // Builds a new outer list and sends each stroke through RPScale with the same factor
            // and offset.
            var r = new System.Collections.Generic.List<UnityEngine.Vector2[]>();
            foreach (var s in src) r.Add(RPScale(s, k, dx, dy));
            return r;
        }

        /// <summary>
        /// Cubic Hermite smoothstep: t is clamped to 0..1 and eased as 3t²−2t³. For a = 0, b = 1, x
        /// = 0.25 it returns 0.15625. Callers always pass a &lt; b.
        /// </summary>
        private static float Smooth01(float a, float b, float x)
        {
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// 2D value noise. Each integer lattice corner gets a pseudo-random value in [0, 1) from
        /// the local hash H, salted by seed. The four corners around (x, y) are blended bilinearly
        /// with smoothstep-eased fractions, so the result stays in [0, 1) and is the same for the
        /// same inputs.
        /// </summary>
        private static float VNoise(float x, float y, int seed)
        {
            float H(int i, int j)
            {
                float v = Mathf.Sin(i * 127.1f + j * 311.7f + seed * 17.3f) * 43758.5453f;
                return v - Mathf.Floor(v);
            }
            // Floor, not truncation, so negative coordinates still pick the cell below. For x =
            // -0.5, x0 = -1 and fx = 0.5.
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            fx = fx * fx * (3f - 2f * fx); fy = fy * fy * (3f - 2f * fy);
            return Mathf.Lerp(Mathf.Lerp(H(x0, y0), H(x0 + 1, y0), fx), Mathf.Lerp(H(x0, y0 + 1), H(x0 + 1, y0 + 1), fx), fy);
        }

        /// <summary>
        /// Derives a texture key from the style id and copies every colour and parameter into
        /// locals, which the deferred texture factory then captures. Missing root, tip or alt
        /// colours fall back to the body colour.
        /// </summary>
        private static GearMat ScaleTexMat(ScaleSt st, float smooth)
        {
            string key = "scale:" + st.Id;
            var root = st.RootMat.HasValue ? st.RootMat.Value.C : st.Mat.C;
            var tip = st.TipMat.HasValue ? st.TipMat.Value.C : st.Mat.C;
            var alt = st.AltMat.HasValue ? st.AltMat.Value.C : st.Mat.C;
            var body = st.Mat.C;
            var ridge = st.Ridge.C;
            var under = st.Under.C;
            // A PatchF of zero or less would collapse the patch-noise frequency, so it defaults to
            // 3.
            float rings = st.Rings, patch = st.Patch, patchF = st.PatchF <= 0 ? 3f : st.PatchF,
                keel = st.Keel, rim = st.Rim;
            int radials = st.Radials;
            // The hash is masked to 16 bits, so seeds run 0..65535. The fixed offsets added to it
            // below (+3, +5, +9, +13) give each noise layer an independent pattern.
            int seed = (st.Id.GetHashCode()) & 0xffff;
            // Only a factory is stored here, under the key; the pixels are computed when that
            // delegate runs. Assigning the same key again replaces the entry.
            GearTex.Custom[key] = () =>
            {
                var t = GearTex.New(256, 256, key);
                // Clamp keeps samples near the top and bottom borders from wrapping into the
                // opposite half of the atlas.
                t.wrapMode = TextureWrapMode.Clamp;
                var buf = new Color[256 * 256];
                for (int y = 0; y < 256; y++)
                    for (int x = 0; x < 256; x++)
                    {
                        // 下半為底面;上半:f 中脈 0(尾)→1(頂),i 側位 -1..1
                        float v = y / 255f;
                        float f = x / 255f;
                        Color c;
                        if (v < 0.5f)
                        {
                            // The underside is a gradient from 80% of the under colour to full
                            // along f. It gets ±9% brightness noise, since (noise − 0.5) × 0.18
                            // spans −0.09..0.09.
                            float h = (VNoise(f * 18f, v * 18f, seed + 5) - 0.5f) * 0.18f;
                            c = Color.Lerp(under * 0.8f, under, f);
                            c.r *= 1f + h; c.g *= 1f + h; c.b *= 1f + h;
                        }
                        else
                        {
                            // Maps v from 0.54 to 0.98 onto i from −1 to 1; v = 0.76 gives i = 0.
                            // Rows 0.5..0.54 and above 0.98 are clamped to the edges.
                            float i = (v - 0.54f) / 0.44f * 2f - 1f;
                            i = Mathf.Clamp(i, -1f, 1f);
                            float edge = Mathf.Abs(i); // 0 骨 → 1 邊緣
                            // Root colour eases into body colour as f goes from 0.04 to 0.3.
                            c = Color.Lerp(root, body, Smooth01(0.04f, 0.3f, f));
                            // 同心輪
                            if (rings > 0f)
                            {
                                // Distance from the root with the lateral axis squashed by 0.6 (i²
                                // × 0.36), counted in ring periods. For rings = 4, f = 0.5, i = 0:
                                // rr = 2 and frc = 0.
                                float rr = Mathf.Sqrt(f * f + i * i * 0.36f) * rings;
                                float frc = rr - Mathf.Floor(rr);
                                // band lights up between 82% and 97% of each period and tints
                                // toward alt. ring peaks at 0.5 right at each period boundary, so
                                // the root-coloured line reaches at most 0.375. Both effects fade
                                // in over f 0.1..0.3.
                                float band = Smooth01(0.82f, 0.9f, frc) * (1f - Smooth01(0.97f, 1f, frc));
                                float ring = (1f - Smooth01(0f, 0.07f, frc)) * 0.5f + Smooth01(0.97f, 1f, frc) * 0.5f;
                                c = Color.Lerp(c, alt, band * 1f * Smooth01(0.1f, 0.3f, f));
                                c = Color.Lerp(c, root, ring * 0.75f * Smooth01(0.1f, 0.3f, f));
                            }
                            // 補丁
                            if (patch > 0f)
                            {
                                // Two noise octaves weighted 0.65 and 0.35. Pixels switch to alt
                                // where p crosses the patch threshold within ±0.05, so a larger
                                // Patch value gives fewer patches.
                                float p = VNoise(f * patchF * 3f + 7f, i * patchF * 2f + 3f, seed) * 0.65f +
                                          VNoise(f * patchF * 6f, i * patchF * 4f + 11f, seed + 3) * 0.35f;
                                c = Color.Lerp(c, alt, Smooth01(patch - 0.05f, patch + 0.05f, p) * Smooth01(0.18f, 0.35f, f));
                            }
                            // The last third of f blends up to 85% toward the tip colour.
                            c = Color.Lerp(c, tip, Smooth01(0.68f, 1.0f, f) * 0.85f); // 尖端
                            if (keel > 0.1f) // 骨棱 = 中脈亮峰
                                c = Color.Lerp(c, ridge, Mathf.Exp(-(i * i) / (StrapThickF78)) * 0.55f * Smooth01(0.1f, 0.3f, f) * (1f - Smooth01(0.85f, 1f, f)));
                            if (radials > 1)
                            {
                                // 放射輻條
                                float sp = Mathf.Lerp(0.2f, 1f, Mathf.Clamp01((f - 0.14f) / 0.76f));
                                float ang = i / sp;
                                // Maps ang −0.9..0.9 onto 0..radials−1; fr2 is the distance to the
                                // nearest ray. For radials = 5, f = 0.9, i = 0.45: sp = 1, a2 = 3
                                // and fr2 = 0, which is a full-strength ray.
                                float a2 = (ang + 0.9f) / 1.8f * (radials - 1);
                                float fr2 = Mathf.Abs(a2 - Mathf.Round(a2));
                                // Rays fade out where |ang| exceeds 0.88..0.95, so they stop short
                                // of the edges.
                                float ray = (1f - Smooth01(0.04f, 0.14f, fr2)) * Smooth01(0.14f, 0.24f, f) * (1f - Smooth01(0.88f, 0.95f, Mathf.Abs(ang)));
                                c = Color.Lerp(c, ridge, ray * 0.32f * Smooth01(0.3f, 0.5f, f));
                            }
                            if (rim > 0f)
                                c = Color.Lerp(c, alt, Smooth01(0.8f, 0.97f, edge) * rim); // 邊緣
                            // 紋理雜訊:低頻斑 + 高頻細粒
                            float n = (VNoise(f * 60f, i * 40f, seed + 9) - 0.5f) * 0.14f + (VNoise(f * 150f, i * 100f, seed + 13) - 0.5f) * 0.06f;
                            c.r *= 1f + n; c.g *= 1f + n; c.b *= 1f + n;
                        }
                        // Every pixel is forced fully opaque.
                        c.a = 1f;
                        // Row-major fill: row y starts at y × 256, which matches the order
                        // SetPixels reads.
                        buf[y * 256 + x] = c;
                    }
                t.SetPixels(buf);
                // Builds mipmaps and then drops the CPU-side copy, so the pixels can't be read or
                // changed after this call.
                t.Apply(true, true);
                return t;
            };
            // The material carries a white colour and the texture key; the scale colours all come
            // from the generated texture.
            return new GearMat(Color.white, 0f, smooth, 0f, key);
        }

        /// <summary>
        /// Yields n+1 lathe points on a circle centred at (0, cy), with angle measured from the
        /// bottom. a = 0 gives (0.001, cy − r) and a = π/2 gives (r, cy). x is floored at 0.001 to
        /// keep the profile off the axis. n must be at least 1.
        /// </summary>
        private static System.Collections.Generic.List<UnityEngine.Vector2> Arc(float cy, float r, float a0, float a1, int n)
        {
            var l = new System.Collections.Generic.List<UnityEngine.Vector2>();
            for (int i = 0; i <= n; i++)
            {
                float a = Mathf.Lerp(a0, a1, i / (float)n);
                l.Add(new UnityEngine.Vector2(Mathf.Max(0.001f, r * Mathf.Sin(a)), cy - r * Mathf.Cos(a)));
            }
            return l;
        }

        /// <summary>抗性藥水瓶身輪廓;seg 為圓周段數。</summary>
        private static System.Collections.Generic.List<UnityEngine.Vector2> ResistanceBody(string id, out int seg, out float fill)
        {
            // Defaults used by the fallback profile: 18 segments and a fill height of 0.092.
            seg = 18; fill = 0.092f;
            System.Collections.Generic.List<UnityEngine.Vector2> t;
            switch (id)
            {
                case "PotionFireResistance":
                    t = Arc(0.036f, 0.034f, 0f, 2.7017698f, 12);
                    t.Add(new UnityEngine.Vector2(0.0145f, 0.092f));
                    t.Add(new UnityEngine.Vector2(0.0115f, 0.108f));
                    fill = 0.05f; seg = 20; break;
                case "PotionColdResistance": t = new System.Collections.Generic.List<UnityEngine.Vector2>
                    { new UnityEngine.Vector2(0.001f, 0f), new UnityEngine.Vector2(0.022f, 0.001f),
                      new UnityEngine.Vector2(0.025f, 0.006f), new UnityEngine.Vector2(0.025f, 0.088f), new UnityEngine.Vector2(0.0115f, 0.108f) };
                    seg = 6; fill = 0.078f; break;
                case "PotionLightningResistance": t = new System.Collections.Generic.List<UnityEngine.Vector2>
                    { new UnityEngine.Vector2(0.001f, 0f), new UnityEngine.Vector2(0.026f, 0.001f), new UnityEngine.Vector2(0.028f, 0.004f),
                      new UnityEngine.Vector2(0.017f, 0.036f), new UnityEngine.Vector2(0.026f, 0.068f), new UnityEngine.Vector2(0.014f, 0.1f), new UnityEngine.Vector2(0.0115f, 0.108f) };
                    seg = 8; fill = 0.08f; break;
                case "PotionNecroticResistance": t = new System.Collections.Generic.List<UnityEngine.Vector2>
                    { new UnityEngine.Vector2(0.001f, 0f), new UnityEngine.Vector2(0.018f, 0.001f), new UnityEngine.Vector2(0.03f, 0.014f),
                      new UnityEngine.Vector2(0.032f, 0.03f), new UnityEngine.Vector2(0.026f, 0.05f), new UnityEngine.Vector2(0.016f, 0.062f), new UnityEngine.Vector2(0.022f, 0.076f),
                      new UnityEngine.Vector2(0.022f, 0.088f), new UnityEngine.Vector2(0.0115f, 0.108f) };
                    seg = 18; fill = 0.058f; break;
                default: t = new System.Collections.Generic.List<UnityEngine.Vector2>
                    { new UnityEngine.Vector2(0.001f, 0f), new UnityEngine.Vector2(0.012f, 0.001f), new UnityEngine.Vector2(0.018f, 0.008f),
                      new UnityEngine.Vector2(0.018f, 0.11f), new UnityEngine.Vector2(0.014f, 0.118f) }; break;
            }
            // The named profiles end at 0.108 and the fallback at 0.118, so each gets a neck point
            // at 0.122 before the shared lip points.
            if (t[t.Count - 1].y < 0.122f) t.Add(new UnityEngine.Vector2(0.0115f, 0.122f));
            t.Add(new UnityEngine.Vector2(0.0115f, 0.134f));
            t.Add(new UnityEngine.Vector2(0.0145f, 0.137f));
            t.Add(new UnityEngine.Vector2(0.0145f, 0.141f));
            t.Add(new UnityEngine.Vector2(0.0105f, 0.142f));
            // Neck and lip points (y ≥ 0.104) are widened only for the 6- and 8-segment bodies.
            // With seg = 6, a neck radius of 0.0115 becomes about 0.0147.
            float fk = seg == 6 ? 1.28f : seg == 8 ? 1.15f : 1f;
            for (int i = 0; i < t.Count; i++)
                if (t[i].y >= 0.104f) t[i] = new UnityEngine.Vector2(t[i].x * fk, t[i].y);
            return t;
        }

        /// <summary>巨人力量藥水瓶身輪廓;seg 為圓周段數,rotY 為繞軸旋轉角。</summary>
        private static System.Collections.Generic.List<UnityEngine.Vector2> GiantBody(string id, out int seg, out float rotY, out float fill)
        {
            // The fallback is a 4-segment body turned 45 degrees about its axis.
            seg = 4; rotY = 45f; fill = 0.07f;
            System.Collections.Generic.List<UnityEngine.Vector2> t;
            switch (id)
            {
                case "PotionHillGiantStrength":
                    t = new System.Collections.Generic.List<UnityEngine.Vector2>
                    { new UnityEngine.Vector2(0.001f, 0f), new UnityEngine.Vector2(0.05f, 0.001f), new UnityEngine.Vector2(0.06f, 0.012f), new UnityEngine.Vector2(0.062f, 0.04f), new UnityEngine.Vector2(0.052f, 0.068f),
                      new UnityEngine.Vector2(0.03f, 0.084f), new UnityEngine.Vector2(0.018f, 0.098f) };
                    seg = 14; rotY = 0f; fill = 0.06f; break;
                case "PotionFrostGiantStrength":
                    t = new System.Collections.Generic.List<UnityEngine.Vector2>
                    { new UnityEngine.Vector2(0.001f, 0f), new UnityEngine.Vector2(0.044f, 0.001f), new UnityEngine.Vector2(0.048f, 0.006f), new UnityEngine.Vector2(0.048f, 0.07f), new UnityEngine.Vector2(0.036f, 0.088f), new UnityEngine.Vector2(0.018f, 0.098f) };
                    seg = 6; rotY = 0f; fill = 0.07f; break;
                case "PotionFireGiantStrength":
                    t = Arc(0.054f, 0.052f, 0f, 2.6389377f, 14);
                    t.Add(new UnityEngine.Vector2(0.02f, 0.098f));
                    seg = 20; rotY = 0f; fill = 0.06f; break;
                case "PotionStormGiantStrength":
                    t = new System.Collections.Generic.List<UnityEngine.Vector2>
                    { new UnityEngine.Vector2(0.001f, 0f), new UnityEngine.Vector2(0.05f, 0.001f), new UnityEngine.Vector2(0.054f, 0.01f), new UnityEngine.Vector2(0.047f, 0.04f), new UnityEngine.Vector2(0.054f, 0.07f), new UnityEngine.Vector2(0.046f, 0.084f), new UnityEngine.Vector2(0.018f, 0.098f) };
                    seg = 8; rotY = 22.5f; fill = 0.066f; break;
                case "PotionCloudGiantStrength":
                    t = new System.Collections.Generic.List<UnityEngine.Vector2>
                    { new UnityEngine.Vector2(0.001f, 0f), new UnityEngine.Vector2(0.034f, 0.002f), new UnityEngine.Vector2(0.05f, 0.02f), new UnityEngine.Vector2(0.052f, 0.034f), new UnityEngine.Vector2(0.04f, 0.056f), new UnityEngine.Vector2(0.034f, 0.064f), new UnityEngine.Vector2(0.042f, 0.078f), new UnityEngine.Vector2(0.03f, 0.092f), new UnityEngine.Vector2(0.018f, 0.098f) };
                    seg = 18; rotY = 0f; fill = 0.052f; break;
                default: t = new System.Collections.Generic.List<UnityEngine.Vector2>
                    { new UnityEngine.Vector2(0.001f, 0f), new UnityEngine.Vector2(0.05f, 0.001f), new UnityEngine.Vector2(0.054f, 0.006f), new UnityEngine.Vector2(0.054f, 0.075f), new UnityEngine.Vector2(0.046f, 0.088f), new UnityEngine.Vector2(0.018f, 0.098f) }; break;
            }
            // Computed after the switch so that it uses the final segment count. The fallback's 4
            // segments give ×1.2, so the 0.015 neck becomes 0.018.
            float fk = seg == 4 ? 1.2f : seg == 6 ? 1.22f : seg == 8 ? 1.1f : 1f;
            // None of the case profiles reaches y 0.104, so only these shared neck and lip points
            // are widened.
            t.Add(new UnityEngine.Vector2(0.015f, 0.104f));
            t.Add(new UnityEngine.Vector2(0.015f, 0.118f));
            t.Add(new UnityEngine.Vector2(0.019f, 0.121f));
            t.Add(new UnityEngine.Vector2(0.019f, 0.126f));
            t.Add(new UnityEngine.Vector2(0.014f, 0.127f));
            for (int i = 0; i < t.Count; i++)
                if (t[i].y >= 0.104f) t[i] = new UnityEngine.Vector2(t[i].x * fk, t[i].y);
            return t;
        }

        /// <summary>
        /// A null id returns false without querying the set.
        /// </summary>
        private static bool IsHide9(string id) => id != null && s_hide9.Contains(id);

        private static GearMesh.Ring Rg(UnityEngine.Vector3 c, UnityEngine.Vector3 x, UnityEngine.Vector3 y) => new GearMesh.Ring(c, x, y);

        private static void Ribbon(GearMesh m, System.Collections.Generic.IList<UnityEngine.Vector3> pts, float halfW, float th, GearMat mat)
        {
            var rs = new System.Collections.Generic.List<GearMesh.Ring>();
            for (int i = 0; i < pts.Count; i++)
            {
                // The tangent is a central difference, one-sided at the first and last points.
                var tg = (pts[Mathf.Min(i + 1, pts.Count - 1)] - pts[Mathf.Max(i - 1, 0)]).normalized;
                // The width direction is world right, projected off the tangent.
                var w = Vector3.right - tg * Vector3.Dot(Vector3.right, tg);
                // When the path runs nearly along x, the remaining part of right is shorter than
                // 0.1 and unstable, so world forward is used instead.
                if (w.sqrMagnitude < 0.01f) w = Vector3.forward - tg * Vector3.Dot(Vector3.forward, tg);
                w = w.normalized * halfW;
                // Thickness is perpendicular to both the tangent and the width, scaled to th, so
                // each ring is a flat cross-section of half-width halfW.
                var nv = Vector3.Cross(tg, w).normalized * th;
                rs.Add(Rg(pts[i], w, nv));
            }
            m.Loft(rs, mat, 10, true, true);
        }

        /// <summary>
        /// Tapering width: sin(t^0.7 × π) is zero at t = 0 and peaks early, near t ≈ 0.37. A ramp
        /// starts at 0.2 (t = 0.02) and reaches 1 by t = 0.26. The 0.0015 floor keeps the width
        /// above zero. At t = 0.5 the width is about wid × 0.941 + 0.0015.
        /// </summary>
        private static float FW(float t, float wid) => wid * Mathf.Pow(Mathf.Sin(Mathf.Pow(Mathf.Clamp01(t), 0.7f) * Mathf.PI), 0.9f) * Mathf.Clamp01((t - 0.02f) / 0.3f + 0.2f) + 0.0015f;
    }
}
