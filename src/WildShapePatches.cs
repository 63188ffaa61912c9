/*
 * Harmony patches that tie wild shape into the player. Awake adds a WildShapeVisual to every
 * player, and the other patches read its Active flag to replace attacks, block dodging, turn death
 * into a revert and skip food updates while a form is worn.
 */
using HarmonyLib;

namespace FairyRace
{
    [HarmonyPatch(typeof(Player), "Awake")]
    public static class Player_Awake_WildShapeVisual_Patch
    {
        private static void Postfix(Player __instance)
        {
            // Checked first, so a player that already has the component does not get a second one.
            if (__instance.GetComponent<WildShapeVisual>() == null)
                __instance.gameObject.AddComponent<WildShapeVisual>();
        }
    }

    // In an animal form the form's own attack replaces the weapon attack.
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    public static class Humanoid_StartAttack_WildShape_Patch
    {
        private static bool Prefix(Humanoid __instance, Character target, bool secondaryAttack)
        {
            if (__instance is Player player)
            {
                WildShapeVisual visual = player.GetComponent<WildShapeVisual>();
                if (visual != null && visual.Active)
                {
                    visual.TriggerAttack(secondaryAttack);
                    // Returning false skips the original StartAttack entirely.
                    return false;
                }
            }
            return true;
        }
    }

    // No dodging while shapeshifted or flying.
    [HarmonyPatch(typeof(Player), "UpdateDodge")]
    public static class Player_UpdateDodge_WildShape_Patch
    {
        private static bool Prefix(Player __instance)
        {
            // Characters other than the local player run the original dodge code unchanged.
            if (__instance != Player.m_localPlayer) return true;
            WildShapeVisual visual = __instance.GetComponent<WildShapeVisual>();
            if (visual != null && visual.Active) return false;
            FairyFlight flight = __instance.GetComponent<FairyFlight>();
            // Flight blocks dodging even outside an animal form.
            if (flight != null && flight.Active) return false;
            return true;
        }
    }

    // A lethal hit in an animal form only reverts the player to their own shape.
    [HarmonyPatch(typeof(Player), "OnDeath")]
    public static class Player_OnDeath_WildShapeRevert_Patch
    {
        private static bool Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return true;
            WildShapeVisual visual = __instance.GetComponent<WildShapeVisual>();
            if (visual == null || !visual.Active) return true;
            // The original death handling does not run; RevertFromLethalHit is called instead.
            visual.RevertFromLethalHit();
            return false;
        }
    }

    // Food timers pause while shapeshifted.
    [HarmonyPatch(typeof(Player), "UpdateFood")]
    public static class Player_UpdateFood_WildShapePause_Patch
    {
        private static bool Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return true;
            WildShapeVisual visual = __instance.GetComponent<WildShapeVisual>();
            // Returning false skips UpdateFood for the local player while a form is active, so
            // food is not updated until the form ends.
            return visual == null || !visual.Active;
        }
    }
}
