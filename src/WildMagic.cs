/*
 * Hooks subclass effects into spell spending, spell projectiles, stamina use and the food value
 * total. ChaosSorcery may trigger a wild surge after each successful spend. Projectile damage is
 * boosted for Evocation or Siegesmith when their ladder conditions hold, and otherwise Draconic
 * affinity applies. Thief and raging Berserker pay less stamina. Draconic adds to the food value
 * total based on sorcerer level.
 */
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    [HarmonyPatch(typeof(FairyTraits), nameof(FairyTraits.TrySpend))]
    public static class FairyTraits_TrySpend_Subclass_Patch
    {
        static void Prefix(FairyTraits __instance, ref float eitrCost)
        {
            var p = __instance.GetComponent<Player>();
        }

        static void Postfix(FairyTraits __instance, bool __result, FairyAbility ability)
        {
            // Only a spend that succeeded can lead to a surge.
            if (!__result) return;
            var p = __instance.GetComponent<Player>();
            if (p == null || !Subclass.Is(p, "ChaosSorcery")) return;
            WildMagic.MaybeSurge(p, ability);
        }
    }

    [HarmonyPatch(typeof(FairySpellProjectile), nameof(FairySpellProjectile.Spawn))]
    public static class FairySpellProjectile_Spawn_Subclass_Patch
    {
        static void Prefix(ref HitData.DamageTypes damage, Character attacker)
        {
            var p = attacker as Player;
            if (p == null) return;

            // Damage bumps that ride on the bolt itself.
            if ((Subclass.Is(p, "Evocation") && FefSubclassLadder.EmpoweredEvocation(p)) ||
                (Subclass.Is(p, "Siegesmith") && FefSubclassLadder.ArcaneFirearm(p)))
            {
                SubclassMechanics.ScaleAll(ref damage, 1.25f);
                // Returning here means the Draconic affinity is not also applied to the same bolt.
                return;
            }
            if (Subclass.Is(p, "Draconic"))
                FefSubclassLadder.AffinityScale(p, ref damage);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UseStamina))]
    public static class Player_UseStamina_Subclass_Patch
    {
        static void Prefix(Player __instance, ref float v)
        {
            // Zero or negative stamina costs are left unchanged.
            if (v <= 0f) return;
            if (Subclass.Is(__instance, "Thief")) v *= 0.85f;                      // 15% cheaper
            else if (Subclass.Is(__instance, "Berserker"))
            {
                var cs = __instance.GetComponent<FairyClassState>();
                if (cs != null && cs.RageActive) v *= 0.8f;
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
    public static class Character_MaxHealth_Subclass_Patch
    {
        static void Postfix(Player __instance, ref float hp)
        {
            if (__instance == null) return;
            var p = __instance as Player;
            // Adds 2 per value returned by FefPhbGates.Lvl for Sorcerer, so a return of 5 adds 10.
            if (Subclass.Is(p, "Draconic")) hp += 2f * FefPhbGates.Lvl(p, "Sorcerer");
        }
    }

    public static class WildMagic
    {
        public static void MaybeSurge(Player p, FairyAbility spell) => FefWildSurge.AfterSpell(p, spell);
    }

}
