using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Lets the FEF inventory take over gamepad group switching
    /// while it owns it; the vanilla path runs otherwise and on any error.</summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateGamepad")]
    public static class FefInventoryPad_Groups_Patch
    {
        /// <summary>
        /// Returning false skips the vanilla gamepad group switching for this call; returning true
        /// leaves it to run.
        /// </summary>
        private static bool Prefix(InventoryGui __instance)
        {
            FefInventoryUi ui = FefInventoryUi.Instance;
            if (ui == null || !ui.PadOwnsGroups(__instance))
                return true;
            // An exception here returns true so the vanilla switching still runs in the same
            // frame.
            try { ui.PadGroups(__instance); }
            catch (System.Exception ex)
            {
                Jotunn.Logger.LogWarning("[FEF inv] pad groups: " + ex.Message);
                return true; // fall back to the vanilla path on any error
            }
            return false;
        }
    }

    /// <summary>Gives the FEF inventory the first look at the B press while
    /// its pad focus is active.</summary>
    [HarmonyPatch(typeof(InventoryGui), "Update")]
    public static class FefInventoryPad_B_Patch
    {
        private static void Prefix()
        {
            FefInventoryUi ui = FefInventoryUi.Instance;
            if (ui == null || !FefInventoryUi.PadFocused) return;
            // Runs before the vanilla Update so the B press is seen first; any error is swallowed
            // so the vanilla Update still runs.
            try { ui.PadEatB(); }
            catch { }
        }
    }
}
