using HarmonyLib;
using UnityEngine;
namespace FairyRace
{
/// <summary>A character whose capsule isn't upright (lying down) gets its top point and height from the capsule's radius.</summary>
public static class FefCapsuleOverride
{
    /// <summary>True when the character's capsule doesn't run along the Y axis.</summary>
    public static bool Lying(Character c) => c != null && c.m_collider != null && c.m_collider.direction != 1;
}

[HarmonyPatch(typeof(Character), "GetTopPoint")]
public static class FefCapsuleOverride_TopPoint
{
    private static void Postfix(Character __instance, ref Vector3 __result)
    {
        // Unity's capsule direction 1 is the Y axis; 0 and 2 mean it lies along X or Z.
        if (!FefCapsuleOverride.Lying(__instance)) return;
        Vector3 up = __instance.m_visual != null ? __instance.m_visual.transform.up : __instance.transform.up;
        // This is the capsule centre in world space plus one radius along the visual's up, or the
        // root's up when there is no visual.
        __result = __instance.transform.TransformPoint(__instance.m_collider.center) + up * __instance.m_collider.radius;
    }
}

[HarmonyPatch(typeof(Character), "GetHeight")]
public static class FefCapsuleOverride_Height
{
    private static void Postfix(Character __instance, ref float __result)
    {
        if (!FefCapsuleOverride.Lying(__instance)) return;
        // Lying down, the capsule's vertical extent is its diameter: a radius of 0.4 gives 0.8.
        __result = __instance.m_collider.radius * 2f;
    }
}
}
