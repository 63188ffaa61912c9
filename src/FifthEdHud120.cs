/*
 * Draws shadowed HUD labels and tracks rests for the local player. A component on each Player
 * counts seated time by a fire or in a tiny hut: a short rest after the required seconds, and a
 * long rest after two minutes in the hut. Harmony patches feed it. Damage from another attacker
 * interrupts the short rest, and waking from sleep grants the long rest, both limited to once per
 * day. The remaining patches add ability score effects: bonus max health, carry weight from STR,
 * and weapon damage scaled by the weapon's ability modifier.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace FairyRace
{
    /// <summary>
    /// Shared HUD text helpers: the game's font and shadowed labels.
    /// </summary>
    public static class FifthEdHud
    {
        /// <summary>
        /// Created lazily on the first draw and shared by every label. Both styles keep the same
        /// font size.
        /// </summary>
        private static GUIStyle s_style;
        private static GUIStyle s_shadow;

        public static Font ValheimFont()
        {
            // Scans every loaded Font on each call and returns the first name match, or null. It
            // is only called when the styles are first built.
            foreach (Font f in Resources.FindObjectsOfTypeAll<Font>())
                if (f != null && f.name.StartsWith("AveriaSerifLibre-Bold", StringComparison.OrdinalIgnoreCase))
                    return f; // the game's own bold serif font
            return null;
        }

        public static void DrawShadowed(Rect r, string text, int fontSize = 15)
        {
            // A new size is copied into both styles so the shadow stays aligned with the text.
            if (s_style != null && s_style.fontSize != fontSize) { s_style.fontSize = fontSize; s_shadow.fontSize = fontSize; }
            if (s_style == null)
            {
                Font f = ValheimFont();
                // Built from GUI.skin, so the first call must happen inside an OnGUI pass.
                s_style = new GUIStyle(GUI.skin.label) { fontSize = fontSize, richText = false, wordWrap = false };
                if (f != null) s_style.font = FefLoc.Font(f);
                s_style.normal.textColor = new Color(1f, 0.82f, 0.45f);
                s_shadow = new GUIStyle(s_style);
                s_shadow.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
            }
            // The shadow is drawn one pixel down and right, first, so the gold text ends up on
            // top.
            GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), FefLoc.L(text), s_shadow);
            GUI.Label(r, FefLoc.L(text), s_style);
        }
    }
    /// <summary>
    /// Short rests in 5e: sit by a fire (or inside a tiny hut) for a while to rest.
    /// Sitting inside a tiny hut for two minutes grants a long rest, once per day.
    /// </summary>
    public class FifthEdRestTracker : MonoBehaviour
    {
        private Player _player;
        /// <summary>
        /// Seconds spent resting in the current short rest. It only grows while seated and resets
        /// whenever the rest is cancelled.
        /// </summary>
        private float _progress;
        private float _nextShortRestAllowed;
        /// <summary>
        /// Time of the last frame spent resting, used by the grace period. The -100 start keeps the
        /// first check from being inside it.
        /// </summary>
        private float _lastRestingAt = -100f;
        /// <summary>
        /// Time the player sat down inside the hut, or -1 when not seated there.
        /// </summary>
        private float _hutSince = -1f;
        private float _lastNotice;
        private bool _started;
        /// <summary>
        /// Static, so Interrupt needs no reference to a tracker. Only the local player's tracker
        /// reads it, within a 0.5 s window.
        /// </summary>
        private static float s_interruptedAt = -100f;
        private const float GraceSeconds = 4f; // brief pauses mustn't reset progress

        private void Awake() => _player = GetComponent<Player>();

        public static void Interrupt() => s_interruptedAt = Time.time;

        /// <summary>
        /// The fraction done, for example 30 of 60 needed seconds gives 0.5. It is 0 before a rest
        /// has started.
        /// </summary>
        public float ShortRestProgress => _started ? Mathf.Clamp01(_progress / FifthEd.ShortRestSecondsFor(_player)) : 0f;

        private void Update()
        {
            // The component is added to every Player, but only the local player's copy acts.
            if (_player == null || _player != Player.m_localPlayer) return;
            // A fire timer under 1 counts as being near a fire.
            bool nearCampfire = _player.m_nearFireTimer < 1f;
            // Long rest at the tiny hut: sitting inside its zone for two minutes.
            bool inHut = FefZone.InZone(_player.transform.position, FairyAbility.TinyHut);
            bool resting = _player.IsSitting() && !_player.IsDead() && !FifthEdDowned.IsDowned(_player)
                && (nearCampfire || inHut);
            if (inHut && _player.IsSitting())
            {
                if (_hutSince < 0f) _hutSince = Time.time;
            }
            else _hutSince = -1f;
            // The hut timer keeps running when a long rest is not allowed today, so this check
            // repeats every frame after 120 s until one is.
            if (_hutSince >= 0f && Time.time - _hutSince >= 120f && FifthEd.CanLongRestToday(_player))
            {
                _hutSince = -1f;
                FifthEd.LongRest(_player);
            }
            // Clearing s_interruptedAt makes one interruption fire once, not for every frame in
            // the 0.5 s window.
            if (_started && Time.time - s_interruptedAt < 0.5f)
            {
                _started = false;
                _progress = 0f;
                s_interruptedAt = -100f;
                _player.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Short rest interrupted!"), 0, null);
            }
            if (Time.time < _nextShortRestAllowed)
            {
                // Tell players why they can't rest: like the 5e DM, who just says so.
                if (resting && Time.time - _lastNotice > 30f)
                {
                    _lastNotice = Time.time;
                    // Rounded up, so 0.2 s left still reads 1 s.
                    int m = Mathf.CeilToInt(_nextShortRestAllowed - Time.time);
                    _player.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Next short rest in " + m + " s"), 0, null);
                }
                _started = false;
                _progress = 0f;
                return;
            }
            if (!resting)
            {
                // Brief knockback/hit must not reset a half-done rest: grace period.
                if (_started && Time.time - _lastRestingAt > GraceSeconds)
                {
                    _started = false;
                    _progress = 0f;
                }
                return;
            }
            _lastRestingAt = Time.time;
            // Recomputed every frame, so a change to the required time applies to a rest already
            // in progress.
            float need = FifthEd.ShortRestSecondsFor(_player);
            if (!_started)
            {
                _started = true;
                _progress = 0f;
                int comfort = _player.GetComfortLevel();
                _player.Message(MessageHud.MessageType.TopLeft,
                    FefLoc.L("Short rest: stay seated by the fire for " + Mathf.RoundToInt(need) + " s" + (FifthEd.ShortRestComfortScaling != null && FifthEd.ShortRestComfortScaling.Value ? " (comfort " + comfort + ")" : "")), 0, null);
                // The starting frame adds no time. Counting begins on the next frame.
                return;
            }
            _progress += Time.deltaTime;
            if (_progress >= need)
            {
                _started = false;
                _progress = 0f;
                // The cooldown starts when the rest completes, and the block above keeps resetting
                // progress until it ends.
                _nextShortRestAllowed = Time.time + FifthEd.ShortRestCooldown.Value;
                _player.Message(MessageHud.MessageType.Center, FefLoc.L(FifthEd.ShortRest(_player)), 0, null);
                FairyJournal.Log(_player, "Took a short rest");
            }
        }
    }

    // Any hit on the player interrupts a short rest.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class FefRest_Damage_Patch
    {
        /// <summary>
        /// Runs before the damage is applied. Only the local player's own hits matter.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            if (__instance == null || __instance != Player.m_localPlayer || hit == null) return;
            Character attacker = null;
            try { attacker = hit.GetAttacker(); } catch { }
            // Hits with no attacker, hits from the player itself, and hits of 0.1 total damage or
            // less don't interrupt.
            if (attacker != null && attacker != __instance && hit.GetTotalDamage() > 0.1f)
                FifthEdRestTracker.Interrupt();
        }
    }
    [HarmonyPatch(typeof(Player), "Awake")]
    public static class Player_Awake_FifthEd_Patch
    {
        /// <summary>
        /// Adds exactly one tracker per Player object.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance.GetComponent<FifthEdRestTracker>() == null)
                __instance.gameObject.AddComponent<FifthEdRestTracker>();
        }
    }
    // Waking from sleep => long rest (once per day).
    [HarmonyPatch(typeof(Player), "SetSleeping")]
    public static class Player_SetSleeping_LongRest_Patch
    {
        /// <summary>
        /// Computed before the call changes state: true only when this call wakes a sleeping
        /// player.
        /// </summary>
        private static void Prefix(Player __instance, bool sleep, out bool __state)
            => __state = __instance.IsSleeping() && !sleep;

        private static void Postfix(Player __instance, bool __state)
        {
            if (!__state || __instance != Player.m_localPlayer) return;
            if (!FifthEd.CanLongRestToday(__instance))
            {
                __instance.Message(MessageHud.MessageType.TopLeft, FefLoc.L("You already took a long rest today."), 0, null);
                return;
            }
            FifthEd.LongRest(__instance);
        }
    }
    // Bonus max health from 5e stats.
    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    public static class Character_MaxHealth_FifthEd_Patch
    {
        /// <summary>
        /// Raises the food-based max health that the method reports through hp.
        /// </summary>
        private static void Postfix(Player __instance, ref float hp)
        {
            if (__instance != null) hp += FifthEd.BonusMaxHealth(__instance);
        }
    }
    // Max carry weight: +10 per STR modifier.
    [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
    public static class Player_Carry_FifthEd_Patch
    {
        /// <summary>
        /// A 0.5 s cache of the STR modifier for one player, since carry weight is queried often.
        /// </summary>
        private static Player s_p;
        private static float s_at;
        private static int s_mod;

        private static void Postfix(Player __instance, ref float __result)
        {
            if (FifthEd.AbilityScoreEffects != null && !FifthEd.AbilityScoreEffects.Value) return;
            // Recomputes for another player, after the cache expires, or when Time.time is more
            // than 1 s before the stored time, which happens when time has restarted.
            if (__instance != s_p || Time.time >= s_at || Time.time < s_at - 1f)
            {
                s_p = __instance; s_at = Time.time + 0.5f;
                s_mod = FifthEd.Mod(__instance, Abil.STR);
            }
            // A STR modifier of +2 adds 20 carry weight. A negative modifier lowers it.
            __result += 10f * s_mod;
        }
    }
    // Weapon ability modifier scales weapon damage: 7% per point, at least half.
    [HarmonyPatch(typeof(Character), "Damage")]
    public static class Character_Damage_FifthEd_Patch
    {
        private static void Prefix(HitData hit)
        {
            if (hit == null || FifthEd.AbilityScoreEffects != null && !FifthEd.AbilityScoreEffects.Value) return;
            if (FairyCombat.CurrentSpell.HasValue) return;
            Player p = Player.m_localPlayer;
            if (p == null || hit.GetAttacker() != p) return;
            // Spells were skipped above. Only hits from the local player reach here, and nothing
            // changes unless the modifier is nonzero and net is true.
            int m = FefWeaponAbility.Mod(p, FefWeaponAbility.WeaponFor(p, hit.m_skill), hit.m_skill, out string axis, out bool net);
            if (!net || m == 0) return;
            // 7% per point of modifier: +3 gives 1.21, -2 gives 0.86, and -8 would give 0.44,
            // which is raised to the 0.5 floor.
            float mult = Mathf.Max(0.5f, 1f + 0.07f * m);
            hit.m_damage.Modify(mult);
        }
    }
}
