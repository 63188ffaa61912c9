/*
 * Hooks realm detail building: the prefix records whether an instance had no details yet, and the
 * postfix runs the second life pass only for that first build, logging any failure as a warning.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Runs the second life pass once a realm instance's details are first built.</summary>
    [HarmonyPatch(typeof(FefRealmBuild), nameof(FefRealmBuild.BuildDetails))]
    public static class FefLife2_Build_Patch
    {
        private static void Prefix(FefRealmBuild.Instance inst, out bool __state)
        {
            // Details that already exist make this false, so a later call on the same instance
            // skips the pass.
            __state = inst != null && inst.Details == null;
        }
        private static void Postfix(FefRealmBuild.Instance inst, bool __state)
        {
            if (!__state || inst == null || inst.Details == null) { return; }
            try { FefLife2.AfterDetails(inst, inst.Details.transform); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Realm Forge: life2: " + e.Message); }
        }
    }
}
