using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // B backs out of the DM window on a gamepad; when the pad GUI handled it, the press is consumed
    // so the inventory behind it does not react as well.
    [HarmonyPatch(typeof(InventoryGui), "Update")]
    public static class FefDmPadBack_Patch
    {
        static void Prefix()
        {
            try
            {
                // Acts only with the DM window open, a gamepad active and B pressed this frame.
                // Errors are swallowed so InventoryGui keeps updating.
                if (!FefDmWindow.IsOpenNow || !FairyPad.GamepadActive() || !ZInput.GetButtonDown("JoyButtonB")) return;
                if (FefPadGui.Owner == "dm" && FefPadGui.TryBack()) ZInput.ResetButtonStatus("JoyButtonB");
            }
            catch { }
        }
    }
}
