/*
 * Runs a timed locomotion test on a spawned creature or on the player and measures how far each
 * foot's lowest point sits above or below the floor on every rendered frame. The coroutine first
 * lets the subject settle on the ground. For walk and run it then drives the subject along a
 * frozen heading and samples after each frame, collecting per-foot heights, speed and
 * hand-correction figures from the body component. Photos come either from five time-based shots
 * or, in stride8 mode, from eight phase-based frames of one animation cycle plus a TSV trace. All
 * output is appended to res as text lines, ending with a summary of ranges and near-floor shares.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefDevLoop
    {
        /// <summary>
        /// Arguments are read by position: a[1] is the clip, a[2] the tag, a[3] the seconds and
        /// a[4] the subject. Any setup failure adds a FAIL line and ends the coroutine early.
        /// </summary>
        private static IEnumerator CreatureFeetCmd(string[] a, Player p, List<string> res)
        {
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            if (a.Length < 3) { res.Add("FAIL cfeet <idle|walk|run> <tag> [seconds] [creature|player]"); yield break; }
            string clip = a[1].ToLowerInvariant(), tag = a[2];
            // Only a fifth argument equal to "player", ignoring case, selects the player; anything
            // else, or no fifth argument, targets LastSpawn.
            bool player = a.Length > 4 && a[4].Equals("player", StringComparison.OrdinalIgnoreCase);
            var go = player ? (p != null ? p.gameObject : null) : LastSpawn;
            if (go == null) { res.Add("FAIL cfeet: no subject"); yield break; }
            var ch = go.GetComponent<Character>();
            var an = go.GetComponentInChildren<Animator>(true);
            if (ch == null || an == null) { res.Add("FAIL cfeet: no Character/Animator"); yield break; }
            // The default passed to F is 4 s for idle and 5 s for walk and run.
            float secs = a.Length > 3 ? F(a[3], clip == "idle" ? 4f : 5f) : (clip == "idle" ? 4f : 5f);
            // AI components are switched off on creatures so that only this command sets their
            // move and look directions; the player keeps its own control.
            if (!player)
                foreach (var ba in go.GetComponents<BaseAI>()) ba.enabled = false;
            // The floor height is filled in once, from the stage when it is on; otherwise it stays
            // NaN and the summary reports "root".
            if (float.IsNaN(SoleFloorY)) SoleFloorY = StageOn ? StagePos.y : float.NaN;
            float gt0 = Time.realtimeSinceStartup;
            // Waits up to 6 s of real time for the subject to be grounded and below 0.1 m/s, so
            // sampling starts from rest; after the timeout it proceeds anyway.
            while (go != null && Time.realtimeSinceStartup - gt0 < 6f
                   && (!ch.IsOnGround() || ch.GetVelocity().magnitude >= 0.1f)) yield return null;
            // The heading is flattened to the ground plane and fixed here, so later frames keep
            // driving the same way even if the body turns.
            Vector3 dir0 = go.transform.forward; dir0.y = 0f; dir0.Normalize();
            Vector3 origin = go.transform.position;
            var lows = new List<float>(); var ls = new List<float>(); var rs = new List<float>();
            var spd = new List<float>(); string bodyDesc = "";
            string[] vname = { "side", "front", "q34", "feet1", "feet2" };
            // Each entry is the fraction of secs after which the matching vname shot fires, so the
            // order is not chronological: feet1 at 0.40 fires before q34 at 0.75.
            float[] at = { 0.25f, 0.50f, 0.75f, 0.40f, 0.90f };
            bool[] done = new bool[5];
            var files = new List<string>();
            string stateInfo = "";
            // Deepest hand below the floor before the hand rule and the largest joint angle the rule added, over the clip.
            float handMax = 0f, handAddMax = 0f;
            float t0 = Time.realtimeSinceStartup;
            bool first = true;
            // 'stride8': eight frames spaced evenly over one animation cycle by normalized phase. The cycle is
            // armed after 1.5 s on the first frame whose phase is under 0.1; each frame takes side, front and
            // feet shots, and every live frame adds a trace row.
            bool s8 = false;
            foreach (var x in a.Skip(3)) if (x.Equals("stride8", StringComparison.OrdinalIgnoreCase)) s8 = true;
            int s8Cycle = -1, s8Next = 0;
            var s8Tsv = new System.Text.StringBuilder("t\tphase\tlow_l_cm\tlow_r_cm\tspeed\tphoto\n");
            // Stride8 runs for at least 6 s to leave room for the 1.5 s arming delay plus one full
            // cycle.
            if (s8) secs = Mathf.Max(secs, 6f);
            while (Time.realtimeSinceStartup - t0 < secs)
            {
                if (go == null) { res.Add("FAIL cfeet: the subject was destroyed after " + lows.Count + " frames"); yield break; }
                // Move inputs are reapplied every frame for walk and run; the player is driven
                // only in stride8 mode.
                if ((!player || s8) && clip != "idle")
                {
                    ch.SetLookDir(dir0);
                    ch.SetMoveDir(dir0);
                    ch.SetRun(clip == "run");
                    ch.SetWalk(clip == "walk");
                }
                // Sampling after the end of the frame measures the pose as drawn, after animation
                // has run for that frame.
                yield return new WaitForEndOfFrame();
                if (first) { var q = an.GetCurrentAnimatorStateInfo(0); stateInfo = "state length " + q.length.ToString("0.00", ci) + " s speed " + an.speed.ToString("0.00", ci); first = false; }
                float lo, ro;
                // In a player stride8 run a missing body is tolerated and recorded as -1 cm for
                // both feet; in every other case it aborts.
                if (!CreatureSoles(go, out lo, out ro, out bodyDesc, true)) { if (!(player && s8)) { res.Add("FAIL cfeet: no race body drawn"); yield break; } lo = -1f; ro = -1f; }
                // lows keeps the lower of the two feet for each frame, which is the value the
                // contact verdict uses.
                ls.Add(lo); rs.Add(ro); lows.Add(Mathf.Min(lo, ro)); spd.Add(ch.GetVelocity().magnitude);
                var body = go.GetComponent<FefRaceModelBody>();
                if (body != null) handMax = Mathf.Max(handMax, body.HandBeforeMax);
                if (body != null) handAddMax = Mathf.Max(handAddMax, Mathf.Max(Mathf.Max(body.HandElbowAdd[0], body.HandElbowAdd[1]), Mathf.Max(body.HandShoulderAdd[0], body.HandShoulderAdd[1])));
                float frac = (Time.realtimeSinceStartup - t0) / secs;
                if (s8)
                {
                    var ast = an.GetCurrentAnimatorStateInfo(0);
                    float nt = ast.normalizedTime;
                    // The integer part of normalizedTime counts completed loops, and the remainder
                    // is the phase within the current loop.
                    int ntInt = Mathf.FloorToInt(nt);
                    float phase = nt - ntInt;
                    string s8Shot = "";
                    if (s8Cycle < 0 && Time.realtimeSinceStartup - t0 > 1.5f && s8Next == 0 && phase < 0.1f) s8Cycle = ntInt;
                    // Frame k fires once the phase reaches k/8, so frame 0 fires on the arming
                    // frame and frame 3 at phase 0.375. If the clip wraps into the next loop
                    // first, each remaining frame fires on consecutive frames.
                    if (s8Cycle >= 0 && s8Next < 8 && (ntInt > s8Cycle || phase >= s8Next / 8f))
                    {
                        var c0 = go.transform.position;
                        Vector3 s8Fwd = go.transform.forward; s8Fwd.y = 0f; s8Fwd.Normalize();
                        // Cross(up, forward) yields the subject's right in Unity's left-handed
                        // frame; for a forward of (0,0,1) it gives (1,0,0).
                        Vector3 s8Right = Vector3.Cross(Vector3.up, s8Fwd);
                        // Camera distances follow the x scale but never drop below 0.3.
                        float s8Scale = Mathf.Max(0.3f, go.transform.lossyScale.x);
                        Vector3 s8Eye = c0 + Vector3.up * 0.95f * s8Scale;
                        foreach (string vn in new[] { "side", "front", "feet" })
                        {
                            Vector3 aim = vn == "feet" ? c0 + Vector3.up * 0.18f * s8Scale : s8Eye;
                            Vector3 cam = vn == "feet" ? aim + s8Right * 1.9f * s8Scale + Vector3.up * 0.05f
                                : s8Eye + (vn == "side" ? s8Right : s8Fwd) * 4.2f * s8Scale + Vector3.up * 0.15f;
                            string fn = tag + "_" + clip + "_s" + s8Next + "_" + vn + ".jpg";
                            FefSelfTest180.Shot(fn, cam, aim, vn == "feet" ? ItemShotFov : 34f, PhotoPx, PhotoDir);
                            files.Add(Path.Combine(PhotoDir, fn));
                        }
                        res.Add("stride8 frame " + s8Next + ": phase " + phase.ToString("0.00", ci) + " (cycle " + (ntInt - s8Cycle) + "), lowest L " + lo.ToString("0.0", ci) + " R " + ro.ToString("0.0", ci) + " cm, speed " + ch.GetVelocity().magnitude.ToString("0.00", ci) + " m/s, root " + c0.x.ToString("0.00", ci) + " " + c0.z.ToString("0.00", ci));
                        s8Shot = "s" + s8Next++;
                    }
                    s8Tsv.Append((Time.realtimeSinceStartup - t0).ToString("0.000", ci)).Append('\t').Append(phase.ToString("0.000", ci)).Append('\t').Append(lo.ToString("0.0", ci)).Append('\t').Append(ro.ToString("0.0", ci)).Append('\t')
                        .Append(ch.GetVelocity().magnitude.ToString("0.00", ci)).Append('\t').Append(s8Shot).Append('\n');
                    // Ends early once all eight frames are shot and more than 3 s have passed;
                    // continue skips the timed shots below.
                    if (s8Next >= 8 && Time.realtimeSinceStartup - t0 > 3f) break;
                    continue;
                }
                for (int s = 0; s < 5; s++)
                {
                    // Each timed shot fires once, on the first frame past its fraction.
                    if (done[s] || frac < at[s]) continue;
                    done[s] = true;
                    var c = go.transform.position;
                    Vector3 fwd = go.transform.forward; fwd.y = 0f; fwd.Normalize();
                    Vector3 right = Vector3.Cross(Vector3.up, fwd);
                    float scale = Mathf.Max(0.3f, go.transform.lossyScale.x);
                    Vector3 aim, cam;
                    float shotFov = 34f;
                    if (s == 3 || s == 4)
                    {
                        aim = c + Vector3.up * 0.18f * scale;
                        cam = aim + right * 1.9f * scale + Vector3.up * 0.05f;
                        shotFov = ItemShotFov;
                    }
                    else
                    {
                        aim = c + Vector3.up * 0.95f * scale;
                        // With scale 1 and the root at the origin facing +z, the side camera sits
                        // at (4.2, 1.1, 0) and aims at (0, 0.95, 0).
                        Vector3 off = s == 0 ? right * 4.2f : s == 1 ? fwd * 4.2f : (right + fwd).normalized * 4.2f;
                        cam = aim + off * scale + Vector3.up * 0.15f;
                    }
                    string fname = tag + "_" + clip + "_" + vname[s] + ".jpg";
                    FefSelfTest180.Shot(fname, cam, aim, shotFov, PhotoPx, PhotoDir);
                    files.Add(Path.Combine(PhotoDir, fname));
                }
            }
            // Stop locomotion before the verdict.
            if ((!player || s8) && clip != "idle") ch.SetMoveDir(Vector3.zero);
            // Stride8 counts as complete only when all eight frames were shot.
            if (s8)
            {
                // A failed trace write is reported as a line and does not stop the verdict.
                try { File.WriteAllText(Path.Combine(PhotoDir, tag + "_" + clip + "_trace.tsv"), s8Tsv.ToString()); }
                catch (Exception te) { res.Add("stride8 trace write: " + te.Message); }
                res.Add("stride8: " + s8Next + " of 8 frames" + (s8Next < 8 ? " (FAIL: the cycle did not complete in time)" : ""));
            }
            float minAll = lows.Min(), maxAll = lows.Max();
            // Frames within plus or minus 3 cm count as near, so slight sinking below the floor
            // counts too.
            int near = lows.Count(v => Mathf.Abs(v) <= 3f), nearL = ls.Count(v => Mathf.Abs(v) <= 3f), nearR = rs.Count(v => Mathf.Abs(v) <= 3f);
            res.Add("ok cfeet " + (player ? "PLAYER " : "CREATURE ") + clip + " " + bodyDesc + " " + lows.Count + " live frames over " + secs.ToString("0.0", ci) + " s (" + stateInfo + ", root moved " + (go.transform.position - origin).magnitude.ToString("0.00", ci) + " m, speed max " + spd.Max().ToString("0.00", ci) + ", floor y " + (float.IsNaN(SoleFloorY) ? "root" : SoleFloorY.ToString("0.00", ci)) + "): lower foot " + minAll.ToString("0.0", ci) + ".." + maxAll.ToString("0.0", ci) + " cm; LEFT " + ls.Min().ToString("0.0", ci) + ".." + ls.Max().ToString("0.0", ci) + " RIGHT " + rs.Min().ToString("0.0", ci) + ".." + rs.Max().ToString("0.0", ci) + " cm; share of frames lower foot within 3 cm " + (100f * near / lows.Count).ToString("0", ci) + "% (left " + (100f * nearL / lows.Count).ToString("0", ci) + "%, right " + (100f * nearR / lows.Count).ToString("0", ci) + "%)");
            // The contact phase keeps frames whose lower foot is under 8 cm, including negative
            // values below the floor.
            var contact = lows.Where(v => v < 8f).ToList();
            if (contact.Count > 0) res.Add("contact phase (lower foot under 8 cm) " + contact.Count + " of " + lows.Count + " frames: " + contact.Min().ToString("0.0", ci) + ".." + contact.Max().ToString("0.0", ci) + " cm, within 3 cm " + (100f * contact.Count(v => Mathf.Abs(v) <= 3f) / contact.Count).ToString("0", ci) + "%");
            res.Add("hands: deepest hand below the floor before the hand rule " + handMax.ToString("0.0", ci) + " cm, largest joint angle the rule added " + handAddMax.ToString("0", ci) + " deg");
            foreach (var f in files) res.Add("photo " + f);
            // Lists samples 0, 5, 10 and so on as lower/left/right.
            res.Add("trace lower/L/R cm every 5th frame: " + string.Join(" ", Enumerable.Range(0, lows.Count).Where(i => i % 5 == 0).Select(i => lows[i].ToString("0.0", ci) + "/" + ls[i].ToString("0.0", ci) + "/" + rs[i].ToString("0.0", ci)).ToArray()));
        }
    }
}
