/*
 * Rescales items attached to a hand socket so they keep a steady world size on a race model body,
 * and answers a "gearfit bake" dev command that turns the RaceModel.GearBake flag on or off,
 * reports bake status, or freezes the local player's animator on a sampled clip so arm angles can
 * be read. The patch runs after each AttachItem call and changes only the returned item's local
 * scale. Pose disables the player's animator and leaves it disabled until "pose off" is sent.
 */
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    [HarmonyPatch(typeof(VisEquipment), "AttachItem")]
    public static class FefRaceModel_AttachItem_Patch
    {
        // Held items attached to a hand socket are rescaled so their world scale matches the wearer's hand.
        private static void Postfix(VisEquipment __instance, Transform joint, GameObject __result)
        {
            try
            {
                // Only an item whose parent is the joint itself is touched; items attached deeper
                // in the hierarchy keep their scale.
                if (__result == null || joint == null || __result.transform.parent != joint) { return; }
                FefRaceModelBody body = __instance.GetComponent<FefRaceModelBody>();
                if (body == null || !body.HeldSocket(joint)) { return; }
                // The back shield socket is matched to the left hand's scale; every other held
                // socket uses the right hand.
                Transform hand = (joint == __instance.m_leftHand || joint == __instance.m_backShield) ? __instance.m_leftHand : __instance.m_rightHand;
                if (hand == null) { return; }
                float handScale = hand.lossyScale.x;
                float localScale = __result.transform.lossyScale.x;
                if (handScale < 0.0001f || localScale < 0.000001f) { return; }
                // Only the x component of each lossy scale is compared. For example, a hand scale
                // of 0.5 and an item scale of 1.0 multiply the item's local scale by 0.5, so its
                // world scale becomes 0.5. The guard just above skips near-zero scales so this
                // ratio never divides by almost nothing.
                __result.transform.localScale = __result.transform.localScale * (handScale / localScale);
            }
            catch (System.Exception ex) { Jotunn.Logger.LogWarning("RaceModel held scale failed: " + ex.Message); }
        }
    }
    public static class FefGearBakeDev
    {
        public static string Cmd(string[] a, Player p)
        {
            if (a.Length > 2 && a[2] == "pose") { return Pose(a, p); }
            // Any third word other than "pose", "on" or "off" leaves GearBake unchanged, and the
            // status line is still returned.
            if (a.Length > 2) { if (a[2] == "on" || a[2] == "off") { RaceModel.GearBake = a[2] == "on"; } }
            return "ok gearfit bake " + RaceModel.GearBake + " dir " + RaceModel.BakeDir + " last: " + RaceModel.LastBake;
        }
        // Local euler angles of the arm chain and right upper leg, "-" where a bone is missing.
        private static string ArmProbe(Animator an)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder("[");
            string[] names = new string[] { "RightArm", "RightForeArm", "LeftArm", "LeftForeArm", "RightUpLeg" };
            for (int i = 0; i < names.Length; i++)
            {
                Transform tr = Utils.FindChild(an.transform, names[i], Utils.IterativeSearchType.DepthFirst);
                sb.Append(names[i]).Append('=').Append(tr != null ? tr.localEulerAngles.ToString("F0") : "-").Append(' ');
            }
            return sb.Append(']').ToString();
        }
        // Freezes the local player's animator on one clip sampled at a normalized time; "list" names the clips,
        // "off" turns the animator back on and "probe" reports the arm angles.
        private static string Pose(string[] a, Player p)
        {
            Animator an = p != null ? p.m_animator : null;
            if (an == null || an.runtimeAnimatorController == null) { return "FAIL no player animator"; }
            AnimationClip[] cs = an.runtimeAnimatorController.animationClips;
            if (a.Length < 4) { return "FAIL gearfit bake pose list|off|<clip part> <t>"; }
            if (a[3] == "list")
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder("clips:");
                foreach (AnimationClip c in cs) { sb.Append(' ').Append(c.name).Append('(').Append(c.length.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append(')'); }
                return sb.ToString();
            }
            if (a[3] == "off") { an.enabled = true; return "ok pose off (animator on)"; }
            if (a[3] == "probe") { return "ok pose probe animator " + an.enabled + " " + ArmProbe(an); }
            if (a.Length < 5) { return "FAIL gearfit bake pose <clip part> <t>"; }
            AnimationClip clip = null;
            // The first clip whose name matches exactly, ignoring case, wins. Only if none matches
            // is the first clip containing the text taken. With clips "Run" and "RunFast" and the
            // text "run", "Run" is chosen.
            foreach (AnimationClip c in cs) { if (string.Equals(c.name, a[3], System.StringComparison.OrdinalIgnoreCase)) { clip = c; break; } }
            if (clip == null) { foreach (AnimationClip c in cs) { if (c.name.IndexOf(a[3], System.StringComparison.OrdinalIgnoreCase) >= 0) { clip = c; break; } } }
            if (clip == null) { return "FAIL no clip containing '" + a[3] + "'"; }
            // A value that is not a number throws here, and Pose does not catch it.
            float t = float.Parse(a[4], System.Globalization.CultureInfo.InvariantCulture);
            // The animator is disabled so it does not overwrite the sampled pose. It stays
            // disabled until "pose off" turns it back on.
            an.enabled = false;
            // The time is clamped to 0..1 before scaling, so t=0.5 on a 2.00 s clip samples at
            // 1.00 s and t=1.5 samples the last frame. The reply still prints the unclamped t.
            clip.SampleAnimation(an.gameObject, Mathf.Clamp01(t) * clip.length);
            return "ok pose " + ArmProbe(an) + " " + clip.name + " t=" + t.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " of " + clip.length.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " s (animator frozen)";
        }
    }
}
