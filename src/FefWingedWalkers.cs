using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // Winged walkers: Chimera, Wyvern, Vrock, Deva, Gargoyle, Balor, Pit Fiend, Succubus, Incubus
    // and the like are ordinary walking creatures that can also fly. The vanilla AI handles random
    // takeoff, random landing, ground and air durations. This file switches those on through the
    // Character and BaseAI fields and plays a fly state per creature while it is airborne.

    public static class FefWingedWalkers
    {
        public class Row
        {
            public float TakeoffChance = 0.5f;
            public float LandChance = 0.8f;
            public float GroundS = 40f;
            public float AirS = 25f;
            public float MaxLandAlt = 6f;
            public float TakeoffS = 4f;
            public float AltMin = 4f;
            public float AltMax = 9f;
            public float SlowSpeed = 6f;
            public float FastSpeed = 11f;
            public float Turn = 20f;
            // Animator state names in this creature's controller, for land/take-off/glide. An
            // empty name is skipped.
            public string FlyState = "Fly";
            public string GlideState = "Glide";
            public string TakeoffState = "TakeOff";
            public string LandState = "Land";
            // How long a take-off or a landing animation is held before moving on.
            public float TakeoffAnimS = 1.2f;
            public float LandAnimS = 1f;
            public float Fade = 0.25f;
            public bool TrailLegs;              // legs trail while airborne
            // A pose sampled from clips (FefFolkFlyClips), for the winged walkers whose rig
            // carries no wing motion of its own. "" adds no clips.
            public string PoseClips = "";
            public string PoseBundle = "";
            public float FlyHz = 1.0f;
        }

        public static readonly Dictionary<string, Row> Table = new Dictionary<string, Row>
        {
            { "Chimera", new Row { TakeoffChance=0.5f, LandChance=1f, GroundS=30, AirS=14, MaxLandAlt=8, TakeoffS=3,
                AltMin=3, AltMax=7, SlowSpeed=5, FastSpeed=9, Turn=40,
                FlyState="Fly", GlideState="", TakeoffState="TakeOff", LandState="Land" } },
            { "Wyvern", new Row { TakeoffChance=0.5f, LandChance=0.8f, GroundS=40, AirS=25, MaxLandAlt=8, TakeoffS=3,
                AltMin=5, AltMax=12, SlowSpeed=8, FastSpeed=14, Turn=30,
                FlyState="", GlideState="", TakeoffState="", LandState="" } },
            { "Vrock", Clips(Humanoid(5, 9, 3, 6), "VrockMale_poseclips", "fefbody_vrock", 1.8f) },
            { "Deva", Clips(Humanoid(5, 10, 3, 7), "AesbornMaleFly_poseclips", "fefbody_wingclips", 1.4f) },
            { "Gargoyle", Clips(Humanoid(6, 11, 3, 6), "GargoyleMale_poseclips", "fefbody_gargoyle", 1.6f) },
            { "Balor", Clips(Humanoid(5, 9, 4, 8), "BalorMale_poseclips", "fefbody_balor", 1.4f) },
            { "PitFiend", Clips(Humanoid(5, 9, 3, 7), "PitFiendMale_poseclips", "fefbody_pitfiend", 1.5f) },
            { "Succubus", Clips(Humanoid(5, 9, 3, 6), "TieflingFemaleFly_poseclips", "fefbody_wingclips", 1.6f) },
            { "Incubus", Clips(Humanoid(5, 9, 3, 6), "TieflingMaleFly_poseclips", "fefbody_wingclips", 1.6f) },
            { "BoneDevil", Humanoid(5, 9, 3, 6) },
        };

        /// <summary>
        /// MaxLandAlt is always altMax + 2, so the AI may land from anywhere in the band. For
        /// example, Humanoid(5, 9, 3, 6) flies between 3 and 6 m and may land from 8 m or lower.
        /// </summary>
        private static Row Humanoid(float slow, float fast, float altMin, float altMax)
        {
            return new Row { TakeoffChance = 0.5f, LandChance = 1f, GroundS = 30, AirS = 14,
                MaxLandAlt = altMax + 2, TakeoffS = 3, AltMin = altMin, AltMax = altMax,
                SlowSpeed = slow, FastSpeed = fast, Turn = 40,
                FlyState = "", GlideState = "", TakeoffState = "", LandState = "", TrailLegs = true };
        }
        /// <summary>
        /// This changes the row it is given and returns that same instance. A row already in Table
        /// therefore changes for every walker that holds it.
        /// </summary>
        private static Row Clips(Row r, string asset, string bundle, float hz)
        {
            r.PoseClips = asset;
            r.PoseBundle = bundle;
            r.FlyHz = hz;
            return r;
        }

        public static bool Has(string id) { return id != null && Table.ContainsKey(id); }

        /// <summary>
        /// Dev-helper: set the pose clips on the Succubus and Incubus rows and apply them again to
        /// the loaded prefabs, without rebuilding the dll.
        /// </summary>
        public static string DevEnableHeldClips()
        {
            (string id, string asset, float hz)[] clipIds = new[]
            {
                ("Succubus", "TieflingFemaleFly_poseclips", 1.6f),
                ("Incubus", "TieflingMaleFly_poseclips", 1.6f),
            };
            var sb = new System.Text.StringBuilder();
            for (int n = 0; n < clipIds.Length; n++)
            {
                string id = clipIds[n].id;
                string asset = clipIds[n].asset;
                float hz = clipIds[n].hz;
                if (!Table.TryGetValue(id, out Row r))
                {
                    sb.Append(id + ": no row; ");
                    continue;
                }
                Clips(r, asset, "fefbody_wingclips", hz);
                var monDef = System.Linq.Enumerable.FirstOrDefault(
                    FefBestiaryData.All, d => d.Id == id);
                // ZNetScene.instance exists only once the game scene is loaded. Before that, every
                // id reports "prefab not found", even though its row has already been changed.
                GameObject tpl = (monDef != null && ZNetScene.instance != null)
                    ? ZNetScene.instance.GetPrefab(monDef.PrefabName) : null;
                sb.Append(id + ": " + (tpl != null ? Apply(tpl, id) : "prefab not found") + "; ");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Turn the vanilla winged-walker behaviour on for a prefab: flying on, random take-off and
        /// landing on, the row's speeds and altitude band.
        /// </summary>
        public static string Apply(GameObject prefab, string id)
        {
            // Dictionary.TryGetValue throws on a null key, so a null id is looked up as "" and
            // finds no row. A null prefab or an unknown id returns "", not an error message.
            if (prefab == null || !Table.TryGetValue(id ?? "", out Row r)) return "";
            var ch = prefab.GetComponent<Character>();
            var ai = prefab.GetComponent<BaseAI>();
            if (ch == null || ai == null) return "winged walker " + id + ": no Character/BaseAI on the prefab";

            ch.m_flySlowSpeed = r.SlowSpeed;
            ch.m_flyFastSpeed = r.FastSpeed;
            ch.m_flyTurnSpeed = r.Turn;
            ai.m_randomFly = true;
            ai.m_chanceToTakeoff = r.TakeoffChance;
            ai.m_chanceToLand = r.LandChance;
            ai.m_groundDuration = r.GroundS;
            ai.m_airDuration = r.AirS;
            ai.m_maxLandAltitude = r.MaxLandAlt;
            ai.m_takeoffTime = r.TakeoffS;
            ai.m_flyAltitudeMin = r.AltMin;
            ai.m_flyAltitudeMax = r.AltMax;
            // No absolute minimum altitude: the band alone sets the height.
            ai.m_flyAbsMinAltitude = 0f;

            if (r.TrailLegs)
            {
                // An existing component is reused, so calling Apply again on the same prefab never
                // stacks duplicates.
                var pose = prefab.GetComponent<FefFolkHoverPose>() ?? prefab.AddComponent<FefFolkHoverPose>();
                pose.Gated = true;
                pose.Trail = true;
                pose.HoldBand = false;
            }
            if (r.PoseClips != "")
            {
                var fc = prefab.GetComponent<FefFolkFlyClips>() ?? prefab.AddComponent<FefFolkFlyClips>();
                fc.Asset = r.PoseClips;
                fc.Bundle = r.PoseBundle;
                fc.FlyHz = r.FlyHz;
            }

            var walker = prefab.GetComponent<FefWingedWalker>() ?? prefab.AddComponent<FefWingedWalker>();
            walker.Row = r;
            walker.Id = id;
            return "winged walker " + id + ": randomFly on, takeoff " + r.TakeoffChance + " land " + r.LandChance
                + ", altitude " + r.AltMin + "-" + r.AltMax + ", speeds " + r.SlowSpeed + "/" + r.FastSpeed;
        }
    }

    // Per creature: the AI drives Character.Takeoff()/Land(). This component watches the flying
    // flag and cross-fades the row's take-off, fly, glide and landing states where the creature's
    // controller has them, then returns to the remembered walking state.
    public class FefWingedWalker : MonoBehaviour
    {
        public FefWingedWalkers.Row Row;
        public string Id;
        public FlyAssist Assist;            // steered climb, hover or descent
        public float AssistClimbTo = 5f;    // height above ground Climb stops at, then hovers
        public string Phase = "ground";
        public string PlayedState = "";

        Character m_ch;
        Animator m_anim;
        Rigidbody m_rb;
        int m_groundHash;
        float m_phaseT;
        bool m_wasFlying;

        void Awake()
        {
            m_ch = GetComponent<Character>();
            m_rb = GetComponent<Rigidbody>();
            // An instance whose Row is null looks its row up again by Id.
            if (Row == null && !string.IsNullOrEmpty(Id))
                FefWingedWalkers.Table.TryGetValue(Id, out Row);
            ClearWingOverride();
        }

        public static void ClearWingOverride()
        {
            // RaceModel is addressed through its type, so this resets values shared by every
            // creature, not just this one.
            RaceModel.WingForce = -1;
            RaceModel.WingPhaseDeg = float.NaN;
        }

        Animator Anim()
        {
            // The Animator is found once, inactive children included, and then cached.
            if (m_anim == null) m_anim = GetComponentInChildren<Animator>(true);
            return m_anim;
        }

        // Does this creature's controller carry this state?
        public bool Has(string state)
        {
            // An empty or null name is always reported missing, so Pick skips it. Only layer 0 is
            // checked.
            var a = Anim();
            return a != null && !string.IsNullOrEmpty(state) && a.isActiveAndEnabled
                && a.HasState(0, Animator.StringToHash(state));
        }

        // Height above the ground under the body, anything not the creature itself counting as
        // ground, trigger volumes included.
        public float Altitude()
        {
            // The ray starts 0.5 m above the body and 0.5 m is taken off each hit. A hit 3.5 m
            // down gives 3 m. With no hit within 200 m the result is 1000, and ground closer than
            // 0.5 m gives a small negative value.
            var hits = Physics.RaycastAll(transform.position + Vector3.up * 0.5f, Vector3.down, 200f,
                -1, QueryTriggerInteraction.Collide);
            float best = 1000f;
            foreach (var h in hits)
                if (!h.collider.transform.IsChildOf(transform))
                    best = Mathf.Min(best, h.distance - 0.5f);
            return best;
        }

        // The assisted climb, hover and descent while flying.
        void FixedUpdate()
        {
            if (m_ch == null || Assist == FlyAssist.None || !m_ch.IsFlying()) return;
            float alt = Altitude();
            // The facing is flattened to horizontal. If it points straight up or down, Normalize
            // leaves it zero and the assist moves only vertically.
            Vector3 fwd = transform.forward;
            fwd.y = 0f;
            fwd.Normalize();
            if (Assist == FlyAssist.Climb)
            {
                // On reaching AssistClimbTo, the same tick falls through to the Hover branch.
                if (alt >= AssistClimbTo) { Assist = FlyAssist.Hover; }
                else { m_ch.SetMoveDir((Vector3.up * 0.9f + fwd * 0.25f).normalized); return; }
            }
            if (Assist == FlyAssist.Hover) { m_ch.SetMoveDir(Vector3.zero); return; }
            if (Assist == FlyAssist.Descend)
            {
                // Landing starts 1 m below MaxLandAlt, inside the height the AI allows. A row with
                // MaxLandAlt 8 lands at 7 m or lower. Without a row, the limit is 4 m.
                if (alt <= (Row != null ? Row.MaxLandAlt : 5f) - 1f)
                {
                    // Low enough: land.
                    Assist = FlyAssist.None;
                    m_ch.SetMoveDir(Vector3.zero);
                    m_ch.Land();
                    return;
                }
                m_ch.SetMoveDir((Vector3.down * 0.8f + fwd * 0.2f).normalized);
            }
        }

        void Play(string state)
        {
            var a = Anim();
            if (a == null) return;
            if (state == null)
            {
                // A hash of 0 means no walking state has been remembered yet, and nothing is
                // played.
                if (m_groundHash != 0)
                {
                    a.CrossFade(m_groundHash, Row != null ? Row.Fade : 0.25f, 0);
                    PlayedState = "(ground)";
                }
                return;
            }
            if (!Has(state)) return;
            // Animator.CrossFade reads Fade as a fraction of the current state's length, not as
            // seconds.
            a.CrossFade(state, Row != null ? Row.Fade : 0.25f, 0);
            PlayedState = state;
        }

        string Pick(params string[] names)
        {
            // Returns the first name the controller has, or null. Rows whose names are all empty
            // never play anything and only track Phase.
            foreach (var n in names) if (Has(n)) return n;
            return null;
        }

        void Update()
        {
            if (m_ch == null || Row == null || Anim() == null) return;
            bool flying = m_ch.IsFlying();
            m_phaseT += Time.deltaTime;

            // The edges must be read before m_wasFlying is updated below. Each edge restarts
            // m_phaseT for the timed checks that follow.
            if (flying && !m_wasFlying)
            {
                ClearWingOverride();
                Phase = "takeoff"; m_phaseT = 0f;
                string s = Pick(Row.TakeoffState, Row.FlyState, Row.GlideState);
                if (s != null) Play(s);
            }
            else if (!flying && m_wasFlying)
            {
                Phase = "land"; m_phaseT = 0f;
                string s = Pick(Row.LandState, Row.GlideState, Row.FlyState);
                if (s != null) Play(s);
            }
            m_wasFlying = flying;

            // The take-off state is held for TakeoffAnimS seconds before the fly or glide state
            // takes over.
            if (Phase == "takeoff" && m_phaseT > Row.TakeoffAnimS)
            {
                Phase = "fly";
                string s = Pick(Row.FlyState, Row.GlideState);
                if (s != null) Play(s);
            }
            if (Phase == "fly" && flying)
            {
                // The Glide state where the rig has one and the body moves fast and level.
                Vector3 v = m_rb != null ? m_rb.linearVelocity : Vector3.zero;
                float h = new Vector2(v.x, v.z).magnitude;
                // Glide needs a horizontal speed above 2 and a vertical speed below 0.6 either
                // way. Otherwise the fly state is preferred.
                string want = (h > 2f && Mathf.Abs(v.y) < 0.6f) ? Pick(Row.GlideState, Row.FlyState) : Pick(Row.FlyState, Row.GlideState);
                // A state is played only when it changes, so the cross-fade is not restarted every
                // frame.
                if (want != null && want != PlayedState) Play(want);
            }
            // Needs all three: not flying, LandAnimS elapsed, and standing on the ground. Landing
            // while still in the air keeps the land phase.
            if (Phase == "land" && !flying && m_phaseT > Row.LandAnimS && m_ch.IsOnGround())
            {
                Phase = "ground";
                Play(null);
            }
            if (Phase == "ground")
            {
                // Remember the vanilla walking state, so CrossFade returns to it. Never remember a
                // state that is one of the creature's own fly states.
                var anim = Anim();
                if (anim.isActiveAndEnabled)
                {
                    var cur = anim.GetCurrentAnimatorStateInfo(0);
                    // This is updated every frame on the ground, so the last walking state before
                    // take-off is the one returned to.
                    if (Row == null || !IsOurs(cur)) m_groundHash = cur.shortNameHash;
                }
            }
        }

        bool IsOurs(AnimatorStateInfo si)
        {
            // A null name is matched as "-" so that IsName never gets null.
            return si.IsName(Row.FlyState ?? "-") || si.IsName(Row.GlideState ?? "-")
                || si.IsName(Row.TakeoffState ?? "-") || si.IsName(Row.LandState ?? "-");
        }

        // Debug report: flight flags, altitude and the current animator state.
        public string Status()
        {
            var anim = Anim();
            string a = "none";
            if (anim != null && anim.isActiveAndEnabled)
            {
                var cur = anim.GetCurrentAnimatorStateInfo(0);
                // The first of the row's names that matches the current state is shown. Any other
                // state is shown by its hash.
                a = cur.IsName(Row.FlyState ?? "-") ? Row.FlyState
                    : cur.IsName(Row.GlideState ?? "-") ? Row.GlideState
                    : cur.IsName(Row.TakeoffState ?? "-") ? Row.TakeoffState
                    : cur.IsName(Row.LandState ?? "-") ? Row.LandState
                    : "ground(hash " + cur.shortNameHash + ")";
                if (anim.IsInTransition(0)) a += " (fading)";
            }
            string states = string.Join("/", new[]
                { Row.FlyState, Row.GlideState, Row.TakeoffState, Row.LandState }.Where(Has).ToArray());
            return "IsFlying " + (m_ch != null && m_ch.IsFlying()) + " onGround " + (m_ch != null && m_ch.IsOnGround())
                + " altitude " + Altitude().ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " m"
                + " phase " + Phase + " animator " + a + " fly states in controller [" + states + "] last played "
                + (PlayedState == "" ? "-" : PlayedState) + " assist " + Assist;
        }

        // Is the creature in a state the row says is flying?
        public bool InFlyState()
        {
            var anim = Anim();
            if (anim == null || Row == null) return false;
            var cur = anim.GetCurrentAnimatorStateInfo(0);
            // The landing state is not counted as flying.
            return cur.IsName(Row.FlyState ?? "-") || cur.IsName(Row.GlideState ?? "-")
                || cur.IsName(Row.TakeoffState ?? "-");
        }
    }
}
