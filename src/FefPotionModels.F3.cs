using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    // The fix-3 monster parts and the tier-1 and F12 builders. The fix-3 parts take the models the
    // later builders already make for the same items; the tier-1 and F12 builders claim no id, so
    // those ids take the later builders and, last, the generic bottle.
    public static partial class FefPotionModels
    {
        public static bool IsF12(string id) => Array.IndexOf(FefSrdItemsData.F12Ids, id) >= 0;

        private static bool PotionF12(GearMesh m, string id) => false;

        private static bool PotionF1(GearMesh m, string id, Color c, GearMat liquid) => false;

        // kind 0 is the troll heart, 1 the galvanic heart.
        private static void F3Heart(GearMesh m, int kind) => PotionPartsFix10c(m, kind == 0 ? "TrollHeart" : "GalvanicHeart");
        private static void F3IronCore(GearMesh m) => PotionPartsFix10c(m, "GolemIronCore");
        private static void F3Tooth(GearMesh m) => PotionPartsFix9(m, "SharkTooth");
        private static void F3Knuckle(GearMesh m) => OgreKnuckle11(m);
        private static void F3Shard(GearMesh m) => PotionPartsFix10e(m, "PhylacteryShard");
        private static void F3Spike(GearMesh m) => PotionPartsFix4(m, "ManticoreTailSpike");

        /// <summary>A hooked beak len long, wid + hgt deep, its tip hooked down by hook, the mandibles gap apart.</summary>
        private static void F3Beak(GearMesh m, float len, float wid, float hgt, float hook, GearMat horn, GearMat tip, GearMat root, float gap)
            => BeakBuild(m, len, wid + hgt, hook, gap, root.C, horn.C, tip.C, Color.Lerp(horn.C, Color.white, 0.2f), true);

        /// <summary>A closed outline rounded through its points: n Catmull-Rom steps per side.</summary>
        private static List<Vector2> F3Smooth(Vector2[] p, int n)
        {
            var l = new List<Vector2>();
            int c = p.Length;
            for (int i = 0; i < c; i++)
            {
                Vector2 p0 = p[(i + c - 1) % c], p1 = p[i], p2 = p[(i + 1) % c], p3 = p[(i + 2) % c];
                for (int s = 0; s < n; s++)
                {
                    float t = s / (float)n, t2 = t * t, t3 = t2 * t;
                    l.Add(0.5f * (2f * p1 + (p2 - p0) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (3f * p1 - p0 - 3f * p2 + p3) * t3));
                }
            }
            return l;
        }

        /// <summary>Grill marks at height y across the outline (x, z): bars along dir, step apart, inset from the edge.</summary>
        private static void F3Grill(GearMesh m, List<Vector2> outline, float y, float step, Vector2 dir, GearMat mat, float r)
        {
            Vector2 d = dir.normalized, n = new Vector2(-d.y, d.x);
            float lo = float.MaxValue, hi = float.MinValue;
            foreach (Vector2 p in outline) { float o = Vector2.Dot(p, n); lo = Mathf.Min(lo, o); hi = Mathf.Max(hi, o); }
            for (float o = lo + step * 0.5f; o < hi; o += step)
            {
                // Where the line through o crosses the outline, the bar runs between the outermost
                // crossings.
                float a = float.MaxValue, b = float.MinValue;
                for (int i = 0; i < outline.Count; i++)
                {
                    Vector2 p = outline[i], q = outline[(i + 1) % outline.Count];
                    float dp = Vector2.Dot(p, n) - o, dq = Vector2.Dot(q, n) - o;
                    if ((dp < 0f) == (dq < 0f)) continue;
                    float along = Vector2.Dot(Vector2.Lerp(p, q, dp / (dp - dq)), d);
                    a = Mathf.Min(a, along); b = Mathf.Max(b, along);
                }
                float inset = (b - a) * 0.12f;
                if (b - a - 2f * inset < r * 4f) continue;
                Vector2 s = n * o + d * (a + inset), e = n * o + d * (b - inset);
                m.Tube(new Vector3(s.x, y, s.y), new Vector3(e.x, y, e.y), r, r, mat, 5, true);
            }
        }
    }
}
