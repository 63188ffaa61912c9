using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Click a chest while an assignment is pending to give it that job.</summary>
    [HarmonyPatch(typeof(Container), "Interact")]
    public static class FefJobs_AssignChest_Patch
    {
        [HarmonyPriority(Priority.High)]
        static bool Prefix(Container __instance, Humanoid character, bool hold, ref bool __result)
        {
            // A held interact, or no pending assignment, leaves the chest to open as usual.
            if (hold || FefJobs.Assigning == null) return true;
            if (!(character is Player p)) return true;
            // Returning false skips the game's own Interact, so the chest does not open while it
            // takes the job.
            if (!FefJobs.TryAssign(__instance, p)) return true;   // not a job chest — normal storage
            // The result reports the click as handled, although the original method never runs.
            __result = true;
            return false;
        }
    }

    /// <summary>Register the job RPCs once the game has started.</summary>
    [HarmonyPatch(typeof(Game), "Start")]
    public static class FefJobs_Rpc_Patch
    {
        /// <summary>
        /// Runs after Game.Start, so the job RPCs are registered once for each game start.
        /// </summary>
        static void Postfix() { FefJobs.RegisterRpcs(); }
    }

    /// <summary>Gear wear: a hireling's armour loses durability each time it is hit, on one
    ///  piece of what it has on, picked at random. Only the owning client does this.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    public static class FefHire_ArmorWear_Patch
    {
        static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                if (FefJobs.GearWear == null || !FefJobs.GearWear.Value || hit == null) return;
                // Only a hireling's own kit, never once downed and never for a brawler.
                if (!__instance.TryGetComponent<FefHireling>(out var hire) || hire.Downed || hire.IsBrawler) return;
                // Only the owner of the network view changes the durability, so a hit is never
                // counted twice across clients.
                if (__instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
                var attacker = hit.GetAttacker();
                if (attacker is Player pl && !pl.IsPVPEnabled()) return;   // no PVP, no wear
                if (attacker != null && attacker.GetComponent<FefHireling>() != null) return; // a hireling's blow is not a fight
                // Physical and elemental damage are added together; a hit doing 0 leaves the
                // armour as it is.
                float dmg = hit.GetTotalPhysicalDamage() + hit.GetTotalElementalDamage();
                if (dmg <= 0f) return;
                var hum = hire.Hum;
                if (hum == null) return;
                var worn = new System.Collections.Generic.List<ItemDrop.ItemData>(4);
                if (hum.m_chestItem != null) worn.Add(hum.m_chestItem);
                if (hum.m_legItem != null) worn.Add(hum.m_legItem);
                if (hum.m_helmetItem != null) worn.Add(hum.m_helmetItem);
                if (hum.m_shoulderItem != null) worn.Add(hum.m_shoulderItem);
                // Pieces that do not use durability are dropped before picking, so the wear always
                // lands on a piece that can wear.
                worn.RemoveAll(i => !i.m_shared.m_useDurability);
                if (worn.Count == 0) return;
                // One random piece takes the blow, at the world's durability rate.
                var piece = worn[UnityEngine.Random.Range(0, worn.Count)];
                // The loss is damage times the world rate, clamped at 0; for example 20 damage at
                // a rate of 0.5 takes 10 off.
                piece.m_durability = Mathf.Max(0f, piece.m_durability - dmg * Game.m_durabilityRate);
            }
            catch { }
        }
    }

    /// <summary>Weapon wear: a hireling's weapon loses durability for every swing, whoever
    ///  it is aimed at, as a player's does.</summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
    public static class FefHire_WeaponWear_Patch
    {
        static void Postfix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon, bool __result)
        {
            try
            {
                // Only an attack that actually started counts, and players are left to the game's
                // own wear.
                if (!__result || weapon == null || character == null || character.IsPlayer()) return;
                if (FefJobs.GearWear == null || !FefJobs.GearWear.Value) return;
                if (!weapon.m_shared.m_useDurability) return;
                // Not for a brawler, and only on the owning client.
                if (!character.TryGetComponent<FefHireling>(out var hw) || hw.IsBrawler) return;
                if (character.m_nview == null || !character.m_nview.IsOwner()) return;
                // Each swing takes the weapon's own drain scaled by the world rate, never going
                // below 0.
                weapon.m_durability = Mathf.Max(0f, weapon.m_durability - weapon.m_shared.m_useDurabilityDrain * Game.m_durabilityRate);
            }
            catch { }
        }
    }
}
