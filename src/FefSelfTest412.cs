/*
 * Checks GearMesh.Floaters, which reports parts of a mesh set apart from the rest by a gap. It
 * first uses two hand-built two-ball meshes whose gaps are known, then a bundled potion and a
 * glove model. The synthetic step asserts an exact floater count and a gap range. The two model
 * steps go through Report, which logs every floater found and fails only on a missing mesh, fewer
 * than two part records, or a non-empty note.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // GearMesh.Floaters: v412 floating-parts report, tested on synthetic
    // geometry (far ball pair flagged, touching pair not) and on the bundled
    // potion and glove meshes.
    public static class FefSelfTest412
    {
        [FefScopeAttribute("floaters", "v412", new string[0], Doc = "GearMesh.Floaters (floating-parts report): synthetic ball pair flags one part, touching pair none; PotionHeroism and GauntletsOgrePower glove run through it")]
        public static System.Collections.IEnumerator Run(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log, string filter)
        {
            GearMat mat = GearMat.Metal_(GearMat.Iron, 0.65f);
            yield return Step("floaters: a Ball and a Ball 5 cm away flag one part, a touching pair none", delegate
            {
                GearMesh far = new GearMesh();
                far.Ball(Vector3.zero, 0.02f, mat, 10);
                // Both balls have radius 0.02 m, so centres 0.09 m apart leave a surface gap of
                // 0.09 - 0.04 = 0.05 m, the 50 mm the next check expects with 1 mm slack below and
                // 3 mm above.
                far.Ball(new Vector3(0.09f, 0f, 0f), 0.02f, mat, 10);
                string note;
                List<GearMesh.FloaterInfo> fl = far.Floaters(2f, 1f, out note);
                if (fl.Count != 1) throw new Exception("far pair: expected 1 floater, got " + fl.Count + " " + note);
                if (fl[0].GapMm < 49f || fl[0].GapMm > 53f) throw new Exception("far pair gap " + fl[0].GapMm + " mm, expected 50 to 52");
                GearMesh touch = new GearMesh();
                touch.Ball(Vector3.zero, 0.02f, mat, 10);
                // Centres 0.0395 m apart against a radius sum of 0.04 m make the balls overlap by
                // 0.5 mm, so neither may be reported.
                touch.Ball(new Vector3(0.0395f, 0f, 0f), 0.02f, mat, 10);
                List<GearMesh.FloaterInfo> ft = touch.Floaters(2f, 1f, out note);
                if (ft.Count != 0) throw new Exception("touching pair flagged " + ft.Count);
                Log("floaters synthetic: far gap " + fl[0].GapMm.ToString("F1") + " mm (" + fl[0].Part + "), touching pair clean");
            }, 0.1f);
            yield return Step("floaters: PotionHeroism runs through Floaters (flags the floating cork/crown spikes while they float)", delegate
            {
                // Floaters found in these models are only logged; the step passes whatever count
                // comes back.
                Report(FefPotionModels.Potion("PotionHeroism", new Color(0.8f, 0.2f, 0.2f)), "PotionHeroism", Log);
            }, 0.1f);
            yield return Step("floaters: GauntletsOgrePower glove runs through Floaters (flags the cuff rings while they float)", delegate
            {
                Report(FefGearModels.Show("GauntletsOgrePower", false), "GauntletsOgrePower", Log);
            }, 0.1f);
        }
        private static void Report(GearMesh gm, string id, Action<string> Log)
        {
            if (gm == null) throw new Exception(id + ": no GearMesh");
            string note;
            List<GearMesh.FloaterInfo> fl = gm.Floaters(2f, 1f, out note);
            Log("floaters " + id + ": " + gm.PartStart.Count + " parts, " + fl.Count + " floater(s) " + note);
            foreach (GearMesh.FloaterInfo f in fl)
            {
                Log("floaters " + id + " " + f.Part + " gap " + f.GapMm.ToString("F1") + " mm");
            }
            // Checked after the log lines, so the floater details are already recorded when this
            // fails.
            if (gm.PartStart.Count < 2) throw new Exception(id + ": part records missing (" + gm.PartStart.Count + ")");
            // A non-empty note from Floaters fails the step, whereas any number of floaters does
            // not.
            if (note.Length > 0) throw new Exception(id + ": " + note);
        }
    }
}
