using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace FairyRace
{
    // robefix1: the Robe of Useful Items on a shaped body:
    //  the patch flaps lie on the cloth (at most 12 mm off at the patch middle),
    //  the rings enclose a large and a round body, and the skirt is not a tent
    //  (the hem at most 2.2 times the lowest ring's body).
    public static class FefSelfTest532
    {
        // A stepped oval tube from below the hips to the neck.
        static GearBody Body(float legs, float hips, float chest, float neck)
        {
            // Rings run every 0.02 from 0.75 below the hips to 0.05 above the neck, 24 points
            // each, 15 degrees apart. Width stays 0.25; only the depth h changes.
            GearBody gb = GearBody.Reference();
            List<Vector3> pts = new List<Vector3>();
            float hy = gb.P("Hips").y, ny = gb.P("Neck").y;
            for (float y = hy - 0.75f; y <= ny + 0.05f; y += 0.02f)
            {
                float h;
                // Depth is legs below hips - 0.12, blends to hips up to hips - 0.02, and is chest
                // from hips + 0.05 to hips + 0.3. Above that it moves toward neck on a squared
                // curve: for the goliath-like body, halfway up h = 0.37 + (0.22 - 0.37) * 0.25 =
                // 0.3325.
                if (y < hy - 0.12f) h = legs;
                else if (y < hy + 0.05f) h = Mathf.Lerp(legs, hips, Mathf.InverseLerp(hy - 0.12f, hy - 0.02f, y));
                else h = Mathf.Lerp(chest, neck, Mathf.Pow(Mathf.InverseLerp(hy + 0.3f, ny, y), 2f));
                // Overrides the blend's top end, so the band from hips - 0.02 to hips + 0.05 is
                // flat at hips.
                if (y >= hy - 0.02f && y < hy + 0.05f) h = hips;
                for (int k = 0; k < 24; k++)
                {
                    float a = k * Mathf.PI * 2 / 24;
                    pts.Add(new Vector3(0.25f * Mathf.Cos(a), y, h * Mathf.Sin(a)));
                }
            }
            gb.Surf = pts.ToArray();
            return gb;
        }

        [FefScope("robefix1", "v532", new string[] { }, Doc = "Robe of Useful Items: patch flaps lie on the cloth, the rings enclose a large and a round body, the skirt is not a tent")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            CapeSpec spec = FefGearCape.Spec("RobeUseful");
            (string Name, GearBody Body)[] bodies =
            {
                ("goliath-like", Body(0.2f, 0.34f, 0.37f, 0.22f)),
                ("halfling-like", Body(0.2f, 0.285f, 0.29f, 0.17f)),
            };
            foreach (var b in bodies)
            {
                string nm = b.Name;
                GearBody body = b.Body;
                yield return Step.Invoke("robefix1: patch flaps lie on the cloth (" + nm + ")", delegate
                {
                    // RobeWorn runs in each step so the fit results read after it belong to this
                    // body.
                    FefArmoryModels.RobeWorn(new GearDesign { Id = "RobeUseful" }, body, spec);
                    // PatchDevMax is the largest distance of a patch quad's middle from the cloth.
                    Log("  patch quad middle off the cloth, max " + (FefArmoryModels.PatchDevMax * 1000f).ToString("0.0") + " mm");
                    // 0.012 m is the 12 mm limit.
                    if (FefArmoryModels.PatchDevMax > 0.012f)
                        throw new Exception("a patch stands off the cloth by " + (FefArmoryModels.PatchDevMax * 1000f).ToString("0.0") + " mm");
                }, 0f);
                yield return Step.Invoke("robefix1: rings enclose the body and the skirt is no tent (" + nm + ")", delegate
                {
                    FefArmoryModels.RobeWorn(new GearDesign { Id = "RobeUseful" }, body, spec);
                    List<float> cloth = FefArmoryModels.FitCloth, bd = FefArmoryModels.FitBody;
                    StringBuilder sb = new StringBuilder();
                    for (int k = 0; k < cloth.Count; k++)
                        sb.Append(k).Append(": cloth ").Append(cloth[k].ToString("0.000")).Append(" body ").Append(bd[k].ToString("0.000")).Append(" | ");
                    Log("  " + sb);
                    // The last two rings are not checked, rings with no body (NaN) are skipped,
                    // and 1 mm of slack is allowed.
                    for (int k = 0; k < cloth.Count - 2; k++)
                        if (!float.IsNaN(bd[k]) && cloth[k] + 0.001f < bd[k])
                            throw new Exception("ring " + k + ": body " + bd[k].ToString("0.000") + " m outside the cloth " + cloth[k].ToString("0.000") + " m");
                    // The hem must not open out beyond 2.2 times the lowest ring's body.
                    int mid = -1;
                    // The first ring with a body is taken; cloth[0] is the hem. With a 0.2 m body
                    // the hem may open to 0.44 m.
                    for (int k = 0; k < cloth.Count; k++)
                        if (!float.IsNaN(bd[k])) { mid = k; break; }
                    if (mid < 0) throw new Exception("no ring has a body");
                    if (cloth[0] > 2.2f * bd[mid])
                        throw new Exception("skirt hem " + cloth[0].ToString("0.000") + " m is a tent over legs " + bd[mid].ToString("0.000") + " m");
                }, 0f);
            }
        }
    }
}
