using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Dev probe: remembers when and from where the player last left a doodad (a saddle, a ship's
    /// helm), so the mount checks can tell why a rider was dropped.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.StopDoodadControl))]
    public static class FefDoodadStopProbe
    {
        public static string Last = "none";

        static void Prefix(Player __instance)
        {
            if (__instance.GetDoodadController() == null) return;
            var caller = new System.Diagnostics.StackFrame(2, false).GetMethod();
            Last = "t=" + Time.time.ToString("0.00") + " by " + (caller != null ? caller.DeclaringType?.Name + "." + caller.Name : "?");
        }
    }
}
