using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The game's hotkey hint strip stands down while one of our windows (the ribbon's sections,
    /// the character sheet, a modal) is up, so its hints don't show through. The strip is reached
    /// by name, so a game without it is simply not patched.
    /// </summary>
    [HarmonyPatch]
    public static class FefKeyHintsHide_Patch
    {
        static Type HintsType => AccessTools.TypeByName("KeyHints");

        private static bool Prepare() => HintsType != null && AccessTools.Method(HintsType, "UpdateHints") != null;

        private static MethodBase TargetMethod() => AccessTools.Method(HintsType, "UpdateHints");

        /// <summary>Whether one of our windows is up.</summary>
        public static bool ShouldHide()
        {
            try { return FefRibbon.Visible || FefImgui.ModalUp || FairyCharacterSheetPanel.IsOpen; }
            catch { return false; }
        }

        private static void Postfix(object __instance)
        {
            if (!ShouldHide()) return;
            foreach (GameObject go in Hints(__instance)) if (go != null && go.activeSelf) go.SetActive(false);
        }

        /// <summary>Whether every hint object of the strip is off; count is how many there are.</summary>
        public static bool AllHintsOff(out int count)
        {
            count = 0;
            bool off = true;
            object strip = Instance();
            if (strip == null) return true;
            foreach (GameObject go in Hints(strip))
            {
                if (go == null) continue;
                count++;
                if (go.activeInHierarchy) off = false;
            }
            return off;
        }

        static object Instance()
        {
            Type t = HintsType;
            if (t == null) return null;
            object inst = AccessTools.Field(t, "instance")?.GetValue(null) ?? AccessTools.Property(t, "instance")?.GetValue(null, null);
            return inst ?? UnityEngine.Object.FindObjectOfType(t);
        }

        /// <summary>The strip's hint objects: every GameObject field on it.</summary>
        static System.Collections.Generic.IEnumerable<GameObject> Hints(object strip)
        {
            if (strip == null) yield break;
            foreach (FieldInfo f in strip.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                if (f.FieldType == typeof(GameObject)) yield return f.GetValue(strip) as GameObject;
        }
    }
}
