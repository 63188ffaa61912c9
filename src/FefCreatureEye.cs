using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // Creatures whose eye transform is missing, not their own child, or below half the height of
    // their capsule get a "fef_eye" point near the top of the capsule.
    public static class FefCreatureEye
    {
        // Top of the creature's capsule collider in local space, or 0 without one.
        internal static float TopY(Character c)
        {
            var ca = c.GetComponent<CapsuleCollider>();
            if (ca == null) return 0f;
            // A capsule with center y 1 and height 2 has its top at 2. A capsule shorter than its
            // diameter uses its radius.
            return ca.center.y + Mathf.Max(ca.height * 0.5f, ca.radius);
        }

        internal static bool EyeOk(Character c)
        {
            var e = c.m_eye;
            if (e == null || e == c.transform || !e.IsChildOf(c.transform)) return false;
            float top = TopY(c);
            // With no usable capsule, any child eye is accepted. Otherwise a top of 2 needs an eye
            // at local y 1 or higher.
            return top <= 0.1f || c.transform.InverseTransformPoint(e.position).y >= top * 0.5f;
        }

        internal static bool Ensure(Character c)
        {
            if (c == null || c is Player || EyeOk(c)) return false;
            float top = TopY(c);
            var col = c.GetComponent<CapsuleCollider>();
            // An existing fef_eye is reused, so repeated calls never add a second point.
            var tr = c.transform.Find("fef_eye");
            if (tr == null)
            {
                tr = new GameObject("fef_eye").transform;
                tr.SetParent(c.transform, false);
            }
            // The eye goes at 90% of the top (1.8 for a top of 2), or 1.5 up when there is no
            // capsule.
            tr.localPosition = new Vector3(col != null ? col.center.x : 0f, top > 0.1f ? top * 0.9f : 1.5f,
                col != null ? col.center.z : 0f);
            tr.localRotation = Quaternion.identity;
            c.m_eye = tr;
            return true;
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    public static class FefCreatureEye_Awake_Patch
    {
        /// <summary>
        /// Running last lets other Awake postfixes set m_eye first, so only an eye still unusable
        /// is replaced.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Character __instance)
        {
            if (__instance == null || __instance is Player || __instance.GetComponent<FefMonster>() == null
                || __instance.GetComponent<BaseAI>() == null) return;
            FefCreatureEye.Ensure(__instance);
        }
    }
}
