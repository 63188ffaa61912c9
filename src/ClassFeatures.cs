/*
 * Applies per-frame class features and stat adjustments for players. A FefClassFeatureState
 * component is attached to every Player by the Awake patch, but it acts only for the local player.
 * Each frame it republishes aura data every two seconds and turns the feature key or pad button
 * into using or cycling the selected feature. It also drives the Devil's Sight light and One with
 * Shadows invisibility. Harmony patches then adjust movement speed, stamina cost, fall damage, the
 * food health total and the stealth factor, most of them for the local player alone.
 */
using HarmonyLib;
using UnityEngine;

// Speed and stamina modifiers for the local player.

namespace FairyRace
{
    public class FefClassFeatureState : MonoBehaviour
    {
        Player _player;
        /// <summary>
        /// Time.time at or after which the next aura publish is due; it starts at 0, so the first
        /// local Update publishes at once.
        /// </summary>
        float _nextPublish;
        /// <summary>
        /// Light created by UpdateDevilsSight; it is null while the effect is off.
        /// </summary>
        Light _devilsSight;
        /// <summary>
        /// Position from the previous One with Shadows check, used to measure how far the player
        /// moved since then.
        /// </summary>
        Vector3 _lastPos;

        void Awake()
        {
            _player = GetComponent<Player>();
        }

        void Update()
        {
            // Every player object carries this component, so remote players stop here and only the
            // local player acts.
            if (_player == null || _player != Player.m_localPlayer) return;

            // Auras broadcast every two seconds.
            if (Time.time >= _nextPublish)
            {
                _nextPublish = Time.time + 2f;
                // Exceptions are swallowed so a failed publish cannot stop key handling and the
                // other updates; the timer has already advanced, so the next try comes two seconds
                // later.
                try { FefAuras.Publish(_player); } catch { }
            }

            // Any focused text field or open menu blocks both the feature key and the pad button,
            // so typing never triggers a feature.
            bool blocked = FairyBagOfHolding.SearchFocused || Console.IsVisible()
                || (Chat.instance != null && Chat.instance.HasFocus())
                || TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible()
                || FairyAdventurersLog.IsOpen || StoreGui.IsVisible();
            if (!blocked && FefClassFeatures.FeatureKey != null)
            {
                if (FefKeys.Down(FefClassFeatures.FeatureKey.Value.MainKey))
                {
                    // Shift held with the key cycles which feature is selected; the key alone uses
                    // the selected one.
                    if (FefKeys.Held(KeyCode.LeftShift) || FefKeys.Held(KeyCode.RightShift))
                        FefClassFeatures.CycleFeature(_player);
                    else
                        FefClassFeatures.UseSelected(_player);
                }
            }

            // The pad's class-feature button fires the class feature.
            if (!blocked && FairyPad.Down(FairyPad.ClassFeature)) FefClassFeatures.UseSelected(_player);

            UpdateDevilsSight();
            UpdateOneWithShadows();
        }

        void UpdateDevilsSight()
        {
            // The light is wanted only with the invocation, and then only at night or anywhere in
            // the Mistlands.
            bool want = FefClassFeatures.HasInvocation(_player, "DevilsSight")
                && EnvMan.instance != null
                && (EnvMan.IsNight()
                    || Heightmap.FindBiome(_player.transform.position) == Heightmap.Biome.Mistlands);
            if (want && _devilsSight == null)
            {
                // The light is parented to the player 2.2 units up so it follows them; it is
                // created once when wanted and destroyed when not, rather than toggled.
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
                Object.Destroy(_devilsSight.gameObject);
                _devilsSight = null;
            }
        }

        /// <summary>
        /// Time.time when the player became still in the dark, or -1 while not timing; the checks
        /// below treat any value at or below 0 as not timing.
        /// </summary>
        float _stillSince = -1f;
        void UpdateOneWithShadows()
        {
            if (!FefClassFeatures.HasInvocation(_player, "OneWithShadows")) return;
            Vector3 pos = _player.transform.position;
            // A squared distance of 0.0004 means under 0.02 units moved since the last check, and
            // the player must also be crouching.
            bool still = (pos - _lastPos).sqrMagnitude < 0.0004f && _player.IsCrouching();
            _lastPos = pos;
            bool dark = EnvMan.IsNight()
                || Heightmap.FindBiome(pos) == Heightmap.Biome.Mistlands;
            if (still && dark)
            {
                if (_stillSince < 0f) _stillSince = Time.time;
            }
            else
            {
                // Invisibility is removed only when a stillness that lasted past one second, and
                // so could have granted it, is broken.
                if (_stillSince > 0f && Time.time - _stillSince > 1f)
                    FefCond.Remove(_player, Cond.Invisible); // stirring breaks it
                _stillSince = -1f;
            }
            // Example: crouched and still at night from time 10, at 11.1 the gap exceeds one
            // second and Invisible is applied for 600 seconds. It is not reapplied while present,
            // and moving afterwards removes it through the branch above.
            if (_stillSince > 0f && Time.time - _stillSince > 1f
                && !FefCond.Has(_player, Cond.Invisible))
                FefCond.Apply(_player, Cond.Invisible, 600f);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentMovementModifier))]
    public static class FefClassFeatures_Speed_Patch
    {
        /// <summary>
        /// Adds flat fractions to the equipment movement modifier for the local player. Example: a
        /// level 5 barbarian in non-heavy armour who is dashing gets +0.1 and +0.4, so +0.5, before
        /// the roving bonus and the injury penalty.
        /// </summary>
        static void Postfix(Player __instance, ref float __result)
        {
            if (__instance != Player.m_localPlayer) return;
            // Barbarian 5: +10% speed unless heavy armour is worn.
            if (FefPhbGates.Lvl(__instance, "Barbarian") >= 5
                && FefArmor.Kind(__instance) != FefArmor.ArmorKind.Heavy)
                __result += 0.1f;
            if (FefClassFeatures.WindActive(__instance)) __result += 0.5f;
            if (FefClassFeatures.Dashing(__instance)) __result += 0.4f;
            if (FefClassFeatures.InFavoredTerrain(__instance)) __result += 0.15f;
            __result += FefOptionalFeatures.RovingBonus(__instance);
            // Injuries slow you.
            __result -= FefInjuries.SpeedPenalty(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UseStamina))]
    public static class FefClassFeatures_Stamina_Patch
    {
        /// <summary>
        /// As a prefix it sets the requested cost to zero before the original runs, so no stamina
        /// is paid. Zero or negative costs and other characters pass through unchanged, and the
        /// first matching case returns.
        /// </summary>
        static void Prefix(Player __instance, ref float v)
        {
            if (v <= 0f || __instance != Player.m_localPlayer) return;
            // Action Surge's attacks cost no stamina.
            if (FefClassFeatures.SurgeActive(__instance) && __instance.InAttack())
            { v = 0f; return; }
            if (FefClassFeatures.Dashing(__instance) && __instance.IsRunning())
            { v = 0f; return; }
            if (FefClassFeatures.Disengaged(__instance) && __instance.InDodge()) { v = 0f; }
        }
    }

    // Fall damage: Ascendant Step negates it; a monk's Slow Fall reduces it.
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyFallDamage))]
    public static class FefClassFeatures_Fall_Patch
    {
        static void Postfix(SEMan __instance, ref float damage)
        {
            // Only the local player's fall damage is changed.
            if (!(__instance.m_character is Player p) || p != Player.m_localPlayer) return;
            if (FefClassFeatures.HasInvocation(p, "AscendantStep")) { damage = 0f; return; }
            int mk = FefPhbGates.Lvl(p, "Monk");
            // From monk level 4, damage drops by 6 per monk level and is floored at 0: at level 5
            // a 40-point fall becomes 10.
            if (mk >= 4)
                damage = Mathf.Max(0f, damage - mk * 6f); // PHB Slow Fall
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
    public static class FefBuffs_MaxHealth_Patch
    {
        /// <summary>
        /// Adds 15 to the health output for each buff, so 30 with both; FefBuffs.Has is true only
        /// for the local player, so other players are untouched.
        /// </summary>
        static void Postfix(Player __instance, ref float hp)
        {
            if (FefBuffs.Has(__instance, "FiendishVigor")) hp += 15f;
            if (FefBuffs.Has(__instance, "WarChief")) hp += 15f;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetStealthFactor))]
    public static class FefClassFeatures_Stealth_Patch
    {
        /// <summary>
        /// Cached stealth skill bonus and its refresh time, shared by all calls, so the skill
        /// lookup runs at most about twice a second.
        /// </summary>
        static float s_at;
        static int s_stealth;

        static void Postfix(Player __instance, ref float __result)
        {
            // Hiding takes precedence over Hide in Plain Sight, so the two factors never stack.
            if (FefClassFeatures.Hiding(__instance)) __result *= 0.4f;
            else if (FefPhbKit.HideInPlainSight(__instance)) __result *= 0.5f;
            if (__instance == Player.m_localPlayer)
            {
                // Refreshes when the half second has passed, or when Time.time is more than half a
                // second earlier than when the cache was set, as after the clock restarts.
                if (Time.time >= s_at || Time.time < s_at - 1f)
                { s_at = Time.time + 0.5f; s_stealth = FefSkills.Bonus(__instance, Skill.Stealth); }
                // Each stealth point lowers the factor by 2%, clamped to 0.7–1.1: a bonus of 5
                // gives 0.9, 20 stops at 0.7 and -10 stops at 1.1.
                __result *= Mathf.Clamp(1f - 0.02f * s_stealth, 0.7f, 1.1f);
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
    public static class Player_Awake_FefClassFeatures_Patch
    {
        static void Postfix(Player __instance)
        {
            // The check keeps a repeated Awake on the same object from adding a second component.
            if (__instance.GetComponent<FefClassFeatureState>() == null)
                __instance.gameObject.AddComponent<FefClassFeatureState>();
        }
    }
}
