using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // Armor Training (ease the movement penalty of the armor you wear), plus background and deity perks.

    [HarmonyPatch(typeof(Player), "GetEquipmentMovementModifier")]
    public static class FefFeats120_Speed_Patch
    {
        private static void Postfix (Player __instance, ref float __result)
        {
            if (__instance != Player.m_localPlayer) return;
            FefArmor.ArmorKind kind = FefArmor.Kind(__instance);
            // Training only softens a penalty; a zero or positive modifier is left alone. Heavy
            // and Medium halve it (-0.2 becomes -0.1), and Light removes it.
            if (__result < 0f)
            {
                if (kind == FefArmor.ArmorKind.Heavy && FefFeats120.Owns(__instance, FairyFeat.HeavyArmorTraining)) __result *= 0.5f;
                else if (kind == FefArmor.ArmorKind.Medium && FefFeats120.Owns(__instance, FairyFeat.MediumArmorTraining)) __result *= 0.5f;
                else if (kind == FefArmor.ArmorKind.Light && FefFeats120.Owns(__instance, FairyFeat.LightArmorTraining)) __result = 0f;
            }
            // an Urchin is at home in tight spaces: faster while crouching
            if (__instance.IsCrouching() && FairyBackgrounds.Is(__instance, "Urchin")) __result += 0.3f;
        }
    }
    [HarmonyPatch(typeof(Player), "GetMaxStamina")]
    public static class FefFeats120_Stamina_Patch
    {
        private static void Postfix (Player __instance, ref float __result)
        {
            // The two bonuses stack: a Noble who follows Frigg gets +25 stamina. Frigg's bonus
            // doesn't scale with strength.
            if (FairyBackgrounds.Is(__instance, "Noble")) __result += 10f;     // bred to endure the court: more endurance
            if (FairyDeities.Strength(__instance, "Frigg") > 0f) __result += 15f;   // lady of the house: steady and enduring
        }
    }
    /// <summary>
    /// The type list picks the AddStatusEffect overload that takes a name hash; other overloads
    /// aren't patched.
    /// </summary>
    [HarmonyPatch(typeof(SEMan), "AddStatusEffect", new System.Type[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) })]
    public static class FefBackgrounds_Rested_Patch
    {
        private static void Postfix (SEMan __instance, int nameHash, StatusEffect __result)
        {
            if (__result == null || nameHash != SEMan.s_statusEffectRested) return;
            Player p = __instance.m_character as Player;
            // Lengthens only the Rested effect just added, by 20%; for example, 600 s becomes 720
            // s.
            if (p != null && FairyBackgrounds.Is(p, "Entertainer")) __result.m_ttl *= 1.2f;   // Performance: staying fed and rested is easier
        }
    }

    [HarmonyPatch(typeof(Ship), "GetSailForce")]
    public static class FefBackgrounds_Ship_Patch
    {
        private static void Postfix (Ship __instance, ref Vector3 __result)
        {
            Player p = Player.m_localPlayer;
            // Applies only when the local player is aboard, so every ship they ride in speeds up,
            // whoever steers.
            if (p == null || !__instance.IsPlayerInBoat(p)) return;
            float m = 1f;
            // The bonuses add before scaling: Sailor with Njord gives a factor of 1.25.
            if (FairyBackgrounds.Is(p, "Sailor")) m += 0.15f;     // trim the sail to the wind: a faster boat
            if (FairyDeities.Strength(p, "Njord") > 0f) m += 0.1f;   // lord of ships and sea winds
            __result *= m;
        }
    }

    [HarmonyPatch(typeof(Character), "Damage", new System.Type[] { typeof(HitData) })]
    public static class FefDeities_Damage_Patch  // Hel (more damage at night), Skadi (frost hits harder / you resist it), Ullr (skilled strikes)
    {
        private static void Prefix (Character __instance, HitData hit)
        {
            if (hit == null) return;
            Player me = Player.m_localPlayer;
            if (me == null) return;
            // Outgoing bonuses only apply to hits by the local player on someone else. Hel scales
            // all damage by 1 + 0.1*strength at night; strength 2 gives x1.2.
            if (hit.GetAttacker() == me && __instance != me)
            {
                if (EnvMan.IsNight() && FairyDeities.Strength(me, "Hel") > 0f) hit.m_damage.Modify(1f + 0.1f * FairyDeities.Strength(me, "Hel"));
                float s = FairyDeities.Strength(me, "Skadi");
                if (s > 0f) hit.m_damage.m_frost *= 1f + 0.1f * s;               // she honours the cold: your frost blows bite harder
                float u = FairyDeities.Strength(me, "Ullr");
                if (u > 0f && (hit.m_skill == Skills.SkillType.Bows || hit.m_skill == Skills.SkillType.Crossbows)) hit.m_damage.Modify(1f + 0.1f * u);
            }
            if (__instance == me)
            {
                float s = FairyDeities.Strength(me, "Skadi");
                // Strength 4 or more makes this factor zero or negative, so incoming frost becomes
                // zero or negative.
                if (s > 0f) hit.m_damage.m_frost *= 1f - 0.25f * s;              // and you suffer less of it
            }
        }
    }
}
