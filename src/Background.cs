/*
 * Applies background, deity and armor-training bonuses by patching player, ship and character
 * methods, and attaches a component that points Hermits to nearby locations. Each patch asks
 * FairyBackgrounds.Is for a background or FairyDeities.Strength for a deity weight. Postfixes
 * rescale the game's returned value: movement, stamina, the Rested effect and sail force. Prefixes
 * on Damage and Heal change the hit or the heal amount before the game applies it. Two
 * Player.Awake postfixes attach FefFairyBody and FefHermitDiscovery, each at most once per player
 * object.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
    public static class Player_Awake_FairyBody_Patch
    {
        /// <summary>
        /// Runs after the game's Awake; the null check keeps at most one FefFairyBody on each
        /// player object.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance.GetComponent<FefFairyBody>() == null)
                __instance.gameObject.AddComponent<FefFairyBody>();
        }
    }
    [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentMovementModifier))]
    public static class FefFeats120_Speed_Patch
    {
        /// <summary>
        /// A negative __result is a movement penalty from gear. For example, heavy armor at -0.10
        /// with Heavy Armor Training becomes -0.05.
        /// </summary>
        private static void Postfix(Player __instance, ref float __result)
        {
            // Only the local player's modifier is changed; every other Player instance passes
            // through untouched.
            if (!ReferenceEquals(__instance, Player.m_localPlayer)) return;
            // The unarmored/light/medium/heavy tiers come from items. Armor training then halves or removes that
            // tier's movement cost.
            FefArmor.ArmorKind kind = FefArmor.Kind(__instance);
            // Training only shrinks a penalty, so a zero or positive modifier is never altered.
            // Only one branch can match because kind holds a single tier.
            if (__result < 0f)
            {
                if (kind == FefArmor.ArmorKind.Heavy && FefFeats120.Owns(__instance, FairyFeat.HeavyArmorTraining))
                    __result *= 0.5f;
                else if (kind == FefArmor.ArmorKind.Medium && FefFeats120.Owns(__instance, FairyFeat.MediumArmorTraining))
                    __result *= 0.5f;
                else if (kind == FefArmor.ArmorKind.Light && FefFeats120.Owns(__instance, FairyFeat.LightArmorTraining))
                    __result = 0f; // free-wearing light armor
            }
            // Added after the training step and whatever the sign: a trained heavy -0.05 becomes
            // 0.25 while crouching.
            if (__instance.IsCrouching() && FairyBackgrounds.Is(__instance, "Urchin"))
                __result += 0.3f; // Street Urchin: +30% crouch speed
        }
    }
    [HarmonyPatch(typeof(Player), nameof(Player.GetMaxStamina))]
    public static class FefFeats120_Stamina_Patch
    {
        /// <summary>
        /// Applies to any player, not only the local one. The bonuses add flatly, so a Noble with
        /// any Frigg strength gets +25; Frigg's bonus does not grow with strength.
        /// </summary>
        private static void Postfix(Player __instance, ref float __result)
        {
            if (FairyBackgrounds.Is(__instance, "Noble"))
                __result += 10f; // Noble: +10 stamina
            if (FairyDeities.Strength(__instance, "Frigg") > 0f)
                __result += 15f;
        }
    }
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), new[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) })]
    public static class FefBackgrounds_Rested_Patch
    {
        // A null result is skipped, and only the Rested effect is touched. For an Entertainer,
        // m_ttl goes up 20%, so 600 becomes 720.
        private static void Postfix(SEMan __instance, int nameHash, StatusEffect __result)
        {
            if (__result == null) return;
            if (nameHash != SEMan.s_statusEffectRested) return;
            if (__instance.m_character is Player p && FairyBackgrounds.Is(p, "Entertainer"))
                __result.m_ttl *= 1.2f;
        }
    }
    [HarmonyPatch(typeof(Ship), nameof(Ship.GetSailForce))]
    public static class FefBackgrounds_Ship_Patch
    {
        /// <summary>
        /// Applies only while the local player is aboard this ship. The bonuses add into one
        /// multiplier: Sailor plus Njord gives 1.25, not 1.15 × 1.10.
        /// </summary>
        private static void Postfix(Ship __instance, ref Vector3 __result)
        {
            Player p = Player.m_localPlayer;
            if (p == null||!__instance.IsPlayerInBoat(p)) return;
            float mult = 1f;
            if (FairyBackgrounds.Is(p, "Sailor")) mult += 0.15f;
            if (FairyDeities.Strength(p, "Njord") > 0f) mult += 0.10f;
            __result *= mult;
        }
    }
    [HarmonyPatch(typeof(Character), nameof(Character.Damage), new[] { typeof(HitData) })]
    public static class FefDeities_Damage_Patch
    {
        // Runs before the game applies the hit. The first branch covers hits the local player
        // deals to someone else, and the second covers hits the local player takes.
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null) return;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            bool mine = ReferenceEquals(hit.GetAttacker(), p);
            if (mine && !ReferenceEquals(__instance, p))
            {
                // Hel scales every damage type at night: strength 2 gives Modify(1.2).
                if (EnvMan.IsNight() && FairyDeities.Strength(p, "Hel") > 0f)
                    hit.m_damage.Modify(1f + 0.10f * FairyDeities.Strength(p, "Hel"));
                float skadi = FairyDeities.Strength(p, "Skadi");
                // Skadi only raises frost, so a hit with no frost component is unchanged.
                if (skadi > 0f) hit.m_damage.m_frost *= (1f + 0.10f * skadi);
                float ullr = FairyDeities.Strength(p, "Ullr");
                // Ullr applies only to hits made with the Bows or Crossbows skill.
                if (ullr > 0f && (hit.m_skill == Skills.SkillType.Bows || hit.m_skill == Skills.SkillType.Crossbows))
                    hit.m_damage.Modify(1f + 0.10f * ullr);
            }
            if (ReferenceEquals(__instance, p))
            {
                float skadi = FairyDeities.Strength(p, "Skadi");
                // The same Skadi strength cuts incoming frost: strength 1 leaves 75% of it.
                if (skadi > 0f) hit.m_damage.m_frost *= (1f - 0.25f * skadi);
            }
        }
    }
    [HarmonyPatch(typeof(Character), nameof(Character.Heal))]
    public static class FefDeities_Heal_Patch
    {
        /// <summary>
        /// hp is passed by ref, so changing it changes the heal. Baldr is read from the local
        /// player and boosts any player's heal while FairyCombat.CurrentSpell is set. Frey is read
        /// from the healed player. Both multiply, so one of each gives 1.15 × 1.10 = 1.265.
        /// </summary>
        private static void Prefix(Character __instance, ref float hp)
        {
            if (!(__instance is Player p)) return;
            Player local = Player.m_localPlayer;
            if (local != null && FairyDeities.Strength(local, "Baldr") > 0f && FairyCombat.CurrentSpell != null)
                hp *= (1f + 0.15f * FairyDeities.Strength(local, "Baldr"));
            if (FairyDeities.Strength(p, "Frey") > 0f)
                hp *= (1f + 0.10f * FairyDeities.Strength(p, "Frey"));
        }
    }
    /// <summary>
    /// Polls every 10 seconds on the local player and runs the location search at most once per
    /// in-game day.
    /// </summary>
    public class FefHermitDiscovery : MonoBehaviour
    {
        private Player _player;
        private float _next;
        /// <summary>
        /// Starts at -1 so the first check after loading performs a search.
        /// </summary>
        private int _day = -1;
        private void Awake() { _player = GetComponent<Player>(); }
        private void Update()
        {
            if (_player == null||!ReferenceEquals(_player, Player.m_localPlayer)) return;
            if (Time.time < _next) return;
            if (EnvMan.instance == null) return;
            // _next is advanced before the background check, so players who aren't Hermits also
            // pay for only one check every 10 s.
            _next = Time.time + 10f;
            if (!FairyBackgrounds.Is(_player, "Hermit")) return;
            int day = EnvMan.instance.GetDay();
            // _day is updated before the try block, so a search that throws is not retried until
            // the next day.
            if (day == _day) return;
            _day = day;
            try
            {
                // Hermit's Discovery: reveal a nearby dungeon/cave/ruin-type location.
                Vector3 center = _player.transform.position;
                // best starts at 400, so only locations between 60 and 400 m qualify. Each
                // accepted location lowers best, so the loop ends holding the nearest qualifying
                // one.
                float best = 400f;
                ZoneSystem.LocationInstance bestLoc = default;
                bool found = false;
                foreach (ZoneSystem.LocationInstance loc in ZoneSystem.instance.GetLocationList())
                {
                    if (!loc.m_placed || loc.m_location == null) continue;
                    float d = Vector3.Distance(loc.m_position, center);
                    if (d < 60f || d > best) continue;
                    // A missing prefab name becomes empty and matches nothing. The matching is a
                    // case-sensitive substring test.
                    string name = loc.m_location.m_prefabName ?? "";
                    bool notable = name.Contains("Crypt") || name.Contains("Cave") || name.Contains("Ruin")
                        || name.Contains("Tower") || name.Contains("Dungeon") || name.Contains("Mine")
                        || name.Contains("Fort") || name.Contains("Village");
                    if (!notable) continue;
                    best = d; bestLoc = loc; found = true;
                }
                if (found)
                {
                    // Pins the location with a lifetime argument of 600 and reports the distance
                    // rounded to whole metres.
                    FefVisuals.TempPin(bestLoc.m_position, "Discovery", 600f);
                    _player.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Hermit's Discovery: something worth finding lies " + Mathf.RoundToInt(best) + " m away (map)."));
                }
            }
            catch (System.Exception e) { Jotunn.Logger.LogWarning("Hermit discovery: " + e.Message); }
        }
    }
    [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
    public static class Player_Awake_FefFeats120_Patch
    {
        /// <summary>
        /// A separate Awake postfix with the same once-only guard.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance.GetComponent<FefHermitDiscovery>() == null)
                __instance.gameObject.AddComponent<FefHermitDiscovery>();
        }
    }
}
