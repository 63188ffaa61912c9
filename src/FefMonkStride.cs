/*
 * Lets a monk of level 9 or more with no chest armour run on water and up walls. The motion patch
 * calls Tick each frame for the local player. While the player moves, Tick either keeps a hidden
 * collider plate under the feet at the water surface or pushes the player up a wall ahead. It
 * hides the plate whenever the standing case does not hold. TestLiquid and TestMoving override the
 * liquid level and the moving check, and the tick counters record how often each case fired.
 */
using System;
using HarmonyLib;
using UnityEngine;

// Unarmored Movement from monk 9: without chest armour you run across water
// and up walls.

namespace FairyRace
{
    public static class FefMonkStride
    {
        /// <summary>
        /// Passed to FefPhbGates.Has, which compares the monk level against PlayerLevel.Phb of this
        /// value.
        /// </summary>
        public const int Level = 9;
        public const float MaxDepth = 0.9f;
        public const float ClimbSpeed = 3.5f;
        public const float WallNormalY = 0.35f;

        /// <summary>
        /// These counters only ever increase here.
        /// </summary>
        public static int WaterTicks, WallTicks;
        public static float? TestLiquid;
        public static bool TestMoving;
        /// <summary>
        /// A single shared plate, created on first use and reused afterwards.
        /// </summary>
        static GameObject s_plate;

        public static bool Unarmored(Player p)
        {
            // Any equipped chest item counts as armour, and a player with no inventory is not
            // treated as unarmored.
            var inv = (p as Humanoid)?.GetInventory();
            if (inv == null) return false;
            foreach (var it in inv.GetAllItems())
                if (it.m_equipped && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest)
                    return false;
            return true;
        }

        public static bool Has(Player p)
            => p != null && FefPhbGates.Has(p, "Monk", Level) && Unarmored(p);

        // Test hook: TestMoving counts as moving.
        public static bool Moving(Player p) => TestMoving || p.m_moveDir.magnitude > 0.1f;

        public static float? PlateTop
        {
            get
            {
                if (s_plate == null || !s_plate.activeSelf) return null;
                // The plate is centred 0.1 below the surface and is 0.2 tall, so this is its top,
                // equal to the surface level given to Place.
                return s_plate.transform.position.y + 0.1f;
            }
        }

        static bool Free(Player p)
            => !p.IsDead() && !p.IsAttached() && !p.IsRiding() && !p.IsFlying()
               && !p.InIntro() && !FefCond.Incapacitated(p);

        public static void Tick(Player p, float dt)
        {
            bool standing = false;
            if (Has(p) && Free(p) && Moving(p))
            {
                float liquid = TestLiquid ?? p.m_liquidLevel, feet = p.transform.position.y;
                float plate = PlateTop ?? float.MinValue;
                // Example: with feet at 10 and the surface at 10.5, 0.5 is under 0.9 and 10.5 is
                // above 9.75, so the player stands. Water more than 0.9 above the feet, or a
                // surface over 0.25 below them with no plate within 0.3, goes to Climb instead.
                if (liquid > -9000f && liquid - feet < MaxDepth
                    && (liquid > feet - 0.25f || Mathf.Abs(plate - feet) < 0.3f))
                { standing = true; Place(p, liquid); WaterTicks++; }
                else Climb(p);
            }
            // The plate is hidden on any frame without standing, including when the player stops
            // moving, so stopping drops them into the water.
            if (!standing && s_plate != null && s_plate.activeSelf) s_plate.SetActive(false);
        }

        static void Place(Player p, float liquid)
        {
            if (s_plate == null)
            {
                s_plate = new GameObject("FEF_MonkWaterStride");
                // The plate survives scene loads; it uses the "piece" layer when that layer exists
                // and otherwise keeps the default layer.
                UnityEngine.Object.DontDestroyOnLoad(s_plate);
                int piece = LayerMask.NameToLayer("piece");
                if (piece >= 0) s_plate.layer = piece;
                s_plate.AddComponent<BoxCollider>().size = new Vector3(2.4f, 0.2f, 2.4f);
                var rb = s_plate.AddComponent<Rigidbody>();
                // Kinematic without gravity so physics never moves it; only Place positions it.
                rb.isKinematic = true;
                rb.useGravity = false;
            }
            if (!s_plate.activeSelf) s_plate.SetActive(true);
            var f = p.transform.position;
            s_plate.transform.SetPositionAndRotation(
                new Vector3(f.x, liquid - 0.1f, f.z), Quaternion.identity);
            // Sets the recorded peak air height to the current height, so a fall measured later
            // starts from here.
            p.m_maxAirAltitude = f.y;
        }

        static void Climb(Player p)
        {
            if (!p.IsRunning() && !TestMoving) return;
            var rb = p.m_body;
            if (rb == null || p.m_collider == null) return;
            // Uses the horizontal move direction, or the facing direction when not steering; the
            // ray starts half a unit up and reaches just past the collider radius.
            Vector3 dir = p.m_moveDir.sqrMagnitude > 0.01f ? p.m_moveDir.normalized : p.transform.forward;
            dir.y = 0;
            if (dir.sqrMagnitude < 0.01f) return;
            dir.Normalize();
            if (!Physics.Raycast(p.transform.position + Vector3.up * 0.5f, dir, out RaycastHit hit,
                p.m_collider.radius + 0.45f, Character.s_groundRayMask)) return;
            // Climbs only steep surfaces, with a normal Y of at most 0.35, that the player faces
            // closely enough, with a dot of 0.4 or more.
            if (hit.normal.y > WallNormalY || Vector3.Dot(dir, -hit.normal) < 0.4f) return;
            // Upward speed is raised to at least 3.5 and never lowered.
            Vector3 v = rb.linearVelocity; v.y = Mathf.Max(v.y, ClimbSpeed); rb.linearVelocity = v;
            p.m_maxAirAltitude = p.transform.position.y;
            WallTicks++;
        }

        public static void Reset()
        {
            TestLiquid = null; TestMoving = false;
            if (s_plate != null) s_plate.SetActive(false);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.UpdateMotion))]
    public static class FefMonkStride_Motion_Patch
    {
        static void Postfix(Character __instance, float dt)
        {
            if (!(__instance is Player p) || p != Player.m_localPlayer) return;
            // Without monk levels the plate is cleared.
            if (FefPhbGates.Lvl(p, "Monk") <= 0) { FefMonkStride.Reset(); return; }
            // Exceptions are swallowed so a failure never breaks the game's motion update.
            try { FefMonkStride.Tick(p, dt); } catch { }
        }
    }
}
