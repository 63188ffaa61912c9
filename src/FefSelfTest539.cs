/*
 * Measures the shoulder-slot robe mesh in the player's local space to compare the robe with a
 * switch on and off. Run forces RobeShrinkMode to 1. For Halfling f it measures the skirt depth in
 * a lower height band with RobeSpikeRoom on, then refreshes gear with it off and measures again.
 * For the vanilla body it compares vertex count and top height the same way. Measure returns depth
 * and vertex count through out parameters and leaves the top height in s_yMax, which Run copies
 * right after each call. Both switches are restored after the final undress.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// v539 robe spike look: deeper skirt for Halfling f with the stride room on, shoulder yoke
    /// for the vanilla body robe.
    /// </summary>
    public static class FefSelfTest539
    {
        /// <summary>
        /// Top y of the last Measure call. Run copies it straight away because the next call
        /// overwrites it. An early return in Measure leaves the previous value in place.
        /// </summary>
        private static float s_yMax;

        /// <summary>
        /// The steps fail only through this throw, with the measured numbers in the step title.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// Wraps the commands in a list, runs them with FefDevLoop.Run into a discarded response
        /// list, and re-yields each value.
        /// </summary>
        private static IEnumerator Dev(params string[] cmds)
        {
            var lines = new List<string>(cmds);
            var resp = new List<string>();
            IEnumerator it = FefDevLoop.Run(lines, resp);
            while (it.MoveNext()) yield return it.Current;
        }

        /// <summary>
        /// Converts every vertex of the readable gear meshes on the shoulder instances to
        /// player-local space. It tracks the y and z extremes, then takes the z spread of the
        /// points inside the stride band. Both outputs stay 0 when there is no VisEquipment or
        /// shoulder list.
        /// </summary>
        private static void Measure(Player p, out float zExt, out int verts)
        {
            zExt = 0f; verts = 0;
            VisEquipment ve = p.GetComponent<VisEquipment>();
            if (ve == null || ve.m_shoulderItemInstances == null) return;
            float zmin = float.MaxValue, zmax = float.MinValue, ymax = float.MinValue, ymin = float.MaxValue;
            var parts = new List<Vector3>();
            foreach (GameObject inst in ve.m_shoulderItemInstances)
            {
                if (inst == null) continue;
                foreach (MeshFilter f in inst.GetComponentsInChildren<MeshFilter>(true))
                {
                    Mesh m = f.sharedMesh;
                    // Only readable meshes on objects whose names start with "fef_gear_" are
                    // counted. Other shoulder parts add neither vertices nor depth.
                    if (m == null || !m.isReadable || !f.name.StartsWith("fef_gear_", StringComparison.Ordinal)) continue;
                    Vector3[] vs = m.vertices;
                    verts += vs.Length;
                    for (int i = 0; i < vs.Length; i++)
                    {
                        // Mesh space goes to world space and then to player-local space, so depth
                        // and height do not depend on where the player stands or faces.
                        Vector3 w = p.transform.InverseTransformPoint(f.transform.TransformPoint(vs[i]));
                        if (w.z < zmin) zmin = w.z;
                        if (w.z > zmax) zmax = w.z;
                        if (w.y > ymax) ymax = w.y;
                        if (w.y < ymin) ymin = w.y;
                        parts.Add(w);
                    }
                }
            }
            // depth in the lower stride band, a quarter to 0.45 of the height
            float span = ymax - ymin;
            float loMin = float.MaxValue, loMax = float.MinValue;
            foreach (Vector3 w in parts)
            {
                // For example, ymin 0 and ymax 1.2 give a span of 1.2, so only points with y from
                // 0.3 to 0.54 count.
                if (w.y < ymin + 0.25f * span || w.y > ymin + 0.45f * span) continue;
                if (w.z < loMin) loMin = w.z;
                if (w.z > loMax) loMax = w.z;
            }
            // An empty or flat band leaves zExt at 0, which the Halfling check rejects as nothing
            // measured.
            if (loMax > loMin) zExt = loMax - loMin;
            s_yMax = ymax;
        }

        [FefScope("robespike1", "v539",
            Doc = "Useful robe: Halfling f skirt deeper with stride room on; vanilla body robe has a shoulder yoke")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            bool was = RaceModel.RobeSpikeRoom;
            int wasMode = RaceModel.RobeShrinkMode;
            RaceModel.RobeShrinkMode = 1;
            float zOn = 0, zOff = 0; int vOn = 0, vOff = 0;

            RaceModel.RobeSpikeRoom = true;
            IEnumerator run = Dev("wear Halfling f", "clearinv", "equip FEF_SRD_RobeUseful", "wait 8");
            while (run.MoveNext()) yield return run.Current;
            // The first measure follows the full dress. The second follows RefreshAll and a wait
            // with the same outfit, so only RobeSpikeRoom differs.
            Measure(player, out zOn, out vOn);
            RaceModel.RobeSpikeRoom = false;
            FefGearWear.RefreshAll();
            run = Dev("wait 8");
            while (run.MoveNext()) yield return run.Current;
            Measure(player, out zOff, out vOff);
            yield return Step("robespike1: Halfling f robe is deeper with the stride room (on " + zOn.ToString("0.000") + " m, off " + zOff.ToString("0.000") + " m)", () =>
            {
                E(zOn > 0 && zOff > 0, "no robe parts measured");
                // The margin is 0.005 m: on 0.300 against off 0.290 passes, and against 0.296
                // fails.
                E(zOn > zOff + 0.005f, "stride room did not deepen the Halfling f robe");
            }, 0.2f);

            RaceModel.RobeSpikeRoom = true;
            // "none m" is the vanilla body, dressed in the same robe with the stride room on.
            run = Dev("wear none m", "clearinv", "equip FEF_SRD_RobeUseful", "wait 8");
            while (run.MoveNext()) yield return run.Current;
            Measure(player, out zOn, out vOn);
            // Saved before the next Measure overwrites s_yMax.
            float yOn = s_yMax;
            RaceModel.RobeSpikeRoom = false;
            FefGearWear.RefreshAll();
            run = Dev("wait 8");
            while (run.MoveNext()) yield return run.Current;
            Measure(player, out zOff, out vOff);
            float yOff = s_yMax;
            yield return Step("robespike1: vanilla body robe has the shoulder yoke and a higher top (vertices on " + vOn + ", off " + vOff + "; top y on " + yOn.ToString("0.000") + ", off " + yOff.ToString("0.000") + ")", () =>
            {
                E(vOn > 0 && vOff > 0, "no robe parts measured");
                // More vertices and a top at least 0.02 m higher are both required, e.g. 1.40
                // against 1.37 passes.
                E(vOn > vOff, "the yoke did not add robe mesh on the vanilla body");
                E(yOn > yOff + 0.02f, "the vanilla robe top did not rise to the neck base");
            }, 0.2f);

            run = Dev("unequip", "wear none m");
            while (run.MoveNext()) yield return run.Current;
            RaceModel.RobeSpikeRoom = was;
            RaceModel.RobeShrinkMode = wasMode;
        }
    }
}
