/*
 * Checks Character.GetHeight and GetTopPoint on two spawned creatures. A Behir, whose capsule lies
 * along Z, must report a height of about 1.4 m and a top point 1.2 to 1.6 m above its root. A
 * Greyling, whose capsule stands along Y, must match the vanilla formula, which the test works out
 * here from its capsule. SpawnAt places each creature on the ground in front of the player, and
 * Kill removes both after the steps.
 */
using System;
using System.Collections;
using UnityEngine;

namespace FairyRace
{
    // FEF_CAPSULE_TOP_V1 - the self-test for Character.GetHeight /
    // GetTopPoint. A capsule lying along Z (the Behir) stands about 1.4 m
    // tall and its top point rises by about that much over the root; an
    // upright vanilla creature gets exactly the vanilla values.
    public static class FefSelfTest512
    {
        [FefScope("capsuletop", "v512", Doc = "GetTopPoint/GetHeight with a capsule lying along Z (Behir ~1.4 m, top within 1.2-1.6 m of the root) and an upright vanilla creature (Greyling) equal to the vanilla formula")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            Character behir = null, grey = null;
            // 14 m in front of the player, so the creatures spawn apart from the player.
            Vector3 far = player.transform.position + player.transform.forward * 14f;

            yield return Step("capsuletop: Behir height and top point follow the radius, not the length", delegate()
            {
                behir = SpawnAt("FEF_Behir", far);
                E(behir != null, "no FEF_Behir prefab");
                CapsuleCollider cap = behir.m_collider;
                // Unity numbers the capsule direction 0 for X, 1 for Y and 2 for Z.
                E(cap != null && cap.direction == 2, "Behir capsule direction " + (cap == null ? "none" : cap.direction.ToString()));
                float h = behir.GetHeight();
                float topOver = behir.GetTopPoint().y - behir.transform.position.y;
                Log("  Behir capsule length " + cap.height.ToString("0.00") + " radius " + cap.radius.ToString("0.00") +
                    " GetHeight " + h.ToString("0.00") + " top over root " + topOver.ToString("0.00"));
                // The tolerance accepts heights from 1.35 to 1.45.
                E(Math.Abs(h - 1.4f) < 0.05f, "GetHeight " + h);
                E(topOver > 1.2f && topOver < 1.6f, "GetTopPoint over root " + topOver);
            }, 0f);

            yield return Step("capsuletop: an upright vanilla creature is untouched", delegate()
            {
                // Spawned 6 m to the world's right of the Behir, so the two don't overlap.
                grey = SpawnAt("Greyling", far + Vector3.right * 6f);
                E(grey != null, "no Greyling prefab");
                CapsuleCollider cap = grey.m_collider;
                E(cap.direction == 1, "Greyling capsule direction " + cap.direction);
                // The vanilla height is the larger of the length and the diameter. For example, a
                // length of 1.0 and a radius of 0.6 give 1.2.
                float vh = Mathf.Max(cap.height, cap.radius * 2f);
                // The vanilla top is the capsule's world center plus half its length along the
                // visual's up.
                Vector3 vTop = grey.transform.TransformPoint(cap.center) + grey.m_visual.transform.up * (cap.height * 0.5f);
                Log("  Greyling GetHeight " + grey.GetHeight().ToString("0.000") + " want " + vh.ToString("0.000") +
                    " top " + grey.GetTopPoint().ToString("0.00") + " want " + vTop.ToString("0.00"));
                E(Mathf.Abs(grey.GetHeight() - vh) < 0.0001f, "Greyling GetHeight " + grey.GetHeight() + " want " + vh);
                // A squared distance under 0.000001 means the two points are within 1 mm.
                E((grey.GetTopPoint() - vTop).sqrMagnitude < 0.000001f, "Greyling GetTopPoint " + grey.GetTopPoint() + " want " + vTop);
            }, 0f);

            // Kill runs after the last step; behir and grey were assigned inside the step
            // delegates, and Kill returns when one is null.
            Kill(behir);
            Kill(grey);
        }

        static Character SpawnAt(string prefab, Vector3 at)
        {
            // Returns null when the prefab name is not known.
            GameObject pf = ZNetScene.instance.GetPrefab(prefab);
            if (pf == null) { return null; }
            // Lifts the point to 0.3 m above solid ground; if GetSolidHeight throws, the given
            // height is kept.
            try { at.y = ZoneSystem.instance.GetSolidHeight(at) + 0.3f; } catch { }
            return UnityEngine.Object.Instantiate(pf, at, Quaternion.identity).GetComponent<Character>();
        }

        static void Kill(Character c)
        {
            if (c == null) { return; }
            // A networked object is destroyed through its ZNetView; otherwise the GameObject is
            // destroyed directly.
            ZNetView view = c.GetComponent<ZNetView>();
            if (view != null && view.IsValid()) { view.Destroy(); }
            else { UnityEngine.Object.Destroy(c.gameObject); }
        }

        /// <summary>
        /// Throws with the message when a check fails.
        /// </summary>
        static void E(bool ok, string what)
        {
            if (!ok) { throw new Exception(what); }
        }
    }
}
