using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// Swimming gets a downward arrow: Crouch presses the swimmer under the water, Jump brings
    /// them back up. The descent is capped above the ground beneath them. While the head is
    /// under water and the breath is not held, every second costs a twentieth of the player's
    /// max health -- unless the race is amphibious or a water-breathing buff or effect is up.
    public static class FefSwimDive
    {
        public static ConfigEntry<bool> Enabled;

        /// Unset = the game's own Crouch binding.
        public static ConfigEntry<KeyboardShortcut> DownKey;
        /// Unset = the game's own Jump binding.
        public static ConfigEntry<KeyboardShortcut> UpKey;

        /// Metres below the surface the swimmer is being held at.
        public static float Depth;
        /// The player's head is under the water right now.
        public static bool HeadUnder;

        /// Test seam: -1 down, 1 up, 0 neither. Null reads the keyboard and the game binding.
        public static int? TestInput;

        public const float FallbackBreath = 30f;

        private static float s_drownTimer;

        public static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("2 Races", "SwimDive", true, FairyRacePlugin.AdminOnly(
                "Players can swim under water: hold Crouch to dive, Jump to rise. Your head under water means holding your breath."));
            DownKey = FefHotkeys.Bind(cfg, "SwimDown", KeyboardShortcut.Empty, "Held to dive while swimming. Unset = the game's Crouch key (on a pad: the crouch button).");
            UpKey = FefHotkeys.Bind(cfg, "SwimUp", KeyboardShortcut.Empty, "Held to rise while swimming under water. Unset = the game's Jump key (on a pad: the jump button).");
        }

        public static bool On { get { return Enabled == null || Enabled.Value; } }

        /// -1 to go down, 1 to go up, 0: the configured shortcut if bound, else the game's own
        /// input; the pad buttons always count.
        public static int Input(Player p)
        {
            if (TestInput.HasValue) return TestInput.Value;
            // The game's own input check and the typing guard stop the dive keys from moving the
            // swimmer while a menu or chat has focus.
            if (p == null || !p.TakeInput() || FefKeys.Typing) return 0;
            bool down = (Bound(DownKey) ? Held(DownKey) : FairyPad.Holding("Crouch")) || FairyPad.Holding("JoyCrouch");
            bool up = (Bound(UpKey) ? Held(UpKey) : FairyPad.Holding("Jump")) || FairyPad.Holding("JoyJump");
            // Both keys held, or neither, cancels out to 0.
            if (down == up) return 0;
            return up ? 1 : -1;
        }

        private static bool Bound(ConfigEntry<KeyboardShortcut> e) { return e != null && e.Value.MainKey != KeyCode.None; }

        private static bool Held(ConfigEntry<KeyboardShortcut> e)
        {
            if (e == null || e.Value.MainKey == KeyCode.None || !FefKeys.Held(e.Value.MainKey)) return false;
            foreach (KeyCode m in e.Value.Modifiers) if (!UnityEngine.Input.GetKey(m)) return false;
            return true;
        }

        /// The player can breathe under water: the race is amphibious, or a water-breathing
        /// buff or status effect is up.
        public static bool BreathesWater(Player p)
        {
            if (p == null) return false;
            if (FefRaceBody.Amphibious(Race.Get(p))) return true;
            // The buff lookup is guarded, so a failure there still lets the status-effect scan
            // below run.
            try { if (FefSpellData.BuffOn(p, FairyAbility.WaterBreathing)) return true; } catch { }
            SEMan s = p.GetSEMan();
            if (s != null)
                foreach (StatusEffect effect in s.GetStatusEffects())
                    if (effect != null && effect.name != null && effect.name.IndexOf("WaterBreathing", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// The deepest the swimmer can be held keeping `m_swimDepth` above whatever is solid
        /// beneath them: the terrain height under their feet, or a higher collider below them.
        /// Never below zero.
        public static float MaxDepth(Character c)
        {
            Vector3 feet = c.transform.position;
            // The -10000 fallback means no known ground. The raycast below can still raise the
            // floor.
            float floor = -10000f;
            try { if (ZoneSystem.instance != null) floor = ZoneSystem.instance.GetGroundHeight(feet); } catch { }
            // The ray starts 0.5 m above the feet, so a surface at foot level is not missed.
            if (Physics.Raycast(feet + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 200f,
                ZoneSystem.instance != null ? ZoneSystem.instance.m_solidRayMask : ~0, QueryTriggerInteraction.Ignore))
                floor = Mathf.Max(floor, hit.point.y);
            // For example, water at 20, a swim depth of 1.5 and a floor at 10 give 20 - 1.5 - 10 -
            // 0.05 = 8.45 m.
            return Mathf.Max(0, c.GetLiquidLevel() - c.m_swimDepth - floor - 0.05f);
        }

        /// Called right after every swim update, for any character; acts only for the local
        /// player while the dive is on: the keys move `Depth`, and the vertical rigidbody
        /// velocity steers toward it, clamped to one and a half times the swim speed.
        internal static void AfterSwim(Character c, float dt)
        {
            if (!(c is Player p) || p != Player.m_localPlayer) return;
            if (!On) { Depth = 0f; return; }
            float speed = c.m_swimSpeed;
            int dir = Input(p);
            // Up input (dir 1) reduces Depth, and down input increases it.
            Depth = Mathf.Max(0f, Depth - dir * speed * dt);
            Depth = Mathf.Min(Depth, MaxDepth(c));
            // At zero depth the game's own swim code keeps control of the height.
            if (Depth <= 0f) return;
            float surface = c.GetLiquidLevel() - c.m_swimDepth - Depth;
            Rigidbody body = c.m_body;
            if (body == null) return;
            Vector3 v = body.linearVelocity;
            // The gain of 4 gives a velocity proportional to the height error, so the swimmer
            // settles smoothly on the target height.
            v.y = Mathf.Clamp((surface - c.transform.position.y) * 4f, -speed * 1.5f, speed * 1.5f);
            body.linearVelocity = v;
        }

        /// Every frame: the depth resets out of the water, and the player's head reads as under
        /// water (with a small margin) while swimming with the dive on.
        internal static void Tick(Player p)
        {
            if (p == null) return;
            if (!p.IsSwimming() || !On) Depth = 0f;
            HeadUnder = On && p.IsSwimming() && p.m_eye != null && p.m_eye.position.y < p.GetLiquidLevel() - 0.05f;
        }

        /// While the local player's head is under water, once a second a drowning hit takes a
        /// twentieth of the player's max health -- not while the breath is held or the player
        /// breathes water.
        internal static void Drown(Player p, float dt)
        {
            // Any break in the conditions resets the timer, so a hit needs more than one unbroken
            // second under water.
            if (p != Player.m_localPlayer || !HeadUnder || !p.HaveStamina()) { s_drownTimer = 0; return; }
            var state = p.GetComponent<FefRaceBodyState>();
            if (state == null || state.HoldingBreath || BreathesWater(p)) { s_drownTimer = 0; return; }
            s_drownTimer += dt;
            if (s_drownTimer <= 1f) return;
            s_drownTimer = 0;
            var hit = new HitData();
            // Ceil keeps the hit at 1 or more. For example, a max health of 110 gives a hit of 6.
            hit.m_damage.m_damage = Mathf.Ceil(p.GetMaxHealth() / 20f);
            hit.m_point = p.GetCenterPoint();
            hit.m_dir = Vector3.down;
            hit.m_pushForce = 10f;
            hit.m_hitType = HitData.HitType.Drowning;
            p.Damage(hit);
        }
    }

    [HarmonyPatch(typeof(Character), "UpdateSwimming")]
    public static class FefSwimDive_Swim_Patch
    {
        private static void Postfix(Character __instance, float dt)
        {
            // Errors are caught because an exception here would otherwise escape into the game's
            // swim update every frame.
            try { FefSwimDive.AfterSwim(__instance, dt); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Swim dive: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Player), "OnSwimming")]
    public static class FefSwimDive_Drown_Patch
    {
        private static void Postfix(Player __instance, float dt)
        {
            try { FefSwimDive.Drown(__instance, dt); } catch { /* one frame's check */ }
        }
    }

    /// While the swimmer is held under the water, the camera's minimum distance above the
    /// water is lifted for `GetCameraPosition` so the camera can follow them down; it is put
    /// back once the dive ends.
    [HarmonyPatch(typeof(GameCamera), "GetCameraPosition")]
    public static class FefSwimDive_Camera_Patch
    {
        private static float s_saved = float.NaN;

        private static void Prefix(GameCamera __instance)
        {
            if (FefSwimDive.Depth > 0f)
            {
                // The original value is saved only on the first dive frame, so later frames cannot
                // overwrite it with -10000.
                if (float.IsNaN(s_saved)) s_saved = __instance.m_minWaterDistance;
                __instance.m_minWaterDistance = -10000f;
            }
            else if (!float.IsNaN(s_saved))
            {
                __instance.m_minWaterDistance = s_saved;
                s_saved = float.NaN;
            }
        }
    }

    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    public static class FefSwimDive_Fog_Patch
    {
        private static readonly Color s_fog = new Color(0.05f, 0.22f, 0.26f, 1f);

        /// The camera is below the water surface while the player is held under.
        public static bool CameraUnder;

        private static void Postfix(GameCamera __instance)
        {
            try
            {
                Transform tr = __instance != null ? __instance.transform : null;
                CameraUnder = tr != null && FefSwimDive.Depth > 0f &&
                    tr.position.y < Floating.GetLiquidLevel(tr.position, 1f, LiquidType.All) - 0.05f;
                if (!CameraUnder) return;
                RenderSettings.fog = true;
                RenderSettings.fogColor = s_fog;
                // Max only thickens the fog. The fog settings are not restored here, so the game's
                // own update is relied on to set them back.
                RenderSettings.fogDensity = Mathf.Max(RenderSettings.fogDensity, 0.12f);
            }
            catch { CameraUnder = false; }
        }
    }

    /// A light teal wash over the local player's screen while the camera is under water.
    public class FefSwimDiveTint : MonoBehaviour
    {
        private static Texture2D s_tex;

        private void OnGUI()
        {
            // The wash is drawn only on the local player's component, so no other copy paints a
            // second layer.
            if (!FefSwimDive_Fog_Patch.CameraUnder || Player.m_localPlayer == null || Player.m_localPlayer.gameObject != gameObject) return;
            if (s_tex == null)
            {
                s_tex = new Texture2D(1, 1);
                s_tex.SetPixel(0, 0, new Color(0.04f, 0.25f, 0.3f, 0.35f));
                s_tex.Apply();
            }
            // A high GUI.depth draws this behind other GUI layers.
            GUI.depth = 100;
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), s_tex);
        }
    }
}
