using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BepInEx.Logging;
using Jotunn.Managers;
using Jotunn.Entities;

namespace FairyRace
{
    // ============================================================================================
    // THE GRYPHON MOUNT.
    //
    // A tamable creature that borrows the lox's saddle and saddle item. While ridden by the local
    // player it takes off with the ascend key, climbs or descends with the ascend/descend keys,
    // moves where the camera looks, and lands when it comes down near the ground. Flying drains
    // the saddle's stamina; an exhausted steed sinks.
    // ============================================================================================
    public static class FefFlyingSteed
    {
        public const string Id = "GryphonSteed";
        /// <summary>
        /// Climb is in m/s; Ceiling is height above the ground in metres; StaminaPerSec is saddle
        /// stamina drained each second.
        /// </summary>
        public const float Climb = 6f, Ceiling = 60f, StaminaPerSec = 3f;
        public static int Takeoffs, Landings;
        /// <summary>
        /// Test flags and the test vector stand in for the keys and movement input when set.
        /// </summary>
        public static bool TestAscend, TestDescend;
        public static Vector3 TestMove;
        public static string PrefabName { get { return "FEF_GryphonSteed"; } }

        /// <summary>
        /// Flying state is keyed by Unity instance ID. An entry is removed whenever the creature is
        /// not ridden by the local player.
        /// </summary>
        private static readonly Dictionary<int, bool> s_flying = new Dictionary<int, bool>();
        public static bool Flying(Character c)
        { bool f; return c != null && s_flying.TryGetValue(c.GetInstanceID(), out f) && f; }
        public static bool IsFlyer(Character c) { return c != null && c.gameObject.name.StartsWith(PrefabName); }
        public static Character RiddenBy(Player p)
        {
            // Returns null unless the player's current doodad controller is a Sadle.
            return p == null ? null : ((p.GetDoodadController() as Sadle) != null ? ((Sadle)p.GetDoodadController()).GetCharacter() : null);
        }

        // ---- the creature ----

        public static void Rig(GameObject prefab)
        {
            // The saddle setup copies the lox's. Without a lox saddle or a Tameable on the prefab,
            // nothing is rigged.
            GameObject lox = PrefabManager.Cache.GetPrefab<GameObject>("Lox");
            Sadle lsadle = lox != null ? lox.GetComponentInChildren<Sadle>(true) : null;
            Tameable ltame = lox != null ? lox.GetComponent<Tameable>() : null;
            Tameable tame = prefab.GetComponent<Tameable>();
            if (lsadle == null || tame == null) { Jotunn.Logger.LogWarning("Flying steed: no lox saddle or no Tameable to rig"); return; }

            // The back height: just under the body collider's top, else a default.
            float back = 1.1f; var col = prefab.GetComponent<CapsuleCollider>(); if (col != null) back = col.height * 0.9f;

            // A copy of the lox saddle, parented to the steed, with its renderers and meshes stripped.
            GameObject saddle = UnityEngine.Object.Instantiate(lsadle.gameObject, prefab.transform, false);
            saddle.name = "fef_steed_saddle";
            saddle.transform.localPosition = new Vector3(0f, back, -0.1f);
            saddle.transform.localRotation = Quaternion.identity;
            // Undoes the prefab's scale so the copied saddle keeps its original size. The 0.1
            // floor avoids dividing by zero or near-zero scale.
            saddle.transform.localScale = Vector3.one / Mathf.Max(0.1f, prefab.transform.localScale.x);
            foreach (Renderer r in saddle.GetComponentsInChildren<Renderer>(true)) UnityEngine.Object.DestroyImmediate(r);
            foreach (MeshFilter f in saddle.GetComponentsInChildren<MeshFilter>(true)) UnityEngine.Object.DestroyImmediate(f);
            Sadle sd = saddle.GetComponent<Sadle>();
            Transform attach = new GameObject("fef_steed_attach").transform;
            attach.SetParent(saddle.transform, false);
            // A 0.15 m lift above the saddle, scaled with the prefab's height.
            attach.position = saddle.transform.position + Vector3.up * 0.15f * prefab.transform.localScale.y;
            attach.rotation = prefab.transform.rotation;
            sd.m_attachPoint = attach;
            // The seat component later moves this point onto the real spine bone once bones are
            // animated.
            saddle.AddComponent<FefSteedSeat>().Point = attach;
            prefab.AddComponent<FefSteedWings>();
            sd.m_hoverText = "Gryphon steed";

            tame.m_saddle = sd;
            if (ltame != null) tame.m_saddleItem = ltame.m_saddleItem;
            tame.m_commandable = true;
            // The saddle stays hidden until the taming code activates it.
            saddle.SetActive(false);
        }

        // ---- flight ----

        public static void Motion(Character c, float dt)
        {
            Player rider = Player.m_localPlayer;
            if (rider == null || RiddenBy(rider) != c || !IsFlyer(c))
            { if (c != null) s_flying.Remove(c.GetInstanceID()); return; }
            Rigidbody rb = c.GetComponent<Rigidbody>();
            if (rb == null) return;
            bool up = TestAscend || FefKeys.Held(FairyRacePlugin.AscendKey.Value.MainKey);
            bool down = TestDescend || FefKeys.Held(FairyRacePlugin.DescendKey.Value.MainKey);
            int id = c.GetInstanceID();
            bool was = Flying(c);
            float ground = c.transform.position.y;
            // If there is no solid hit, the creature's own height is used as ground, so "above" is
            // 0.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(c.transform.position, out float g, 1000)) ground = g;
            float above = c.transform.position.y - ground;
            Sadle sadle = rider.GetDoodadController() as Sadle;
            // With no saddle, stamina counts as full (100) and is never drained.
            float stamina = sadle != null ? sadle.GetStamina() : 100f;

            // Takeoff needs more than 5 stamina.
            if (!was && up && stamina > 5f)
            { was = true; Takeoffs++; }
            // Landing needs all four conditions together: within 1 m of ground, ascend released,
            // and not rising faster than 0.1 m/s.
            if (was && above < 1f && !up && rb.velocity.y <= 0.1f)
            { was = false; Landings++; }
            s_flying[id] = was;

            // The animator runs slower while airborne.
            Animator anim = c.GetComponentInChildren<Animator>();
            if (anim != null)
                anim.speed = was ? 0.3f : 1f;

            // On the ground, gravity is restored and flight control stops.
            if (!was) { rb.useGravity = true; return; }

            Vector3 dir = TestMove.sqrMagnitude > 0f ? TestMove : FlightInput();
            float speed = c.m_runSpeed * (FefKeys.Held(KeyCode.LeftShift) ? 1.5f : 1f);
            float climbRate = up ? Climb : down ? -Climb : 0f;
            // An exhausted steed (stamina 1 or less) is forced down at 3.6 m/s, overriding the
            // ascend key.
            if (stamina <= 1f) climbRate = -3.6f;
            // Above the 60 m ceiling only climbing is stopped; descent still works.
            if (above > Ceiling && climbRate > 0f) climbRate = 0f;
            Vector3 target = dir * speed + Vector3.up * climbRate;
            rb.useGravity = false;
            // Frame-rate-independent smoothing: at 60 fps a step covers about 4% of the gap to the
            // target velocity.
            rb.velocity = Vector3.Lerp(rb.velocity, target, 1f - Mathf.Exp(-2.5f * dt));
            if (dir.sqrMagnitude > 0.01f)
                c.transform.rotation = Quaternion.Slerp(c.transform.rotation, Quaternion.LookRotation(dir), 1f - Mathf.Exp(-3f * dt));
            // Resetting the peak altitude every frame keeps the creature from taking fall damage
            // when flight ends.
            c.m_maxAirAltitude = c.transform.position.y;
            rider.m_maxAirAltitude = rider.transform.position.y;   // no fall damage from flight altitude

            // Hovering in place costs nothing; horizontal movement or climbing drains stamina.
            if (sadle != null && (dir.sqrMagnitude > 0.01f || climbRate > 0f))
                sadle.SetStamina(Mathf.Max(0f, stamina - StaminaPerSec * dt));
        }

        private static Vector3 FlightInput()
        {
            float f = 0f, r = 0f;
            if (FefKeys.Held(KeyCode.W)) f += 1f; if (FefKeys.Held(KeyCode.S)) f -= 1f;
            if (FefKeys.Held(KeyCode.D)) r += 1f; if (FefKeys.Held(KeyCode.A)) r -= 1f;
            // The gamepad's left stick adds to the keys; the move is camera-relative.
            Vector2 stick = FairyPad.LeftStick(); r += stick.x; f += stick.y;
            // With no input, the steed holds position horizontally instead of following the
            // camera.
            if (Mathf.Abs(f) < 0.001f && Mathf.Abs(r) < 0.001f) return Vector3.zero;
            Transform cam = GameCamera.instance != null ? GameCamera.instance.m_camera.transform : Player.m_localPlayer.transform;
            // The camera axes are flattened so looking up or down does not tilt horizontal
            // movement.
            Vector3 fw = cam.forward; fw.y = 0f; fw.Normalize();
            Vector3 rt = cam.right; rt.y = 0f; rt.Normalize();
            Vector3 dir = fw * f + rt * r;
            // Diagonal input is capped at length 1 so it is not faster, while partial stick input
            // stays below full speed.
            return dir.sqrMagnitude > 1f ? dir.normalized : dir;
        }
    }

    // The rider's seat on the gryphon's back. Placed once, in LateUpdate so the animated bones
    // are used: on the spine bone nearest a point between hips and neck, lifted by a tenth of
    // the creature's height.
    public class FefSteedSeat : MonoBehaviour
    {
        public Transform Point;
        public static float LastBackHeight;
        private bool m_done;

        private void LateUpdate()
        {
            if (m_done || Point == null) return;
            Character c = GetComponentInParent<Character>();
            if (c == null) return;
            var smr = c.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r.bones != null && r.bones.Length > 0).OrderByDescending(r => r.bones.Length).FirstOrDefault();
            Transform Find(string[] words) => smr.bones.FirstOrDefault(b => b != null && words.Any(w => b.name.ToLowerInvariant().Contains(w)));
            // The null check has to come before any call to Find, which reads smr's bones.
            if (smr == null) return;
            Transform rump = Find(new[] { "pelvis", "hips", "hip" });
            Transform neck = Find(new[] { "neck" });
            // The first spine bone is the fallback; with hips and neck known, the spine bone
            // nearest a point closer to the neck wins.
            var spines = smr.bones.Where(b => b != null && b.name.ToLowerInvariant().Contains("spine")).ToList();
            Transform spine = spines.FirstOrDefault();
            if (rump != null && neck != null && spines.Count > 0)
            {
                // A point 80% of the way from hips to neck.
                Vector3 mid = Vector3.Lerp(rump.position, neck.position, 0.8f);
                spine = spines.OrderBy(b => (b.position - mid).sqrMagnitude).First();
            }
            if (spine == null) return;
            float back = spine.position.y + c.GetHeight() * 0.1f;
            // Reparenting to the creature keeps the world position, so the seat follows the body
            // and not the saddle object.
            Point.SetParent(c.transform, true);
            Point.position = new Vector3(spine.position.x, back, spine.position.z);
            Point.rotation = c.transform.rotation;
            // The seat's height above the creature's origin.
            LastBackHeight = back - c.transform.position.y;
            // The seat is placed only once; later animation does not move it.
            m_done = true;
        }
    }

    // Wings folded at rest and spread and flapping in flight. The hinge is applied in LateUpdate
    // with a late execution order, after the wing parts have been placed, around each wing's pivot.
    [UnityEngine.DefaultExecutionOrder(3000)]
    public class FefSteedWings : MonoBehaviour
    {
        private Character m_c; private FefCreaturePart m_l, m_r;
        private float m_open, m_phase;
        public static float LastSpread;   // the current open angle
        private void LateUpdate()
        {
            if (m_c == null) m_c = GetComponent<Character>();
            if (m_l == null || m_r == null) foreach (var p in GetComponentsInChildren<FefCreaturePart>(true))
                { if (p.name == "fef_cpart_wingL") m_l = p; else if (p.name == "fef_cpart_wingR") m_r = p; }
            if (m_l == null || m_r == null || m_c == null) return;
            bool air = FefFlyingSteed.Flying(m_c);
            // Wings take about 0.6 s to open or fold fully (1.6 per second).
            m_open = Mathf.MoveTowards(m_open, air ? 1f : 0f, Time.deltaTime * 1.6f);
            Rigidbody rb = m_c.GetComponent<Rigidbody>();
            // Rising at 4 m/s or more gives the fastest, widest flap; falling gives the slowest.
            float vy = rb != null ? Mathf.Clamp01(rb.velocity.y / 4f) : 0f;
            m_phase += Time.deltaTime * Mathf.Lerp(1.3f, 2.2f, vy) * Mathf.PI * 2f;       // the flap
            float flap = Mathf.Sin(m_phase) * Mathf.Lerp(18f, 34f, vy);
            // While open, the angle swings around 75°, for example 75 ± 18° when level.
            float deg = m_open * (75f + flap);
            LastSpread = deg;
            Swing(m_l, "fef_cpart_wingL", -1f, deg);
            Swing(m_r, "fef_cpart_wingR", 1f, deg);
        }
        private static void Swing(FefCreaturePart p, string name, float side, float deg)
        {
            // Place resets the part each frame, so the rotation below applies fresh and does not
            // add up from frame to frame.
            p.Place();
            if (deg < 0.01f || !FefCreaturePartModels.WingPivots.TryGetValue(name, out KeyValuePair<Vector3, Vector3> pivot)) return;
            Transform t = p.transform;
            Vector3 pt = t.TransformPoint(pivot.Key);
            Vector3 ax = t.TransformDirection(pivot.Value).normalized;
            // Opposite signs mirror the two wings.
            t.RotateAround(pt, ax, -side * deg);
        }
    }
}
