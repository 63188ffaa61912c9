/*
 * Shares each player's wing state over the network as a bit mask in the player's ZDO, and animates
 * wing gear meshes from that state. The owner calls FefWingSync.Tick every frame with a per-player
 * State. Tick refreshes the slower flags, tracks time spent in the air and writes the ZDO only
 * when the packed bits change. The query methods answer from live local data on the owner, or when
 * no synced value exists, and from the ZDO bits on other clients. FefWingGearAnim reads GearOpen
 * each frame, eases an open amount, blends cached vertex frames into its mesh and sets the follow
 * rotation from a per-player flap clock.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public static class FefWingSync
    {
        /// <summary>
        /// Flags packed into the synced int; for example shown, native and airborne together give
        /// 1|2|8 = 11.
        /// </summary>
        public const int Shows = 1, Native = 2, Radiant = 4, Airborne = 8;
        public static readonly int Key = "fef_wings_open".GetStableHashCode();

        /// <summary>
        /// Owner-side cache for one player, passed to every Tick call. Sent starts at -1, which no
        /// mix of the four flags can produce, so the first Tick always reaches the ZDO check.
        /// </summary>
        public class State
        {
            public int Sent = -1;
            /// <summary>
            /// NextCheck is the time of the next flag refresh; Air is how many seconds the player
            /// has been off the ground without a break.
            /// </summary>
            public float NextCheck, Air;
            public bool LastShows, Native, Radiant;
        }

        static bool Local(Player p) { return p != null && p == Player.m_localPlayer; }

        // Owner only.
        public static void Tick(Player p, FairyFlight f, State st)
        {
            if (p == null || f == null || st == null) return;
            var nv = p.m_nview;
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            bool shows = f.ShowsWings || (TestOpen && Local(p));
            // Native and Radiant are refreshed at most every 0.5 s, but at once when visibility
            // flips, so a visibility change is sent with fresh flags.
            if (Time.time >= st.NextCheck || shows != st.LastShows)
            {
                st.NextCheck = Time.time + 0.5f; st.LastShows = shows;
                st.Native = FairyRaceLooks.HasNativeWings(p) || WearsWings(p);
                var ab = p.GetComponent<FairyRaceAbilityState>();
                st.Radiant = f.FeatherRevelation || (ab != null && ab.RadiantSoulActive) || (TestRevelation && Local(p));
            }
            bool open = !p.IsOnGround() && !p.IsSwimming() && !p.IsAttached() && !p.IsDead();
            // Air grows only while not grounded, swimming, attached or dead, and drops to 0
            // otherwise. Airborne needs more than 0.35 s, so short hops never set it.
            st.Air = open ? st.Air + Time.deltaTime : 0f;
            int bits = (shows ? Shows : 0) | (st.Native ? Native : 0) | (st.Radiant ? Radiant : 0)
                       | (st.Air > .35f ? Airborne : 0);
            // Returns when the bits match the last sent value. The write below is also skipped
            // when the ZDO already holds them, and Writes counts only real writes.
            if (bits == st.Sent) return;
            st.Sent = bits;
            var zdo = nv.GetZDO();
            if (zdo != null && zdo.GetInt(Key, 0) != bits) { zdo.Set(Key, bits); Writes++; }
        }

        // True when the local state applies (owner, or no synced value); otherwise
        // zdo holds the owner's value.
        static bool Owned(Player p, out ZDO zdo)
        {
            zdo = null;
            var nv = p != null ? p.m_nview : null;
            if (nv == null || !nv.IsValid()) return true;
            if (nv.IsOwner()) return true;
            zdo = nv.GetZDO();
            return zdo == null;
        }

        /// <summary>
        /// Raw synced bits for any player, owner or not; 0 when there is no valid view or ZDO.
        /// </summary>
        public static int Value(Player p)
        {
            var nv = p != null ? p.m_nview : null;
            var zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            return zdo == null ? 0 : zdo.GetInt(Key, 0);
        }

        public static bool Open(Player p, FairyFlight f)
        {
            if (p == null) return false;
            if (Owned(p, out var zdo)) return (f != null && f.ShowsWings) || (TestOpen && Local(p));
            return (zdo.GetInt(Key, 0) & Shows) != 0;
        }

        public static bool WearsWings(Player p)
        {
            var sh = p != null ? p.m_shoulderItem : null;
            return sh != null && sh.m_dropPrefab != null && sh.m_dropPrefab.name == "FEF_SRD_WingsFlying";
        }

        public static bool NativeWings(Player p)
        {
            if (p == null) return false;
            if (Owned(p, out var zdo)) return FairyRaceLooks.HasNativeWings(p) || WearsWings(p);
            int bits = zdo.GetInt(Key, 0);
            // A remote Native bit is trusted only while Shows is set. With bits 2, Shows is clear
            // and the local look check decides; with bits 3 the result is true.
            if ((bits & Shows) == 0) return FairyRaceLooks.HasNativeWings(p);
            return (bits & Native) != 0;
        }

        public static bool Revelation(Player p)
        {
            if (p == null) return false;
            if (Owned(p, out var zdo)) return TestRevelation && Local(p);
            return (zdo.GetInt(Key, 0) & Radiant) != 0;
        }

        // The state gear follow draws from.
        public static bool GearOpen(Player p)
        {
            if (p == null) return false;
            if (Owned(p, out var zdo))
            {
                var f = p.GetComponent<FairyFlight>();
                // The owner combines the live Open check with the Airborne bit that its own Tick
                // wrote to the ZDO.
                return Open(p, f) || (Value(p) & Airborne) != 0;
            }
            // On remote clients either bit opens the gear, so bits 8 alone (airborne, wings
            // hidden) still give true.
            return (zdo.GetInt(Key, 0) & (Shows | Airborne)) != 0;
        }

        /// <summary>
        /// TestOpen and TestRevelation force their flags only for the local player.
        /// </summary>
        public static bool TestOpen, TestDragon, TestRevelation;
        public static int Writes;
    }

    public class FefWingGearAnim : MonoBehaviour
    {
        const int Steps = 8; // between folded (0) and open (8)
        public int Side = 1;
        public float K = 1f;
        public bool Built;
        public float OpenAmount => _o;
        FefGearFollow _follow;
        Player _player;
        Mesh _mesh;
        /// <summary>
        /// _o is the eased open amount from 0 to 1. _holdUntil keeps the target open for 0.6 s
        /// after GearOpen last returned true.
        /// </summary>
        float _o, _phase, _holdUntil;
        float _ph;
        int _tanTick;
        // Vertex and normal frames from folded to open.
        List<Vector3>[] _v, _n;
        readonly List<Vector3> _bv = new List<Vector3>(); // scratch, reused every blend
        readonly List<Vector3> _bn = new List<Vector3>();

        public void Setup(int side, float k, Mesh mesh)
        {
            // Side is clamped to ±1. The cache key rounds k to three decimals, so factors that
            // round alike share frames.
            Side = side < 0 ? -1 : 1; K = k; _mesh = mesh;
            _follow = GetComponent<FefGearFollow>();
            if (_mesh != null) _mesh.MarkDynamic();
            _key = Side + "|" + k.ToString("0.000");
            _phase = Random.value * 6f;
            Built = false;

            // Reuses cached frames when the entry is complete. Otherwise it builds them over
            // several frames in a coroutine, or runs the enumerator to the end at once when the
            // object is inactive and a coroutine can't start.
            if (s_frames.TryGetValue(_key, out var ready) && ready[0][Steps] != null) { Use(ready); return; }
            if (isActiveAndEnabled) StartCoroutine(BuildFrames(true));
            else { var full = BuildFrames(false); while (full.MoveNext()) { } }
        }

        string _key;
        bool _holdsBuild;

        IEnumerator BuildFrames(bool spread)
        {
            while (spread && s_building.Contains(_key)) yield return null;
            if (!s_frames.TryGetValue(_key, out var fr) || fr[0][Steps] == null)
            {
                // The finally clears the building mark even if WingBody throws; OnDisable clears it
                // if the coroutine is stopped.
                s_building.Add(_key); _holdsBuild = true;
                try
                {
                    // fr[0] holds vertex lists and fr[1] holds normal lists, with nine entries
                    // each for openness 0, 0.125 and so on up to 1.
                    fr = new List<Vector3>[][] { new List<Vector3>[Steps + 1], new List<Vector3>[Steps + 1] };
                    for (int i = 0; i <= Steps; i++)
                    {
                        var m = FefGearItems.WingBody(Side, K, i / (float)Steps);
                        fr[0][i] = new List<Vector3>(m.V); fr[1][i] = new List<Vector3>(m.N);
                        // When spread, it yields after each of the first eight meshes, so one
                        // build spans nine frames.
                        if (spread && i < Steps) yield return null;
                    }
                    s_frames[_key] = fr;
                }
                finally { s_building.Remove(_key); _holdsBuild = false; }
            }
            Use(fr);
        }

        void Use(List<Vector3>[][] fr)
        {
            _v = fr[0]; _n = fr[1];
            // Built stays false when the frame vertex count doesn't match the mesh. Update then
            // leaves the mesh alone but still drives the follow rotation.
            Built = _mesh != null && _v[0].Count == _mesh.vertexCount;
            _shown = -1f; // force the first push in Update
        }
        float _shown = -1f;

        void Update()
        {
            if (_player == null) _player = GetComponentInParent<Player>();
            bool open = _player != null && FefWingSync.GearOpen(_player);
            if (open) _holdUntil = Time.time + .6f;
            open = Time.time < _holdUntil;
            // At 2.2 per second a full open or close takes about 0.45 s, and SmoothStep eases both
            // ends.
            _o = Mathf.MoveTowards(_o, open ? 1f : 0f, Time.deltaTime * 2.2f);
            float sm = Mathf.SmoothStep(0f, 1f, _o);
            if (Built) {
                // Pushes only when the shape moved by more than 0.01, or when it lands exactly on
                // 0 or 1, so the rest pose is exact.
                if (Mathf.Abs(sm - _shown) > 0.01f || ((sm == 0f || sm == 1f) && _shown != sm))
                {
                    _shown = sm;
                    float x = sm * Steps;
                    // For sm 0.6: x is 4.8, i0 is 4 and f is 0.8, blending frames 4 and 5. For sm
                    // 1: x is 8, i0 is clamped to 7 and f is 1, giving frame 8 exactly.
                    int i0 = Mathf.Clamp((int)x, 0, Steps - 1); float f = x - i0;
                    var v0 = _v[i0]; var v1 = _v[i0 + 1]; var n0 = _n[i0]; var n1 = _n[i0 + 1];
                    _bv.Clear(); _bn.Clear();
                    for (int i = 0; i < v0.Count; i++)
                    {
                        _bv.Add(Vector3.LerpUnclamped(v0[i], v1[i], f));
                        _bn.Add(Vector3.LerpUnclamped(n0[i], n1[i], f));
                    }
                    _mesh.SetVertices(_bv); _mesh.SetNormals(_bn);
                    // Tangents always at rest, and every sixth push while moving.
                    if ((sm == 0f || sm == 1f) || (++_tanTick % 6) == 0) _mesh.RecalculateTangents();
                    _mesh.RecalculateBounds();
                }
            }
            if (_follow == null) _follow = GetComponent<FefGearFollow>();
            if (_follow == null) return;
            float speed = _player != null ? _player.GetVelocity().magnitude : 0f;
            // One flap clock per player.
            int owner = _player != null ? _player.GetInstanceID() : 0;
            // The clock is keyed by player instance id, so both wings of one player flap in step.
            // The frame stamp kept in x lets it advance only once per frame.
            if (!s_clock.TryGetValue(owner, out var clk)) clk = new Vector2(-1, 0);
            if (clk.x != Time.frameCount)
            {
                // The rate runs from 0.35 cycles per second folded to 1.5 open.
                clk.y += Time.deltaTime * Mathf.Lerp(.35f, 1.5f, sm) * Mathf.PI * 2f;
                // Subtracting 150 whole cycles keeps the float small without a jump in phase,
                // because both sine terms repeat every 2π.
                if (clk.y > 1000f) clk.y -= 150f * Mathf.PI * 2f;
                clk.x = Time.frameCount; s_clock[owner] = clk;
            }
            float t = clk.y;
            float g = Mathf.Sin(t) + .25f * Mathf.Sin(t * 2f);
            // The flap is 2° folded and 24° open, growing by up to 30% at speeds of 10 or more (24
            // × 1.3 = 31.2°).
            float amp = Mathf.Lerp(2f, 24f * (1f + Mathf.Min(speed, 10f) * .03f), sm);
            Quaternion delta = Quaternion.Euler(0, 0, -g * amp)
                               * Quaternion.Slerp(FefGearItems.WingFold, FefGearItems.WingOpen, sm);
            var fold = FefGearItems.WingFold;
            // Mirror negates y and z, reflecting the rotation for the left wing.
            if (Side < 0) { delta = Mirror(delta); fold = Mirror(fold); }
            // The rotation is relative to the folded pose, so folded with no flap gives identity.
            _follow.Local = Matrix4x4.Rotate(Quaternion.Inverse(fold) * delta);
        }

        void OnEnable()
        {
            // Restarts a build that OnDisable cut short.
            if (_key != null && !Built) StartCoroutine(BuildFrames(true));
        }

        void OnDisable()
        {
            StopAllCoroutines();
            // Releases the building mark of a stopped build, so other instances waiting on the key
            // can go on.
            if (_holdsBuild) { s_building.Remove(_key); _holdsBuild = false; }
        }

        void OnDestroy()
        {
            // The mesh passed to Setup is destroyed with this component.
            if (_mesh != null) Destroy(_mesh);
        }

        static Quaternion Mirror(Quaternion q) { return new Quaternion(q.x, -q.y, -q.z, q.w); }

        static readonly Dictionary<int, Vector2> s_clock = new Dictionary<int, Vector2>();
        // Shared across characters with the same side and factor.
        static readonly Dictionary<string, List<Vector3>[][]> s_frames = new Dictionary<string, List<Vector3>[][]>();
        // Keys being built; a second mount waits on them.
        static readonly HashSet<string> s_building = new HashSet<string>();
    }
}
