using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // An Escape press that a HUD panel used (see Pressed) does not also open the pause menu on the same
    // or the next frame. While any HUD panel is open, Escape is reserved for that panel.
    public static class FefEscGuard
    {
        /// <summary>
        /// Starts at -10 so that Swallow is not true on the first frames merely because frameCount
        /// is near zero.
        /// </summary>
        static int s_frame = -10;

        public static bool Pressed()
        {
            if (!FefKeys.Down(KeyCode.Escape)) return false;
            s_frame = Time.frameCount;
            return true;
        }

        public static bool AnyWindowOpen =>
            FairyInspect.IsOpen || FairyAdventurersLog.IsOpen || FairyStationPicker.IsOpen ||
            FairyTraits.SpellPickerLatched || FairySubclassPicker.IsOpen;

        // true when Menu.Update must not act on this Escape press
        public static bool Swallow => Time.frameCount - s_frame <= 1 || AnyWindowOpen;
    }

    [HarmonyPatch(typeof(Menu), "Update")]
    public static class Menu_Update_FefEscGuard_Patch
    {
        static bool Prefix(Menu __instance)
        {
            // Lets the menu run as usual when it has no root, when it is already shown, or when
            // Escape is not down. Only an Escape press that would open the menu can be swallowed.
            if ((Object)__instance.m_root == (Object)null || __instance.m_root.gameObject.activeSelf || !FefKeys.Down(KeyCode.Escape)) return true;
            return !FefEscGuard.Swallow;
        }
    }
}
