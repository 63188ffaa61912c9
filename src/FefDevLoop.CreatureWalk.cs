/*
 * Two coroutine probes and three commands run on FefDevLoop.LastSpawn and append readable lines to
 * a result list. The walk probe either steers the creature forward itself or leaves its AI to
 * wander. Each frame it records root position, time, the animator's forward_speed and named paw
 * positions. After the run it turns those samples into ground speed per second, per-paw stance
 * slide and speed along the body. The clip sweep samples one animation clip offline at 60 phases,
 * and AiState and SightState build the AI status text both probes print.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefDevLoop
    {
        // creature walk probe: drives the spawned creature forward or lets its AI wander for a few seconds,
        // and writes gait, ground and AI statistics into res
        private static IEnumerator CreatureWalkCmd(string[] a, List<string> res)
        {
            // Invariant culture keeps decimal points as dots in every number written to res,
            // whatever the machine's locale.
            CultureInfo ci = CultureInfo.InvariantCulture;
            GameObject go = FefDevLoop.LastSpawn;
            if (go == null) { res.Add("FAIL cwalk: nothing spawned"); yield break; }
            Character ch = go.GetComponent<Character>();
            BaseAI ai = go.GetComponent<BaseAI>();
            Animator anim = go.GetComponentInChildren<Animator>(true);
            // Arguments by position: 1 is the run length in seconds (default 10), 2 is the mode
            // ("drive", "wanderface", or anything else for a plain wander), 3 is the photo file
            // prefix, 4 is a comma list of paw bone names.
            float secs = a.Length > 1 ? F(a[1], 10) : 10;
            bool drive = a.Length > 2 && a[2].Equals("drive", StringComparison.OrdinalIgnoreCase);
            string tag = a.Length > 3 ? a[3] : "cwalk";
            string paws = a.Length > 4 ? a[4] : "bone_32,T_1_Right_Limb_3,T_0_Left_Limb_4,T_0_Right_Limb_4";
            if (ch == null) { res.Add("FAIL cwalk: no Character"); yield break; }
            // Root motion is switched off so that, in either mode, only Character movement moves
            // the root and the recorded positions.
            if (anim != null) { anim.enabled = true; anim.speed = 1f; anim.applyRootMotion = false; }
            Rigidbody rb = go.GetComponent<Rigidbody>();
            // A kinematic body would not be moved by physics, so it is made dynamic for the run.
            if (rb != null) { rb.isKinematic = false; }
            // re-enable the game's own movers that were switched off
            foreach (MonoBehaviour m in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Only components that are disabled and whose type name appears in
                // FefDevLoop.s_gameDrivers are switched back on; other scripts keep their current
                // state.
                if (m != null && !m.enabled && Array.Exists(FefDevLoop.s_gameDrivers, n => n == m.GetType().Name))
                {
                    m.enabled = true;
                }
            }
            if (ai != null)
            {
                // Drive turns the AI off so only the move calls below steer the creature; any
                // other mode turns it on.
                ai.enabled = !drive;
            }
            if (a.Length > 2 && a[2].Equals("wanderface", StringComparison.OrdinalIgnoreCase))
            {
                // turn toward the closest player before a wander run (yaw only)
                Player pl = Player.GetClosestPlayer(go.transform.position, 60f);
                if (pl != null)
                {
                    // Projecting onto the horizontal plane drops height difference, so the
                    // creature only yaws toward a player within 60 m and never pitches.
                    go.transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(
                        pl.transform.position - go.transform.position, Vector3.up));
                }
            }
            // reset the random-move timer for a wander run
            if (ai != null && !drive)
            {
                // With the timer at zero, the AI should pick a fresh random move target soon after
                // the run starts instead of waiting out its interval.
                ai.m_randomMoveUpdateTimer = 0f;
            }
            Transform[] all = go.GetComponentsInChildren<Transform>(true);
            // Each name is matched case-insensitively against every child transform; unmatched
            // names leave a null slot, which later loops skip or record as zero.
            Transform[] pawT = Array.ConvertAll(paws.Split(','), n => Array.Find(all, x => x.name.Equals(n, StringComparison.OrdinalIgnoreCase)));
            // Only the x component of the lossy scale is used, floored at 0.1, so local offsets
            // multiplied by it give roughly world metres for a uniformly scaled rig.
            float scale = Mathf.Max(0.1f, go.transform.lossyScale.x);
            res.Add("cwalk " + (drive ? "drive" : "wander") + " " + secs.ToString("0.#", ci) + " s: m_walkSpeed " + ch.m_walkSpeed.ToString("0.00", ci) + " m_runSpeed " + ch.m_runSpeed.ToString("0.00", ci) + ", scale " + scale.ToString("0.00", ci)
                + ", paws " + string.Join(",", pawT.Select((p, i) => p == null ? paws.Split(',')[i] + "?" : p.name).ToArray()));
            // lz, pp and pawT share one index per paw, and pos, ts, fsp and every per-paw list get
            // one entry per frame, so index k means the same frame everywhere.
            List<float>[] lz = Array.ConvertAll(pawT, _ => new List<float>());
            List<Vector3> pos = new List<Vector3>();
            List<float> ts = new List<float>();
            List<float> fsp = new List<float>();
            List<Vector3>[] pp = Array.ConvertAll(pawT, _ => new List<Vector3>());
            int attackStarts = 0;
            int frames = 0;
            int groundFrames = 0;
            float minDepthSeen = 999f;

            bool wasAtt = false;
            float t = 0;
            float nextAi = 0f;
            float nextWater = 0f;
            int shot = 0;
            float[] shotAt = { 0.2f, 0.5f, 0.8f };
            // t is the time before each frame's samples; it grows by Time.deltaTime after the
            // yield, so the first sample is at t = 0.
            while (t < secs)
            {
                if (drive)
                {
                    // These calls are reissued every frame using the current forward direction, so
                    // a driven creature walks straight along wherever it faces, at walk speed and
                    // never running.
                    ch.SetLookDir(go.transform.forward, 0);
                    ch.SetMoveDir(go.transform.forward);
                    ch.SetRun(false);
                    ch.SetWalk(true);
                }
                pos.Add(go.transform.position);
                ts.Add(t);
                bool att = ch.InAttack();
                // Only the frame where InAttack turns true is counted, so one long attack counts
                // once.
                if (att && !wasAtt)
                {
                    attackStarts++;
                }
                wasAtt = att;
                frames++;
                if (ch.IsOnGround())
                {
                    groundFrames++;
                }
                float depth = FefDeepWater.Depth(go.transform.position);
                if (depth < minDepthSeen)
                {
                    minDepthSeen = depth;
                }
                // -1 is recorded when there is no controller or no forward_speed parameter, so the
                // later min shows -1 in that case.
                fsp.Add(anim != null && anim.runtimeAnimatorController != null && Array.Exists(anim.parameters, p => p.name == "forward_speed") ? anim.GetFloat("forward_speed") : -1);
                for (int i = 0; i < pawT.Length; i++)
                {
                    // paw height is kept relative to the root
                    Vector3 pawPos = pawT[i] != null ? pawT[i].position : Vector3.zero;
                    // Only y is made relative to the root; x and z stay world coordinates, which
                    // the horizontal slide measure needs.
                    pawPos.y -= go.transform.position.y;
                    pp[i].Add(pawPos);
                    // lz holds the paw's forward offset in the root's local frame, times scale;
                    // differences of it give paw speed along the body regardless of world heading.
                    lz[i].Add(pawT[i] != null ? go.transform.InverseTransformPoint(pawT[i].position).z * scale : 0f);
                }
                // three screenshots along the run, taken from beside the creature and aimed at its bounds centre
                if (shot < 3 && t >= shotAt[shot] * secs)
                {
                    Bounds bn = Bounds(go);
                    Vector3 side = go.transform.right;
                    FefSelfTest180.Shot(tag + "_motion" + (shot + 1) + ".jpg", bn.center + (side + Vector3.up * 0.08f).normalized * 4.2f * scale, bn.center, FefDevLoop.ItemShotFov, FefDevLoop.PhotoPx, FefDevLoop.PhotoDir);
                    res.Add("photo " + Path.Combine(FefDevLoop.PhotoDir, tag + "_motion" + (shot + 1) + ".jpg") + " at t " + t.ToString("0.0", ci) + " s");
                    shot++;
                }
                // water state every 2 s for a creature that carries FefDeepWater
                if (go.GetComponent<FefDeepWater>() != null && t >= nextWater)
                {
                    // nextWater starts at 0 and steps by 2 once per logged frame, so lines appear
                    // at t = 0, 2, 4 … as long as frames are shorter than 2 s.
                    nextWater += 2f;
                    res.Add("  water t " + t.ToString("0", ci) + " pos " + go.transform.position.ToString("0.0") + " onGround " + ch.IsOnGround() + " inWater " + ch.InWater() + " swimming " + ch.IsSwimming() + " depth " + FefDeepWater.Depth(go.transform.position).ToString("0.0", ci));
                }
                // AI movement state every 5 s on a wander run
                if (!drive && t >= nextAi)
                {
                    // Same pattern as the water log, at t = 0, 5, 10 … and only on wander runs.
                    nextAi += 5f;
                    res.Add("  t " + t.ToString("0", ci) + " s AI: " + FefDevLoop.AiState(ai));
                }
                yield return null;
                t += Time.deltaTime;
            }
            // Zero move direction ends the driven walk; wander runs keep the AI running until the
            // final disable below.
            if (drive) { ch.SetMoveDir(Vector3.zero); }
            if (!drive) { res.Add("wander AI: " + FefDevLoop.AiState(ai)); }
            res.Add("cwalk attacks started (Character.InAttack rising edges): " + attackStarts + "; IsOnGround frames " + groundFrames + " of " + frames + "; least water depth under the root " + minDepthSeen.ToString("0.0", ci) + " m");
            // ground translation per 1 s window
            StringBuilder wins = new StringBuilder("ground speed per 1 s window (m/s):");
            List<float> speeds = new List<float>();
            // Whole 1 s windows up to the elapsed time, with 0.001 s tolerance: at t = 3.02 the
            // windows start at 0, 1 and 2.
            for (float w = 0f; w + 1f <= t + 0.001f; w += 1f)
            {
                // Each window's ends are the last samples at or before w and w + 1. The speed
                // divides the horizontal distance between them by their actual time gap, not by
                // exactly 1 s.
                int i0 = ts.FindLastIndex(x => x <= w), i1 = ts.FindLastIndex(x => x <= w + 1f);
                if (i0 >= 0 && i1 > i0)
                {
                    Vector3 dd = pos[i1] - pos[i0];
                    dd.y = 0;
                    float s = dd.magnitude / (ts[i1] - ts[i0]);
                    speeds.Add(s);
                    wins.Append(' ').Append(s.ToString("0.00", ci));
                }
            }
            res.Add(wins.ToString());
            // Windows above 0.2 m/s count as moving. The median is the element at Count / 2, so
            // with 4 moving windows it is the third smallest.
            List<float> moving = speeds.Where(s => s > 0.2f).OrderBy(s => s).ToList();
            res.Add("ground speed: moving windows " + moving.Count + " of " + speeds.Count + ", median " + (moving.Count > 0 ? moving[moving.Count / 2].ToString("0.00", ci) : "-")
                + " m/s, max " + (speeds.Count > 0 ? speeds.Max().ToString("0.00", ci) : "-") + "; animator forward_speed min/mean/max "
                + fsp.Min().ToString("0.00", ci) + "/" + fsp.Average().ToString("0.00", ci) + "/" + fsp.Max().ToString("0.00", ci) + "; m_walkSpeed " + ch.m_walkSpeed.ToString("0.00", ci));
            // paw slide while weight-bearing: a paw is planted while it is low and barely moves over a
            // window of frames; the horizontal path summed over each stance of at least 15 frames is its slide
            float totalCm = 0, stancesAll = 0, worstCm = 0;
            for (int i = 0; i < pawT.Length; i++)
            {
                if (pawT[i] == null) { continue; }
                // The low threshold sits 40% up the paw's own height range: a paw moving between 0
                // and 0.2 m above the root counts as low below 0.08 m.
                float minY = pp[i].Min(v => v.y), maxY = pp[i].Max(v => v.y);
                float tip = minY + 0.4f * (maxY - minY);
                List<float> win = new List<float>();
                int onset = -1;
                const int qc = 10;
                int stance = 0;
                for (int k = 0; k < pp[i].Count; k++)
                {
                    bool planted = false;
                    // A frame can be planted only if a full ±10-frame window fits around it, so
                    // the first 10 and last 10 frames never are. Planted means the horizontal
                    // speed over that window is below FefDevLoop.ItemShotFill and the paw is under
                    // the threshold.
                    if (k >= qc && k + qc < pp[i].Count)
                    {
                        Vector3 dv = pp[i][k + qc] - pp[i][k - qc];
                        dv.y = 0;
                        planted = dv.magnitude / Mathf.Max(0.0001f, ts[k + qc] - ts[k - qc]) < FefDevLoop.ItemShotFill && pp[i][k].y < tip;
                    }
                    if (planted) { stance++; }
                    if (planted && onset < 0) { onset = k; }
                    // A run of planted frames closes at the first non-planted frame. The last
                    // frame is never planted, so a run still open at the end closes there too.
                    if (!planted || k == pp[i].Count - 1)
                    {
                        if (onset >= 0)
                        {
                            // Only runs of at least 15 frames count as stances. With onset 20 and
                            // close at 40, steps from frame 20 through 39 are summed horizontally
                            // and stored in centimetres.
                            if (!planted && k - onset >= 15)
                            {
                                float sweep = 0;
                                for (int m = onset + 1; m < k; m++)
                                {
                                    Vector3 dd = pp[i][m] - pp[i][m - 1];
                                    dd.y = 0;
                                    sweep += dd.magnitude;
                                }
                                win.Add(sweep * 100f);
                            }
                            onset = -1;
                        }
                    }
                }
                // backward speed along the body while low, per frame
                List<float> lows = new List<float>();
                // Uses the same ±10-frame central difference as the stance test, but on the
                // body-local forward offset, so negative values mean the paw moves backward
                // relative to the body.
                for (int k = qc; k + qc < pp[i].Count; k++)
                {
                    if (pp[i][k].y < tip)
                    {
                        lows.Add((lz[i][k + qc] - lz[i][k - qc]) / Mathf.Max(0.0001f, ts[k + qc] - ts[k - qc]));
                    }
                }
                lows.Sort();
                // speed along the body over all frames, low or not
                List<float> sw = new List<float>();
                for (int k = qc; k + qc < pp[i].Count; k++)
                {
                    sw.Add((lz[i][k + qc] - lz[i][k - qc]) / Mathf.Max(0.0001f, ts[k + qc] - ts[k - qc]));
                }
                sw.Sort();
                // Percentiles are taken by index into the sorted list: with 100 values, p5/p50/p95
                // are elements 5, 50 and 95. Twenty or fewer values print "-".
                res.Add("sweep-all " + pawT[i].name + ": paw position along the body range " + ((lz[i].Max() - lz[i].Min()) * 100f).ToString("0", ci) + " cm; speed along the body p5/p50/p95 "
                    + (sw.Count > 20 ? sw[sw.Count / 20].ToString("0.00", ci) + "/" + sw[sw.Count / 2].ToString("0.00", ci) + "/" + sw[sw.Count * 19 / 20].ToString("0.00", ci) : "-"));
                // With 100 low samples the 10th/50th/90th are elements 10, 50 and 90.
                res.Add("sweep " + pawT[i].name + ": paw speed along the body while low (negative = backward), world m/s, 10th/50th/90th percentile "
                    + (lows.Count > 20 ? lows[lows.Count / 10].ToString("0.00", ci) + "/" + lows[lows.Count / 2].ToString("0.00", ci) + "/" + lows[lows.Count * 9 / 10].ToString("0.00", ci) : "-"));
                res.Add("slide " + pawT[i].name + " (height range " + ((maxY - minY) * 100f).ToString("0.0", ci) + " cm, stance frames " + stance + " of " + pp[i].Count + "): "
                    + win.Count + " stances, cm per stride " + string.Join(" ", win.Select(s => s.ToString("0.0", ci)).ToArray()) + (win.Count > 0 ? " (mean " + win.Average().ToString("0.0", ci) + ", max " + win.Max().ToString("0.0", ci) + ")" : ""));
                // totalCm here accumulates the number of stances and stancesAll the summed slide
                // centimetres, so the all-paws mean below is slide per stance.
                totalCm += win.Count;
                stancesAll += win.Sum();
                if (win.Count > 0) { worstCm = Mathf.Max(worstCm, win.Max()); }
            }
            res.Add("slide all paws: " + totalCm + " stances, mean " + (totalCm > 0 ? (stancesAll / totalCm).ToString("0.0", ci) : "-") + " cm per stride, max " + worstCm.ToString("0.0", ci) + " (world cm)");
            res.Add("ok cwalk end, travelled " + (pos[pos.Count - 1] - pos[0]).magnitude.ToString("0.0", ci) + " m");
            // The AI is left disabled after the probe in both modes.
            if (ai != null) { ai.enabled = false; }
        }

        /// <summary>
        /// Writes, for each named bone, its stance speed and the body speed at which that stance
        /// would not slide. It reads the pose sampled from one animation clip rather than playing
        /// the clip in the scene.
        /// </summary>
        private static IEnumerator ClipSweepCmd(string[] a, List<string> res)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            GameObject go = FefDevLoop.LastSpawn;
            // a[1] is a case-insensitive substring of the clip name; the first controller clip
            // containing it is used.
            if (go == null || a.Length < 2) { res.Add("FAIL csweep <clip part>"); yield break; }
            Animator an = go.GetComponentInChildren<Animator>(true);
            if (an == null || an.runtimeAnimatorController == null) { res.Add("FAIL csweep: no animator"); yield break; }
            var clip = System.Linq.Enumerable.FirstOrDefault(an.runtimeAnimatorController.animationClips,
                c => c != null && c.name.IndexOf(a[1], StringComparison.OrdinalIgnoreCase) >= 0);
            if (clip == null) { res.Add("FAIL csweep: no clip " + a[1]); yield break; }
            string[] paws = (a.Length > 2 ? a[2] : "bone_32,T_1_Right_Limb_3,T_0_Left_Limb_4,T_0_Right_Limb_4").Split(',');
            Transform[] all = go.GetComponentsInChildren<Transform>(true);
            float scale = Mathf.Max(0.1f, go.transform.lossyScale.x);
            // With the Animator off, it should not re-pose the bones between the manual
            // SampleAnimation calls below.
            an.enabled = false;
            res.Add("csweep clip " + clip.name + " length " + clip.length.ToString("0.000", ci) + " s, root scale " + scale.ToString("0.00", ci));
            // backward (-local z) speed of each named bone at 60 clip phases
            foreach (string part in paws)
            {
                Transform bone = System.Linq.Enumerable.FirstOrDefault(all, x => x.name.Equals(part, StringComparison.OrdinalIgnoreCase));
                if (bone == null) { res.Add("  no bone " + part); continue; }
                List<float> zs = new List<float>(), ys = new List<float>();
                for (int i = 0; i < 60; i++)
                {
                    // Phases are length × i / 60 for i = 0..59, so the clip end itself is not
                    // sampled. Each pose is read in the root's local frame and multiplied by
                    // scale.
                    clip.SampleAnimation(an.gameObject, clip.length * i / 60f);
                    Vector3 p = go.transform.InverseTransformPoint(bone.position);
                    zs.Add(p.z * scale);
                    ys.Add(p.y * scale);
                }
                // A bone is low within 0.08 m of its lowest sampled height; unlike the walk probe,
                // this is a fixed margin rather than a fraction of the range.
                float minY = ys.Min(), thr = minY + 0.08f;
                var low = System.Linq.Enumerable.Range(0, 60).Where(k => ys[k] < thr).ToList();
                // Stance sweep is the forward span covered by the low samples. With 0.3 m over 20
                // low frames of a 1 s clip, stanceSec is 0.333 s and the no-slide body speed is
                // 0.9 m/s.
                float planted = low.Count > 1 ? low.Max(k => zs[k]) - low.Min(k => zs[k]) : 0f;
                float stanceSec = low.Count / 60f * clip.length;
                // planted-paw speed: only between two consecutive frames that are both low
                List<float> bpz = new List<float>();
                float dtc = clip.length / 60f;
                for (int i = 0; i < 59; i++)
                {
                    if (ys[i] < thr && ys[i + 1] < thr)
                    {
                        // Negated so a bone moving backward along the body gives a positive speed;
                        // only pairs of consecutive low samples contribute.
                        bpz.Add(-(zs[i + 1] - zs[i]) / dtc);
                    }
                }
                bpz.Sort();
                // Fewer than five pairs report 0 for the median and "-" for the quartiles.
                float medPz = bpz.Count > 4 ? bpz[bpz.Count / 2] : 0f;
                res.Add("  " + part + ": planted-paw backward speed (median over stance) " + medPz.ToString("0.00", ci)
                    + " m/s, 25th/75th " + (bpz.Count > 4 ? bpz[bpz.Count / 4].ToString("0.00", ci) + "/" + bpz[bpz.Count * 3 / 4].ToString("0.00", ci) : "-"));
                res.Add("  " + part + ": along-body range " + (zs.Max() - zs.Min()).ToString("0.00", ci)
                    + " m, height range " + (ys.Max() - minY).ToString("0.00", ci) + " m, stance frames " + low.Count + " of 60 (" + stanceSec.ToString("0.00", ci)
                    + " s), stance sweep " + planted.ToString("0.00", ci) + " m -> body speed for no slide " + (stanceSec > 0f ? (planted / stanceSec).ToString("0.00", ci) : "-") + " m/s");
            }
            // The single yield lets the caller treat this command like the frame-based coroutines;
            // all sampling has already happened.
            yield return null;
        }

        /// <summary>
        /// Returns "none" for a missing AI. Target creature is read only when the AI is a
        /// MonsterAI, otherwise it shows "-".
        /// </summary>
        private static string AiState(BaseAI ai)
        {
            if (ai == null) { return "none"; }
            MonsterAI mon = ai as MonsterAI;
            CultureInfo ci = CultureInfo.InvariantCulture;
            string target = mon != null && mon.m_targetCreature != null ? mon.m_targetCreature.name : "-";
            return ai.GetType().Name + " sleeping " + ai.IsSleeping() + " target " + target + " alerted " + ai.IsAlerted() + " hunt " + ai.HuntPlayer() + " enabled " + ai.enabled
                + " randomMove range " + ai.m_randomMoveRange.ToString("0.0", ci) + " interval " + ai.m_randomMoveInterval.ToString("0.0", ci) + " timer " + ai.m_randomMoveUpdateTimer.ToString("0.0", ci)
                + " reached " + ai.m_reachedRandomMoveTarget + " target " + ai.m_randomMoveTarget.ToString("0") + " me " + ai.transform.position.ToString("0") + " spawn " + ai.m_spawnPoint.ToString("0")
                + " avoidWater " + ai.m_avoidWater + " validPoint " + ai.IsValidRandomMovePoint(ai.m_randomMoveTarget) + " tamed " + ai.m_character.IsTamed()
                // whether it can see a player from here
                + " | sight: " + FairyRace.FefDevLoop.SightState(ai);
        }

        // why an AI does not see the player, in the terms of BaseAI's own sight and hearing checks
        internal static string SightState(BaseAI ai)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            Character ch = ai.m_character;
            // Only the closest player within 60 m of the AI is considered.
            Player target = Player.GetClosestPlayer(ai.transform.position, 60f);
            if (target == null) { return "no player"; }
            // ROOT means the eye is the character's root transform
            Transform eye = ch.m_eye;
            // A missing eye prints NULL; otherwise its position is also given in the character's
            // local frame.
            string eyeName = eye == null ? "NULL" : (eye == ch.transform ? "ROOT" : eye.name) + " local " + ch.transform.InverseTransformPoint(eye.position).ToString("0.00");
            float dist = Vector3.Distance(target.transform.position, ai.transform.position);
            float angle = Vector3.Angle(target.transform.position - ai.transform.position, ai.transform.forward);
            // CanSeeTarget is called only when an eye transform exists, so seeNow is false without
            // one.
            bool seeNow = eye != null && ai.CanSeeTarget(target);
            // Distance, angle to the AI's forward direction, and the AI's view range and angle are
            // printed together so they can be compared by eye with the see and hear results.
            return "eye " + eyeName + " dist " + dist.ToString("0.0", ci) + " angle " + angle.ToString("0", ci) + " viewRange " + ai.m_viewRange.ToString("0", ci) + " viewAngle " + ai.m_viewAngle.ToString("0", ci)
                + " hear " + ai.CanHearTarget(target) + " see " + seeNow + " enemy " + BaseAI.IsEnemy(ch, target) + " faction " + ch.m_faction + " playerFaction " + target.m_faction
                + " godMode " + target.InGodMode() + " stealth " + target.GetStealthFactor().ToString("0.00", ci) + " ghost " + target.InGhostMode();
        }

        /// <summary>
        /// Accepts fold, spread or auto and calls Snap on every FefCreatureWings under the last
        /// spawn. It reports how many it found, which is zero when nothing is spawned.
        /// </summary>
        private static string CreatureWingsCmd(string[] a)
        {
            string mode = a.Length > 1 ? a[1] : "";
            // fold maps to 0, spread to 1, and anything else to -1.
            FefCreatureWings.Force = mode == "fold" ? 0 : mode == "spread" ? 1 : -1;
            if (mode != "fold" && mode != "spread" && mode != "auto") { return "FAIL cwings: fold | spread | auto"; }
            int n = 0;
            GameObject go = FefDevLoop.LastSpawn;
            // An empty array stands in when nothing is spawned, so the loop simply runs zero
            // times.
            foreach (FefCreatureWings w in go != null ? go.GetComponentsInChildren<FefCreatureWings>(true) : new FefCreatureWings[0])
            {
                w.Snap();
                n++;
            }
            return "ok cwings " + mode + " (" + n + " creature wing set(s) on " + (go != null ? go.name : "nothing spawned") + ")";
        }


        // sets a spawned creature's Animator to a fixed point of a state (no time advance) so each phase
        // of that state can be photographed. `off` restores the normal speed.
        private static string CreatureScrubCmd(string[] a)
        {
            GameObject go = FefDevLoop.LastSpawn;
            Animator an = go != null ? go.GetComponentInChildren<Animator>(true) : null;
            if (an == null) { return "FAIL cscrub: no spawned creature with an Animator"; }
            if (a.Length > 1 && a[1] == "off") { an.speed = 1f; return "ok cscrub off"; }
            float t;
            // The second argument must be a state name and the third a normalised time parsed with
            // invariant culture.
            if (a.Length < 3 || !float.TryParse(a[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out t)) { return "FAIL cscrub: off | <state> <0..1>"; }
            int hash = Animator.StringToHash(a[1]);
            // Only layer 0 is checked and played, so states on other layers are reported as
            // missing.
            if (!an.HasState(0, hash)) { return "FAIL cscrub: no state " + a[1]; }
            // Speed 0 freezes the state at the chosen point instead of letting it advance on later
            // frames.
            an.speed = 0f;
            // The normalised time is clamped to 0..1, so 1.5 plays the final pose, though the
            // reply still prints the unclamped 1.50.
            an.Play(hash, 0, Mathf.Clamp01(t));
            // A zero-length update applies the chosen pose at once instead of waiting for the next
            // frame.
            an.Update(0f);
            return "ok cscrub " + a[1] + " " + t.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
