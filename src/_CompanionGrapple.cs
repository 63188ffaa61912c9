using BepInEx.Configuration;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>A companion stuck below you that can't find a way up throws a grappling hook and climbs up to you. The hook only
    ///     flies when the route is clear: straight up from where he stands, then across to a ground spot beside you.</summary>
    public static class FefCompanionGrapple
    {
        public static ConfigEntry<bool> On;
        public const float MinRise = 2.5f;
        public const float MaxLength = 40f;
        public const float Speed = 10f;
        public static int Total;
        private static readonly HashSet<FefHireling> s_riding = new HashSet<FefHireling>();
        private static readonly Dictionary<FefHireling, float> s_next = new Dictionary<FefHireling, float>();
        private static readonly Dictionary<FefHireling, (float dist, float since, int fails)> s_best = new Dictionary<FefHireling, (float, float, int)>();
        // The ride runs on its own host so it keeps running, and its finally block still runs, if the companion is destroyed.
        private sealed class RideHost : MonoBehaviour { }
        private static RideHost s_host;
        private static RideHost Host
        {
            get
            {
                if (s_host == null) { var go = new GameObject("FEF_GrappleHost"); Object.DontDestroyOnLoad(go); s_host = go.AddComponent<RideHost>(); }
                return s_host;
            }
        }

        public static void Init(ConfigFile cfg)
        {
            On = cfg.Bind("3 Companions", "Grapple", true,
                "A companion stuck below you that can't find a way up throws a grappling hook and climbs to you " +
                "(off: it waits for the catch-up teleport, as before).");
        }

        public static bool Riding(FefHireling h) => h != null && s_riding.Contains(h);

        private static int Mask => LayerMask.GetMask("terrain", "static_solid", "Default", "piece");

        /// <summary>Where the hook would land, or null when no grapple is possible: a ground spot 1.5 m from the hirer on the
        ///     companion's side (or the hirer's own spot when no floor is found there), reachable by a clear line straight up from
        ///     the companion and then across at that height.</summary>
        public static Vector3? Landing(FefHireling h, Player hirer)
        {
            if (h == null || hirer == null || h.Hum == null) return null;
            Vector3 p = h.transform.position;
            Vector3 hp = hirer.transform.position;
            if (hp.y - p.y < MinRise) return null;                                          // hirer isn't above him
            if (Vector3.Distance(p, hp) > MaxLength) return null;                           // too far to fly that low an arc
            Vector3 away = p - hp; away.y = 0f;
            // With the companion almost directly under the hirer there is no usable side
            // direction, so the spot is the hirer's own position.
            Vector3 dest = hp + (away.sqrMagnitude > 0.01f ? away.normalized * 1.5f : Vector3.zero);
            // The ray starts 2 m above the spot and reaches 3 m below it, so floor only counts
            // within that band. Without that floor the spot falls back to the hirer's own
            // position.
            if (Physics.Raycast(dest + Vector3.up * 2f, Vector3.down, out var g, 5f, Mask, QueryTriggerInteraction.Ignore))
                dest.y = g.point.y + 0.1f;                                                  // snap to floor under that spot
            else
                dest = hp;
            // The crossing height clears the higher of the two ends by 1.6 m. For example, with
            // the companion at y 10 and the spot at y 14, it travels at y 15.6.
            float hop = Mathf.Max(p.y, dest.y) + 1.6f;
            Vector3 top = new Vector3(p.x, hop, p.z);                                       // straight up...
            // The check starts 1.2 m up so the ground he stands on doesn't block it.
            if (Physics.Linecast(p + Vector3.up * 1.2f, top, Mask, QueryTriggerInteraction.Ignore)) return null;
            Vector3 forward = new Vector3(dest.x, hop, dest.z);                             // ...then across to the landing spot
            if (Physics.Linecast(top, forward, Mask, QueryTriggerInteraction.Ignore)) return null;
            return dest;
        }

        /// <summary>He's stalled when he hasn't got closer than his best distance for over 6 s and has given up on a path since.
        ///     Any real progress resets the baseline.</summary>
        public static bool Stalled(FefHireling h, Player hirer)
        {
            float d = Vector3.Distance(h.transform.position, hirer.transform.position);
            // The baseline only moves on at least 1 m of gain, so jitter near the best distance
            // never restarts the 6 s timer. The first call only records the baseline and returns
            // false.
            if (!s_best.TryGetValue(h, out var b) || d < b.dist - 1f) { s_best[h] = (d, Time.time, h.Nav.Fails); return false; }
            // Both conditions must hold. The stall must last over 6 s, and the path-finder must
            // have failed again since the baseline, so a companion that is still trying a path
            // doesn't grapple.
            return Time.time - b.since > 6f && h.Nav.Fails > b.fails;
        }

        public static bool TryGrapple(FefHireling h, Player hirer)
        {
            if (On != null && !On.Value) return false;
            // A companion whose path-finder gave up skips the stall timer. Otherwise it must be
            // stalled.
            if (h == null || Riding(h) || hirer == null || (!h.Nav.GaveUp && !Stalled(h, hirer))) return false;
            if (s_next.TryGetValue(h, out var t) && Time.time < t) return false;           // cooldown since the last grapple
            // The hook needs the hirer standing on something. While swimming, airborne or attached
            // there is no fixed spot to aim at.
            if (!hirer.IsOnGround() || hirer.IsSwimming() || hirer.IsAttached()) return false; // solid platform to stand on
            Vector3? far = Landing(h, hirer);
            if (far == null) return false;
            // The cooldown and the counters are set only after a landing spot is confirmed, so
            // failed checks can be retried on the next call.
            s_next[h] = Time.time + 6f;
            // The stall baseline is cleared so the next Stalled call starts a fresh 6 s window
            // from the landing.
            s_best.Remove(h);                                                               // fresh settle before anything climbs
            h.Nav.Grapples++; Total++;
            h.Nav.At = h.transform.position;
            h.Nav.Note("no way up - grappled " + (far.Value.y - h.transform.position.y).ToString("0.0") + " m up to you");
            Jotunn.Logger.LogInfo($"Companions: {h.Name} throws a grappling hook ({Vector3.Distance(h.transform.position, far.Value):0} m) up to {hirer.GetPlayerName()}");
            Host.StartCoroutine(Ride(h, far.Value));
            return true;
        }

        /// <summary>Position d metres along the route (arc length) - the companion is walked along it at a fixed speed.</summary>
        private static Vector3 Along(Vector3[] pts, float d)
        {
            for (int i = 1; i < pts.Length; i++)
            {
                float seg = Vector3.Distance(pts[i - 1], pts[i]);
                // The last segment also takes any leftover length and clamps it to its end point,
                // so a distance past the total returns the route's end.
                if (d <= seg || i == pts.Length - 1)
                    return Vector3.Lerp(pts[i - 1], pts[i], seg > 0.001f ? Mathf.Clamp01(d / seg) : 1f);
                d -= seg;
            }
            return pts[pts.Length - 1];
        }

        private static IEnumerator Ride(FefHireling h, Vector3 spot)
        {
            s_riding.Add(h);
            var body = h.Hum.m_body;
            bool kin = body != null && body.isKinematic;
            var rope = new GameObject("FEF_GrappleRope").AddComponent<LineRenderer>();
            rope.positionCount = 2; rope.startWidth = rope.endWidth = 0.04f;
            rope.material = new Material(Shader.Find("Sprites/Default"));
            rope.startColor = rope.endColor = new Color(0.45f, 0.33f, 0.2f);
            Vector3 from0 = h.transform.position;
            Vector3 anchor = spot + Vector3.up * 0.3f;                                     // the thrown hook catching at the ground spot
            // the walked route: straight up at the companion, then across at the top, down onto the ground spot
            float upTop = Mathf.Max(from0.y, spot.y) + 1.6f;
            // This must be the same up-across-down route that Landing checked. Its height is
            // recomputed from the same formula, so changing one means changing both.
            var pts = new[] { from0, new Vector3(from0.x, upTop, from0.z), new Vector3(spot.x, upTop, spot.z), spot };
            float len = 0f;
            for (int i = 1; i < pts.Length; i++) len += Vector3.Distance(pts[i - 1], pts[i]);
            // For example, 4 m up, 12 m across and 1.6 m down is 17.6 m, which takes 1.76 s. Short
            // hops still take 0.6 s and long routes are capped at 5 s, so the speed isn't fixed.
            float dur = Mathf.Clamp(len / Speed, 0.6f, 5f);                                // ~10 m/s
            try
            {
                // hand the body over first, so the move isn't reverted by the owner's position
                if (!h.IsOwner && h.View != null) h.View.ClaimOwnership();
                h.Ai.StopMoving();
                // The original kinematic state was saved in kin and is restored in finally,
                // however the coroutine ends.
                if (body != null) { body.linearVelocity = Vector3.zero; body.isKinematic = true; }  // no fall/slide mid-flight
                // hook flies out from his head height and catches above the landing spot
                float shoot = 0f;
                while (shoot < 0.35f)
                {
                    if (h == null) yield break;
                    Vector3 hand = h.transform.position + Vector3.up * 1.4f;
                    rope.SetPosition(0, hand);
                    rope.SetPosition(1, Vector3.Lerp(hand, anchor, shoot / 0.35f));
                    yield return null; shoot += Time.deltaTime;
                }
                float t = 0f;
                while (t < dur)
                {
                    if (h == null) yield break;                                            // despawned mid-climb: never touch a destroyed object
                    // SmoothStep eases in and out, so the climb is slower at both ends than the
                    // average speed.
                    float f = Mathf.SmoothStep(0f, 1f, t / dur);
                    Vector3 pos = Along(pts, len * f);
                    h.transform.position = pos;
                    if (body != null) body.position = pos;
                    rope.SetPosition(0, pos + Vector3.up * 1.4f);
                    rope.SetPosition(1, anchor);
                    yield return null; t += Time.deltaTime;
                }
                if (h != null)
                {
                    // Time steps rarely end exactly at dur, so the last position is forced onto
                    // the spot.
                    h.transform.position = spot; if (body != null) body.position = spot;  // exact landing spot
                }
            }
            finally
            {
                // Finally also runs when the coroutine stops early with yield break, so the rope
                // and the riding flag never outlive the ride.
                if (rope != null) Object.Destroy(rope.gameObject);
                if (h != null)
                {
                    if (body != null) { body.isKinematic = kin; body.linearVelocity = Vector3.zero; }
                    h.Nav.Clear();                                                         // walks - follow / gather resume
                }
                // Removing the entry runs even if h was destroyed, so a despawned companion
                // doesn't stay in the set.
                s_riding.Remove(h);
            }
        }
    }

    /// <summary>One raw materials line of a job.</summary>
    public class JobFetchLine { public string Prefab; public int Count; }

    public class JobConfig
    {
        public const int JobMax = 5;   // highest HireJob value

        public HireJob Job;
        /// <summary>-1 = off (same job round the clock), otherwise the HireJob value worked at night.</summary>
        public int NightJob = -1;
        /// <summary>
        /// Any non-negative value counts as a night job. Unpack keeps NightJob in the range -1 to
        /// JobMax.
        /// </summary>
        public bool HasNight => NightJob >= 0;
        public bool GuardDay = false;
        public bool Craft = true;
        public bool FollowWhenDone = true;
        public bool FetchToChest = false;
        public bool HasFetchChest = false;
        public long FetchUser;
        public uint FetchId;
        public Vector3 FetchPos;
        public ZDOID FetchChest => HasFetchChest ? new ZDOID(FetchUser, FetchId) : ZDOID.None;
        /// <summary>The materials to bring back: prefab + count, in pick order.</summary>
        public readonly List<JobFetchLine> Fetch = new List<JobFetchLine>();
        /// <summary>Which job is in force right now: the day job, or the night one at night - only while a night job is
        ///     actually configured (otherwise the same job runs round the clock).</summary>
        public HireJob Current(bool night) => (night && NightJob >= 0) ? (HireJob)NightJob : Job;
        /// <summary>True if either the day or the night job is this job.</summary>
        public bool Uses(HireJob j) => Job == j || NightJob == (int)j;
        public float Range = 25f;
        public bool Trees = true, Rocks = true, Pickables = true, Bushes = true, Ground = true, Fires = true, Kilns = true, Smelters = true, Cooking = true, Collect = true, Crops = true, Repair = true, Reports = true;
        public bool Hunt;
        public bool KeepGoing;
        public bool Sort;
        public bool HasChest = false;
        public long ChestUser;
        public uint ChestId;
        public Vector3 ChestPos;
        public ZDOID Chest => HasChest ? new ZDOID(ChestUser, ChestId) : ZDOID.None;
        // a Stock key starting with RawPrefix is a keep count for a raw prefab; "Wood" uses WoodReserve instead
        public const string RawPrefix = "~";
        /// <summary>
        /// Keep counts are stored in Stock under the "~" prefix. Negative stored values read as 0.
        /// </summary>
        public int RawKeep(string prefab) => prefab == "Wood" ? WoodReserve : (Stock.TryGetValue(RawPrefix + prefab, out var q) ? Mathf.Max(0, q.x) : 0);
        public void SetRawKeep(string prefab, int n)
        {
            // The raw keep count is clamped to 0-9995, and Wood is further capped at 500, the same
            // range Unpack applies to WoodReserve.
            n = Mathf.Clamp(n, 0, 9995);
            if (prefab == "Wood") { WoodReserve = Mathf.Min(n, 500); return; }
            // A count of zero removes the key instead of storing a zero entry. The y part is
            // unused for raw keeps.
            if (n <= 0) Stock.Remove(RawPrefix + prefab); else Stock[RawPrefix + prefab] = new Vector2Int(n, 0);
        }
        public readonly Dictionary<string, Vector2Int> Stock = new Dictionary<string, Vector2Int>();
        public int WoodReserve = 20;

        #region Pack/Unpack
        private int Flags()
        {
            // The bit positions are part of the saved format. Trees is bit 0 and Reports is bit
            // 15, and SetFlags reads the same order, so reordering or inserting an entry shifts
            // every saved flag. New flags belong at the end or in Flags2.
            bool[] f = { Trees, Rocks, Pickables, Bushes, Hunt, Ground, KeepGoing, Fires, Kilns, Smelters, Cooking, Collect, Crops, Sort, Repair, Reports };
            int m = 0; for (int i = 0; i < f.Length; i++) if (f[i]) m |= 1 << i; return m;
        }
        private void SetFlags(int m)
        {
            bool[] f = new bool[16];
            for (int i = 0; i < f.Length; i++) f[i] = (m & (1 << i)) != 0;
            Trees = f[0]; Rocks = f[1]; Pickables = f[2]; Bushes = f[3]; Hunt = f[4]; Ground = f[5]; KeepGoing = f[6]; Fires = f[7]; Kilns = f[8]; Smelters = f[9]; Cooking = f[10]; Collect = f[11]; Crops = f[12]; Sort = f[13]; Repair = f[14]; Reports = f[15];
        }
        /// <summary>
        /// FollowWhenDone is stored inverted so that a missing or zero value reads back as true,
        /// its default. All defaults together pack to 2 (Craft only).
        /// </summary>
        private int Flags2() => (GuardDay ? 1 : 0) | (Craft ? 2 : 0) | (FetchToChest ? 4 : 0) | (FollowWhenDone ? 0 : 8);
        private void SetFlags2(int m) { GuardDay = (m & 1) != 0; Craft = (m & 2) != 0; FetchToChest = (m & 4) != 0; FollowWhenDone = (m & 8) == 0; }
        private static string F(float v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        // a prefab name containing any of the pack separators would corrupt the fields after it
        private static bool SafeName(string s) => !string.IsNullOrEmpty(s) && s.IndexOfAny(new[] { '|', ';', ':', ',', '\n', '\t' }) < 0;
        public string Pack()
        {
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            string stock = string.Join(";", Stock.Select(kv => kv.Key + ":" + kv.Value.x + ":" + kv.Value.y));
            string fchest = HasFetchChest ? FetchUser.ToString(ci) + "," + FetchId.ToString(ci) + "," + F(FetchPos.x) + "," + F(FetchPos.y) + "," + F(FetchPos.z) : "";
            // Lines with separator characters in their names are dropped here rather than escaped.
            string fetch = string.Join(";", Fetch.Where(l => l != null && SafeName(l.Prefab)).Select(l => l.Prefab + ":" + l.Count.ToString(ci)));
            return string.Join("|", new[] {
                "1",                                    // pack format version
                ((int)Job).ToString(),
                HasChest ? "1" : "0",
                ChestUser.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ChestId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                F(ChestPos.x), F(ChestPos.y), F(ChestPos.z),
                F(Range),
                Flags().ToString(System.Globalization.CultureInfo.InvariantCulture),
                WoodReserve.ToString(System.Globalization.CultureInfo.InvariantCulture),
                stock,
                // appended fields keep every older string readable (Unpack treats an absent field as "not configured"):
                NightJob.ToString(ci),                  // slot 12 - -1 = no night job
                Flags2().ToString(ci),                  // slot 13 - GuardDay 1 / Craft 2 / FetchToChest 4 / FollowWhenDone 8
                fchest,                                 // slot 14 - FetchUser,FetchId,x,y,z or "" (no fetch container)
                fetch }                                 // slot 15 - Prefab:Count;Prefab:Count
                );
        }

        /// <summary>
        /// Version "1" strings must have at least 11 fields. Fields from 11 on are optional, so a
        /// shorter older string still loads, and anything absent keeps the constructor default.
        /// </summary>
        public static JobConfig Unpack(string s)
        {
            float P(string x, float k) => float.TryParse(x, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : k;
            int I(string x, int k) => int.TryParse(x, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int v) ? v : k;
            var j = new JobConfig();
            var p = (s ?? "").Split(new[] { '|' });
            // Any other version, or too few fields, returns a fresh default config, so data is
            // never half-read.
            if (p.Length < 11 || p[0] != "1") return j;                                    // unrecognised format: keep defaults rather than guess
            j.Job = (HireJob)Mathf.Clamp(I(p[1], 0), 0, JobMax);
            j.HasChest = p[2] == "1"; long.TryParse(p[3], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out j.ChestUser); uint.TryParse(p[4], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out j.ChestId); j.ChestPos = new Vector3(P(p[5], 0), P(p[6], 0), P(p[7], 0));
            j.Range = Mathf.Clamp(P(p[8], 25f), 5f, 60f);
            // An unparsable mask falls back to the current flags, which for a fresh config are the
            // defaults.
            j.SetFlags(I(p[9], j.Flags()));
            j.WoodReserve = Mathf.Clamp(I(p[10], 20), 0, 500);
            if (p.Length > 11 && p[11].Length > 0) foreach (var kv in p[11].Split(';'))
                {
                    var a = kv.Split(':');
                    if (a.Length == 3 && a[0].Length > 0) j.Stock[a[0]] = new Vector2Int(Mathf.Max(0, I(a[1], 0)), Mathf.Max(0, I(a[2], 0)));
                }
            // An out-of-range night job turns the night shift off instead of being clamped onto
            // some other job.
            if (p.Length > 12) { int nj = I(p[12], -1); j.NightJob = (nj < 0 || nj > JobMax) ? -1 : nj; }
            // The fallback is Flags2() of the fresh config, so a bad value keeps the defaults.
            if (p.Length > 13) j.SetFlags2(I(p[13], j.Flags2()));
            if (p.Length > 14 && p[14].Length > 0)
            {
                var a = p[14].Split(',');
                // A fetch container is only set when all five parts exist and both ids parse. Bad
                // coordinates alone fall back to 0.
                if (a.Length == 5 && long.TryParse(a[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long fu) && uint.TryParse(a[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out uint fi))
                { j.HasFetchChest = true; j.FetchUser = fu; j.FetchId = fi; j.FetchPos = new Vector3(P(a[2], 0), P(a[3], 0), P(a[4], 0)); }  // malformed just stays unconfigured
            }
            if (p.Length > 15 && p[15].Length > 0) foreach (var kv in p[15].Split(';'))
            {
                var a = kv.Split(':');
                // A bad or missing count becomes 1, and counts are kept within 1-9999.
                if (a.Length == 2 && a[0].Length > 0) j.Fetch.Add(new JobFetchLine { Prefab = a[0], Count = Mathf.Clamp(I(a[1], 1), 1, 9999) });
            }
            return j;
        }
        #endregion

        /// <summary>
        /// The copy is a round trip through the text form. It drops fetch lines with unsafe names,
        /// and Range, WoodReserve and counts come back clamped.
        /// </summary>
        public JobConfig Copy() => Unpack(Pack());
    }
}
