/*
 * Keeps class features running for the local player. A component attached to every Player in Awake
 * republishes the aura marks every two seconds, turns the feature key and gamepad button into
 * feature use outside menus and text fields, and maintains the Devil's Sight light and the One
 * with Shadows invisibility. Harmony patches adjust movement speed, stamina cost, fall damage,
 * food-based maximum health and the stealth factor, several of them only for the local player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // Per-player class feature upkeep: publishes the auras, reads the feature
    // hotkey, and runs the invocations that act on their own.
    public class FefClassFeatureState : MonoBehaviour
    {
        private Player _player;
        /// <summary>
        /// A value of -1 means the player is not currently crouched still in darkness; otherwise it
        /// holds the Time.time when that began.
        /// </summary>
        private float _stillSince = -1f;
        /// <summary>
        /// Starts at zero, so the first local Update publishes at once.
        /// </summary>
        private float _nextPublish;
        private Light _devilsSight;
        private Vector3 _lastPos;

        private void Awake() { _player = GetComponent<Player>(); }

        private void Update()
        {
            // The component sits on remote players too, but only the local one is driven from
            // here.
            if (_player == null || _player != Player.m_localPlayer) return;
            if (Time.time >= _nextPublish)
            {
                _nextPublish = Time.time + 2f;
                // A failed publish is swallowed so the key handling below still runs; the next
                // attempt comes two seconds later.
                try { FefAuras.Publish(_player); } catch { }
            }
            // The feature key uses the selected feature; with Shift held it
            // cycles to the next one.
            bool menuTyping = FairyBagOfHolding.SearchFocused || Console.IsVisible()
                || (Chat.instance != null && Chat.instance.HasFocus())
                || TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() || FairyAdventurersLog.IsOpen
                || StoreGui.IsVisible();
            // With no feature key configured, the keyboard path is skipped and only the gamepad
            // button can use a feature.
            if (!menuTyping && FefClassFeatures.FeatureKey != null)
            {
                if (FefKeys.Down(FefClassFeatures.FeatureKey.Value.MainKey))
                {
                    if (FefKeys.Held(KeyCode.LeftShift) || FefKeys.Held(KeyCode.RightShift)) FefClassFeatures.CycleFeature(_player);
                    else FefClassFeatures.UseSelected(_player);
                }
            }
            // The gamepad's class feature button uses the selected feature too,
            // also only outside menus and text fields.
            if (!menuTyping && FairyPad.Down(FairyPad.ClassFeature)) FefClassFeatures.UseSelected(_player);
            UpdateDevilsSight();
            UpdateOneWithShadows();
        }

        // Devil's Sight: the Warlock sees at night and in the Mistlands.
        private void UpdateDevilsSight()
        {
            bool want = FefClassFeatures.HasInvocation(_player, "DevilsSight")
                && EnvMan.instance != null
                && (EnvMan.IsNight() || Heightmap.FindBiome(_player.transform.position) == Heightmap.Biome.Mistlands);
            // The light is created once and parented with worldPositionStays false, so it stays
            // 2.2 units above the player and follows them.
            if (want && _devilsSight == null)
            {
                var go = new GameObject("FEF_DevilsSight");
                go.transform.SetParent(_player.transform, false);
                go.transform.localPosition = Vector3.up * 2.2f;
                _devilsSight = go.AddComponent<Light>();
                _devilsSight.type = LightType.Point;
                _devilsSight.range = 28f;
                _devilsSight.intensity = 0.55f;
                _devilsSight.color = new Color(0.75f, 0.8f, 1f);
                _devilsSight.shadows = LightShadows.None;
            }
            else if (!want && _devilsSight != null)
            {
                // Destroying the GameObject rather than the Light also removes the child object
                // created for it.
                Destroy(_devilsSight.gameObject);
                _devilsSight = null;
            }
        }

        // One with Shadows: crouching still in darkness long enough, the shadows take you.
        private void UpdateOneWithShadows()
        {
            if (!FefClassFeatures.HasInvocation(_player, "OneWithShadows")) return;
            var p = _player.transform.position;
            // A squared move below 0.0004 means less than 0.02 units since the previous frame, and
            // the player must also be crouching.
            bool still = (p - _lastPos).sqrMagnitude < 0.0004f && _player.IsCrouching();
            _lastPos = p;
            bool dark = EnvMan.IsNight() || Heightmap.FindBiome(p) == Heightmap.Biome.Mistlands;
            if (still && dark)
            {
                if (_stillSince < 0f) _stillSince = Time.time;
            }
            else
            {
                // Invisibility is removed only when it would have been granted, meaning more than
                // a second of stillness, so a brief shuffle before that second leaves other
                // invisibility alone.
                if (_stillSince > 0f && Time.time - _stillSince > 1f) FefCond.Remove(_player, Cond.Invisible);
                _stillSince = -1f;
            }
            // Example: crouching still at night from t=10 applies 600 s of invisibility on the
            // first frame after t=11. It is re-applied if something else removes it while the
            // player stays still.
            if (_stillSince > 0f && Time.time - _stillSince > 1f && !FefCond.Has(_player, Cond.Invisible))
                FefCond.Apply(_player, Cond.Invisible, 600f);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentMovementModifier))]
    public static class FefClassFeatures_Speed_Patch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            if (__instance != Player.m_localPlayer) return;
            string cls = PlayerClass.Get(__instance);
            int lvl = PlayerLevel.Level(__instance);

            // Example: a level 5 Barbarian in light armor under Wind Form gets 0.1 + 0.5 = 0.6
            // added to the modifier.
            if (cls == "Barbarian" && lvl >= 5 && FefArmor.Kind(__instance) != FefArmor.ArmorKind.Heavy) __result += 0.1f;
            if (FefClassFeatures.WindActive(__instance)) __result += 0.5f;   // the Wind Form walks faster
            if (FefClassFeatures.Dashing(__instance)) __result += 0.4f;      // Action Surge leaves you speed to burn
            if (FefClassFeatures.InFavoredTerrain(__instance)) __result += 0.15f;  // walking your own ground
            __result += FefOptionalFeatures.RovingBonus(__instance);
            __result -= FefInjuries.SpeedPenalty(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UseStamina))]
    public static class FefClassFeatures_Stamina_Patch
    {
        private static void Prefix(Player __instance, ref float v)
        {
            // Zero or negative costs pass unchanged. Each early return zeroes the whole cost, so
            // the first matching condition decides the result.
            if (v <= 0f || __instance != Player.m_localPlayer) return;
            if (FefClassFeatures.SurgeActive(__instance) && __instance.InAttack()) { v = 0f; return; }
            if (FefClassFeatures.Dashing(__instance) && __instance.IsRunning()) { v = 0f; return; }
            if (FefClassFeatures.Disengaged(__instance) && __instance.InDodge()) v = 0f;
        }
    }

    // Slow Fall (Monk) and Ascendant Step.
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyFallDamage))]
    public static class FefClassFeatures_Fall_Patch
    {
        private static void Postfix(SEMan __instance, ref float damage)
        {
            // Only the local player's falls.
            if (!(__instance.m_character is Player p) || p != Player.m_localPlayer) return;
            // Ascendant Step is checked first and cancels all fall damage, so the Monk reduction
            // never combines with it.
            if (FefClassFeatures.HasInvocation(p, "AscendantStep")) { damage = 0f; return; }
            // Example: a level 5 Monk takes 30 less. A 25-point fall becomes 0 because of the
            // clamp, rather than -5.
            if (PlayerClass.Get(p) == "Monk" && PlayerLevel.Level(p) >= 4)
                damage = Mathf.Max(0f, damage - PlayerLevel.Level(p) * 6f);
        }
    }

    // Fiendish Vigor adds 15 to maximum health while it lasts.
    [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
    public static class FefBuffs_MaxHealth_Patch
    {
        private static void Postfix(Player __instance, ref float hp)
        {
            // Has is true only for the local player, so remote players' maximum health is
            // unaffected.
            if (FefBuffs.Has(__instance, "FiendishVigor")) hp += 15f;
        }
    }

    // Hiding lowers the stealth factor, and the Stealth skill bonus scales it.
    [HarmonyPatch(typeof(Player), nameof(Player.GetStealthFactor))]
    public static class FefClassFeatures_Stealth_Patch
    {
        /// <summary>
        /// s_at is the time of the next refresh, and s_stealth is the cached Stealth skill bonus.
        /// </summary>
        private static float s_at; private static int s_stealth;

        private static void Postfix(Player __instance, ref float __result)
        {
            // Hiding applies to any player, not only the local one.
            if (FefClassFeatures.Hiding(__instance)) __result *= 0.4f;
            if (__instance == Player.m_localPlayer)
            {
                // The bonus is re-read every half second. It is also re-read when the stored
                // deadline is more than a second ahead, which a normal half-second deadline never
                // is.
                if (Time.time >= s_at || Time.time < s_at - 1f) { s_at = Time.time + 0.5f; s_stealth = FefSkills.Bonus(__instance, Skill.Stealth); }
                // Example: a bonus of 5 gives a multiplier of 0.9. A bonus of 20 gives 0.6,
                // clamped up to 0.7, and a bonus of -10 gives 1.2, clamped down to 1.1.
                __result *= Mathf.Clamp(1f - 0.02f * s_stealth, 0.7f, 1.1f);
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
    public static class Player_Awake_FefClassFeatures_Patch
    {
        private static void Postfix(Player __instance)
        {
            // The check prevents a second state component if Awake runs again on the same object.
            if (__instance.GetComponent<FefClassFeatureState>() == null) __instance.gameObject.AddComponent<FefClassFeatureState>();
        }
    }
}
