/*
 * Runs the dev photo helpers through a fixed sequence of steps. The first step checks the pure
 * BesideDistance rule, and the second measures DrawnBounds on a scaled cube created 40 m above the
 * player. The same step pins the cube with HoldSet. Later steps move it, check in the following
 * step that the pin pulled it back, release it, move it again and check that it stays. The order
 * matters, because each check relies on the move made in the step before it and on the dummy and
 * at locals.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FairyRace
{
    /// <summary>
    /// v489 self-test: the dev photo helpers report the drawn size and hold a
    /// creature still for a fixed photo. Checked are the pure distance rule, the
    /// drawn-bounds measurement on a known cube, and a pinned dummy staying put
    /// while it is pushed - then unpinned free again.
    /// </summary>
    public static class FefSelfTest489
    {
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        [FefScopeAttribute("devhold", "v489", new string[] { }, Doc = "dev photo helpers: chold pins a creature in place, cheight beside distance clears a wide body")]
        public static System.Collections.IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            GameObject dummy = null;
            Vector3 at = Vector3.zero;

            yield return Step("devhold: pure distance rule", () =>
            {
                // Mathf.Approximately is used for an exact comparison with 1.8.
                E(Mathf.Approximately(FefDevLoop.BesideDistance(0.5f), 1.8f), "a thin body keeps the old 1.8 m: " + FefDevLoop.BesideDistance(0.5f));
                E(FefDevLoop.BesideDistance(6f) >= 3.9f, "a 6 m deep body needs at least 3.9 m: " + FefDevLoop.BesideDistance(6f));
                // Mirrored depths must give the same distance.
                E(FefDevLoop.BesideDistance(-6f) == FefDevLoop.BesideDistance(6f), "the sign of the depth does not matter");
            }, 0.1f);

            yield return Step("devhold: drawn bounds of a 4 m wide cube", () =>
            {
                dummy = GameObject.CreatePrimitive(PrimitiveType.Cube);
                dummy.name = "FefDevHoldDummy";
                dummy.transform.position = player.transform.position + Vector3.up * 40f;
                // Scaling the unit cube gives a 4 m depth along z, which DrawnBounds must report.
                dummy.transform.localScale = new Vector3(4f, 1f, 4f);
                UnityEngine.Object.Destroy(dummy.GetComponent<Collider>());
                at = dummy.transform.position;
                Bounds b = FefDevLoop.DrawnBounds(dummy);
                E(Mathf.Abs(b.size.z - 4f) < 0.05f, "drawn depth " + b.size.z);
                // HoldSet returns text that is written to the log.
                Log("  " + FefDevLoop.HoldSet(dummy, true));
            }, 0.1f);

            yield return Step("devhold: a pushed pinned body is back at the pin one frame later", () =>
            {
                // Only moves the cube; the check is in the next step, so the pin has to restore it
                // in between.
                dummy.transform.position = at + new Vector3(5f, 7f, 0f);
            }, 0.2f);

            yield return Step("devhold: held", () =>
            {
                // Back within 1 mm of the pin position.
                E(dummy != null && (dummy.transform.position - at).magnitude < 0.001f, "moved to " + dummy.transform.position);
            }, 0.1f);

            yield return Step("devhold: released body moves again", () =>
            {
                Log("  " + FefDevLoop.HoldSet(dummy, false));
            }, 0.2f);

            yield return Step("devhold: free after release", () =>
            {
                // Moved 3 m after the release; the next step expects it to stay there.
                dummy.transform.position = at + new Vector3(3f, 0f, 0f);
            }, 0.2f);

            yield return Step("devhold: stays where it was moved (no pin left)", () =>
            {
                // Within 1 mm of the new spot; the dummy is then destroyed.
                E((dummy.transform.position - (at + new Vector3(3f, 0f, 0f))).magnitude < 0.001f, "snapped back to " + dummy.transform.position);
                UnityEngine.Object.Destroy(dummy);
            }, 0.1f);
        }
    }
}
