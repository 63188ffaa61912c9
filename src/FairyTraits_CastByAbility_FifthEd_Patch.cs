/*
 * Clears FifthEd's upcast and cast level before each CastByAbility runs, so an earlier cast's
 * values don't carry over.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    [HarmonyPatch(typeof(FairyTraits), "CastByAbility")]
    public static class FairyTraits_CastByAbility_FifthEd_Patch
    {
        private static void Prefix()
        {
            FifthEd.CurrentUpcast = 0;
            FifthEd.CurrentCastLevel = 0;
        }
    }
}
