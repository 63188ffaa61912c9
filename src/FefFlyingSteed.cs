using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The gryphon: a saddled riding steed on the existing tame/command/feed code.
    /// Flight is ours (velocity lerp) gated on the ride flag; gravity is off while
    /// flying so the body doesn't fall out of the air.
    /// </summary>
    public static class FefFlyingSteed
    {
        public const string Id = "GryphonSteed";
        public static string PrefabName { get { return "FEF_" + Id; } }

        private static readonly Dictionary<int, bool> s_flying = new Dictionary<int, bool>();
        private static readonly Dictionary<int, float> s_hold = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> s_liftAt = new Dictionary<int, float>();
        public const float Climb = 6f;
        public const float Ceiling = 60f;
        public const float StaminaPerSec = 3f;
        public const float Clearance = 4f;

        // Verification
        public static int Takeoffs, Landings, TerrainClimbs, MotionCalls;
        public static float MotionDt;
        public static UnityEngine.Vector3 LastVelIn, LastTarget;
        public static bool TestAscend;        // headless flight test: hold jump
        public static bool TestDescend;       // headless flight test: hold crouch
        public static UnityEngine.Vector3 TestMove;  // headless: steer by setting this
        public static int TakeoffHoldFrames;  // verification: motion skips while the lift-off window runs

        /// <summary>True while this steed is mid-flight (for spells/verification).</summary>
        public static bool Flying(Character c)
        {
            bool on;
            return c != null && s_flying.TryGetValue(c.GetInstanceID(), out on) && on;
        }

        /// <summary>True if this character is a flying-class steed (gryphon or hippogriff),
        /// friend or foe. Cached per instance: the prefab name never changes after spawn.</summary>
        public static bool IsFlyer(Character c)
        {
            if (c == null)
            {
                return false;
            }
            int id = c.GetInstanceID();
            bool flyer;
            if (s_isFlyer.TryGetValue(id, out flyer))
            {
                return flyer;
            }
            // Clearing only costs a recomputation on the next lookup.
            if (s_isFlyer.Count > 4096)
            {
                s_isFlyer.Clear(); // destroyed instances never come back
            }
            flyer = c.gameObject.name.StartsWith(PrefabName, System.StringComparison.Ordinal)
                || FefHippogriffMount.Is(c)
                || FefMount.Flies(c);
            s_isFlyer[id] = flyer;
            return flyer;
        }

        private static readonly Dictionary<int, bool> s_isFlyer = new Dictionary<int, bool>();

        /// <summary>True for the steeds whose Tameable must be kept.</summary>
        public static bool KeepsTameable(string id)
        {
            // Compared against the bare id, not the prefixed prefab name.
            return id == Id || id == "Hippogriff";
        }

        /// <summary>Which flyer the player is riding (null on foot).</summary>
        public static Character RiddenBy(Player p)
        {
            if (p == null)
            {
                return null;
            }
            Sadle s = p.GetDoodadController() as Sadle;
            return s != null ? s.GetCharacter() : null;
        }

        /// <summary>
        /// Rigs the Lox saddle onto our steed prefab: a copy of the saddle with its
        /// visuals stripped, an attach point for the rider and the saddle item to use.
        /// </summary>
        public static void Rig(GameObject prefab, string hover = "Gryphon steed", bool partWings = true, ItemDrop saddleItem = null)
        {
            GameObject lox = PrefabManager.Cache.GetPrefab<GameObject>("Lox");
            Sadle saddle = lox != null ? lox.GetComponentInChildren<Sadle>(true) : null;
            Tameable loxTame = lox != null ? lox.GetComponent<Tameable>() : null;
            Tameable tame = prefab.GetComponent<Tameable>();
            if (saddle == null || tame == null)
            {
                Jotunn.Logger.LogWarning("Flying steed: no lox saddle or no Tameable to rig");
                return;
            }

            // Sitting height comes from the creature's own collider — bodies are
            // built at different scales, so a fixed lift would sit riders in the
            // wrong place.
            float back = 1.1f;
            CapsuleCollider col = prefab.GetComponent<CapsuleCollider>();
            if (col != null)
            {
                // Example: a collider 2 m tall seats the saddle 1.8 m up.
                back = col.height * 0.9f;
            }
            GameObject mount = Object.Instantiate(saddle.gameObject, prefab.transform, false);
            mount.name = "fef_steed_saddle";
            mount.transform.localPosition = new Vector3(0f, back, -0.1f);
            mount.transform.localRotation = Quaternion.identity;
            // Cancels the prefab's scale so the saddle keeps its size: scale 2 gives 0.5; the 0.1
            // floor caps the factor at 10 and avoids dividing by zero.
            mount.transform.localScale = Vector3.one / Mathf.Max(0.1f, prefab.transform.localScale.x);
            // Renderers and mesh filters gone so the steed brings its own coat.
            foreach (Renderer r in mount.GetComponentsInChildren<Renderer>(true))
            {
                // DestroyImmediate removes them at once, before the prefab is ever cloned; a
                // deferred Destroy would still leave them in place at that point.
                Object.DestroyImmediate(r);
            }
            foreach (MeshFilter f in mount.GetComponentsInChildren<MeshFilter>(true))
            {
                Object.DestroyImmediate(f);
            }
            Sadle descr = mount.GetComponent<Sadle>();
            // Seat 15 cm up, facing the way the steed faces.
            Transform attach = new GameObject("fef_steed_attach").transform;
            attach.SetParent(mount.transform, false);
            // Set in world space and scaled by the prefab's height scale, because the mount's own
            // scale is inverted: 15 cm at scale 1 becomes 30 cm at scale 2.
            attach.position = mount.transform.position + Vector3.up * 0.15f * prefab.transform.localScale.y;
            attach.rotation = prefab.transform.rotation;
            descr.m_attachPoint = attach;

            FefSteedSeat seat = mount.AddComponent<FefSteedSeat>();
            seat.Point = attach;
            if (partWings)
            {
                prefab.AddComponent<FefSteedWings>();
            }
            descr.m_hoverText = hover;

            tame.m_saddle = descr;
            // A caller's saddle item wins; otherwise winged steeds use Lox's.
            if (saddleItem != null)
            {
                tame.m_saddleItem = saddleItem;
            }
            else if (partWings && loxTame != null)
            {
                tame.m_saddleItem = loxTame.m_saddleItem;
            }
            tame.m_commandable = true;
            // Starts unsaddled: the saddle shows once one is put on.
            mount.SetActive(false);
        }

        /// <summary>
        /// While this flyer is ridden by the local player, takes over its physics
        /// for take-off, flight and landing.
        /// </summary>
        public static void Motion(Character c, float dt)
        {
            Player p = Player.m_localPlayer;
            // Only the flyer the local player is riding is driven here; any other call clears its
            // flying flag, so a remount always starts on the ground.
            if (p == null || RiddenBy(p) != c || !IsFlyer(c))
            {
                if (c != null)
                {
                    s_flying.Remove(c.GetInstanceID()); // dismounted: back on the ground
                }
                return;
            }
            Rigidbody rb = c.GetComponent<Rigidbody>();
            if (rb == null)
            {
                return;
            }

            bool up = TestAscend || FefKeys.Held(FairyRacePlugin.AscendKey.Value.MainKey);
            bool down = TestDescend || FefKeys.Held(FairyRacePlugin.DescendKey.Value.MainKey);
            int key = c.GetInstanceID();

            bool fly = Flying(c);
            float ground = FefHippoFlight.Below(c.transform.position);
            float height = c.transform.position.y - ground;
            Sadle saddle = Player.m_localPlayer.GetDoodadController() as Sadle;
            // Without a saddle, stamina reads as 100, so the steed never glides down and nothing
            // is drained.
            float stamina = saddle != null ? saddle.GetStamina() : 100f;

            // Take-off needs more than 5 stamina while the glide-down starts at 1 or less, so a
            // steed between the two keeps flying but cannot lift off again once landed.
            if (!fly && up && stamina > 5f)
            {
                fly = true;
                Takeoffs++;
                s_liftAt[key] = Time.time;
            }
            // Holding ascend blocks landing, so the take-off frame (still under 1 m up) cannot
            // land at once; the vertical speed check stops a steed that is still rising from
            // counting as landed.
            if (fly && height < 1f && !up && rb.velocity.y <= 0.1f)
            {
                fly = false; // back on the ground with no climb requested
                Landings++;
            }
            s_flying[key] = fly;

            // Slow wing-beat in the air, normal speed on the ground.
            Animator anim = c.GetComponentInChildren<Animator>();
            // Hippogriffs keep their own wing animation speed.
            if (anim != null && !FefHippogriffMount.Is(c)
                && c.GetComponent<FefHippogriffWings>() == null)
            {
                anim.speed = fly ? 0.3f : 1f;
            }

            if (!fly)
            {
                rb.useGravity = true;
                s_hold.Remove(key);
                return;
            }

            // Lift-off window: just after take-off the flight controller waits
            // and horizontal motion is damped.
            FefMountDef def = FefMount.Of(c);
            float liftAt;
            if (def != null && def.TakeoffHold > 0f
                && s_liftAt.TryGetValue(key, out liftAt)
                && Time.time - liftAt < def.TakeoffHold)
            {
                // During the window gravity stays on and upward speed is cut to zero, so the steed
                // cannot rise before the window ends; horizontal speed is halved on every call.
                rb.useGravity = true;
                Vector3 v = rb.velocity;
                rb.velocity = new Vector3(v.x * 0.5f, Mathf.Min(v.y, 0f), v.z * 0.5f);
                TakeoffHoldFrames++;
                return;
            }

            Vector3 move = TestMove.sqrMagnitude > 0f ? TestMove : FlightInput();
            float speed = c.m_runSpeed * (FefKeys.Held(KeyCode.LeftShift) ? 1.5f : 1f); // same run speed as the ground
            float climb = up ? Climb : down ? -Climb : 0f;
            if (stamina <= 1f)
            {
                climb = -Climb * 0.6f; // gliding down to the ground as stamina runs out
            }
            // The ceiling is measured above the ground under the steed, not as absolute height; it
            // only stops climbing and never pushes the steed down.
            if (height > Ceiling && climb > 0f)
            {
                climb = 0f;
            }

            // Altitude hold: climb input resets the hold; on release the steed
            // steers back to the altitude it held.
            float y = c.transform.position.y;
            float hold;
            // The hold is reset while climbing, descending or gliding, and on the first
            // free-flight frame, since landing removes it.
            if (up || down || stamina <= 1f || !s_hold.TryGetValue(key, out hold))
            {
                hold = y;
            }
            else if (climb == 0f)
            {
                // Example: 2 m below the hold gives a climb of 3; 10 m below is capped at 6; 10 m
                // above gives -6.
                climb = Mathf.Clamp((hold - y) * 1.5f, -6f, Climb);
            }

            // Terrain avoidance: look a little ahead along the horizontal velocity
            // and climb if the ground there comes within the clearance.
            if (!down && stamina > 1f && ZoneSystem.instance != null)
            {
                Vector3 vel = rb.velocity;
                vel.y = 0f;
                // Looks 1.5 s ahead only above 1 m/s of horizontal speed: at 8 m/s that is 12 m
                // ahead; slower, it checks straight below.
                Vector3 ahead = c.transform.position + (vel.sqrMagnitude > 1f ? vel * 1.5f : Vector3.zero);
                float solid;
                if (ZoneSystem.instance.GetSolidHeight(ahead, out solid, 1000) && y - solid < Clearance)
                {
                    climb = Mathf.Max(climb, Climb);
                    // Raising the hold keeps the steed from sinking back to its old altitude once
                    // the ridge is passed.
                    hold = Mathf.Max(hold, y);
                    TerrainClimbs++;
                }
            }
            s_hold[key] = hold;

            Vector3 target = move * speed + Vector3.up * climb;
            rb.useGravity = false;
            MotionCalls++;
            MotionDt += dt;
            LastVelIn = rb.velocity;
            LastTarget = target;
            // Exponential convergence: a fixed fraction of the remaining gap per second,
            // independent of the frame rate.
            rb.velocity = Vector3.Lerp(rb.velocity, target, 1f - Mathf.Exp(-2.5f * dt));

            // Turns only on real steering input, so hovering keeps the current heading.
            if (move.sqrMagnitude > 0.01f)
            {
                c.transform.rotation = Quaternion.Slerp(c.transform.rotation,
                    Quaternion.LookRotation(move), 1f - Mathf.Exp(-3f * dt));
            }

            // Both steed and rider have their recorded air altitude pinned to the current height
            // on each frame, so it never keeps a higher peak from earlier in the flight.
            c.m_maxAirAltitude = c.transform.position.y;
            Player.m_localPlayer.m_maxAirAltitude = Player.m_localPlayer.transform.position.y;

            if (saddle != null)
            {
                // Hovering in place costs nothing — only moving and climbing drain the stamina.
                if (move.sqrMagnitude > 0.01f || climb > 0f)
                {
                    // At 3 per second, 100 stamina lasts about 33 s of moving or climbing flight;
                    // it never goes below 0.
                    saddle.SetStamina(Mathf.Max(0f, stamina - StaminaPerSec * dt));
                }
            }
        }

        private static Vector3 FlightInput()
        {
            float z = 0f;
            float x = 0f;
            // WASD steers the flight itself.
            if (FefKeys.Held(KeyCode.W)) z += 1f;
            if (FefKeys.Held(KeyCode.S)) z -= 1f;
            if (FefKeys.Held(KeyCode.D)) x += 1f;
            if (FefKeys.Held(KeyCode.A)) x -= 1f;
            // Gamepads have no WASD: the left stick steers exactly what these keys do.
            Vector2 pad = FairyPad.LeftStick();
            x += pad.x;
            z += pad.y;
            // No input returns zero before any camera lookup.
            if (Mathf.Abs(z) < 0.001f && Mathf.Abs(x) < 0.001f)
            {
                return Vector3.zero;
            }
            // Flat camera basis; the diagonal clamps to 1.
            Transform cam = GameCamera.instance != null
                ? GameCamera.instance.m_camera.transform
                : Player.m_localPlayer.transform;
            // If the camera looks straight down the flattened axis has zero length and Normalize
            // leaves it zero.
            Vector3 fwd = cam.forward; fwd.y = 0f; fwd.Normalize();
            Vector3 right = cam.right; right.y = 0f; right.Normalize();
            Vector3 dir = fwd * z + right * x;
            // A keyboard diagonal (length 1.41) is scaled to 1; smaller stick input is kept as is,
            // so a light push flies slower.
            return dir.sqrMagnitude > 1f ? dir.normalized : dir;
        }
    }
}
