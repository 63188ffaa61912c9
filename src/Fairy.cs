using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    public static class InventoryGui_Hide_ResetCharacterSheet_Patch
    {
        /// <summary>
        /// This records whether the inventory was visibly open before Hide runs. With no animator
        /// the value is false.
        /// </summary>
        private static void Prefix(InventoryGui __instance, out bool __state)
        {
            __state = __instance.m_animator != null && __instance.m_animator.GetBool("visible");
        }
        /// <summary>
        /// The reset happens only when Hide actually closed a shown inventory, so Hide calls on an
        /// already closed inventory leave the panel alone.
        /// </summary>
        private static void Postfix(bool __state)
        {
            if (__state)
            {
                FairyCharacterSheetPanel.ResetOnInventoryClose();
            }
        }
    }

    /// <summary>While a search field has focus the inventory's own Update is skipped, so typed keys reach the field.</summary>
    [HarmonyPatch(typeof(InventoryGui), "Update")]
    public static class FairyCharacterSheetPanel_SearchBlocksInventoryKeys_Patch
    {
        /// <summary>
        /// Returning false skips the game's Update, which would otherwise treat typed letters as
        /// inventory hotkeys.
        /// </summary>
        private static bool Prefix()
        {
            return !FairyCharacterSheetPanel.SearchFocused;
        }
    }

    /// <summary>Pad B inside InventoryGui.Update, before the game's own "JoyButtonB" handler: when the panel handles Back, the button press is consumed.</summary>
    [HarmonyPatch(typeof(InventoryGui), "Update")]
    public static class FefLdPadBack_Patch
    {
        private static void Prefix()
        {
            try
            {
                // LdPadBack is called last, so it runs only when B was just pressed with a gamepad
                // while the panel is open.
                if (FairyCharacterSheetPanel.IsOpen && FairyPad.GamepadActive() && ZInput.GetButtonDown("JoyButtonB") && FairyCharacterSheetPanel.LdPadBack())
                {
                    // Clearing the press stops the game's own JoyButtonB handler later in this
                    // Update from also acting on it.
                    ZInput.ResetButtonStatus("JoyButtonB");
                }
            }
            catch { }
        }
    }
}
