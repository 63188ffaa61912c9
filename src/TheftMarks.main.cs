using HarmonyLib;

namespace FairyRace
{
    // Every container that wakes up is known to the theft marks.
    [HarmonyPatch(typeof(Container), "Awake")]
    public static class FefTheftMarks_Register_Patch
    {
        /// <summary>
        /// This runs after Container.Awake. The registry is a set, so a repeat Awake adds nothing.
        /// </summary>
        private static void Postfix(Container __instance)
        {
            FefTheftMarks.Register(__instance);
        }
    }
}
