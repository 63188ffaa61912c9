/*
 * Measures forearm twist redistribution on a race-body creature during an attack. It turns
 * RaceModel.ForearmTwist on and spawns the creature (Hezrou unless the filter names another)
 * facing the player with its BaseAI components disabled. It checks that the twist step ran and
 * created exactly two FEF_ForeArmTwist_ bones. After StartAttack it samples four angles from the
 * body at the end of each frame for 1.2 s of real time, keeping the largest of each. It then
 * asserts the clip twisted the ForeArm over 30 degrees while the result stayed under 2, the hand
 * error under 0.5 and the skin error under 1.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>FEF_425: forearm twist spread past the wrist. With RaceModel.ForearmTwist on, the
    /// ForeArm's twist against bind stays near zero during the knife attack, two helper bones exist,
    /// the Hand's world rotation is unchanged from the clip's, and helper plus ForeArm agree with the
    /// clip's ForeArm.</summary>
    public static class FefSelfTest425
    {
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        [FefScope("forearmtwist", "v425", new string[] { }, Doc = "forearm twist spread on (RaceModel.ForearmTwist): in the knife attack the ForeArm twist against bind is near zero, the Hand's world rotation and the skin equal the clip's; filter = another creature id")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step,
            Action<string> Log, string filter)
        {
            string id = string.IsNullOrEmpty(filter) ? "Hezrou" : filter;
            FefDevLoop.SoleFloorY = float.NaN;
            // The prior value is kept so the switch can be put back when the test finishes.
            bool was = RaceModel.ForearmTwist;
            GameObject go = null;
            yield return Step("forearmtwist: spawn FEF_" + id + ", switch on", () =>
            {
                var prefab = ZNetScene.instance.GetPrefab("FEF_" + id);
                E(prefab != null, "FEF_" + id + " is not a registered prefab");
                E(prefab.GetComponent<FefRaceModelBody>() != null, "FEF_" + id + " has no race body component");
                RaceModel.ForearmTwist = true;
                var at = player.transform.position + player.transform.forward * 4.0f + Vector3.up * 0.3f;
                go = UnityEngine.Object.Instantiate(prefab, at,
                    Quaternion.LookRotation(-player.transform.forward));
                // Disabling every BaseAI keeps the AI from driving the creature while the attack
                // is measured.
                foreach (var ai in go.GetComponents<BaseAI>()) ai.enabled = false;
            }, 3.0f);
            FefRaceModelBody body = null;
            yield return Step("forearmtwist: the race body is shown and the helper bones exist", () =>
            {
                body = go != null ? go.GetComponent<FefRaceModelBody>() : null;
                E(body != null && body.Shown, "race body not shown: " + RaceModel.Problem);
                // A FaFrames count above zero shows the twist step ran at least once. On failure
                // the message includes ForearmTwistProblem.
                E(body.FaFrames > 0, "the twist step never ran (problem: " + RaceModel.ForearmTwistProblem + ")");
                // Inactive children are searched too, and exactly two transforms with the helper
                // prefix must exist.
                E(go.GetComponentsInChildren<Transform>(true)
                    .Count(t => t.name.StartsWith("FEF_ForeArmTwist_")) == 2, "expected two helper bones");
            }, 0.5f);
            // These are running maxima starting at zero. Each holds the worst angle seen during
            // the attack window.
            float before = 0;
            float after = 0;
            float hand = 0;
            float skin = 0;
            yield return Step("forearmtwist: start the attack", () =>
            {
                var h = go.GetComponent<Humanoid>();
                E(h != null, "no Humanoid");
                E(h.StartAttack(player, false), "StartAttack refused");
            }, 0.05f);
            // Real time keeps the 1.2 s window independent of Time.timeScale.
            float t0 = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - t0 < 1.2f)
            {
                // Readings are taken after each frame has finished. For example, ForeArm twists of
                // 35, 48 and 41 degrees leave before at 48.
                yield return new WaitForEndOfFrame();
                // If the body was never found, the loop stops and all four maxima stay 0, so the
                // 'over 30' check fails.
                if (body == null) break;
                before = Mathf.Max(before, body.FaTwistBeforeDeg);
                after = Mathf.Max(after, body.FaTwistAfterDeg);
                hand = Mathf.Max(hand, body.FaHandErrDeg);
                skin = Mathf.Max(skin, body.FaSkinErrDeg);
            }
            yield return Step("forearmtwist: clip twist " + before.ToString("0.0") + " -> "
                + after.ToString("0.0") + " deg, hand error " + hand.ToString("0.00")
                + ", skin error " + skin.ToString("0.00"), () =>
            {
                Log("  forearmtwist worst over the attack: before " + before.ToString("0.0")
                    + " after " + after.ToString("0.0") + " hand " + hand.ToString("0.00")
                    + " skin " + skin.ToString("0.00") + " deg, lost influences "
                    + (body != null ? body.FaDroppedWeights : -1));
                // The clip must really twist the ForeArm by over 30 degrees. Otherwise the
                // near-zero 'after' check would say nothing about the split.
                E(before > 30.0f, "the knife clip carried only " + before.ToString("0.0")
                    + " deg of ForeArm twist (expected over 30)");
                E(after < 2.0f, "ForeArm twist after the split " + after.ToString("0.0")
                    + " deg (expected near 0)");
                E(hand < 0.5f, "the Hand's world rotation moved " + hand.ToString("0.00") + " deg from the clip's");
                E(skin < 1.0f, "helper+ForeArm differ " + skin.ToString("0.00") + " deg from the clip's ForeArm");
                RaceModel.ForearmTwist = was;
                if (go != null) UnityEngine.Object.Destroy(go);
            }, 0.1f);
            // Restores the switch after the last step. The last step also sets it back before
            // destroying the creature.
            RaceModel.ForearmTwist = was;
        }
    }
}
