/*
 * Handles the console subcommand in a[1] (a[0] is the command word itself). Each branch sets
 * static knobs on FefGearSqueezeMath or RaceModel, and almost every branch clears
 * RaceModel.SqueezeCache so that the next squeeze recomputes. Each branch returns an "ok ..." or
 * "FAIL ..." line. Branches are tested in order and the first match wins. A subcommand given too
 * few arguments does not match its branch and falls through to the status report at the end.
 */
using System.Globalization;
using UnityEngine;

namespace FairyRace
{
    // Gear-squeeze runtime commands (fefgearsqueeze): the dev/inspection surface over the squeeze.
    public static class FefGearSqueezeDev
    {
        // fefgearsqueeze [girthmode 0|1|2|girthopt ..|girthdiag|girth|dump <prefix> <tag>|dump2 <prefix> <tag>|dump3 <prefix> <tag>
        // |preset old|r4|r5|r5flat|headrestore on|off [weight]|liftrefit on|off|lift on|off [max clearCm]|param tailfrac|covthr|relax|reachupper v
        // |clothmode ro|cand|..|clothskip on|off|clothvar <knob> v|cloth on|off|force on|off|..|clear|on|off]
        public static string Cmd(string[] a, Player p)
        {
            // b is null when there is no player or the player has no FefRaceModelBody. Only
            // girthdiag, girth, dump, dump2 and dump3 need it; they answer with FAIL text instead.
            FefRaceModelBody b = (p != null) ? p.GetComponent<FefRaceModelBody>() : null;
            if (a.Length > 2 && a[1] == "girthmode")
            {
                // 0 conformal | 1 dev girth Plan A | 2 dev girth shape+Plan A; clear every cache.
                FefGearSqueezeMath.GirthMode = a[2] == "0" ? 0 : (a[2] == "1" ? 1 : 2);
                RaceModel.SqueezeCache.Clear();
                FefRaceModelBody.ClearGirthCache();
                FefRaceModelBody.ClearGirthPairCache();
                return "ok gearsqueeze girthmode " + FefGearSqueezeMath.GirthMode + " (cache cleared; next equip)";
            }
            // Gets the whole argument array and parses its own arguments.
            if (a.Length > 1 && a[1] == "girthopt") return FefRaceModelBody.GirthOpt(a);
            if (a.Length > 1 && a[1] == "girthdiag") return b != null ? b.GirthDiag("SETTLED") : "FAIL no race body";
            if (a.Length > 1 && a[1] == "girth") return b != null ? b.GirthReport() : "FAIL no race body";
            // Needs both prefix and tag (at least four words); otherwise it returns the usage
            // text.
            if (a.Length > 1 && a[1] == "dump") return b != null ? (a.Length > 3 ? b.SqueezeDump(a[2], a[3]) : "FAIL gearsqueeze dump <prefix> <tag>") : "FAIL no race body";
            if (a.Length > 1 && a[1] == "dump2") return b != null ? (a.Length > 3 ? b.SqueezeDump2(a[2], a[3]) : "FAIL gearsqueeze dump2 <prefix> <tag>") : "FAIL no race body";
            if (a.Length > 2 && a[1] == "preset")
            {
                // switch between the 4 presets; clears the squeeze cache
                if (a[2] != "old" && a[2] != "r4" && a[2] != "r5" && a[2] != "r5flat")
                    return "FAIL preset old|r4|r5|r5flat";
                // Only the four names checked above reach here, so Preset never sees an unknown
                // name from this command.
                FefGearSqueezeMath.Preset(a[2]);
                RaceModel.SqueezeCache.Clear();
                return "ok gearsqueeze preset " + a[2] + ": " + FefGearSqueezeMath.State();
            }
            // A/B: dump2 across 4 presets for one piece, then back to the current preset
            if (a.Length > 1 && a[1] == "dump3")
            {
                if (b == null)
                    return "FAIL no race body";
                if (a.Length < 4)
                    return "FAIL gearsqueeze dump3 <prefix> <tag>";
                // Saves the current preset so it can be restored after the loop. Each dump gets
                // the preset name appended to its tag. Example: tag "boot" yields boot_old,
                // boot_r4, boot_r5flat and boot_r5. The cache is cleared once, after the restore.
                string orig = FefGearSqueezeMath.CurPreset;
                var sb = new System.Text.StringBuilder();
                string[] ps = { "old", "r4", "r5flat", "r5" };
                for (int i = 0; i < ps.Length; i++)
                {
                    FefGearSqueezeMath.Preset(ps[i]);
                    sb.Append(b.SqueezeDump2(a[2], a[3] + "_" + ps[i])).Append(" | ");
                }
                FefGearSqueezeMath.Preset(orig);
                RaceModel.SqueezeCache.Clear();
                return sb.ToString();
            }
            // A/B: head restore on|off [weight]
            if (a.Length > 2 && a[1] == "headrestore")
            {
                // Anything other than "off" turns it on, so "headrestore 1" enables it.
                FefGearSqueezeMath.HeadRestore = a[2] != "off";
                if (a.Length > 3)
                    float.TryParse(a[3], NumberStyles.Float, CultureInfo.InvariantCulture, out FefGearSqueezeMath.HeadRestoreW);
                RaceModel.SqueezeCache.Clear();
                return "ok gearsqueeze headrestore " + FefGearSqueezeMath.HeadRestore;
            }
            if (a.Length > 2 && a[1] == "liftrefit")
            {
                FefGearSqueezeMath.LiftSurvivesRefit = a[2] != "off";
                RaceModel.SqueezeCache.Clear();
                return "ok gearsqueeze liftrefit " + FefGearSqueezeMath.LiftSurvivesRefit + " (cache cleared; next equip)";
            }
            if (a.Length > 2 && a[1] == "lift")
            {
                FefGearSqueezeMath.GearLift = a[2] != "off";
                if (a.Length > 3)
                    float.TryParse(a[3], NumberStyles.Float, CultureInfo.InvariantCulture, out FefGearSqueezeMath.LiftMaxM);
                if (a.Length > 4)
                    float.TryParse(a[4], NumberStyles.Float, CultureInfo.InvariantCulture, out FefGearSqueezeMath.LiftClearCm);
                RaceModel.SqueezeCache.Clear();
                return "ok gearsqueeze lift " + FefGearSqueezeMath.GearLift + " max " + FefGearSqueezeMath.LiftMaxM + " clear " + FefGearSqueezeMath.LiftClearCm + " cm (cache cleared; next equip)";
            }
            // tailfrac / covthr / relax / reachupper
            if (a.Length > 3 && a[1] == "param")
            {
                float v;
                // The value is parsed before the knob name is checked, so a bad value fails with
                // no knob changed, whatever name was given.
                if (!float.TryParse(a[3], NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                    return "FAIL value";
                if (a[2] == "tailfrac") FefGearSqueezeMath.TailFrac = v;
                else if (a[2] == "covthr") FefGearSqueezeMath.CovThr = v;
                else if (a[2] == "relax") FefGearSqueezeMath.FloorRelax = v;
                else if (a[2] == "reachupper") FefGearSqueezeMath.ReachUpper = v;
                else return "FAIL param tailfrac|covthr|relax";
                RaceModel.SqueezeCache.Clear();
                // The reply echoes only tailfrac, covthr and relax, not reachupper.
                return "ok gearsqueeze param tailfrac " + FefGearSqueezeMath.TailFrac + " covthr " + FefGearSqueezeMath.CovThr + " relax " + FefGearSqueezeMath.FloorRelax + " (cache cleared; takes effect at the next worn-piece scan)";
            }
            if (a.Length > 2 && a[1] == "clothmode")
            {
                // ro -> 0, cand -> 1, anything else -> 2
                int cm = a[2] == "ro" ? 0 : (a[2] == "cand" ? 1 : 2);
                FefGearSqueezeMath.ClothMode = cm;
                RaceModel.SqueezeCache.Clear();
                return "ok gearsqueeze clothmode " + cm + " (0 ro trigger+target r16, 1 ro trigger + min(ro,ri) target r17, 2 min(ro,ri) both r19)";
            }
            if (a.Length > 2 && a[1] == "clothskip")
            {
                // clothskip on = skip the cloth pull under *Padded* pieces.
                FefGearSqueezeMath.ClothSkipOn = a[2] == "on";
                RaceModel.SqueezeCache.Clear();
                return "ok gearsqueeze clothskip " + FefGearSqueezeMath.ClothSkipOn + " (cloth pull skipped under *Padded* pieces; cache cleared)";
            }
            if (a.Length > 3 && a[1] == "clothvar")
            {
                // A/B cloth knobs; every knob change clears the cache.
                float v;
                // a[3] is read both as an on flag and as a number. For collapse, "on" clears
                // ClothNoCollapse and any other value sets it. For numeric knobs, text that does
                // not parse stores 0. taper, ring and iters truncate toward zero, so "2.7" becomes
                // 2.
                bool on = a[3] == "on";
                float.TryParse(a[3], NumberStyles.Float, CultureInfo.InvariantCulture, out v);
                if (a[2] == "collapse") FefGearSqueezeMath.ClothNoCollapse = !on;
                else if (a[2] == "sink") FefGearSqueezeMath.ClothSinkCm = v;
                else if (a[2] == "taper") FefGearSqueezeMath.ClothTaperRings = (int)v;
                else if (a[2] == "ring") FefGearSqueezeMath.ClothRing = (int)v;
                else if (a[2] == "iters") FefGearSqueezeMath.ClothIters = (int)v;
                else if (a[2] == "gap") FefGearSqueezeMath.ClothGapCm = v;
                else if (a[2] == "minpatch") FefGearSqueezeMath.ClothPatchMinCm2 = v;
                else if (a[2] == "minwhole") FefGearSqueezeMath.ClothWholeMinCm2 = v;
                else if (a[2] == "minmove") FefGearSqueezeMath.ClothMinCm = v;
                else return "FAIL clothvar collapse|sink|taper|ring|iters|gap|minpatch|minwhole|minmove";
                RaceModel.SqueezeCache.Clear();
                return "ok gearsqueeze clothvar " + a[2] + " " + a[3] + " (nocollapse " + FefGearSqueezeMath.ClothNoCollapse + " sink " + FefGearSqueezeMath.ClothSinkCm + " taper " + FefGearSqueezeMath.ClothTaperRings + " ring " + FefGearSqueezeMath.ClothRing + " iters " + FefGearSqueezeMath.ClothIters + " gap " + FefGearSqueezeMath.ClothGapCm + ")";
            }
            if (a.Length > 2 && a[1] == "cloth")
            {
                FefGearSqueezeMath.ClothPull = a[2] == "on";
                RaceModel.SqueezeCache.Clear();
                return "ok gearsqueeze cloth " + FefGearSqueezeMath.ClothPull + " (cache cleared; takes effect at the next worn-piece scan)";
            }
            if (a.Length > 2 && a[1] == "force")
            {
                // on/off force the squeeze; anything else clears the override.
                RaceModel.SqueezeForce = a[2] == "on" ? (bool?)true : (a[2] == "off" ? (bool?)false : null);
                RaceModel.SqueezeCache.Clear();
                return "ok gearsqueeze force " + a[2];
            }
            if (a.Length > 1 && a[1] == "clear") { RaceModel.SqueezeCache.Clear(); return "ok gearsqueeze cache cleared"; }
            // master switch: "fefgearsqueeze" or "fefgearsqueeze on|off".
            if (a.Length > 1) { if (a[1] == "on" || a[1] == "off") RaceModel.GearSqueeze = (a[1] == "on"); }
            // Reports the body's SqueezeInfo when a body exists, otherwise only the master flag.
            return "ok " + (b != null ? b.SqueezeInfo() : "gearsqueeze " + RaceModel.GearSqueeze + " (no race body)");
        }
    }
}
