/*
 * Builds gear geometry into a GearMesh: a giant's waist belt with its band, decorations and
 * buckle, two talisman pendants with their chains, glove seams and an air gem. The belt methods
 * sample the same waist ring through StrapPointF78 and share the half-thickness StrapThickF78 * k,
 * so decorations added after the band sit on its outer face. The id string picks the stone variant
 * or the other variant, and GiantBeltMatsF710 supplies the materials. The talisman is scaled about
 * its eye between a Push and a Pop. A chain path can be built by TalismanShowChainF78 and is then
 * filled with alternating links by LinkChainF78.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefPotionModels
    {
        #region F7.8 贝尔特装饰 & 吊坠细节
        /// <summary>
        /// F7.8 贴合式钢/石腰带主体：沿腰线一圈方块拼成带身，外表面上下各两条金属包边线。
        /// </summary>
        public static void GiantStrapF78(GearMesh m, string id, float[] waist,
            float rx, float rz, float h, float k, GearMat? bandOv = null, GearMat? metalOv = null)
        {
            // The band material is discarded when an override is given, but metal still comes from
            // the id-based lookup unless metalOv is set too.
            GiantBeltMatsF710(id, out GearMat band, out GearMat metal, out _);
            if (bandOv != null) band = bandOv.Value;
            if (metalOv != null) metal = metalOv.Value;
            float thick = StrapThickF78 * k;       // 整根皮带外壳的水平半厚
            // 80 segments of 4.5 degrees each, and the edge lines below reuse the same n so their
            // samples line up with the blocks.
            int n = 80;
            for (int i = 0; i < n; i++)
            {
                float phi0 = Mathf.PI * 2f * i / n, phi1 = Mathf.PI * 2f * (i + 1) / n;
                StrapPointF78(waist, rx, rz, phi0, k, out Vector3 x0, out _);
                StrapPointF78(waist, rx, rz, phi1, k, out Vector3 x1, out _);
                // Each block is built from the chord between two consecutive waist samples, so its
                // centre is the chord midpoint and its length is the chord length dl.
                Vector3 cx = (x0 + x1) * 0.5f, d = x1 - x0;
                float dl = d.magnitude;
                // Guards the division when two samples coincide, which would otherwise give NaN
                // axes.
                d /= Mathf.Max(dl, 1e-5f);
                // tg is the chord direction turned 90 degrees in the horizontal plane, and
                // Cross(up, tg) turns it back to lie along the chord, so the box's first axis
                // follows the belt and its third axis points across it.
                Vector3 tg = new Vector3(d.z, 0f, -d.x);
                // The along-chord axis is 0.56 of the chord length, a little over half, and the
                // vertical axis is the full h passed in.
                m.Box(cx, Vector3.Cross(Vector3.up, tg) * dl * 0.56f, Vector3.up * h,
                    tg * thick * 0.5f, band);
            }

            // 外表面的两条嵌式金属包边线，沿腰轨显式取样。
            GearMat mLine = id == "BeltStoneGiant" ? metal : metal;
            // dh = -1 and +1 place one pair of lines at the bottom edge and one at the top, giving
            // four paths in all.
            foreach (float dh in new[] { -1f, 1f })
            {
                var l0 = new List<Vector3>(); var l1 = new List<Vector3>();
                // Runs to i == n inclusive so the last sample is at 2π, the same angle as the
                // first, letting the open path meet itself.
                for (int i = 0; i <= n; i++)
                {
                    StrapPointF78(waist, rx, rz, Mathf.PI * 2f * i / n, k, out Vector3 x, out Vector3 nn);
                    // The outer, thicker line sits only 0.0015k inside the band edge and 0.0004k
                    // proud of the surface.
                    l0.Add(x + nn * (thick * 0.5f + 0.0004f * k) + Vector3.up * dh * (h - 0.0015f * k));
                    // The inner, thinner line sits 0.0075k inside the edge and 0.0006k proud, so
                    // it stays clear of the thicker one.
                    l1.Add(x + nn * (thick * 0.5f + 0.0006f * k) + Vector3.up * dh * (h - 0.0075f * k));
                }
                m.Path(l0, _ => 0.0022f * k, mLine, 5, false);
                m.Path(l1, _ => 0.0008f * k, mLine, 4, false);
            }
        }

        /// <summary>
        /// F7.8 贝尔特装饰带：巨石为风化花岗岩切割石块带，巨象为金属革钉，前身留空不设装饰。
        /// </summary>
        public static void GiantBeltBandF710(GearMesh m, string id, float[] waist,
            float rx, float rz, float h, float k)
        {
            // The band material is not needed here, because decorations only use metal, trim and
            // the local accent.
            GiantBeltMatsF710(id, out _, out GearMat metal, out GearMat trim);
            float thick = StrapThickF78 * k;       // 与主体同半厚，装饰贴住外表面
            // Decorations whose angle is within 28 degrees of 90 degrees are skipped, and the
            // buckle is drawn at that angle.
            float decoAngle = 28f;                 // 避让前身扣位
            if (id == "BeltStoneGiant") // 切割石块带：石块 + 浮雕条 + 四角小钉
            {
                GearMat accent = GraniteWR(new Color(0.40f, 0.44f, 0.52f), 0.20f);
                int nb = 10;
                for (int i = 0; i < nb; i++)
                {
                    // Blocks sit at the centres of 10 equal sectors: 18, 54, 90, 126 degrees and
                    // so on. Only i = 2, at exactly 90, falls inside the 28-degree gap, so 9
                    // blocks are drawn.
                    float phi = Mathf.PI * 2f * (i + 0.5f) / nb;
                    if (Mathf.Abs(Mathf.DeltaAngle(phi * Mathf.Rad2Deg, 90f)) < decoAngle) continue;
                    StrapPointF78(waist, rx, rz, phi, k, out Vector3 q, out Vector3 nn);
                    Vector3 tg = Vector3.Cross(Vector3.up, nn), tu = tg.normalized;
                    // i*7%3 cycles through 0, 1 and 2, so widths vary slightly: i = 1 gives (0.026
                    // + 0.0015)k = 0.0275k.
                    float bw = (0.026f + 0.003f * (i * 7 % 3) / 2f) * k;
                    // i*5%2 equals i%2, so odd blocks are 0.71h tall and even blocks 0.66h.
                    float bh = h * (0.66f + 0.05f * (i * 5 % 2));
                    float depth = 0.008f * k;
                    // The block's back face is pushed 0.0006k into the band so no gap shows
                    // between them.
                    Vector3 faceCenter = q + nn * (thick * 0.5f + depth * 0.5f - 0.0006f * k);
                    // Every third block (i%3 == 1) swaps materials with its relief strip, so
                    // accent and trim alternate around the belt.
                    m.Box(faceCenter, tu * bw, Vector3.up * bh, nn * depth * 0.5f, i % 3 == 1 ? accent : trim);
                    m.Box(faceCenter + nn * depth * 0.5f + Vector3.up * bh * 0.25f,
                        tu * bw * 0.55f, Vector3.up * bh * 0.18f, nn * (0.0012f * k), i % 3 == 1 ? trim : accent);
                    // Four studs per block, at 0.8 of its width and 0.78 of its height from the
                    // centre on the front face.
                    foreach (float sgn in new[] { -1f, 1f })
                        foreach (float sv in new[] { -1f, 1f })
                            m.Cabochon(faceCenter + nn * depth * 0.5f + tu * sgn * bw * 0.8f + Vector3.up * sv * bh * 0.78f,
                                nn, 0.0034f * k, 0.0034f * k, 0.0028f * k, metal, 8);
                }
                // Returning here means the stone belt never gets the bead row below, which only
                // the leather branch reaches.
                return;
            }
            else // 巨象皮革带：八处外嵌金属革钉，避开前身
            {
                int nq = 8;
                for (int i = 0; i < nq; i++)
                {
                    // Sector centres at 22.5, 67.5, 112.5 degrees and so on. 67.5 and 112.5 are
                    // both 22.5 from 90, which is under the 28-degree gap, so 6 of the 8 studs are
                    // drawn.
                    float phi = Mathf.PI * 2f * (i + 0.5f) / nq;
                    if (Mathf.Abs(Mathf.DeltaAngle(phi * Mathf.Rad2Deg, 90f)) < decoAngle) continue;
                    StrapPointF78(waist, rx, rz, phi, k, out Vector3 q, out Vector3 nn);
                    Vector3 tg = Vector3.Cross(Vector3.up, nn), tu = tg.normalized;
                    Vector3 studCenter = q + nn * (thick * 0.5f + 0.001f * k);
                    // The stud is a half ellipsoid cut at its equator along the normal, so only
                    // the outward dome is built.
                    m.Ellipsoid(studCenter, tu * 0.019f * k, Vector3.up * 0.016f * k, nn * 0.009f * k,
                        trim, 10, -Mathf.PI * 0.5f, Mathf.PI * 0.5f,
                        0, 0f, Mathf.PI * 2f);
                    // Two smaller flanking lobes sit 0.02k to each side and 0.005k lower than the
                    // main stud.
                    foreach (float sd in new[] { -1f, 1f })
                        m.Ellipsoid(studCenter + tu * sd * 0.02f * k - Vector3.up * 0.005f * k,
                            tu * StrapThickF78 * k, Vector3.up * 0.011f * k, nn * 0.007f * k,
                            trim, 8, -Mathf.PI * 0.5f, Mathf.PI * 0.5f,
                            0, 0f, Mathf.PI * 2f);
                }
            }
            for (int i = 0; i < 24; i++)            // 上下缘交替排列的小珠
            {
                // Beads at 7.5, 22.5, 37.5 and so on in 15-degree steps. Those at 67.5, 82.5, 97.5
                // and 112.5 fall within 28 degrees of 90 and are skipped, leaving 20 beads.
                float phi = Mathf.PI * 2f * (i + 0.5f) / 24f;
                if (Mathf.Abs(Mathf.DeltaAngle(phi * Mathf.Rad2Deg, 90f)) < decoAngle) continue;
                StrapPointF78(waist, rx, rz, phi, k, out Vector3 q, out Vector3 nn);
                // Even beads sit near the top edge and odd beads near the bottom, both 0.0075k
                // inside the edge.
                m.Cabochon(q + nn * (thick * 0.5f) + Vector3.up * (i % 2 == 0 ? 1f : -1f) * (h - 0.0075f * k),
                    nn, 0.0034f * k, 0.0034f * k, 0.0026f * k,
                    metal, 8);
            }
        }

        /// <summary>
        /// F7.8+F7.10 装饰扣：巨石为石碑扣；其余为金属圆扣（内框阴线 + 中心宝石钉 + 卡舌 + 两侧扣翼）。
        /// </summary>
        public static void GiantBeltBuckleF710(GearMesh m, string id, Vector3 front, float k)
        {
            // The band material is unused because the buckle is made only of metal and trim.
            GiantBeltMatsF710(id, out _, out GearMat metal, out GearMat trim);
            if (id == "BeltStoneGiant") // 石碑扣：底板 + 石碑扣舌 + 风化刻纹
            {
                var outer = new List<Vector2> {
                    new Vector2(-0.034f, -0.030f), new Vector2(-0.037f, 0.004f), new Vector2(-0.033f, 0.031f),
                    new Vector2(-0.004f, 0.035f), new Vector2(0.031f, 0.032f), new Vector2(0.036f, 0.002f),
                    new Vector2(0.033f, -0.031f), new Vector2(0.002f, -0.035f) };
                var inner = new List<Vector2> {
                    new Vector2(-0.041f, -0.039f), new Vector2(-0.041f, 0.039f), new Vector2(0.041f, 0.039f), new Vector2(0.041f, -0.039f) };
                // The list named inner is the larger base plate, with half-size 0.041 by 0.039.
                // The eight-point irregular outline named outer is the smaller stone tongue placed
                // 0.0055k in front of it.
                m.Plate(inner.Scale(k), front, Vector3.right, Vector3.up, 0.008f * k, metal, true, 1f);  // 底板
                m.Plate(outer.Scale(k), front + Vector3.forward * 0.0055f * k, Vector3.right, Vector3.up, 0.008f * k, trim, true, 1f);  // 风化石碑扣舌
                // 风化刻纹：两道三角刻痕 + 底横
                GearMat incise = GearMat.WeatheredStone(new Color(0.30f, 0.29f, 0.28f));
                var up = new List<Vector2> { new Vector2(-0.024f, -0.018f), new Vector2(-0.006f, 0.020f), new Vector2(0.008f, -0.018f) };
                var dn = new List<Vector2> { new Vector2(-0.002f, -0.018f), new Vector2(0.012f, 0.008f), new Vector2(0.025f, -0.018f) };
                // The two triangles overlap in x, so they are set 0.0003k apart in depth to keep
                // their faces from sharing a plane.
                m.Plate(up.Scale(k), front + Vector3.forward * (0.0058f + 0.0040f) * k, Vector3.right, Vector3.up, 0.0016f * k, incise, false, 1f);
                m.Plate(dn.Scale(k), front + Vector3.forward * (0.0061f + 0.0040f) * k, Vector3.right, Vector3.up, 0.0016f * k, incise, false, 1f);
                m.Box(front + new Vector3(0f, -0.022f * k, (0.0058f + 0.0040f) * k),
                    new Vector3(0.052f * k, 0.004f * k, 0.0016f * k), incise);
                // Corner studs at (±0.037, ±0.035), just inside the base plate's ±0.041 by ±0.039
                // corners.
                foreach (float sx in new[] { -1f, 1f })
                    foreach (float sy in new[] { -1f, 1f })
                        m.Cabochon(front + new Vector3(sx * 0.037f * k, sy * 0.035f * k, 0.004f * k),
                            Vector3.forward, 0.004f * k, 0.004f * k, 0.0035f * k, metal, 8);
                return;
            }
            var gem = GearMat.Gem(new Color(0.45f, 0.68f, 0.95f), 0.25f);
            // The profile turns a flat disc of radius 0.036k, bulging to 0.039k at mid-thickness
            // and 0.008k deep, into the round buckle frame.
            m.Lathe(front, Vector3.forward,
                new[] { new Vector2(0f, 0f), new Vector2(0.036f * k, 0f), new Vector2(0.039f * k, 0.004f * k),
                        new Vector2(0.036f * k, 0.008f * k), new Vector2(0f, 0.008f * k) }, metal, 28, 1f, 1f);   // 扣框：扁平金属圆盘
            // The groove ring sits on the frame's front face at depth 0.008k.
            m.Torus(front + Vector3.forward * 0.008f * k, Vector3.forward, 0.033f * k, 0.0032f * k, metal, 28, 6);  // 内框阴线一道
            m.Lathe(front + Vector3.forward * 0.008f * k, Vector3.forward, new[] {
                new Vector2(0f, 0f), new Vector2(0.03f * k, 0f), new Vector2(0f, 0.0015f * k)}, gem, 28, 1f, 1f);  // 中心蓝宝石钉
            Vector3 ax = front + new Vector3(0.010f * k, 0.011f * k, 0.0095f * k);
            m.Cabochon(ax, Vector3.forward, 0.009f * k, 0.009f * k, 0.004f * k, GearMat.Metal_(GearMat.Gold, 0.7f), 12);
            // Eight spokes start 0.2 radians from the x axis, and those pointing down with dv.y <
            // -0.3 are dropped. That removes i = 5, 6 and 7 at about 4.13, 4.91 and 5.70 radians,
            // leaving 5 spokes above the boss.
            for (int i = 0; i < 8; i++) { float an = Mathf.PI * 2f * i / 8f + 0.2f; var dv = new Vector3(Mathf.Cos(an), Mathf.Sin(an), 0f); if (dv.y < -0.3f) continue; m.Tube(ax + dv * 0.011f * k, ax + dv * 0.017f * k, 0.0016f * k, 0.0004f * k, GearMat.Metal_(GearMat.Gold, 0.7f), 5, true); }
            Vector3 pn = front + new Vector3(-0.004f * k, -0.006f * k, 0.011f * k);
            m.Ellipsoid(pn, Vector3.right * 0.013f * k, Vector3.up * 0.011f * k, Vector3.forward * 0.006f * k, trim, 12);   // 卡舌（中宽舌）
            m.Ellipsoid(pn + new Vector3(-0.014f * k, -0.004f * k, -0.001f * k), Vector3.right * 0.009f * k, Vector3.up * 0.008f * k, Vector3.forward * 0.005f * k, trim, 10); // 左爪眼
            m.Ellipsoid(pn + new Vector3(0.014f * k, -0.005f * k, -0.001f * k), Vector3.right * 0.009f * k, Vector3.up * 0.007f * k, Vector3.forward * 0.005f * k, trim, 10); // 右爪眼
            m.Box(pn + new Vector3(0f, -0.009f * k, -0.001f * k), new Vector3(0.042f * k, 0.006f * k, 0.008f * k), trim);  // 后截桩（销杆横臂）
            foreach (float sx in new[] {-1f, 1f}) {
                // The wing outline is given for the right side, and some of its coordinates come
                // from the shared constants StrapThickF78 and RingR.
                var outerA = new List<Vector2> { new Vector2(0f, StrapThickF78), new Vector2(0.016f, 0.016f), new Vector2(0.028f, 0.008f), new Vector2(RingR, 0.002f), new Vector2(0.026f, -0.006f), new Vector2(StrapThickF78, -0.006f), new Vector2(0f, -0.010f) };
                var front2 = new List<Vector2>();
                foreach (var pt in outerA) front2.Add(new Vector2(pt.x * sx, pt.y));
                // Mirroring x flips the polygon's winding, so the left wing's points are reversed
                // to keep the same winding as the right wing.
                if (sx < 0) front2.Reverse();
                // The plate's first axis is turned about the vertical by WandGripTop, and the sign
                // of sx mirrors the turn so the two wings angle away symmetrically.
                m.Plate(front2.Scale(k), front + new Vector3(sx * 0.036f * k, 0f, 0.0015f * k), new Vector3(Mathf.Cos(WandGripTop), 0f, -sx * Mathf.Sin(WandGripTop)), Vector3.up, 0.004f * k, metal, true, 1f);  // 两侧扣翼
            }
        }
        #endregion

        #region F7.10 吊坠
        /// <summary>
        /// F7.10 吊坠：外壳、金边与吊环同轴成一体。
        /// 纯善吊坠为立牙十字太阳环 + 中央钻石 + 斜爪；
        /// 纯恶吊坠为六段弧形臂 + 山羊角 + 竖瞳红晶。
        /// </summary>
        public static void TalismanF710(GearMesh m, string id, Vector3 pend, float k, bool show)
        {
            bool good = id == "TalismanPureGood";
            float S = show ? TalismanS_Show : TalismanS_Worn;
            GearMat metal = good
                ? GearMat.Metal_(new Color(0.95f, 0.85f, 0.5f), 0.8f)
                : GearMat.Metal_(new Color(0.11f, 0.1f, 0.11f), 0.45f);
            GearMat hi = good
                ? GearMat.Metal_(GearMat.Gold, 0.85f)
                : GearMat.Metal_(new Color(0.22f, 0.2f, 0.21f), 0.5f);
            // Chosen so the loop lands at the same place for any S. The loop centre is eye +
            // up*0.0165k, which after scaling by S about eye is pend + up*0.018k.
            Vector3 eye = pend + Vector3.down * (0.0165f * S - 0.018f) * k;
            // Translate to the origin, scale by S, then translate back, so everything up to the
            // matching Pop is scaled about eye. A missing Pop would leave this scale on later
            // geometry.
            m.Push(Matrix4x4.Translate(eye) * Matrix4x4.Scale(Vector3.one * S) * Matrix4x4.Translate(-eye));
            Vector3 axN = Vector3.forward;
            m.Lathe(eye, axN, new[] {
                new Vector2(0f, 0f), new Vector2(0.0125f * k, 0f), new Vector2(0.0135f * k, 0.003f * k),
                new Vector2(0.012f * k, 0.0052f * k), new Vector2(0f, 0.0058f * k) }, metal, 28, 1f, 1f);   // 吊坠外壳
            m.Torus(eye + axN * (0.0135f - 0.0090f) * k, axN, 0.0128f * k, 0.0015f * k, hi, 28, 5);   // 外缘金边
            m.Torus(eye + Vector3.up * 0.0165f * k + axN * 0.002f * k, Vector3.right, 0.0032f * k, 0.0013f * k, hi, 14, 5);   // 吊环
            if (good) // 立牙十字镶珠太阳环
            {
                for (int i = 0; i < 16; i++)
                {
                    // Angles start at π/2, so i = 0 points straight up.
                    float an = Mathf.PI * 2f * i / 16f + Mathf.PI / 2f;
                    // 16 rays alternate tall and short, and skipping the top tall one leaves 15.
                    bool cross = i % 2 == 0;    // 偶数角=立牙（十字），奇数角=矮棘
                    if (cross && i == 0) continue;   // 顶端立牙让位给吊环
                    Vector2 dir = new Vector2(Mathf.Cos(an), Mathf.Sin(an));
                    Vector2 perp = new Vector2(-dir.y, dir.x);
                    float tipR = cross ? 0.027f : 0.0195f, half = cross ? 0.0042f : 0.0032f;
                    float rootR = 0.012f;
                    // Each ray is a triangle with its base on a circle of radius 0.012, which is
                    // just inside the 0.0125 case rim, and its tip at tipR.
                    var ray = new List<Vector2> { dir * rootR - perp * half, dir * tipR, dir * rootR + perp * half };
                    m.Plate(ray.Scale(k), eye + axN * 0.0022f * k, Vector3.right, Vector3.up, 0.0026f * k, hi, false, 1f);
                }
                m.Torus(eye + axN * 0.006f * k, axN, 0.0062f * k, 0.0012f * k, hi, 20, 4);   // 中环金
                m.Cabochon(eye + axN * 0.0055f * k, axN, 0.0052f * k, 0.0052f * k, 0.0035f * k, GearMat.Shine(new Color(1f, 0.97f, 0.8f), 1.5f), 14);  // 中央钻石
                for (int i = 0; i < 4; i++)    // 十字爪（互不交叉的斜短棒）
                {
                    // Claws point along the four diagonals, spanning radius 0.0075 to 0.011,
                    // inside the ray roots at 0.012.
                    float an = Mathf.PI * 2f * i / 4f + Mathf.PI / 4f;
                    var dv = new Vector3(Mathf.Cos(an), Mathf.Sin(an), 0f);
                    m.Tube(eye + dv * 0.0075f * k + axN * 0.0057f * k, eye + dv * 0.011f * k + axN * 0.0055f * k, 0.0008f * k, 0.0004f * k, hi, 4, true);
                }
            }
            else // 纯恶：弧形臂 + 山羊角 + 竖瞳
            {
                GearMat star = GearMat.Metal_(new Color(0.16f, 0.14f, 0.15f), 0.5f);
                for (int i = 0; i < 6; i++)    // 六段弧形臂
                {
                    float an = Mathf.PI * 2f * i / 6f + Mathf.PI / 6f + Mathf.PI / 2f;
                    if (Mathf.Abs(Mathf.DeltaAngle(an * Mathf.Rad2Deg, 90f)) < 20f) continue;  // 为吊环让位
                    var line = new List<Vector3>();
                    for (int q = 0; q <= 8; q++) {
                        // Each arm turns 0.7 rad counter-clockwise as it grows. Its radius goes
                        // from 0.0125 to 0.024 with a square-root ease, so most of the outward
                        // growth comes early.
                        float u = q / 8f, a = an + u * 0.7f, r = Mathf.Lerp(0.0125f, 0.024f, Mathf.Sqrt(u));
                        line.Add(eye + new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, 0.0026f) * k);
                    }
                    // The thickness tapers from 0.0026k at the root to 0.0003k at the tip.
                    m.Path(line, u => Mathf.Lerp(0.0026f, 0.0003f, u) * k, star, 5, true);
                }
                foreach (float sx in new[] { -1f, 1f })    // 两支山羊角
                {
                    var ln = new List<Vector3>();
                    for (int q = 0; q <= 8; q++) {
                        // Each horn starts at x = ±0.007 and reaches ±0.014 at u = 1 (0.007 +
                        // 0.011 - 0.004), rising from y 0.011 to 0.026 and curving back inward
                        // near the tip.
                        float u = q / 8f; ln.Add(eye + new Vector3(sx * (0.007f + 0.011f * u - 0.004f * u * u * u), 0.011f + 0.015f * u, 0.0025f) * k);
                    }
                    m.Path(ln, u => Mathf.Lerp(0.0028f, 0.0003f, u) * k, star, 6, true);
                }
                // The crystal sits 0.0058k in front of eye, level with the case top at 0.0058k.
                Vector3 eye2 = eye + axN * 0.0058f * k;
                m.Ellipsoid(eye2, Vector3.right * 0.0085f * k, Vector3.up * 0.0045f * k, axN * 0.0022f * k,
                    GearMat.Shine(new Color(0.95f, 0.08f, 0.04f), 1.3f), 14);   // 竖瞳红水晶
                // A thin dark ellipsoid, taller than it is wide, set 0.0016k in front of the
                // crystal forms the slit pupil.
                m.Ellipsoid(eye2 + axN * 0.0016f * k, Vector3.right * 0.0011f * k, Vector3.up * 0.0042f * k, axN * 0.0012f * k,
                    GearMat.Metal_(new Color(0.03f, 0.02f, 0.02f), 0.3f), 8);
                m.Torus(eye2, Vector3.right * 0.0094f * k, Vector3.up * 0.0054f * k, 0.0009f * k, hi, 20, 4, 0f, Mathf.PI * 2f, 1f);   // 瞳框（椭圆环）
            }
            m.Pop();
        }

        /// <summary>F7.10 吊坠挂点偏移。</summary>
        public static Vector3 TalismanBailF78(float k, float ps, float s) =>
            Vector3.up * 0.018f * k * ps + Vector3.forward * 0.002f * k * ps * s;

        /// <summary>
        /// F7.10 金属链环：沿折线均匀铺环，相邻环正交相扣（环数 = 弧长 / 3r，至少 4 环）。
        /// </summary>
        public static void LinkChainF78(GearMesh m, IList<Vector3> pts, float r, GearMat mat)
        {
            // Links are spaced three radii apart and each is 2r by r, so a link's length of 2r
            // leaves room for its neighbour to pass through.
            float step = 3f * r, tor = 2f * r, thk = 1f * r, rad = 0.38f * r;
            float L = 0;
            // Total polyline length, which sets both the link count and the equal spacing d.
            for (int i = 1; i < pts.Count; i++) L += (pts[i] - pts[i - 1]).magnitude;
            // For example, L = 0.3 and r = 0.01 give step 0.03 and n = 10. A very short line still
            // gets 4 links, packed closer than step.
            int n = Mathf.Max(4, Mathf.RoundToInt(L / step));   // 沿线均匀分布且不少于 4 环
            float d = L / n;
            int seg = 1; float acc = 0;
            for (int i = 0; i < n; i++)
            {
                // Link i sits in the middle of the i-th of n equal arc-length slots.
                float s = (i + 0.5f) * d;
                // The segment cursor only moves forward, which works because s grows with i. seg
                // starts at 1, so pts needs at least two points.
                while (seg < pts.Count - 1 && acc + (pts[seg] - pts[seg - 1]).magnitude < s) { acc += (pts[seg] - pts[seg - 1]).magnitude; seg++; }
                var a = pts[seg - 1]; var b = pts[seg];
                float slen = Mathf.Max(1e-6f, (b - a).magnitude);
                var center = Vector3.Lerp(a, b, Mathf.Clamp01((s - acc) / slen));
                var axis = (b - a) / slen;
                var baseN = Vector3.Cross(axis, Vector3.up);
                // When a segment is vertical, crossing it with up gives zero, so the forward axis
                // is used instead.
                if (baseN.sqrMagnitude < 1e-6f) baseN = Vector3.Cross(axis, Vector3.forward);
                baseN.Normalize();
                var n3 = Vector3.Cross(baseN, axis).normalized;
                // Even links use baseN and odd links use the perpendicular n3, so neighbours face
                // at right angles like real chain.
                var normal = i % 2 == 0 ? baseN : n3;
                // The ring is an ellipse 2r along the chain axis and r across, with a wire radius
                // of 0.38r.
                m.Torus(center, axis * tor, normal * thk, rad, mat, 10, 4, 0f, Mathf.PI * 2f, 1f);
            }
        }

        /// <summary>
        /// F7.10 吊坠展示链：自挂点出发绕颈一圈的闭合环链。
        /// </summary>
        public static void TalismanShowChainF78(GearMesh m, Vector3 bail, float k, float r, GearMat mat)
        {
            var p = new List<Vector3>();
            int n = 64;
            float extend = 0.11f * k;    // 链圈左右半宽
            float halfSpan = 0.20f * k;  // 链圈前后半长
            for (int i = 0; i <= n; i++)
            {
                float f = Mathf.PI * 2f * i / n;
                // t is 0 at the back of the neck when f = 0, and 1 at the hanging point when f =
                // π.
                float t = (1f - Mathf.Cos(f)) * 0.5f;   // 0 颈后 → 1 挂点
                // The loop is centred on x = 0 regardless of bail.x, with an extra sin(2f) wobble
                // that fades to nothing at the hanging point.
                float sx = Mathf.Sin(f) * extend * (1f + 0.15f * (1f - t)) + StrapThickF78 * k * Mathf.Sin(2f * f) * (1f - t);
                // z runs from bail.z - 0.40k at the back of the neck (f = 0) to bail.z at f = π,
                // where x and the wobble terms are zero, so the chain passes through the hanging
                // point.
                float sz = bail.z - halfSpan * (1f + Mathf.Cos(f));
                // The back of the neck sits 0.03k below the hanging point, easing to 0 at the
                // hanging point, with a small three-lobed ripple.
                float sy = bail.y - 0.03f * k * Mathf.Pow(1f - t, 0.8f) - 0.004f * k * Mathf.Sin(3f * f);
                p.Add(new Vector3(sx, sy, sz));
            }
            // Copies the first point over the last so the loop closes exactly, instead of relying
            // on the sine and cosine of 2π matching those of 0.
            p[n] = p[0];
            LinkChainF78(m, p, r, mat);   // 金属链环
        }
        #endregion
        #region F7.10「魔女零件次级细节」
        /// <summary>
        /// F7.10 盗贼手套材质。
        /// </summary>
        public static void ThieveryMatsF710(out GearMat main, out GearMat cuff, out GearMat accent)
        {
            main = GearMat.Suede(new Color(0.085f, 0.085f, 0.1f));   // 腕筒/五指：夜黑深麂皮
            cuff = GearMat.Suede(new Color(0.06f, 0.06f, 0.075f));   // 指套：深烟灰麂皮
            accent = GearMat.Leather(new Color(0.17f, 0.16f, 0.19f));  // 点缀：深色皮革
        }
        public static void ThieveryHandF710(GearMesh hm, float handLen, float k)
        {
            var stitch = new GearMat(new Color(0.22f, 0.21f, 0.25f), 0f, 0.1f, 0f, "weave");
            // 手背三道纵缝
            for (int r = 0; r < 3; r++)
            {
                // Three seams at u = -0.02k, 0 and 0.02k. Each is scaled by 0.6 near the wrist and
                // 1.1 at the far end, so the seams fan out.
                float u = Mathf.Lerp(-0.020f, 0.020f, r / 2f) * k;
                hm.Path(new[] { new Vector3(u * 0.6f, 0.0205f * k, handLen * 0.15f), new Vector3(u, 0.0212f * k, handLen * 0.5f), new Vector3(u * 1.1f, 0.0205f * k, handLen * 0.85f) }, _ => 0.0011f * k, stitch, 4, true);
            }
            // 腕口横缝
            var cuffStitch = new List<Vector3>();
            for (int i = 0; i <= 10; i++) {
                // The seam spans x = ±0.034k. It rises 0.0025k and bows 0.04 handLen further along
                // the hand at its middle, following the rounded top of the cuff.
                float arc = i / 10f, an = Mathf.Lerp(-0.034f, 0.034f, arc), y = (0.0190f + 0.0025f * Mathf.Sin(Mathf.PI * arc)) * k;
                cuffStitch.Add(new Vector3(an * k, y, handLen * (0.86f + 0.04f * Mathf.Sin(Mathf.PI * arc))));
            }
            hm.Path(cuffStitch, _ => 0.0011f * k, stitch, 4, true);
        }
        /// <summary>
        /// F7.10 空灵之力宝石：蓝晶 + 镶杯 + 四只卡爪 + 顶端挂环 + 两道螺旋薄页。
        /// </summary>
        public static void AirGemF710(GearMesh m, GearMat gold)
        {
            // 蓝宝石棱镜
            var gem = GearMat.Gem(new Color(0.22f, 0.45f, 0.98f), 0.55f);
            var tip = new GearMat(new Color(0.9f, 0.96f, 1f), 0.05f, 0.6f, 0.45f, null);
            Vector3 center = new Vector3(0f, 0.052f, 0f);
            // The prism centre at y = 0.052 sits above the setting cup, whose profile tops out at
            // y = 0.036.
            m.Gem(center, Vector3.up, 0.034f, gem, 10, 0.55f, 0.85f, 0.5f, 1.1f);
            // 棱镜镶杯
            m.Lathe(Vector3.zero, Vector3.up, new[] {
                new Vector2(0f, 0.004f), new Vector2(0.024f, 0.004f), new Vector2(0.026f, 0.010f),
                new Vector2(0.014f, 0.017f), new Vector2(0.012f, 0.024f), new Vector2(0.022f, 0.030f),
                new Vector2(0.030f, 0.035f), new Vector2(0.030f, 0.036f), new Vector2(0f, 0.036f) }, gold, 24, 1f, 1f);
            // 四只卡爪，自杯缘外侧立起
            for (int i = 0; i < 4; i++)
            {
                float an = Mathf.PI * 2f * i / 4f;
                var inward = new Vector3(Mathf.Cos(an), 0f, Mathf.Sin(an));
                // Even claws (i = 0 and 2, along ±x) curl up to (±0.0092, 0.0865), which lies on
                // the 0.0092-radius loop centred at y 0.0865 below, so they hold the loop. Odd
                // claws stop at y 0.0665.
                Vector3[] neck = i % 2 == 0 ?
                    new[] { inward * 0.027f + Vector3.up * 0.034f, inward * 0.0395f + Vector3.up * 0.047f,
                            inward * 0.0385f + Vector3.up * 0.060f, inward * 0.030f + Vector3.up * 0.073f,
                            inward * 0.0092f + Vector3.up * 0.0865f } :
                    new[] { inward * 0.027f + Vector3.up * 0.034f, inward * 0.0395f + Vector3.up * 0.047f, inward * 0.0385f + Vector3.up * 0.057f, inward * 0.0265f + Vector3.up * 0.0665f };
                m.Path(neck, u => Mathf.Lerp(0.003f, 0.0017f, u), gold, 6, true);
            }
            // 顶端挂环
            m.Torus(new Vector3(0f, 0.0865f, 0f), Vector3.forward, 0.0092f, 0.0021f, gold, 16, 5);
            // 两道螺旋薄页
            for (int sgn = 0; sgn < 2; sgn++)
            {
                var survey = new List<Vector3>();
                // The second spiral starts π radians round, opposite the first.
                float phase = sgn * Mathf.PI;
                for (int i = 0; i <= 36; i++)
                {
                    // Each spiral makes 1.2 turns while rising from y 0.03 to 0.074, with a small
                    // three-bump wave in height.
                    float arc = i / 36f, an = phase + arc * Mathf.PI * 2f * 1.2f;
                    // The radius grows from 0.024 to 0.07, fastest near the start because of the
                    // square root.
                    float r = 0.024f + 0.046f * Mathf.Sqrt(arc);
                    survey.Add(new Vector3(Mathf.Cos(an) * r, Mathf.Lerp(0.03f, 0.074f, arc) + 0.006f * Mathf.Sin(arc * Mathf.PI * 3f), Mathf.Sin(an) * r));
                }
                // The width follows sin(πu)^0.7, widest mid-way and narrowing toward both ends to
                // the 0.0006 floor.
                m.Path(survey, u => 0.0045f * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Mathf.PI * Mathf.Clamp01(u))), 0.7f) + 0.0006f, tip, 6, true, 0.35f);
            }
        }
        #endregion
    }
}
