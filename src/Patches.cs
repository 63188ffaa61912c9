/*
 * Adjusts combat and movement for the custom races through Harmony hooks. They read the player's
 * race string from Race.Get and per-player flags from a FairyRaceAbilityState component. The
 * Character.Damage prefix scales a hit first when a player is the target, then again when a
 * different player is the attacker; its postfix applies the Half-Orc death save after the damage
 * call. Two more patches add racial speed bonuses to the equipment movement modifier and reduce
 * stamina costs before they are spent.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Outgoing/incoming damage hooks for the custom races and subclasses,
    /// plus the Half-Orc's single-use Relentless Endurance death save.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage", new[] { typeof(HitData) })]
    public static class Character_Damage_RacesExtra_Patch
    {
        // Multipliers compound in the order written: a Runeforged player in Moonblood Hide takes a
        // 100-damage hit as 90, then 63. Any exception is caught and logged, and whatever scaling
        // was already applied stays in place.
        private static void Prefix(Character __instance, ref HitData hit)
        {
            try
            {
                if (hit == null)
                {
                    return;
                }

                // Defensive side (damage taken).
                if (__instance is Player defending)
                {
                    string defenderRace = Race.Get(defending);

                    FairyRaceAbilityState defenderState = defending.GetComponent<FairyRaceAbilityState>();

                    if (defenderRace == "Runeforged")
                    {
                        SubclassMechanics.ScaleAll(ref hit.m_damage, 0.9f);
                    }

                    // Moonblood Hide: 30% resistance to all damage types.
                    if (defenderState != null && defenderState.ShiftKind == "MoonbloodHide")
                    {
                        SubclassMechanics.ScaleAll(ref hit.m_damage, 0.7f);
                    }

                    // Windkin: feather fall negates all fall damage.
                    if (defenderRace == "Windkin")
                    {
                        if (hit.m_hitType == HitData.HitType.Fall)
                        {
                            SubclassMechanics.ScaleAll(ref hit.m_damage, 0f);
                        }
                    }
                    else if (defenderState != null && defenderState.NoFallDamage && hit.m_hitType == HitData.HitType.Fall)
                    {
                        SubclassMechanics.ScaleAll(ref hit.m_damage, 0f);
                    }
                }

                Player attacker = hit.GetAttacker() as Player;
                // Non-player attackers and self-inflicted hits get no offensive bonuses.
                if (attacker == null || attacker == __instance)
                {
                    return;
                }

                // Offensive side (damage dealt).
                string attackerRace = Race.Get(attacker);

                FairyRaceAbilityState state = attacker.GetComponent<FairyRaceAbilityState>();

                bool isWeaponHit = SubclassMechanics.IsWeaponHit(hit);

                if (attackerRace == "HalfOrc" && isWeaponHit)
                {
                    // Savage Assault.
                    SubclassMechanics.ScaleAll(ref hit.m_damage, 1.1f);
                }

                // These multipliers compound too: a Half-Orc weapon hit in Moonblood Fang on a
                // hexed target goes 100, 110, 137.5, then 165. The spirit bonus is added before
                // the hex step runs.
                if (state != null)
                {
                    // Moonblood Fang: +25% damage.
                    if (state.ShiftKind == "MoonbloodFang")
                    {
                        SubclassMechanics.ScaleAll(ref hit.m_damage, 1.25f);
                    }

                    if (state.RadiantSoulActive)
                    {
                        hit.m_damage.m_spirit += 8f * SubclassMechanics.LevelScale(attacker);
                    }

                    // A hexed target takes 20% more damage.
                    if (state.IsRacialHexed(__instance))
                    {
                        SubclassMechanics.ScaleAll(ref hit.m_damage, 1.2f);
                    }
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("Races extra damage hook: " + ex.Message);
            }
        }

        // Relentless Endurance: once, drop to 1 health instead of dying.
        private static void Postfix(Character __instance)
        {
            // Checks health only after the damage call has finished. TryConsumeRelentlessEndurance
            // decides whether the save is still available, and a successful consume sets health to
            // exactly 1.
            if (!(__instance is Player player) || Race.Get(player) != "HalfOrc")
            {
                return;
            }

            if (player.GetHealth() <= 0f)
            {
                FairyRaceAbilityState state = player.GetComponent<FairyRaceAbilityState>();
                if (state != null && state.TryConsumeRelentlessEndurance())
                {
                    player.SetHealth(1f);
                    player.Message(MessageHud.MessageType.Center, FefLoc.L("Relentless Endurance!"), 0, null);
                }
            }
        }
    }

    /// <summary>
    /// Racial movement bonuses: Lionfolk and Satyr move 10% faster,
    /// Moonblood Swift adds another 40%.
    /// </summary>
    [HarmonyPatch(typeof(Player), "GetEquipmentMovementModifier")]
    public static class Player_Movement_RacesExtra_Patch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            // Bonuses add rather than multiply: a Satyr in Moonblood Swift gets +0.5 on top of the
            // equipment modifier.
            string race = Race.Get(__instance);
            if (race == "Lionfolk" || race == "Satyr")
            {
                __result += 0.1f;
            }

            FairyRaceAbilityState state = __instance.GetComponent<FairyRaceAbilityState>();
            if (state != null && state.ShiftKind == "MoonbloodSwift")
            {
                __result += 0.4f;
            }
        }
    }

    /// <summary>
    /// Racial stamina perks: Harefolk use 20% less stamina, Tidekin use
    /// none while swimming, other swim-speed races half.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UseStamina")]
    public static class Player_UseStamina_RacesExtra_Patch
    {
        private static void Prefix(Player __instance, ref float v)
        {
            // Zero or negative costs pass through untouched.
            if (v <= 0f)
            {
                return;
            }

            string race = Race.Get(__instance);
            if (race == "Harefolk")
            {
                // Returns immediately, so Harefolk never receive the swimming reduction below.
                v *= 0.8f;
                return;
            }

            if (race == "Tidekin" && __instance.IsSwimming())
            {
                // v becomes 0 here, and the swim multiplier below leaves it at 0.
                v = 0f;
            }

            if (__instance.IsSwimming())
            {
                // A swim-speed race pays half of a swimming cost of 10: 5.
                v *= 1f - FefRaceBody.SwimStaminaSaving(race);
            }
        }
    }
}
