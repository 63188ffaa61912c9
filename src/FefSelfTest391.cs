/*
 * Checks the header lines at the top of a shape text file by feeding small inline files to
 * HeadShape.Parse, one step per header group, and asserting the parsed fields. Every inline file
 * ends with 'model 0' and one 'p' line, so the parser always gets a body after its headers. Three
 * of the four steps also parse a file without the header under test to pin its defaults. Any
 * failed check goes through E, whose message carries the values actually parsed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    // v391: shape-file lever headers. A shape .txt may start with '# headmatch gain sat
    // feather'. Out-of-range values are clamped (saturation up to 2, feather up to 0.5).
    // The headers '# skinblend' and '# skinedge' must keep parsing.
    public static class FefSelfTest391
    {
        /// <summary>
        /// Throws with the given message when the check is false, which ends the step's action at
        /// the first failed check.
        /// </summary>
        static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        [FefScope("headshapehdr", "v391", Doc = "shape-file lever headers parse: # headmatch gain sat feather (+ clamps and defaults), # skinblend, # skinedge; no filter")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            yield return Step("headshapehdr: '# headmatch 0.8 1.25 0.1' sets gain, saturation and feather; skinblend and skinedge still parse", () =>
            {
                HeadShape s = HeadShape.Parse("t1", "# levels 3\n# skinblend 0.0 0.7\n# skinedge 0.05\n# headmatch 0.8 1.25 0.1\nmodel 0\np 0 0 0 0 0 0\n");
                // Parsed values are compared within 0.0001, while the defaults in later steps are
                // compared exactly.
                E(Mathf.Abs(s.MatchGain - 0.8f) < 0.0001f && Mathf.Abs(s.MatchSat - 1.25f) < 0.0001f
                    && Mathf.Abs(s.MatchFeather - 0.1f) < 0.0001f,
                    "headmatch values " + s.MatchGain + " " + s.MatchSat + " " + s.MatchFeather);
                // The second skinblend value lands in SkinBlendHi, here 0.7, and the skinedge
                // value in SkinEdge; both headers sit before headmatch in the same file.
                E(Mathf.Abs(s.SkinBlendHi - 0.7f) < 0.0001f && Mathf.Abs(s.SkinEdge - 0.05f) < 0.0001f,
                    "skinblend/skinedge " + s.SkinBlendHi + " " + s.SkinEdge);
            }, 0.1f);
            yield return Step("headshapehdr: '# jawsmooth 6 0.5 1 0.15' and a female gain (5th headmatch value) parse; defaults off", () =>
            {
                // The jawfold line is parsed but not asserted; headmatch carries a value after
                // feather, 0.25, which must land in MatchGainF while the first value stays in
                // MatchGain.
                HeadShape s = HeadShape.Parse("t4", "# levels 3\n# jawfold 2 0.044 0.1 0.5\n# jawsmooth 6 0.5 1 0.15\n# headmatch 0.47 1.0 0.15 0.25\nmodel 0\np 0 0 0 0 0 0\n");
                E(s.JawSmoothIters == 6 && Mathf.Abs(s.JawSmoothLambda - 0.5f) < 0.0001f
                    && Mathf.Abs(s.JawSkin - 1f) < 0.0001f && Mathf.Abs(s.JawSmoothMin - 0.15f) < 0.0001f,
                    "jawsmooth " + s.JawSmoothIters + " " + s.JawSmoothLambda + " " + s.JawSkin + " " + s.JawSmoothMin);
                E(Mathf.Abs(s.MatchGain - 0.47f) < 0.0001f && Mathf.Abs(s.MatchGainF - 0.25f) < 0.0001f,
                    "female gain " + s.MatchGain + " " + s.MatchGainF);
                HeadShape b = HeadShape.Parse("t5", "# levels 3\n# headmatch 0.5 1 0.1\nmodel 0\np 0 0 0 0 0 0\n");
                // Without jawsmooth, JawSmoothIters and JawSkin stay 0, and without the extra
                // headmatch value MatchGainF stays negative.
                E(b.JawSmoothIters == 0 && b.JawSkin == 0f && b.MatchGainF < 0f,
                    "defaults changed " + b.JawSmoothIters + " " + b.MatchGainF);
            }, 0.1f);
            yield return Step("headshapehdr: '# fullfade' sets FullFade, '# skingain r g b' sets SkinGain and every HeadTex.Gain; defaults off", () =>
            {
                HeadShape s = HeadShape.Parse("t6", "# fullfade\n# skingain 1.1 0.9 0.8\n# headtex 0 a.png n.png 0 0 1 1\nmodel 0\np 0 0 0 0 0 0\n");
                E(s.FullFade, "fullfade not parsed");
                E(Mathf.Abs(s.SkinGain.r - 1.1f) < 0.0001f && Mathf.Abs(s.SkinGain.g - 0.9f) < 0.0001f
                    && Mathf.Abs(s.SkinGain.b - 0.8f) < 0.0001f, "skingain " + s.SkinGain);
                // The skingain line comes before the headtex line, yet the texture entry at index
                // 0 must still carry the skin gain's blue value, 0.8.
                E(s.Tex[0] != null && Mathf.Abs(s.Tex[0].Gain.b - 0.8f) < 0.0001f, "HeadTex.Gain not set");
                HeadShape b = HeadShape.Parse("t7", "# levels 3\nmodel 0\np 0 0 0 0 0 0\n");
                // The default SkinGain is Color.white, (1, 1, 1, 1), compared exactly.
                E(!b.FullFade && b.SkinGain == Color.white, "defaults changed");
            }, 0.1f);
            yield return Step("headshapehdr: out-of-range headmatch values are clamped; a file without the header keeps gain 1, sat 1, feather 0", () =>
            {
                // Every value is 9, far above each limit; the gain must land at or under 1.5, and
                // only upper bounds are asserted, not the exact clamped values.
                HeadShape s = HeadShape.Parse("t2", "# headmatch 9 9 9\nmodel 0\np 0 0 0 0 0 0\n");
                E(s.MatchGain <= 1.5f && s.MatchSat <= 2f && s.MatchFeather <= 0.5f,
                    "not clamped " + s.MatchGain + " " + s.MatchSat + " " + s.MatchFeather);
                HeadShape t = HeadShape.Parse("t3", "# levels 2\nmodel 0\np 0 0 0 0 0 0\n");
                E(t.MatchGain == 1f && t.MatchSat == 1f && t.MatchFeather == 0f, "defaults changed");
            }, 0.1f);
        }
    }
}
