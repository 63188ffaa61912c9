/*
 * Keeps each ground-work plan as data on a networked ZDO: its mode, its points (as one text
 * field), its radius, amount, heights, slope edges, paint type and progress flags. Every plan
 * registers in a shared static list and bumps a global revision on create, delete and change, so
 * observers can poll cheaply. Points are parsed on demand and cached until the ZDO's data revision
 * changes. Setters claim ownership, write, and send the plan back to draft. Check measures the
 * work left over a 1 m grid of cells, by height, paint or debris depending on mode, and marks the
 * plan done; the owner's Update later destroys done plans after CloseAfter seconds. A Harmony
 * postfix on ObjectDB.Awake calls EnsureOps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // The ground is data too. A plan is a ZNetView that holds: the mode it makes
    // (dig / raise / level / slope / paint / clear), the points that define where, how much or
    // how high, and whether it is finished.
    public class FefEarthPlan : MonoBehaviour
    {
        /// <summary>
        /// Live plans on this peer: Awake adds each instance and OnDestroy removes it, so the list
        /// follows scene objects, not saved data.
        /// </summary>
        public static readonly List<FefEarthPlan> All = new List<FefEarthPlan>();

        // Bumped on every create / delete / change, so observers can refresh only then.
        public static int Revision = 0;

        /// <summary>
        /// Hashed ZDO keys for the plan's fields; the properties under Reading supply a default
        /// whenever a key has no value.
        /// </summary>
        private static readonly int ZMode = "fef_ep_mode".GetStableHashCode();
        private static readonly int ZPts = "fef_ep_pts".GetStableHashCode();
        private static readonly int ZR = "fef_ep_r".GetStableHashCode();
        private static readonly int ZAmt = "fef_ep_amt".GetStableHashCode();
        private static readonly int ZY = "fef_ep_y".GetStableHashCode();
        private static readonly int ZBase = "fef_ep_by".GetStableHashCode();
        private static readonly int ZHi = "fef_ep_hi".GetStableHashCode();
        private static readonly int ZLo = "fef_ep_lo".GetStableHashCode();
        private static readonly int ZPaint = "fef_ep_paint".GetStableHashCode();
        private static readonly int ZOwner = "fef_ep_owner".GetStableHashCode();
        private static readonly int ZClosed = "fef_ep_closed".GetStableHashCode();
        private static readonly int ZStarted = "fef_ep_started".GetStableHashCode();
        private static readonly int ZWhy = "fef_ep_why".GetStableHashCode();
        private static readonly int ZDone = "fef_ep_done".GetStableHashCode();

        public ZNetView Nv;
        // Plans cancelled on this session.
        public static int Cancelled = 0;
        // A finished plan lingers a moment before its owner removes it. A done plan
        // without a recorded time gets one on its first check.
        public const float CloseAfter = 10f;
        private static readonly int ZDoneAt = "fef_ep_doneat".GetStableHashCode();
        // Plans closed on this session.
        public static int ClosedOut = 0;
        /// <summary>
        /// Ids of plans this peer destroyed in Update after they finished; this code only ever adds
        /// to the set.
        /// </summary>
        public static readonly HashSet<ZDOID> ClosedIds = new HashSet<ZDOID>();
        /// <summary>
        /// Next Time.time at which Update may look at the plan again; it keeps the done check to
        /// once per second.
        /// </summary>
        private float m_closeCheckAt;
        /// <summary>
        /// Starts at uint.MaxValue so the first Points read always parses; Touch resets it to force
        /// a re-parse after a local write.
        /// </summary>
        private uint m_rev = uint.MaxValue;
        /// <summary>
        /// Parsed cache that Points returns directly, so AddPoint and Undo copy it before changing
        /// anything.
        /// </summary>
        private readonly List<Vector3> m_pts = new List<Vector3>();

        private void Awake() { Nv = GetComponent<ZNetView>(); All.Add(this); Revision++; }
        private void OnDestroy() { All.Remove(this); Revision++; }

        /// <summary>
        /// Only the owner of a done plan acts. The first pass with no stored time stamps the
        /// network time and returns; later passes destroy the plan once CloseAfter seconds have
        /// passed. Example: stamped at 100 s, checks at 101 to 109 s return, and at 110 s the
        /// difference of 10 is not below 10, so the plan closes. Integer division of ticks
        /// truncates, so a 10.9 s gap counts as 10.
        /// </summary>
        private void Update()
        {
            if (Time.time < m_closeCheckAt) return;
            m_closeCheckAt = Time.time + 1f;
            // Restricting this to the owner means only one peer destroys the plan and counts it.
            if (!Valid || !Nv.IsOwner() || !Done || ZNet.instance == null) return;
            long at = Nv.GetZDO().GetLong(ZDoneAt, 0);
            if (at == 0L) { Nv.GetZDO().Set(ZDoneAt, ZNet.instance.GetTime().Ticks); return; }
            if ((ZNet.instance.GetTime().Ticks - at) / TimeSpan.TicksPerSecond < CloseAfter) return;
            ClosedOut++;
            ClosedIds.Add(Nv.GetZDO().m_uid);
            Nv.Destroy();
        }

        #region Reading

        public bool Valid => Nv != null && Nv.IsValid();
        private ZDO Z => Valid ? Nv.GetZDO() : null;
        public ZDOID Id => Valid ? Nv.GetZDO().m_uid : ZDOID.None;
        public uint DataRevision => Valid ? Nv.GetZDO().DataRevision : 0u;

        /// <summary>
        /// Reads Dig both when the plan has no ZDO and when the mode was never written.
        /// </summary>
        public EarthMode Mode => (EarthMode)(Z?.GetInt(ZMode, (int)EarthMode.Dig) ?? (int)EarthMode.Dig);
        public long Owner => Z?.GetLong(ZOwner, 0L) ?? 0L;
        // Area radius for the round modes.
        public float Radius => Z?.GetFloat(ZR, 3f) ?? 3f;
        public float Amount => Z?.GetFloat(ZAmt, 1f) ?? 1f;
        // The reference height used by Dig/Raise.
        public float BaseY => Z?.GetFloat(ZBase, transform.position.y) ?? transform.position.y;
        // Level target height.
        public float TargetY => Z?.GetFloat(ZY, transform.position.y) ?? transform.position.y;
        // Slope: indices into Points of the high and the low edge.
        public int High => Z?.GetInt(ZHi, -1) ?? -1;
        public int Low => Z?.GetInt(ZLo, -1) ?? -1;
        public EarthPaint PaintType => (EarthPaint)(Z?.GetInt(ZPaint, 0) ?? 0);
        public bool Closed => Z?.GetBool(ZClosed, false) ?? false;
        public bool Started => Z?.GetBool(ZStarted, false) ?? false;
        public bool Done => Z?.GetBool(ZDone, false) ?? false;
        public string Why => Z?.GetString(ZWhy, "") ?? "";

        /// <summary>
        /// Round modes never need more input. Polygon modes need Closed, and Slope also needs both
        /// edge indices set (0 or higher).
        /// </summary>
        public bool NeedsMore => FefGroundwright.IsPolygon(Mode) && (!Closed || (Mode == EarthMode.Slope && (High < 0 || Low < 0)));
        /// <summary>
        /// A polygon plan needs at least three points, a round plan at least one; Check does
        /// nothing until this holds.
        /// </summary>
        public bool Ready => Valid && !NeedsMore && (FefGroundwright.IsPolygon(Mode) ? Points.Count >= 3 : Points.Count >= 1);

        public List<Vector3> Points
        {
            get
            {
                // The ZDO is fetched once so the null test and the parse use the same object.
                var z = Z;
                // DataRevision covers every change any client wrote, not just ours.
                uint rev = z?.DataRevision ?? 0u;
                if (z != null && rev != m_rev)
                {
                    m_rev = rev;
                    m_pts.Clear();
                    // Stored form is "x,y,z;x,y,z" in invariant culture. Parts without exactly
                    // three numeric fields are skipped silently, so an empty string yields no
                    // points.
                    foreach (var part in z.GetString(ZPts, "").Split(';'))
                    {
                        string[] f = part.Split(',');
                        if (f.Length == 3
                            && float.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                            && float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                            && float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float zz))
                            m_pts.Add(new Vector3(x, y, zz));
                    }
                }
                // With no valid ZDO the previously parsed list comes back unchanged.
                return m_pts;
            }
        }

        #endregion

        #region Changing

        // Claims the plan for this peer before it writes; false when the plan is gone.
        private bool Own()
        {
            if (!Valid) return false;
            // Claims ownership and reports success at once, so the caller's write follows the
            // claim.
            if (!Nv.IsOwner()) Nv.ClaimOwnership();
            return true;
        }

        /// <summary>
        /// Bumps the global revision and invalidates the local cache, so the next Points read
        /// parses the value just written.
        /// </summary>
        private void Touch() { Revision++; m_rev = uint.MaxValue; }

        private void SavePoints(List<Vector3> pts)
        {
            if (!Own()) return;
            var ci = CultureInfo.InvariantCulture;
            // Coordinates are kept to at most three decimals ("0.###"), so a point at x = 1.23456
            // reads back as 1.235 after the re-parse.
            Nv.GetZDO().Set(ZPts, string.Join(";",
                pts.Select(v => v.x.ToString("0.###", ci) + "," + v.y.ToString("0.###", ci) + "," + v.z.ToString("0.###", ci))));
            Touch();
        }

        /// <summary>
        /// BaseY and TargetY both start at the first point's height, and the plan begins with that
        /// single point and the remaining fields at their defaults.
        /// </summary>
        public void Init(EarthMode mode, long owner, Vector3 first)
        {
            if (!Own()) return;
            var z = Nv.GetZDO();
            z.Set(ZMode, (int)mode);
            z.Set(ZOwner, owner);
            z.Set(ZBase, first.y);
            z.Set(ZY, first.y);
            SavePoints(new List<Vector3> { first });
        }

        // Place one more point on the running polygon.
        public void AddPoint(Vector3 p)
        {
            // Copies before adding because Points hands out the shared cache; Reopen then clears
            // Done since the area changed.
            var pts = new List<Vector3>(Points) { p };
            SavePoints(pts);
            Reopen();
        }

        public void Close()
        {
            if (!Own()) return;
            Nv.GetZDO().Set(ZClosed, true);
            Touch();
        }

        /// <summary>
        /// Radius is clamped to 0.5 to 12 m, so a request for 20 stores 12; amount below is clamped
        /// to 0.1 to 8.
        /// </summary>
        public void SetRadius(float r) { if (Own()) { Nv.GetZDO().Set(ZR, Mathf.Clamp(r, 0.5f, 12f)); Reopen(); } }
        public void SetAmount(float a) { if (Own()) { Nv.GetZDO().Set(ZAmt, Mathf.Clamp(a, 0.1f, 8f)); Reopen(); } }
        public void SetTargetY(float y) { if (Own()) { Nv.GetZDO().Set(ZY, y); Reopen(); } }
        public void SetPaint(EarthPaint p) { if (Own()) { Nv.GetZDO().Set(ZPaint, (int)p); Reopen(); } }

        public void SetEdges(int hi, int lo)
        {
            if (!Own()) return;
            Nv.GetZDO().Set(ZHi, hi);
            Nv.GetZDO().Set(ZLo, lo);
            Reopen();
        }

        // Anything that changes what still needs doing sends a finished plan back to draft.
        private void Reopen() { if (Valid) { Nv.GetZDO().Set(ZDone, false); Touch(); } }

        // Take back the last step; a plan down to its last point is cancelled.
        public bool Undo()
        {
            if (!Own()) return false;
            // Undo peels steps in reverse order: low edge, then high edge, then the closing of the
            // polygon, then the last point. Example: a closed slope with edges 0 and 2 needs three
            // undos before any point is removed.
            if (Mode == EarthMode.Slope && Low >= 0) { SetEdges(High, -1); return true; }
            if (Mode == EarthMode.Slope && High >= 0) { SetEdges(-1, -1); return true; }
            if (Closed) { Nv.GetZDO().Set(ZClosed, false); Reopen(); return true; }
            var pts = new List<Vector3>(Points);
            // Removing the only point would leave an empty plan, so it is cancelled instead, and
            // false tells the caller the plan is gone.
            if (pts.Count <= 1) { Cancel(); return false; }
            pts.RemoveAt(pts.Count - 1);
            SavePoints(pts);
            Reopen();
            return true;
        }

        public void Cancel()
        {
            if (!Own()) return;
            Cancelled++;
            Nv.Destroy();
        }

        /// <summary>
        /// Writes only what changed and bumps Revision only then. Started can only be turned on
        /// here, never back off; a null reason is treated as "".
        /// </summary>
        public void SetStatus(bool started, string why)
        {
            if (!Valid) return;
            var z = Nv.GetZDO();
            bool changed = false;
            if (started && !z.GetBool(ZStarted, false)) { Own(); z.Set(ZStarted, true); changed = true; }
            if ((z.GetString(ZWhy, "") ?? "") != (why ?? "")) { Own(); z.Set(ZWhy, why ?? ""); changed = true; }
            if (changed) Revision++;
        }

        public void SetDone(bool done)
        {
            // Leaving early when the flag already matches keeps Revision and the ZDO untouched on
            // repeated checks. Marking done clears the reason and stamps the time that Update
            // counts from.
            if (!Valid || Nv.GetZDO().GetBool(ZDone, false) == done) return;
            Own();
            Nv.GetZDO().Set(ZDone, done);
            if (done) { Nv.GetZDO().Set(ZWhy, ""); if (ZNet.instance != null) Nv.GetZDO().Set(ZDoneAt, ZNet.instance.GetTime().Ticks); }
            Revision++;
        }

        #endregion

        #region Geometry

        // 0 not started - 1 working - 2 done.
        public int Light => Done ? 2 : (Started || Why.Length > 0 ? 1 : 0);

        // Index of the edge nearest to the point (within 2 m), or -1.
        public int NearestEdge(Vector3 p)
        {
            // Edge i runs from point i to point i + 1, wrapping to point 0, so four points give
            // edges 0 to 3 with edge 3 closing back to the start. Only distances strictly under 2
            // m count.
            var pts = Points;
            int best = -1; float bestD = 2f;
            for (int i = 0; i < pts.Count; i++)
            {
                float d = FefGroundwright.DistToSegmentXZ(p, pts[i], pts[(i + 1) % pts.Count]);
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Round modes give a square of side 2 × Radius around the first point, or around the
        /// transform when there is none; polygons give the axis-aligned box of their points, or all
        /// zeros with no points.
        /// </summary>
        public void Bounds(out float x0, out float z0, out float x1, out float z1)
        {
            var pts = Points;
            if (!FefGroundwright.IsPolygon(Mode))
            {
                Vector3 c = pts.Count > 0 ? pts[0] : transform.position;
                float r = Radius;
                x0 = c.x - r; x1 = c.x + r; z0 = c.z - r; z1 = c.z + r;
                return;
            }
            x0 = pts.Count > 0 ? pts.Min(v => v.x) : 0; x1 = pts.Count > 0 ? pts.Max(v => v.x) : 0;
            z0 = pts.Count > 0 ? pts.Min(v => v.z) : 0; z1 = pts.Count > 0 ? pts.Max(v => v.z) : 0;
        }

        /// <summary>
        /// The circle test includes its rim; a polygon with fewer than three points contains
        /// nothing.
        /// </summary>
        public bool Contains(float x, float z)
        {
            var pts = Points;
            if (!FefGroundwright.IsPolygon(Mode))
            {
                if (pts.Count == 0) return false;
                float dx = x - pts[0].x, dz = z - pts[0].z;
                return dx * dx + dz * dz <= Radius * Radius;
            }
            return pts.Count >= 3 && FefGroundwright.InPolygon(pts, x, z);
        }

        public Vector3 Center
        {
            get
            {
                var pts = Points;
                if (pts.Count == 0) return transform.position;
                if (!FefGroundwright.IsPolygon(Mode)) return pts[0];
                // Averages the vertices, which for uneven polygons differs from the area centroid.
                Vector3 sum = Vector3.zero; foreach (var p in pts) sum += p;
                return sum / pts.Count;
            }
        }

        // The height a cell should end on, NaN when the plan can't give one
        // (paint and clear plans, slopes without both edges).
        public float Target(float x, float z)
        {
            var p = new Vector3(x, 0, z);
            switch (Mode)
            {
                // Dig and Raise offset BaseY by Amount before Reachable: BaseY 30 with Amount 1.5
                // gives 28.5 for Dig and 31.5 for Raise.
                case EarthMode.Dig: return FefGroundwright.Reachable(p, BaseY - Amount);
                case EarthMode.Raise: return FefGroundwright.Reachable(p, BaseY + Amount);
                case EarthMode.Level: return FefGroundwright.Reachable(p, TargetY);
                case EarthMode.Slope:
                {
                    var pts = Points;
                    int hi = High, lo = Low;
                    if (hi < 0 || lo < 0 || pts.Count < 3) return float.NaN;
                    // A-B is the high edge and C-D the low edge, each the segment from its index
                    // to the next point. With h and l as the distances to those edge lines, t = l
                    // / (h + l) is 0 on the low edge and 1 on the high edge; h = 1, l = 3 gives
                    // 0.75, three quarters of the way toward the high-edge value. When both
                    // distances are near zero, t falls back to 0.5.
                    Vector3 A = pts[hi], B = pts[(hi + 1) % pts.Count], C = pts[lo], D = pts[(lo + 1) % pts.Count];
                    float hAlong = FefGroundwright.AlongEdgeY(p, A, B), lAlong = FefGroundwright.AlongEdgeY(p, C, D);
                    float h = FefGroundwright.DistToLineXZ(p, A, B), l = FefGroundwright.DistToLineXZ(p, C, D);
                    float t = h + l < 0.0001f ? 0.5f : l / (h + l);
                    return FefGroundwright.Reachable(p, Mathf.Lerp(lAlong, hAlong, t));
                }
                default: return float.NaN;
            }
        }

        // Cells the plan covers, at least one (the centre cell when none lies inside).
        public List<Vector3> Cells()
        {
            var cells = new List<Vector3>();
            Bounds(out float x0, out float z0, out float x1, out float z1);
            // Samples whole-metre grid points from the rounded-up minimum to the maximum
            // inclusive: x bounds 2.3 to 5.0 give x = 3, 4, 5.
            for (float x = Mathf.Ceil(x0); x <= x1; x += 1f)
                for (float z = Mathf.Ceil(z0); z <= z1; z += 1f)
                    if (Contains(x, z)) cells.Add(new Vector3(x, 0, z));
            // A plan too small to contain a grid point still gets one cell, its centre rounded to
            // whole metres.
            if (cells.Count == 0)
            {
                Vector3 c = Center;
                cells.Add(new Vector3(Mathf.Round(c.x), 0, Mathf.Round(c.z)));
            }
            return cells;
        }

        // How many cells still deviate, and by how much the worst one does.
        public int HeightWorkLeft(out float worst)
        {
            worst = 0;
            int left = 0;
            foreach (var c in Cells())
            {
                // Cells with no target or no ground reading are skipped, not counted. A gap above
                // 0.1 m counts: ground 30.25 against target 30.0 leaves 0.25.
                float tgt = Target(c.x, c.z);
                if (float.IsNaN(tgt)) continue;
                if (!FefGroundwright.Ground(new Vector3(c.x, tgt, c.z), out float ground)) continue;
                float had = Mathf.Abs(ground - tgt);
                if (had > 0.1f) { left++; worst = Mathf.Max(worst, had); }
            }
            return left;
        }

        public static bool Painted(Vector3 at, EarthPaint p)
        {
            // Dirt needs the red channel above 0.5, Cultivated green and Paved blue; any other
            // paint value needs all three channels below 0.5.
            bool Ok(Color c)
            {
                switch (p)
                {
                    case EarthPaint.Dirt: return c.r > 0.5f;
                    case EarthPaint.Cultivated: return c.g > 0.5f;
                    case EarthPaint.Paved: return c.b > 0.5f;
                    default: return c.r < 0.5f && c.g < 0.5f && c.b < 0.5f;
                }
            }
            // Paint is checked at the point and half a cell off.
            Heightmap hm = Heightmap.FindHeightmap(at);
            // With no heightmap found the cell reads as unpainted, so PaintWorkLeft counts it as
            // work left.
            if (hm == null) return false;
            return Ok(hm.GetPaintMask(at)) || Ok(hm.GetPaintMask(at + new Vector3(-0.5f, 0, -0.5f)));
        }

        public int PaintWorkLeft()
        {
            int left = 0;
            var p = PaintType;
            foreach (var c in Cells())
            {
                // Cells whose ground cannot be read are left out of the count.
                if (!FefGroundwright.Ground(c, out float y)) continue;
                if (!Painted(new Vector3(c.x, y, c.z), p)) left++;
            }
            return left;
        }

        // Everything a Clear plan would sweep: loose logs, stumps and bushes, small trees,
        // loose rocks, fallen pickups.
        public List<ZNetView> Debris()
        {
            var list = new List<ZNetView>();
            var scene = ZNetScene.instance;
            if (scene == null) return list;
            Bounds(out float x0, out float z0, out float x1, out float z1);

            // Walks every instance in the scene; the cheap box test rejects most of them before
            // the exact Contains test.
            foreach (var kvp in scene.m_instances)
            {
                var z = kvp.Key;
                var nv = kvp.Value;
                if (z == null || nv == null) continue;
                Vector3 w = z.GetPosition();
                if (w.x < x0 || w.x > x1 || w.z < z0 || w.z > z1) continue;
                if (!Contains(w.x, w.z)) continue;
                if (!IsDebris(z.GetPrefab(), nv)) continue;
                list.Add(nv);
            }
            return list;
        }

        public static bool IsDebris(int prefab, ZNetView nv)
        {
            // Logs, stumps and bushes always count. Items count only with auto-pickup set, rocks
            // only without MineRock5, and trees only with TreeBase plus a name marker or tool tier
            // 0 and health at most 60.
            var k = FefJobs.KindOf(prefab);
            switch (k)
            {
                case FefJobs.Kind.Log:
                case FefJobs.Kind.Stump:
                case FefJobs.Kind.Bush: return true;
                case FefJobs.Kind.Item:
                {
                    var it = nv != null ? nv.GetComponent<ItemDrop>() : null;
                    return it != null && it.m_autoPickup;
                }
                case FefJobs.Kind.Rock:
                {
                    var go = nv != null ? nv.gameObject : null;
                    // Mineable rock is not debris.
                    return go != null && go.GetComponent<MineRock5>() == null;
                }
                case FefJobs.Kind.Tree:
                {
                    var tb = nv != null ? nv.GetComponent<TreeBase>() : null;
                    if (tb == null) return false;
                    string nm = FefJobs.PrefabName(nv.gameObject).ToLowerInvariant();
                    return nm.Contains("small") || nm.Contains("sapling") || nm.Contains("young")
                        || nm.Contains("bush") || (tb.m_minToolTier <= 0 && tb.m_health <= 60f);
                }
                default: return false;
            }
        }

        // Re-evaluate the remaining work and mark the plan done or not.
        public bool Check()
        {
            // A plan that is not Ready returns false and its Done flag stays as it is. Paint and
            // Clear use their own measures; every other mode counts height work.
            if (!Ready) return false;
            bool done;
            if (Mode == EarthMode.Paint) done = PaintWorkLeft() == 0;
            else if (Mode == EarthMode.Clear) done = Debris().Count == 0;
            else done = HeightWorkLeft(out _) == 0;
            SetDone(done);
            return done;
        }

        #endregion
    }

    // Sets up the groundwright's prefabs once ObjectDB wakes.
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    public static class FefGroundwright_Ops_Patch
    {
        /// <summary>
        /// Runs after ObjectDB.Awake; a failure is logged with its message only and does not
        /// propagate out of the patch.
        /// </summary>
        static void Postfix()
        {
            try { FefGroundwright.EnsureOps(); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Groundwright ops: " + e.Message); }
        }
    }
}
