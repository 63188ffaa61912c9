using HarmonyLib;

namespace FairyRace
{
    // A faerie-fired character can't hide: its stealth factor is kept at 1 or
    // more while the effect is on it.
    [HarmonyPatch(typeof(Character), "GetStealthFactor")]
    public static class Character_GetStealthFactor_FaerieFire_Patch
    {
        private static readonly int FaerieFireHash = "SE_FaerieFire".GetStableHashCode();

        /// <summary>
        /// Only raises the result, never lowers it. A factor of 0.3 becomes 1, while 1.4 stays 1.4.
        /// </summary>
        private static void Postfix(Character __instance, ref float __result)
        {
            SEMan se = __instance.GetSEMan();
            if (se != null && se.HaveStatusEffect(FaerieFireHash))
            {
                __result = UnityEngine.Mathf.Max(__result, 1f);
            }
        }
    }

    // If SE_FaerieFire never got registered through ItemManager, add it to
    // ObjectDB directly. Harmless no-op when it's already there.
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    public static class ObjectDB_Awake_EnsureFaerieFire_Patch
    {
        private static readonly int FaerieFireHash = "SE_FaerieFire".GetStableHashCode();

        private static void Postfix(ObjectDB __instance)
        {
            // Without the bundle, BuildFaerieFireStatusEffect would dereference a null bundle, so
            // the backstop gives up too.
            if (FairyVfx.Bundle == null)
            {
                return;
            }
            // Checked by hash so a copy already registered through ItemManager isn't duplicated.
            if (__instance.GetStatusEffect(FaerieFireHash) != null)
            {
                return;
            }

            var se = FairyRegistration.BuildFaerieFireStatusEffect(out bool iconLoaded);
            __instance.m_StatusEffects.Add(se);
            Jotunn.Logger.LogInfo($"FairyRegistration: ObjectDB.Awake backstop added SE_FaerieFire directly (icon {(iconLoaded ? "loaded OK" : "NOT FOUND in the AssetBundle - m_icon is null")}) - ItemManager's own registration hadn't put it there.");
        }
    }
}
