/*
 * Registers a routed RPC named "FEF_WorldChase" with a string payload after
 * FefRealmPlusRunner.Ensure runs, passing calls to FefWorldChase.OnRpc once a routed RPC instance
 * exists.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    [HarmonyPatch(typeof(FefRealmPlusRunner), "Ensure")]
    public static class FefWorldChase_Rpc_Patch
    {
        private static void Postfix()
        {
            if (ZRoutedRpc.instance == null) return;
            try
            {
                // An ArgumentException from this registration is ignored.
                ZRoutedRpc.instance.Register<string>("FEF_WorldChase",
                    FefWorldChase.OnRpc);
            }
            catch (ArgumentException)
            {
            }
        }
    }
}
