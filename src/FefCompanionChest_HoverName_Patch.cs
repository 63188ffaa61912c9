/*
 * For containers that FefCompanionChest.Is accepts, replaces the hover name with the localized
 * FefHire.ChestNameFor of FefCompanionChest.Who.
 */
using HarmonyLib;

namespace FairyRace
{
    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverName))]
    public static class FefCompanionChest_HoverName_Patch
    {
        static void Postfix(Container __instance, ref string __result)
        {
            if (FefCompanionChest.Is(__instance))
                __result = FefLoc.L(FefHire.ChestNameFor(FefCompanionChest.Who(__instance)));
        }
    }
}
